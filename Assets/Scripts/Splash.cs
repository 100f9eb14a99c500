using UnityEngine;

public class Splash : MonoBehaviour {

	public GameObject[]		splashScreens;
	public Color[]			backgroundColours;

	private const float		splashDisplayTime	= 1.5f;
	private const float		splashFadeTime		= 0.0f;

	private enum			SplashState
	{
		Splash_Initialise,
		Splash_Show,
		Splash_FadeUp,
		Splash_Showing,
		Splash_FadeDown,
		Splash_Exit
	}

	private tk2dCamera		tk2dCameraScript;
	private SplashState		splashState;
	private float			splashStateTimer;
	private bool			exitRequested;
	private int				splashIndex;
	private Color			fadeFrom;
	private Color			fadeTo;

	// Use this for initialization
	void Start () 
	{
		// Initialise
		splashIndex = 0;
		// Needs at least one splash screen and one background colour per screen. Index 0 is read
		// here, and the last screen is read on exit.
		splashState = SplashState.Splash_Initialise;
		exitRequested = false;
		fadeFrom = Color.black;
		fadeTo = backgroundColours[splashIndex];
		
		// Page preparation
		GameObject tk2dCameraUIObject = GameObject.FindWithTag("tk2dCameraUI");
		tk2dCameraScript = tk2dCameraUIObject.GetComponent<tk2dCamera>();
		tk2dCameraScript.CameraSettings.clearFlags = CameraClearFlags.SolidColor;
		tk2dCameraScript.CameraSettings.backgroundColor = fadeFrom;
	
		// Short black pause before the first screen shows.
		splashStateTimer = 0.25f;

		// Disable sleeping
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
	}
	
	// Update is called once per frame
	void Update () 
	{
		// Runs before the state step, so a touch this frame goes straight to Exit without showing
		// another screen.
		UpdateInput();

		switch( splashState )
		{
			case SplashState.Splash_Initialise:
			{
				UpdateSplashStateInitialise();
			}
			break;

			case SplashState.Splash_Show:
			{
				UpdateSplashStateShow();
			}
			break;

			case SplashState.Splash_FadeUp:
			{
				UpdateSplashStateFadeUp();
			}
			break;

			case SplashState.Splash_Showing:
			{
				UpdateSplashStateShowing();
			}
			break;

			case SplashState.Splash_FadeDown:
			{
				UpdateSplashStateFadeDown();
			}
			break;

			case SplashState.Splash_Exit:
			{
				UpdateSplashStateExit();
			}
			break;
		}
	}

	// Update Input
	//
	private void UpdateInput()
	{	
		// Check for a touch
		if( Input.touchCount > 0 )
		{
			// exitRequested never resets, so every later frame is forced back into Exit.
			exitRequested = true;
		}

		// Leave the splash screens
		if( exitRequested )
		{
			// After the last screen, splashIndex equals Length, so there is nothing left to hide.
			if( splashIndex < splashScreens.Length )
			{
				splashScreens[splashIndex].SetActive( false );
			}
			
			splashState = SplashState.Splash_Exit;	
		}
	}

	// Update Splash Screen State Initialise
	//
	private void UpdateSplashStateInitialise()
	{
		splashStateTimer -= Time.deltaTime;

		if( splashStateTimer <= 0.0f )
		{
			if( !exitRequested )
			{
				// Flow is Show then Showing, repeated per screen. For example, three screens take
				// about 0.25 + 3 × 1.5 = 4.75 s.
				splashState = SplashState.Splash_Show;
			}
			else
			{
				splashState = SplashState.Splash_Exit;
			}
		}
	}

	// Update Splash Screen State Show
	//
	private void UpdateSplashStateShow()
	{
		// Hide the previous Screen if any
		if( splashIndex > 0 )
		{
			splashScreens[ splashIndex - 1 ].SetActive( false );
		}

		// Show the Screen
		splashScreens[splashIndex].SetActive( true );

		// Setup fading
		fadeFrom = Color.black;
		fadeTo = backgroundColours[splashIndex];

		splashState = SplashState.Splash_Showing;
		// Each screen stays up for splashDisplayTime with its colour set at once.
		splashStateTimer = splashDisplayTime;
			
		// default
		tk2dCameraScript.CameraSettings.backgroundColor = fadeTo;
	}

	// Update Splash Screen State FadeUp
	//
	private void UpdateSplashStateFadeUp()
	{
		splashStateTimer -= Time.deltaTime;

			// Clamp
			if( splashStateTimer <= 0.0f )
		{
			splashStateTimer = Mathf.Max( splashStateTimer, 0.0f );
		
			splashStateTimer = splashDisplayTime;
			splashState = SplashState.Splash_Showing;
			
			tk2dCameraScript.CameraSettings.backgroundColor = fadeTo;
		}
		else
		{
            tk2dCameraScript.CameraSettings.backgroundColor = Color.Lerp( fadeFrom, fadeTo, 1.0f - (splashStateTimer/splashFadeTime) );
		}
	}

	// Update Splash Screen State Showing
	//
	private void UpdateSplashStateShowing()
	{
		splashStateTimer -= Time.deltaTime;

		// End the Show and move onto the next Splash Screen?
		if( splashStateTimer <= 0.0f )
		{
			// Setup fading
			fadeFrom = fadeTo;
			fadeTo = Color.black;

			splashStateTimer = splashFadeTime;
			splashState = SplashState.Splash_Show;
		
			// Advancing here lets Show hide the previous screen. Running past the end goes to Exit
			// instead.
			splashIndex++;
			if( splashIndex >= splashScreens.Length )
			{
				splashState = SplashState.Splash_Exit;
			}
		}
	}

	// Update Splash Screen State FadeDown
	//
	private void UpdateSplashStateFadeDown()
	{
		
		splashStateTimer -= Time.deltaTime;

		// Clamp
		if( splashStateTimer <= 0.0f )
		{
			splashStateTimer = Mathf.Max( splashStateTimer, 0.0f );
		
			splashIndex++;
			if( splashIndex >= splashScreens.Length )
			{
				splashState = SplashState.Splash_Exit;
			}
			else
			{
				splashState = SplashState.Splash_Show;
			}
		}


		// Color
		tk2dCameraScript.CameraSettings.backgroundColor = Color.Lerp( fadeTo, fadeFrom, splashStateTimer/splashFadeTime );
	}

	// Update Splash Screen State Exit
	//
	private void UpdateSplashStateExit()
	{
		tk2dCameraScript.CameraSettings.backgroundColor = Color.black;
		// On a normal run the last screen is still active. A touch has already hidden the current
		// one.
		splashScreens[ splashScreens.Length-1 ].SetActive( false ); // Last screen displayed, so this must be turned off here.

		// Load TitleScreen
		Application.LoadLevel( "TitleScreen" );
	}
}

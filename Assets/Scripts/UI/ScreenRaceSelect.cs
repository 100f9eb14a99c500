/*
 * Lets a new player choose the alien or human side and then creates their account. The choice
 * field holds -1 until a side is picked, and the play button stays monochrome until then. Play
 * starts the account request through a Web coroutine and closes the transition. Update then polls
 * each frame and leaves the screen once the request is ready and the transition has closed.
 */
using UnityEngine;
using FallingSkies;

[System.Serializable]
public class ScreenRaceSelect : StructureScreen
{
	public static string screenName = "ScreenRaceSelect";
	public GameObject alienButton;
	public GameObject humanButton;
	public GameObject playButton;
	public tk2dTextMesh alienText;
	public tk2dTextMesh humanText;
	
	Web web;
	/// <summary>
	/// -1 means no side chosen yet. Otherwise it holds the Allegiance value cast to int.
	/// </summary>
	int              choice = -1;

	override public void Enable()
	{
	    InitialiseEvents();
		InitialiseElements();
	}
	
	override public void Disable()
	{
		FinaliseEvents();
	}
	private void InitialiseElements()
	{
		if( alienText != null )
		{
			alienText.text = LocalisationManager.Instance.GetString("GameIntro_Info_Aliens");
			alienText.Commit();
		}
		if( humanText != null )
		{
			humanText.text = LocalisationManager.Instance.GetString("GameIntro_Info_Humans");
			humanText.Commit();
		}
	}
	private void InitialiseEvents()
	{
		// The side buttons and their description texts share the same handlers, so tapping either
		// one selects that side.
		alienButton.GetComponent<tk2dUIItem>().OnDown += Alien_OnDown;
		humanButton.GetComponent<tk2dUIItem>().OnDown += Human_OnDown;

		humanText.GetComponent<tk2dUIItem>().OnDown += Human_OnDown;
		alienText.GetComponent<tk2dUIItem>().OnDown += Alien_OnDown;

		playButton.GetComponent<tk2dUIItem>().OnDown += Play_OnDown;
		playButton.GetComponent<tk2dUIItem>().OnUp += Play_OnUp;
		playButton.GetComponent<tk2dUIItem>().OnClick += Play_OnClick;

        UIShader.Enable(playButton,"Torus/Monochrome");
	}
	private void FinaliseEvents()
	{
		alienButton.GetComponent<tk2dUIItem>().OnDown -= Alien_OnDown;
		humanButton.GetComponent<tk2dUIItem>().OnDown -= Human_OnDown;

		humanText.GetComponent<tk2dUIItem>().OnDown -= Human_OnDown;
		alienText.GetComponent<tk2dUIItem>().OnDown -= Alien_OnDown;

		playButton.GetComponent<tk2dUIItem>().OnDown -= Play_OnDown;
		playButton.GetComponent<tk2dUIItem>().OnUp -= Play_OnUp;
		playButton.GetComponent<tk2dUIItem>().OnClick -= Play_OnClick;
	}
	
	private void Alien_OnDown()
	{
        // Child 0 of each side button acts as its selection marker. Turning one on turns the other
        // off.
        alienButton.transform.GetChild(0).gameObject.SetActive(true);
        humanButton.transform.GetChild(0).gameObject.SetActive(false);
        
        // Only the first selection lifts the monochrome look. Later switches between sides leave
        // the shader alone.
        if( choice == -1 )
        {
            UIShader.Disable(playButton,"Torus/Monochrome");
        }
        
        choice = (int)FallingSkies.Constants.Allegiance.Alien;
        
        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
    }
	private void Human_OnDown()
	{
        humanButton.transform.GetChild(0).gameObject.SetActive(true);
        alienButton.transform.GetChild(0).gameObject.SetActive(false);

        if( choice == -1 )
        {
            UIShader.Disable(playButton,"Torus/Monochrome");
        }

        choice = (int)FallingSkies.Constants.Allegiance.Human;

        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
    }

	private void Play_OnDown()
	{
        // Picks the brightened variant that matches the button's current state, grey or coloured.
        if( choice == -1 )
        {
            UIShader.Enable(playButton,"Torus/BrightenMonochrome");
        }
        else
        {
            UIShader.Enable(playButton,"Torus/Brighten");
        }
    }
	private void Play_OnUp()
	{
        if( choice == -1 )
        {
            UIShader.Enable(playButton,"Torus/Monochrome");
        }
        else
        {
            UIShader.Disable(playButton,"Torus/Brighten");
        }

        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
    }
    private void Play_OnClick()
    {
		// Play does nothing until a side has been chosen.
		if( choice == -1 )
		{
			return;
		}
		
		web = new Web();

		TransitionManager cTransitionManager = TransitionManager.Instance;
		if( cTransitionManager != null )
		{
			cTransitionManager.Close();
		}
		string playerId = string.Empty;
		// Uses the Play Games player id when one is available. Otherwise an empty id is sent.
		GPGPlayerInfo player = PlayGameServices.getLocalPlayerInfo();
		if(player != null && player.playerId != null)
			playerId = player.playerId;
        // The coroutine runs on GameSystems rather than on this screen, so it does not depend on
        // this component for its lifetime.
        GameSystems.Instance.StartCoroutine(web.UserCreateAccount(choice, SystemInfo.deviceUniqueIdentifier, string.Empty,playerId));

    }

	public void Update()
	{
		WaitForAccountCreation();
	}

	private void WaitForAccountCreation()
	{
		// Leaves only when the web reply is ready and the transition is fully closed. Clearing web
		// afterwards stops the pop and state change from repeating on later frames.
		if( web != null && web.queryReady && TransitionManager.Instance.state == TransitionManager.TransitionState.Closed )
		{
			StructureController.Instance.PopFullScreen();
			GameSystems.Instance.eState = GameSystems.GameState.BuildLoadData;
			web = null;
		}
	}
}

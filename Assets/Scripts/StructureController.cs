/*
 * Keeps a stack of indices into the screens array and controls which UI screen GameObjects are
 * visible, calling StructureScreen Enable and Disable as screens are pushed and popped. After each
 * push, and after a pop that leaves a screen on top, the top screen's tag sets the input mode.
 * "StructureScreen" turns UI input on, "StructureScreenResources" also shows and refreshes the
 * resource bars, and any other tag turns UI input off and hides the bars. The full-screen variants
 * hide every screen beneath the new one and show them again on pop, while the plain variants leave
 * lower screens as they are. Separately, it shows up to five timed error messages stacked above
 * one another and aged in Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class StructureController : MonoBehaviour 
{
	public enum ConfirmationType
	{
		AlienOre,
		EnterShop
	}
	
	/// <summary>
	/// One on-screen message with its age; UpdateErrorMessages adds frame time to aliveTime and
	/// destroys the object once it reaches deathTime.
	/// </summary>
	public class ErrorMessage
	{
		public GameObject errorMessageObject;
		public float aliveTime;
		public float deathTime;

		public ErrorMessage(GameObject errorMessageObject, float deathTime)
		{
			this.errorMessageObject = errorMessageObject;
			aliveTime = 0.0f;
			this.deathTime = deathTime;
		}
	}

	public static StructureController Instance 
	{ get; set; }
	
	public GameObject[]			screens;
	public GameObject			errorMessageAnchor;
	public GameObject			errorMessagePrefab;
	public GameObject			resourceBarsAnchor;
	/// <summary>
	/// Holds boxed int indices into screens, with the top entry being the current screen; entries
	/// are cast back with (int) wherever they are read.
	/// </summary>
	private Stack				activeScreens;
	private List<ErrorMessage>	errorMessages;
	public bool					dbgDrawGrid = false;
	
	// Use this for initialization
	private void Start () 
	{
		// Instance is set and both collections are created here, so the push, pop and error
		// message methods need Start to have run first.
		Instance = this;
		activeScreens = new Stack();
		errorMessages = new List<ErrorMessage>();
	}
	
	private void Update () 
	{
		UpdateErrorMessages();
	}
	
	public GameObject GetCurrentScreen()
	{
		if(activeScreens.Count > 0)
		{
			return screens[(int)activeScreens.Peek()];
		}
		return null;
	}
	
	public GameObject GetScreen(string screenName)
	{
		for (int i = 0; i < screens.Length; ++i )
		{
			if (screens[i].name == screenName)
			{
				return screens[i];
			}
		}
		return null;
	}
	
	public void PushScreen(string screenName)
	{
		for(int i = 0; i < screens.Length; ++i)
		{
			if( screens[i].name == screenName)
			{
				// Only the same index already on top is rejected; the same screen deeper in the
				// stack can still be pushed again.
				if(activeScreens.Count > 0 && (int)activeScreens.Peek() == i)
				{
					FSDebug.Log("Screen push failed: " + screens[i].name +" is already on the top of the stack");
				}
				else
				{
					StructureScreen screenScript = screens[i].GetComponent<StructureScreen>();
					activeScreens.Push(i);
					SetScreenGameObjectActiveState(screens[i], true);
					
					if( screenScript != null )
					{
						screenScript.Enable();
					}
					
					if(screens[i].tag == "StructureScreen")
					{
						GameSystems.Instance.EnableUIInputMode();
					}
					else if(screens[i].tag == "StructureScreenResources")
					{
						GameSystems.Instance.EnableUIInputMode();
						EnableResourceBars();
					}
					else
					{
						GameSystems.Instance.DisableUIInputMode();
						DisableResourceBars();
					}
				}
				
				return;
			}
		}
		
		FSDebug.Log("Couldn't find screen: " + screenName);
	}
	
	public void PushFullScreen(string screenName)
	{
		for(int i = 0; i < screens.Length; ++i)
		{
			if( screens[i].name == screenName)
			{
				if(activeScreens.Count > 0 && (int)activeScreens.Peek() == i)
				{
					FSDebug.Log("Screen push failed: " + screens[i].name +" is already on the top of the stack");
				}
				else
				{
					// hide all the screens already on the stack
					for(int j = 0; j < activeScreens.Count; ++j)
					{
						// ToArray lists the stack top first; every entry is hidden because the new
						// screen takes the whole view.
						object[] screensOnStack = activeScreens.ToArray();
						SetScreenGameObjectActiveState(screens[(int)screensOnStack[j]], false);
					}
					
					StructureScreen screenScript = screens[i].GetComponent<StructureScreen>();
					activeScreens.Push(i);
					SetScreenGameObjectActiveState(screens[i], true);
					
					if( screenScript != null )
					{
						screenScript.Enable();
					}
					
					if(screens[i].tag == "StructureScreen")
					{
						GameSystems.Instance.EnableUIInputMode();
					}
					else if(screens[i].tag == "StructureScreenResources")
					{
						GameSystems.Instance.EnableUIInputMode();
						EnableResourceBars();
					}
					else
					{
						GameSystems.Instance.DisableUIInputMode();
						DisableResourceBars();
					}
				}
				
				// This analytics event is sent whenever the name matches, including when the push
				// was rejected because the screen was already on top.
				BusinessAnalyticsManager baManager = BusinessAnalyticsManager.Instance;
				if (null != baManager && null != baManager.apmetrixObj)
				{
					string userId = GameSystems.Instance.GetUserIdString();
					if (null != userId)
					{
						baManager.SendCustomUserEvent(	"enter",
														userId,
														string.Empty,
														screenName,
														userId,
														1	);
					}
				}
				
				return;
			}
		}
		
		FSDebug.Log("Couldn't find screen: " + screenName);
	}
	
	public void PopFullScreen()
	{
		GameObject currentScreen = GetCurrentScreen();
		if (currentScreen != null)
		{
			StructureScreen screenScript = currentScreen.GetComponent<StructureScreen>();
			if (screenScript != null)
			{
				screenScript.Disable();
			}

			SetScreenGameObjectActiveState(currentScreen, false);
			activeScreens.Pop();
			
			// display previous screens
			for(int i = 0; i < activeScreens.Count; ++i)
			{
				// Unlike PopScreen, every remaining screen is shown again, undoing the hiding done
				// by PushFullScreen.
				object[] screensOnStack = activeScreens.ToArray();
				SetScreenGameObjectActiveState(screens[(int)screensOnStack[i]], true);
			}
			
			GameObject newScreen = GetCurrentScreen();
			if (newScreen != null)
			{
				if(newScreen.tag == "StructureScreen")
				{
					GameSystems.Instance.EnableUIInputMode();
				}
				else if(newScreen.tag == "StructureScreenResources")
				{
					GameSystems.Instance.EnableUIInputMode();
					EnableResourceBars();
				}
				else
				{					
					GameSystems.Instance.DisableUIInputMode();
					DisableResourceBars();
				}
			}
		}
		else
		{
			FSDebug.Log("Screen pop failed: No screens left to pop");
		}
	}
	
	public void PopScreen()
	{
		GameObject currentScreen = GetCurrentScreen();
		if(currentScreen != null)
		{
			StructureScreen screenScript = currentScreen.GetComponent<StructureScreen>();
			if( screenScript != null )
			{
				screenScript.Disable();
			}
			
			SetScreenGameObjectActiveState(currentScreen, false);
			activeScreens.Pop();
			GameObject newScreen = GetCurrentScreen();
			// Only the new top is reactivated; screens below keep whatever active state they had.
			if( newScreen != null && newScreen.activeSelf == false )
			{
				SetScreenGameObjectActiveState(newScreen, true);
			}
			// When the stack is now empty, the input mode and resource bars are left as they were.
			if(newScreen != null)
			{
				if(newScreen.tag == "StructureScreen")
				{
					GameSystems.Instance.EnableUIInputMode();
				}
				else if(newScreen.tag == "StructureScreenResources")
				{
					GameSystems.Instance.EnableUIInputMode();
					EnableResourceBars();
				}
				else
				{	
					GameSystems.Instance.DisableUIInputMode();
					DisableResourceBars();
				}
			}
		}
		else
		{
			FSDebug.Log("Screen pop failed: No screens left to pop");
		}
	}

	public void PopAllScreens()
	{
		GameObject screen = GetCurrentScreen();
		while (null != screen)
		{
			// Each PopScreen removes one entry, so the loop ends once GetCurrentScreen returns
			// null for an empty stack.
			PopScreen();
			screen = GetCurrentScreen();			
		}
	}
	
	public void PopToScreen(string screen)
	{
		GameObject currentScreen = GetCurrentScreen();
		// Expects a screen with this name to be on the stack; that screen itself is not popped and
		// ends up on top.
		while(currentScreen.name != screen)
		{
			PopScreen();
			currentScreen = GetCurrentScreen();
		}
	}
	
	public void PopToHUD()
	{
		GameObject currentScreen = GetCurrentScreen();
		// Pops until the top screen has neither structure tag, so a screen with another tag is
		// expected below.
		while( currentScreen.tag == "StructureScreen" ||
				currentScreen.tag == "StructureScreenResources")
		{
			PopScreen();
			currentScreen = GetCurrentScreen();
		}
						
		// display previous screens
		for(int i = 0; i < activeScreens.Count; ++i)
		{
			// All remaining screens are shown, since PushFullScreen may have hidden them.
			object[] screensOnStack = activeScreens.ToArray();
			SetScreenGameObjectActiveState(screens[(int)screensOnStack[i]], true);
		}
	}
	
	public bool IsStructureScreenActive()
	{
		// Every stacked screen is checked, not just the top one, so a structure screen hidden
		// under another screen still counts.
		object[] screensOnStack = activeScreens.ToArray();
		for(int i = 0; i < activeScreens.Count; ++i)
		{
			if(	screens[(int)screensOnStack[i]].tag == "StructureScreen" ||
				screens[(int)screensOnStack[i]].tag == "StructureScreenResources")
			{
				return true;
			}
		}
		return false;
	}
	
	public bool IsScreenActive(string screenName)
	{
		for(int i = 0; i < activeScreens.Count; ++i)
		{
			object[] screensOnStack = activeScreens.ToArray();
			if(screens[(int)screensOnStack[i]].name == screenName)
			{
				return true;
			}
		}
		return false;
	}

	private void SetScreenGameObjectActiveState( GameObject goScreen, bool bActive )
	{
		// Refresh the achievement alert on the HUD when it becomes visible again.
		if(goScreen.activeSelf == false && true == bActive)
		{
			// Only an inactive-to-active change of the HUD object refreshes the alert; activating
			// an already active HUD does nothing extra.
			GameSystems gameSystems = GameSystems.Instance;
			if(null != gameSystems && null != gameSystems.uiHud && goScreen == gameSystems.uiHud.gameObject)
			{
				gameSystems.uiHud.UpdateAchievementAlert();
			}
		}

		goScreen.SetActive( bActive );
	}

	private void OnDrawGizmos()
	{
		// Draw grid?
		if( dbgDrawGrid )
		{
			// Get the state and values
			GameObject cameraObject = GameObject.FindWithTag("tk2dCameraUI");
			tk2dCamera cameraScript = cameraObject.GetComponent<tk2dCamera>();
			float width = cameraScript.ScreenExtents.width;
			float height = cameraScript.ScreenExtents.height;
		
			// Draw vertical row "quads"
			Vector3 lineTopVertex = Vector3.zero;
			Vector3 lineBottomVertex = Vector3.zero;
			// Vertical lines every 64 units across the camera width; the loop variable y holds an
			// x coordinate. For example, a width of 200 gives lines at 0, 64, 128, 192 and 256.
			for( float y = 0.0f; y < width + 64.0f; y += 64.0f ) // Add one "64" around the frustum to get the total width
		    {
				lineTopVertex.x = y;
				lineTopVertex.y = 0.0f;
				
				lineBottomVertex.x = y;
				lineBottomVertex.y = height;
				
				Gizmos.color = Color.gray;
				Gizmos.DrawLine( lineTopVertex, lineBottomVertex );
		    }
			
			// Draw horizontal row "quads"
			Vector3 lineLeftVertex = Vector3.zero;
			Vector3 lineRightVertex = Vector3.zero;
			// Horizontal lines every 64 units up the camera height, with x holding the y
			// coordinate.
			for( float x = 0.0f; x < height + 64.0f; x += 64.0f ) // Add one "64" around the frustum to get the total height
		    {
				lineLeftVertex.x = 0.0f;
				lineLeftVertex.y = x;
				
				lineRightVertex.x = width;
				lineRightVertex.y = x;
				
				Gizmos.color = Color.gray;
				Gizmos.DrawLine( lineLeftVertex, lineRightVertex );
		    }
		}
	}
	
	private void UpdateErrorMessages()
	{
		if (errorMessages != null)
		{
			for (int x = 0; x < errorMessages.Count; x++)
			{
				// Decrementing x after RemoveAt keeps the index on the element that moved into the
				// removed slot; removing index 1 of 3 makes the old index 2 the next one checked.
				errorMessages[x].aliveTime += Time.deltaTime;
				if (errorMessages[x].aliveTime >= errorMessages[x].deathTime)
				{
					Destroy(errorMessages[x].errorMessageObject);
					errorMessages.RemoveAt(x);
					x--;
				}
			}
		}
	}
	
	public void PushErrorMessage(string message, bool blueText = false)
	{
		for (int x = 0; x < errorMessages.Count; x++)
		{
			GameObject go = errorMessages[x].errorMessageObject;
			// Older messages move up 100 local units so the new one can take the prefab's own
			// local position below them.
			go.transform.localPosition = go.transform.localPosition + new Vector3(0, 100, 0);
		}
		
		GameObject messageObject = Instantiate(errorMessagePrefab) as GameObject;
        messageObject.transform.parent = errorMessageAnchor.transform;
		messageObject.transform.localPosition = errorMessagePrefab.transform.localPosition;
		
		tk2dTextMesh messageText = messageObject.GetComponent<tk2dTextMesh>();
		messageText.text = message;
		if (blueText == true)
		{
			messageText.color = new Color(0.172f, 0.719f, 0.844f);
		}
		messageText.Commit();
		
		// With five already listed, the oldest is destroyed first, which keeps at most five
		// messages; each message then lives 5 seconds.
		if (errorMessages.Count == 5)
		{
			Destroy(errorMessages[0].errorMessageObject);
			errorMessages.RemoveAt(0);
		}
		
		errorMessages.Add(new ErrorMessage(messageObject, 5.0f));
		
		// The unavailable sound plays for every message, blue ones included.
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.UnAvailable, Vector3.zero);
	}

	private void EnableResourceBars()
	{
		// Text is refreshed before the anchor is activated; GetComponentsInChildren with true also
		// finds inactive children.
		RefreshResourceBars();
		resourceBarsAnchor.SetActive(true);
		// The bars take the current screen's z so they sit at its depth, which needs a screen on
		// the stack; every caller has just pushed one or checked that it is there.
		resourceBarsAnchor.transform.position = new Vector3(resourceBarsAnchor.transform.position.x, resourceBarsAnchor.transform.position.y, GetCurrentScreen().transform.position.z);
	}

	private void DisableResourceBars()
	{
		resourceBarsAnchor.SetActive(false);
	}
	
	public void RefreshResourceBars()
	{
		tk2dTextMesh[] resourcesText = resourceBarsAnchor.GetComponentsInChildren<tk2dTextMesh>(true);
		foreach( tk2dTextMesh resourceText in resourcesText )
		{
			GameObject parentBar = resourceText.gameObject.transform.parent.gameObject;
			PlayerData playerData = GameSystems.Instance.playerData;
			// Each text is matched by the name of its parent bar; parents with other names only
			// get Commit.
			switch(parentBar.name)
			{
			case "Food":
				{
					tk2dUIProgressBar foodBar = parentBar.GetComponent<tk2dUIProgressBar>();
					// The fill is stock divided by capacity, so 1500 food with 3000 capacity gives
					// 0.5, and the text shows 12345 as "12,345".
					foodBar.Value = (float)playerData.food / (float)BuildingManager.Instance.GetTotalFoodCapacity();
					// Add commas to the resource value display.
					resourceText.text = String.Format("{0:#,0}", playerData.food);
					break;
				}
			case "Metal":
				{
					tk2dUIProgressBar metalBar = parentBar.GetComponent<tk2dUIProgressBar>();
					metalBar.Value = (float)playerData.metal / (float)BuildingManager.Instance.GetTotalMetalCapacity();
					// Add commas to the resource value display.
					resourceText.text = String.Format("{0:#,0}", playerData.metal);
					break;
				}
			// Ore gets text only, with no progress bar or capacity.
			case "Ore":
				{
					// Add commas to the resource value display.
					resourceText.text = String.Format("{0:#,0}", playerData.ore);
					break;
				}
			}
			
			resourceText.Commit();
		}
	}
}

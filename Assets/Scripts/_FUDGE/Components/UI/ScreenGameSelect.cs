/*
 * Runs the game-selection screen: it fetches the player's saved games from the server, builds a
 * scrollable list of them, and lets the player load one, start a new game or log into Facebook.
 * Enable picks a starting state, and Update then polls every frame, moving gameSelectState between
 * Querying, Ready, LoggingIntoFacebook and TransitionToGame. The message field holds the network
 * request in flight. Update treats a null message together with a non-null GameSystems
 * selectGamesData as the signal to build the list. Loading a game closes the transition, and once
 * it reports Closed, Update pops to the HUD and restarts GameSystems.
 */
using UnityEngine;
using System.Collections.Generic;

using AppStoreManager;

public class ScreenGameSelect : StructureScreen
{
	#region Public Variables
	
	/// <summary>
	/// States polled by Update. Querying waits for the request and the open transition, Ready is
	/// idle, LoggingIntoFacebook waits for the login result, and TransitionToGame waits for the
	/// transition to close before restarting.
	/// </summary>
	public enum GameSelectState
	{
	Querying,
	Ready,
	LoggingIntoFacebook,
	TransitionToGame
	}
	
	public GameObject TitleText = null;
	public GameObject CreateGameButton = null;
	public GameObject FacebookLoginButton = null;
	public GameObject uiScrollableContent;
	public GameObject HeaderPrefab = null;
	public GameObject PanelPrefab = null;
	#endregion
	
	#region Private Variables
	
	/// <summary>
	/// Guards the Create Game handlers, so repeated Enable/Disable calls add or remove them at most
	/// once.
	/// </summary>
	private bool CreateGameSubscribed = false;
	private bool FacebookLoginSubscribed = false;
	/// <summary>
	/// Request started by QueryGames or by logout; null means no query is pending, which Update
	/// needs both to start a new query and to notice finished parsing.
	/// </summary>
	private NetworkMessage message = null;
	/// <summary>
	/// Clipping camera built by CreateChildren and destroyed in Disable.
	/// </summary>
	private GameObject windowCamera;
	/// <summary>
	/// Header and row objects built by CreateChildren; Disable destroys them and sets the list to
	/// null, and CreateChildren allocates a fresh list.
	/// </summary>
	private List<GameObject> panels = new List<GameObject>();
	private GameSelectState gameSelectState = GameSelectState.Querying;
	static Dictionary<string, int> rt;
	/// <summary>
	/// Tint for an enabled button; disabled buttons are tinted gray instead.
	/// </summary>
	private Color greenColor = new Color(0.5f, 0.7254902f, 0.2784314f);
	
	#endregion

	public static string screenName = "ScreenGameSelect";
	
	#region Public Functions
	
	/// <summary>
	/// Starts a fresh request and puts the screen back into Querying, so Update waits for
	/// message.QueryReady before parsing the result.
	/// </summary>
	public void QueryGames()
	{
	FSDebug.Log("ScreenGameSelect::QueryGames()");

		gameSelectState = GameSelectState.Querying;
		
		message = new NetworkMessage();
		
		// Stays empty unless Facebook authentication has already succeeded, so the server check is
		// keyed on the device ID alone until then.
		string facebookId = string.Empty;
		if (AppStoreManager.Facebook.GetAuthenticationStatus() == AppStoreManager.AuthenticationStatus.Succeeded) {
			facebookId = AppStoreManager.Facebook.GetUniqueId();
		}
		
		// The coroutine runs on GameSystems.Instance rather than on this component, and it fills
		// message, which Update polls.
		GameSystems.Instance.StartCoroutine(NetworkManager.UserCheckIDExists(message, AppStoreManager.AppStoreManager.Instance.GetDeviceUniqueId(), facebookId));
	}
	
	#endregion
	
	#region Private Functions
	
	private void InitialiseElements()
	{
	FSDebug.Log("ScreenGameSelect::InitialiseElements()");

	}
	/// <summary>
	/// Shows the button in green and attaches the click and press handlers once, tracked by
	/// CreateGameSubscribed.
	/// </summary>
	private void EnableCreateGame()
	{
	FSDebug.Log("ScreenGameSelect::EnableCreateGame()");

		if (CreateGameButton != null) {
			CreateGameButton.SetActive(true);
			tk2dSprite CreateGameButtonUISprite = CreateGameButton.transform.GetComponent<tk2dSprite>();
			
			CreateGameButtonUISprite.color = greenColor;
			
			FSDebug.Log("ScreenGameSelect::EnableCreateGame() !CreateGameSubscribed (" + !CreateGameSubscribed + ")");
			if (CreateGameSubscribed == false) {
				tk2dUIItem uiItem = CreateGameButton.GetComponent<tk2dUIItem>();
				uiItem.OnClick += BtnCreateGame_OnClick;
				uiItem.OnUpUIItem += Item_OnUpUIItem;
				uiItem.OnDownUIItem += Item_OnDownUIItem;
				
				CreateGameSubscribed = true;
			}
		}
	}
	
	/// <summary>
	/// Leaves the button visible but gray and detaches its handlers, so clicks do nothing.
	/// </summary>
	private void DisableCreateGame()
	{
	FSDebug.Log("ScreenGameSelect::DisableCreateGame()");

		if (CreateGameButton != null) {
			CreateGameButton.SetActive(true);
			tk2dSprite CreateGameButtonUISprite = CreateGameButton.transform.GetComponent<tk2dSprite>();
			
			CreateGameButtonUISprite.color = Color.gray;
			
			
			FSDebug.Log("ScreenGameSelect::DisableCreateGame() CreateGameSubscribed (" + CreateGameSubscribed + ")");
			if (CreateGameSubscribed == true) {
				tk2dUIItem uiItem = CreateGameButton.GetComponent<tk2dUIItem>();
				uiItem.OnClick -= BtnCreateGame_OnClick;
				uiItem.OnUpUIItem -= Item_OnUpUIItem;
				uiItem.OnDownUIItem -= Item_OnDownUIItem;
				
				CreateGameSubscribed = false;
			}
		}
	}
	
	private void EnableFacebookLogin()
	{
		if (FacebookLoginButton != null) {

			// An ordinal of 3 hides the login button entirely; any other value shows it in green
			// and attaches its handlers once.
			if (AppStoreManager.AppStoreManager.Instance.GetOrdinal() == 3) {
				FacebookLoginButton.SetActive(false);
			}
			else {
				FacebookLoginButton.SetActive(true);
				tk2dSprite FacebookLoginButtonUISprite = FacebookLoginButton.transform.GetComponent<tk2dSprite>();
				
				FacebookLoginButtonUISprite.color = greenColor;
				
				if (FacebookLoginSubscribed == false) {
					tk2dUIItem uiItem = FacebookLoginButton.GetComponent<tk2dUIItem>();
					uiItem.OnClick += BtnFacebookLogin_OnClick;
					uiItem.OnUpUIItem += Item_OnUpUIItem;
					uiItem.OnDownUIItem += Item_OnDownUIItem;
					
					FacebookLoginSubscribed = true;
				}
			}
		}
	}
	
	/// <summary>
	/// Same ordinal rule as EnableFacebookLogin, but the button is shown gray with its handlers
	/// removed.
	/// </summary>
	private void DisableFacebookLogin()
	{
		if (FacebookLoginButton != null) {
			if (AppStoreManager.AppStoreManager.Instance.GetOrdinal() == 3) {
				FacebookLoginButton.SetActive(false);
			}
			else {
				FacebookLoginButton.SetActive(true);
				tk2dSprite FacebookLoginButtonUISprite = FacebookLoginButton.transform.GetComponent<tk2dSprite>();
				
				FacebookLoginButtonUISprite.color = Color.gray;
				
				if (FacebookLoginSubscribed == true) {
					tk2dUIItem uiItem = FacebookLoginButton.GetComponent<tk2dUIItem>();
					uiItem.OnClick -= BtnFacebookLogin_OnClick;
					uiItem.OnUpUIItem -= Item_OnUpUIItem;
					uiItem.OnDownUIItem -= Item_OnDownUIItem;
					
					FacebookLoginSubscribed = false;
				}
			}
		}
	}
	
	private void InitialiseEvents()
	{
	FSDebug.Log("ScreenGameSelect::InitialiseEvents()");

	}
	private void FinaliseEvents()
	{
	FSDebug.Log("ScreenGameSelect::FinaliseEvents()");

		
	}
	#endregion
	
	#region Screen Overrides
	/// <summary>
	/// A cached game list starts the screen in Querying, and Update builds from it as soon as the
	/// transition is open with no pending message. With no cached list the screen starts in Ready,
	/// and Update then calls QueryGames.
	/// </summary>
	public override void Enable()
	{
	FSDebug.Log("ScreenGameSelect::Enable()");

  		gameObject.SetActive(true);
		
		TransitionManager transitionManager = TransitionManager.Instance;
		if (transitionManager != null) {
			transitionManager.Open();
		}

		if(GameSystems.Instance.selectGamesData != null)
		{
			gameSelectState = GameSelectState.Querying;
		}
		else
		{
			gameSelectState = GameSelectState.Ready;
		}
	}
	
	/// <summary>
	/// The null check on panels is needed because a previous Disable leaves the list null until
	/// CreateChildren runs again.
	/// </summary>
	public override void Disable()
	{
	FSDebug.Log("ScreenGameSelect::Disable()");

		FinaliseEvents();
		
		if (windowCamera != null) {
			Destroy(windowCamera);
			windowCamera = null;
		}
		
		if (panels != null) {
			foreach (GameObject element in panels)
			{
				Destroy(element);
			}
			
			panels.Clear();
			panels.TrimExcess();
			panels = null;
		}
		
		message = null;
		
		gameObject.SetActive(false);
	}
	#endregion
	#region Control Callbacks
	/// <summary>
	/// The current full screen is popped before the game state is switched to RaceSelect and the
	/// in-app purchases screen is pushed.
	/// </summary>
	private void BtnCreateGame_OnClick()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		StructureController.Instance.PopFullScreen();
		GameSystems.Instance.eState = GameSystems.GameState.RaceSelect;
		StructureController.Instance.PushFullScreen(ScreenInAppPurchasesMsg.screenName);
		
	}
	
	/// <summary>
	/// Turns off allowReload and grays the button before authenticating, and Update then polls the
	/// login status while in LoggingIntoFacebook.
	/// </summary>
	private void BtnFacebookLogin_OnClick()
	{
		GameSystems.Instance.allowReload = false;
		FSDebug.Log("ScreenGameSelect::BtnFacebookLogin_OnClick() allowReload "+GameSystems.Instance.allowReload);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		DisableFacebookLogin();
		gameSelectState = GameSelectState.LoggingIntoFacebook;
		
		AppStoreManager.Facebook.Authenticate();
	}
	

	
	#region UIItem Delegates
	/// <summary>
	/// Together with Item_OnDownUIItem, keeps the brighten shader on only while an item is held
	/// down.
	/// </summary>
	private void Item_OnUpUIItem(tk2dUIItem uiItem)
	{
		UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
	}
	
	private void Item_OnDownUIItem(tk2dUIItem uiItem)
	{
		UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
	}
	#endregion // UIItem Delegates
	
	/// <summary>
	/// Update calls this only once selectGamesData is non-null, which the row-count arithmetic
	/// below relies on. Create Game is offered only when there are no saved games, and Facebook
	/// login only when not yet authenticated.
	/// </summary>
	private void CreateChildren()
	{
		FSDebug.Log("ScreenGameSelect::CreateChildren()");

		int index = 0;
		float basePosition = 0;
		
		if(uiScrollableContent)
			uiScrollableContent.SetActive(true);
		
		// Check game data!!!!
		if (GameSystems.Instance.selectGamesData != null && GameSystems.Instance.selectGamesData.Count > 0)
		{
			FSDebug.Log("ScreenGameSelect::CreateChildren() disable CreateGameButton");
			DisableCreateGame();
		}
		else
		{
			FSDebug.Log("ScreenGameSelect::CreateChildren() enable CreateGameButton");
			EnableCreateGame();
		}
		
		if (AppStoreManager.Facebook.GetAuthenticationStatus() == AppStoreManager.AuthenticationStatus.Succeeded)
		{
			DisableFacebookLogin();
		}
		else
		{
			EnableFacebookLogin();
		}
		
		// Rows are budgeted 130 units each plus 150 for the header; with 3 games that gives a
		// height of 540 and a starting position of 0.5*540-270 = 0.
		float panelHeight = ((float)GameSystems.Instance.selectGamesData.Count) * 130.0f + 150.0f;
		float startingPosition = 0.5f * panelHeight - 270.0f;

		// Set up the scrollable area size
		BoxCollider contentCollider = uiScrollableContent.GetComponent<BoxCollider>();
		contentCollider.size = new Vector3(contentCollider.size.x, panelHeight, contentCollider.size.z);

		// Finish off setting up the scrollable area and the window
		GameObject uiScrollableWindow = uiScrollableContent.transform.parent.gameObject;
		uiScrollableWindow.GetComponent<UIScrollableWindow>().RefreshWindow();
		
		// Set up the window camera
		BoxCollider windowCollider = uiScrollableWindow.GetComponent<BoxCollider>();
		
		GameObject objUICamera = GameObject.FindWithTag("tk2dCameraUI");
		windowCamera = new GameObject("WindowCamera");
		windowCamera.AddComponent<Camera>();
		windowCamera.AddComponent<tk2dUICamera>();
		tk2dCamera windowTK2DCamera = windowCamera.AddComponent<tk2dCamera>();
		tk2dCamera uiTK2DCamera = objUICamera.GetComponent<tk2dCamera>();
		// Clipping rectangle spans the UI camera's full screen width horizontally, and vertically
		// the window collider's height, centered on the window's y position.
		Vector4 vp = new Vector4(uiTK2DCamera.ScreenExtents.x, uiScrollableWindow.transform.position.y - (windowCollider.size.y * 0.5f), uiTK2DCamera.ScreenExtents.width, windowCollider.size.y);
		windowTK2DCamera.InheritConfig = objUICamera.GetComponent<tk2dCamera>();
		windowCamera.GetComponent<Camera>().clearFlags = CameraClearFlags.Depth;
		// Only objects on the Window layer are drawn by this camera. The depth-only clear and the
		// raised depth draw it over the main UI camera.
		windowCamera.GetComponent<Camera>().cullingMask = 1 << LayerMask.NameToLayer("Window");
		windowCamera.GetComponent<Camera>().depth += 1;
		windowTK2DCamera.viewportClippingEnabled = true;
		windowTK2DCamera.viewportRegion = vp;
		// Remove placeholder items
		foreach(Transform child in uiScrollableContent.transform) {
			// Destroy is deferred to the end of the frame in Unity, so the children can be removed
			// while the transform is still being enumerated.
			Destroy(child.gameObject);
		}
		
		
		panels = new List<GameObject>();
		
		// Add header
		GameObject panel = (GameObject)Instantiate(HeaderPrefab);
		// The header uses index 0, so it sits 175 units above the first row; with a starting
		// position of 0 it lands at 175.
		basePosition = startingPosition + ((float)index) * -120.0f + 175.0f;
		panel.transform.parent = uiScrollableContent.transform;
		panel.transform.position = new Vector3(panel.transform.position.x, panel.transform.position.y + basePosition, panel.transform.position.z);
		// The offset world position is copied into localPosition, which places the object at its
		// prefab coordinates plus the offset relative to the content.
		panel.transform.localPosition = panel.transform.position;
		
		panels.Add(panel);
		
		// Add scrollable list items
		foreach(SelectGameData gameData in GameSystems.Instance.selectGamesData)
		{
			panel = (GameObject)Instantiate(PanelPrefab);
			
			// Position the element
			basePosition = startingPosition + ((float)index) * -120.0f;
			panel.transform.parent = uiScrollableContent.transform;
			panel.transform.position = new Vector3(panel.transform.position.x, panel.transform.position.y + basePosition, panel.transform.position.z);
			panel.transform.localPosition = panel.transform.position;
			
			// The row is named after the game's userId, and BtnLoad_OnClickUIItem reads that name
			// back from the button's parent.
			panel.name = gameData.userId.ToString();

			panels.Add(panel);

			// Populate the fields
			for (int i = 0; i < panel.transform.childCount; i++)
			{			
				GameObject childGO = panel.transform.GetChild(i).gameObject;
				
				switch(childGO.name)
				{
				case "FoodText":
					tk2dTextMesh foodText = childGO.GetComponent<tk2dTextMesh>();
					
					// Thousands grouping, so 12345 shows as 12,345 under a culture that groups
					// with commas.
					foodText.text = string.Format("{0:#,0}", gameData.food);
					
					foodText.Commit();
					break;
				case "MetalText":
					tk2dTextMesh metalText = childGO.GetComponent<tk2dTextMesh>();
					
					metalText.text = string.Format("{0:#,0}", gameData.metal);
					
					metalText.Commit();
					break;
				case "OreText":
					tk2dTextMesh oreText = childGO.GetComponent<tk2dTextMesh>();
					
					oreText.text = string.Format("{0:#,0}", gameData.ore);
					
					oreText.Commit();
					break;
				case "Prestige":
					tk2dTextMesh prestigeText = childGO.GetComponent<tk2dTextMesh>();
					
					prestigeText.text = string.Format("{0:#,0}", gameData.prestige);
					
					prestigeText.Commit();
					break;
				case "Time":
					// Seconds elapsed since the game's last login; for example, a current time of
					// 1000 and a lastLoginTime of 400 gives 600, which is formatted and followed
					// by " ago".
					int timespan = GameSystems.Instance.GetCurrentTime() - gameData.lastLoginTime;
					
					tk2dTextMesh time = childGO.GetComponent<tk2dTextMesh>();
					
					time.text = GameSystems.Instance.FormatTimeStringFromSeconds(timespan, false) + " ago";
					
					time.Commit();
					break;
				case "LoadButton":
					// Don't allow people to load the current game
					if (GameSystems.Instance.playerData == null || gameData.userId != GameSystems.Instance.playerData.userId) {
						childGO.SetActive(true);
						tk2dUIItem loadButton = childGO.GetComponent<tk2dUIItem>();
						loadButton.OnClickUIItem += BtnLoad_OnClickUIItem;
						loadButton.OnUpUIItem += Item_OnUpUIItem;
						loadButton.OnDownUIItem += Item_OnDownUIItem;
					}
					else {
						childGO.SetActive(false);						
					}
					
					break;
				default:
					break;
				}
			}
			
			index++;
		}
	}
	/// <summary>
	/// Stores the chosen userId under forceUserId, issues a logout when a session ID is set, and
	/// pauses the calling thread for 100 ms before loading.
	/// </summary>
	private void BtnLoad_OnClickUIItem(tk2dUIItem uiItem)
	{	
		GameObject gObj = uiItem.transform.parent.gameObject;
				
		PlayerPrefs.SetString("forceUserId", gObj.name);

		if (GameSystems.Instance.phpSessionID != null && !GameSystems.Instance.phpSessionID.Equals(string.Empty)) {
			message = new NetworkMessage();
			FSDebug.Log("ScreenGameSelect::BtnLoad_OnClickUIItem() BEFORE LOGOUT");
			GameSystems.Instance.StartCoroutine(NetworkManager.UserLogout(message));
			FSDebug.Log("ScreenGameSelect::BtnLoad_OnClickUIItem() AFTER LOGOUT");
			System.Threading.Thread.Sleep(100);
			FSDebug.Log("ScreenGameSelect::BtnLoad_OnClickUIItem() AFTER SLEEP");
		}

		LoadGame(gObj.name);
	}
	/// <summary>
	/// Closes the transition, hides the buttons and list, and sets TransitionToGame; Update
	/// finishes the load when the transition reports Closed.
	/// </summary>
	private void LoadGame(string loginId)
	{
	FSDebug.Log("ScreenGameSelect::LoadGame() "+loginId);

		TransitionManager transitionManager = TransitionManager.Instance;
		if (transitionManager != null)
		{
			transitionManager.Close();
		}
		
		if(CreateGameButton != null)
		{
			CreateGameButton.SetActive(false);
		}
		
		if(FacebookLoginButton != null)
		{
			FacebookLoginButton.SetActive(false);
		}
		
		if(uiScrollableContent)
			uiScrollableContent.SetActive(false);

		gameSelectState = GameSelectState.TransitionToGame;
	}
	#endregion // Control Callbacks
	
	#region State Transitions
	/// <summary>
	/// Resets the reload flags and clears the cached list, so QueryGames starts a fresh query and
	/// the list is rebuilt from the server's reply.
	/// </summary>
	protected void TransitionToReady()
	{
	FSDebug.Log("ScreenGameSelect::TransitionToReady()");

		if (AppStoreManager.Facebook.GetAuthenticationStatus() == AppStoreManager.AuthenticationStatus.Succeeded)
		{
			DisableFacebookLogin();
		}
		else
		{
			EnableFacebookLogin();
		}
		
		GameSystems.Instance.reloadPending = false;
		GameSystems.Instance.allowReload = true;
		GameSystems.Instance.selectGamesData = null;
		
		QueryGames();
	}
	#endregion // State Transitions
	
	#region Unity
	
	public void Update()
	 {
		// If we've moved to the ready state and are not querying for games
		if (gameSelectState == GameSelectState.Ready && message == null && GameSystems.Instance.selectGamesData == null)
		{
			FSDebug.Log("gameSelectState == GameSelectState.Ready && message == null && GameSystems.Instance.selectGamesData == null");
			QueryGames();
		}

		// Check for query complete
		if (gameSelectState == GameSelectState.Querying && TransitionManager.Instance.state == TransitionManager.TransitionState.Open)
		{
			FSDebug.Log("gameSelectState == GameSelectState.Querying && TransitionManager.Instance.state == TransitionManager.TransitionState.Open");
			// If query is complete
			if (message != null && message.QueryReady == true)
			{
				//  Parse load game data
				FSDebug.Log("ScreenGameSelect::Update() PARSE DATA");
				// Parsing runs only after the transition is open; clearing message lets the next
				// check build the list once selectGamesData is set.
				NetworkManager.ParseJSONSelectGames(message.ResponseJson["SelectGamesData"]);
				message = null;
			}
			// Wait for data to have been parsed
			if (message == null && GameSystems.Instance.selectGamesData != null)
			{
				// Create children
				FSDebug.Log("ScreenGameSelect::Update() CREATECHILDREN");
				CreateChildren();
				
				// Ready with a non-null list keeps the first check in Update from querying again.
				gameSelectState = GameSelectState.Ready;
			}	
		}
		
		// Check for Successful Facebook Login
		if (gameSelectState == GameSelectState.LoggingIntoFacebook && AppStoreManager.Facebook.GetAuthenticationStatus() != AuthenticationStatus.NotStarted)
		{
			FSDebug.Log("gameSelectState == GameSelectState.LoggingIntoFacebook "+AppStoreManager.Facebook.GetAuthenticationStatus().ToString());
			
			// Login successful
			if (AppStoreManager.Facebook.GetAuthenticationStatus() == AuthenticationStatus.Succeeded)
			{
				FSDebug.Log("LoggingIntoFacebook = Succeeded");
				// Records the successful Facebook login in PlayerPrefs before requerying with the
				// new Facebook ID.
				PlayerPrefs.SetInt("FBLogin", 1);
				
				TransitionToReady();
			}
			// Login failed
			else
			{
				FSDebug.Log("LoggingIntoFacebook = Failed");
				// On failure the screen returns to Ready and shows an error dialog whose confirm
				// callback is TransitionToReady, which triggers a fresh query.
				gameSelectState = GameSelectState.Ready;
				StructureController.Instance.PushScreen(ScreenConfirmEnterShop.screenName);
				
				GameObject screen = StructureController.Instance.GetCurrentScreen();
				ScreenConfirmEnterShop confirm = screen.GetComponent<ScreenConfirmEnterShop>();
				
				confirm.InitialiseElements(
					"Error",
					"This game could not login to your current Facebook account.",
					"Okay",
					TransitionToReady,
					gameObject,
					true
				);
			}
		}
		
		// Runs on every frame that the transition stays Closed while in this state.
		if (gameSelectState == GameSelectState.TransitionToGame && TransitionManager.Instance.state == TransitionManager.TransitionState.Closed)
		{
			StructureController.Instance.PopToHUD();
			GameSystems.Instance.Restart();
		}
	}
	#endregion
}

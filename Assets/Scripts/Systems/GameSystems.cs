/*
 * Runs the game's top-level state machine as a singleton that persists across the scene reloads it
 * triggers. Each Update advances eState through version check, sign-in, account lookup, static and
 * player data loading, build mode, battle loading, and battle or replay. Most steps share the
 * single web slot: null means start a request, and a ready query means parse it and move on.
 * Switching modes saves a pending state, reloads the scene, and resumes from the Transition state.
 * Conflict-phase polling, the server clock, the inactivity timeout, error dialogs and local
 * notifications run beside the state machine.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using SimpleJSON;

/// <summary>
/// Reached through Singleton&lt;GameSystems&gt;.Instance; the other managers read playerData,
/// gameData and the clock from here.
/// </summary>
public class GameSystems : Singleton<GameSystems>
{
    #region Properties

    public string version { get; set; }
    public UIHUD uiHud { get; set; }
    public UIBattleHUD uiBattleHud { get; set; }
    public UIBuildingSelectedHUD uiBuildingSelectedHud { get; set; }
    public UIScreenButton uiScreenButton { get; set; }
    public UIBuildingCreate uiBuildingCreate { get; set; }
    
    /// <summary>
    /// Server clock in seconds as of the last sync; GetCurrentTime adds local elapsed time to it.
    /// </summary>
    public int serverTimeInSeconds { get; set; }
    public float orePerMinCost { get; set; }
    /// <summary>
    /// Build mode reads BuildingManager input only while this is not UserInterface; the HUD press
    /// and release handlers switch it.
    /// </summary>
    public FallingSkies.Constants.InputMode inputMode { get; set; }

    /// <summary>
    /// Update handles exactly one of these per frame; the Transition state waits out a scene reload
    /// before adopting eStatePending.
    /// </summary>
    public enum GameState
    {
        None = 0,
        CheckVersion,
        PlayerLoadData,
        BuildLoadData,
        Build,
        BattleLoadData,
        Battle,
        Transition,
        RaceSelect,
        AuthenticateUser,
        AuthenticateUserWait,
        QueryDBForUser,
        Error,
        NewVersionRequiredPrepare,
        NewVersionRequiredWaitForInput,
        UnderAttack,
    }

    // UIBuildingSelectedHUD's name for TutorialManager's base camp upgrade stage.
    public enum TutorialStages { BETTER_BIRDS = (int)TutorialManager.ETutorialStage.BaseCampUpgrade }

    public GameState eState { get; set; }
    /// <summary>
    /// State to adopt after the next scene reload. While it is anything but None, the Transition
    /// and ReturnFromSleep methods do nothing, so only one mode switch can be queued at a time.
    /// </summary>
    public GameState eStatePending { get; private set; }
    public PlayerData playerData { get; set; }
    public GameData gameData { get; set; }
    /// <summary>
    /// Set with the other attack arguments in TransitionToAttackMode; it picks the replay branch of
    /// BattleLoadData and is copied onto the new BattleManager.
    /// </summary>
    public bool isReplay { get; private set; }
    public ReplayData replayData { get; set; }
    
    public int globalConflictEndTime{ get; private set; } // optimisation

    /// <summary>
    /// True while the current global conflict still has at least a full battle phase left before
    /// its end time; it decides which phase notification is scheduled and when Update refreshes
    /// conflict data.
    /// </summary>
    public bool isPreparationPhase { get; private set; }

    public bool isSinglePlayerCampaign { get; private set; }

    //Tutorial
    public TutorialManager tutorialManager { get; set; }

    /// <summary>
    /// The error shown by DisplayErrorDialog; while it is not None, the next build transition
    /// re-queries the account, and OnLevelWasLoaded clears it after a reload.
    /// </summary>
    private FallingSkies.Constants.EErrorType eCurrentErrorType;
    /// <summary>
    /// Last error cleared by OnLevelWasLoaded; DisplayErrorDialog reads it to tell whether a
    /// ServerSync error repeats one from before the reload.
    /// </summary>
    private FallingSkies.Constants.EErrorType ePrevErrorType;
    /// <summary>
    /// Time.time of the first ServerSync error in the current run of repeats, and the number of
    /// repeats in that run.
    /// </summary>
    private float firstSyncErrorTime;
    private int syncErrorCount;
    
    private UIScreenVignette uiScreenVignette { get; set; }

    /// <summary>
    /// When false, an app resume does not reload at once; reloadPending records it, and Update runs
    /// the reload once this turns true.
    /// </summary>
    public bool allowReload { get; set; }

	#endregion

    #region Private Member Variables

    /// <summary>
    /// Shared request slot for the state machine: a state that finds it null creates a request, and
    /// the state that consumes the reply sets it back to null so the next state starts its own.
    /// </summary>
    private Web web;
    /// <summary>
    /// Requests started by Update when a conflict phase ends; each is read and nulled on the frame
    /// its query becomes ready.
    /// </summary>
    private Web conflictWeb;
    private Web conflictPreviousWeb;
    public System.Random rand;
	public string phpSessionID;
    
    private String serverVersion;
    /// <summary>
    /// Seconds since serverTimeInSeconds was last set, advanced every Update and reset whenever a
    /// server time arrives.
    /// </summary>
    private float timeSinceServerTime;

    /// <summary>
    /// Attack arguments from TransitionToAttackMode, used by OnBattleLoadDataEnter after the scene
    /// reload.
    /// </summary>
    private int oreToSpendOnAttack;
    private int battleId;
    private GameObject loadingIcon;

    /// <summary>
    /// Snapshot of the player's own base taken in build mode before an attack, because the battle
    /// scene's BuildingManager holds the opponent's base instead.
    /// </summary>
    private int playerFoodCapacityForBattle;
    private int playerMetalCapacityForBattle;
    private float playerTotalFoodPerMinuteForBattle;
    private int playerBaseCampLevel;

    /// <summary>
    /// Seconds left before the UnderAttack state gives up waiting and reloads player data anyway.
    /// </summary>
    private float underAttackQueryTimer;

    /// <summary>
    /// Two-frame handshake flag: the first ready frame of a load parses data and instantiates
    /// managers and sets it; the next frame builds the world and clears it.
    /// </summary>
    private bool buildingManagerReady;
    /// <summary>
    /// Result of OnBattleLoadDataExit, kept for the second frame of the battle load handshake.
    /// </summary>
    private bool noBattleLoadDataError;
    /// <summary>
    /// Seconds without any touch; InactivityTimerUpdate raises a timeout error at 300.
    /// </summary>
    private float inactivityTimer;
    private bool reloadPending;
    
    #endregion    
	
    #region Initialisation

    /// <summary>
    /// Marks the singleton to survive the LoadLevel calls every mode switch makes, so its state and
    /// pending state carry across scenes.
    /// </summary>
    void Awake()
    {
        GameSystems instance = Singleton<GameSystems>.Instance;

        instance.version = "1.1.3"; // Use 4 digits for patch releases e.g. 0.10.2.1, use x for build
        
        DontDestroyOnLoad(instance);

        allowReload = true;
        Application.targetFrameRate = 30;
    }

    /// <summary>
    /// Reconnects to the UI of the scene just loaded: it takes the first HUD component of each type
    /// under the UIRoot-tagged object, including inactive ones, and rewires their press handlers.
    /// Removing handlers before adding them keeps one subscription per element if this runs twice
    /// against the same UI.
    /// </summary>
    void Initialise()
    {
        GameObject root = GameObject.FindWithTag("UIRoot");
        uiHud = root.GetComponentsInChildren<UIHUD>(true)[0];
        uiBattleHud = root.GetComponentsInChildren<UIBattleHUD>(true)[0];
        uiScreenButton = root.GetComponentsInChildren<UIScreenButton>(true)[0];
        uiBuildingSelectedHud = root.GetComponentsInChildren<UIBuildingSelectedHUD>(true)[0]; ;
        uiBuildingCreate = root.GetComponentsInChildren<UIBuildingCreate>(true)[0];

        Singleton<GameSystems>.Instance.inputMode = FallingSkies.Constants.InputMode.Default;
        
        FinaliseEvents();
        InitialiseEvents();
        
        eCurrentErrorType = FallingSkies.Constants.EErrorType.None;
        rand = new System.Random();
        // The audio prefab follows the state being loaded into: battle audio after an attack
        // transition, build audio otherwise, including the first start when no state is pending.
        if (AudioManager.Instance == null)
        {
            if (eStatePending == GameState.BattleLoadData)
            {
                Instantiate(Resources.Load("Prefabs/AudioManagerBattle") as GameObject);
            }
            else
            {
                Instantiate(Resources.Load("Prefabs/AudioManagerBuild") as GameObject);
            }
        }

        // OnLevelWasLoaded removes this subscription before calling here again, so each scene has
        // one handler.
        NotificationManager.Instance.LocalNotificationsCancelled += AddLocalNotifications;
    }

    /// <summary>
    /// Runs after each scene reload triggered by the transition methods; when an error caused the
    /// reload, it drops the old request and tutorial and moves the error into ePrevErrorType so
    /// repeated sync errors can be counted.
    /// </summary>
    private void OnLevelWasLoaded(int level)
    {
        NotificationManager.Instance.LocalNotificationsCancelled -= AddLocalNotifications;

        if (eCurrentErrorType != FallingSkies.Constants.EErrorType.None)
        {
    		web = null;
            if (tutorialManager != null)
            {
                tutorialManager.enabled = false;
                Destroy(tutorialManager);
                tutorialManager = null;
            }

            ePrevErrorType = eCurrentErrorType;
            eCurrentErrorType = FallingSkies.Constants.EErrorType.None;
        }

        Initialise();   
    
    
    }

    #endregion

    #region Anti-sleep & clean shutdown
    /// <summary>
    /// A resume with reloads allowed restarts from the version check after a short delay; with
    /// reloads blocked, any pause change is deferred through reloadPending.
    /// </summary>
    void OnApplicationPause( bool pauseStatus )
    {
        if( allowReload )
        {
            if( !pauseStatus )
            {
                Invoke( "ReturnFromSleep", 0.25f );
            }
        }
        else
        {
            reloadPending = true;
        }
    }
    
    /// <summary>
    /// Starts a logout request and keeps the coroutine alive for one second after starting it.
    /// </summary>
    IEnumerator OnApplicationQuit()
    {
        Web logout = new Web();
        StartCoroutine( logout.UserLogout() );
        yield return new WaitForSeconds( 1.0f );
    }
    #endregion

    #region Input Events
    /// <summary>
    /// Called on press of any HUD element: it hides the screen button and resets the camera, and
    /// Update stops passing input to BuildingManager while this mode is set.
    /// </summary>
    public void EnableUIInputMode()
    {
        Singleton<GameSystems>.Instance.inputMode = FallingSkies.Constants.InputMode.UserInterface;
        uiScreenButton.gameObject.SetActive( false );
        Singleton<CameraTopDown>.Instance.Reset();
        
    }
    /// <summary>
    /// Called on release; it leaves UI mode on while a structure screen is the current screen, so
    /// the map stays locked under those screens.
    /// </summary>
    public void DisableUIInputMode()
    {
        GameObject pScreen = StructureController.Instance.GetCurrentScreen();
        if ( pScreen != null)
		{
            if( pScreen.tag == ("StructureScreen") || pScreen.tag == ("StructureScreenResources") )
			{
				return;		
			}
		}
        Singleton<GameSystems>.Instance.inputMode = FallingSkies.Constants.InputMode.Default;
        uiScreenButton.gameObject.SetActive(true);
        
    }
    
    /// <summary>
    /// Hooked only to the main HUD, so pressing its buttons also ends any building input in
    /// progress.
    /// </summary>
    public void StopBuildingManagerInput()
    {
        if ( BuildingManager.Instance )
        {
            BuildingManager.Instance.StopInput();
        }
    }
    #endregion


    #region Initialise/Finalise Events

    /// <summary>
    /// Hooks every tk2dUIItem under each HUD so presses enter UI input mode and releases leave it;
    /// null HUD references are skipped.
    /// </summary>
    private void InitialiseEvents()
    {
        if( uiHud )
        {
            tk2dUIItem[] uiItems = uiHud.GetComponentsInChildren<tk2dUIItem>(true);
            foreach( tk2dUIItem element in uiItems )
            {
                element.OnDown += EnableUIInputMode;
                element.OnDown += StopBuildingManagerInput;
                element.OnRelease += DisableUIInputMode;
            }
        }
        
        if( uiBattleHud )
        {
            tk2dUIItem[] uiItems = uiBattleHud.GetComponentsInChildren<tk2dUIItem>(true);
            foreach( tk2dUIItem element in uiItems )
            {
                element.OnDown += EnableUIInputMode;
                element.OnRelease += DisableUIInputMode;
            }
        }
        
        if( uiBuildingSelectedHud )
        {
            tk2dUIItem[] uiItems = uiBuildingSelectedHud.GetComponentsInChildren<tk2dUIItem>(true);
            foreach( tk2dUIItem element in uiItems )
            {
                element.OnDown += EnableUIInputMode;
                element.OnRelease += DisableUIInputMode;
            }
        }

        if( uiBuildingCreate )
        {
            tk2dUIItem[] uiItems = uiBuildingCreate.GetComponentsInChildren<tk2dUIItem>(true);
            foreach( tk2dUIItem element in uiItems )
            {
                element.OnDown += EnableUIInputMode;
                element.OnRelease += DisableUIInputMode;
            }

        }
        
    }

    /// <summary>
    /// Removes the same handlers InitialiseEvents adds, including the extra one on the main HUD; it
    /// is called first in Initialise so repeated calls on the same UI do not stack handlers.
    /// </summary>
    void FinaliseEvents()
    {
        if( uiBuildingCreate )
        {
            tk2dUIItem[] uiItems = uiBuildingCreate.GetComponentsInChildren<tk2dUIItem>(true);
            foreach( tk2dUIItem element in uiItems )
            {
                element.OnDown -= EnableUIInputMode;
                element.OnRelease -= DisableUIInputMode;
            }
        }
        
        if( uiBuildingSelectedHud )
        {
            tk2dUIItem[] uiItems = uiBuildingSelectedHud.GetComponentsInChildren<tk2dUIItem>(true);
            foreach( tk2dUIItem element in uiItems )
            {
                element.OnDown -= EnableUIInputMode;
                element.OnRelease -= DisableUIInputMode;
            }
        }
        
        if( uiBattleHud )
        {
            tk2dUIItem[] uiItems = uiBattleHud.GetComponentsInChildren<tk2dUIItem>(true);
            foreach( tk2dUIItem element in uiItems )
            {
                element.OnDown -= EnableUIInputMode;
                element.OnRelease -= DisableUIInputMode;
            }
        }

        if( uiHud )
        {
            tk2dUIItem[] uiItems = uiHud.GetComponentsInChildren<tk2dUIItem>(true);
            foreach( tk2dUIItem element in uiItems )
            {
                element.OnDown -= EnableUIInputMode;
                element.OnDown -= StopBuildingManagerInput;
                element.OnRelease -= DisableUIInputMode;
            }
        }
    }

#endregion

    #region Update

    /// <summary>
    /// First start: the version check begins only when no earlier state exists, and fresh data
    /// holders are created if none were assigned.
    /// </summary>
    private void Start()
    {
        Initialise();

        if (playerData == null)
        {
            playerData = new PlayerData();
        }
        if (gameData == null)
        {
            gameData = new GameData();
        }
        if (eState == GameState.None)
        {
            eState = GameState.CheckVersion;
        }
    }

    /// <summary>
    /// Returns the production multiplier the global conflict grants for a resource. The stored end
    /// time is pushed forward by whole cycles until it lies in the future; the boost applies only
    /// inside the battle phase, only for food and metal, and only while the player's side holds at
    /// least as much of that resource as the other side.
    /// </summary>
    public float GetResourceGlobalConflictBoostModifier(FallingSkies.Constants.ResourceType resourceType)
    {
        float modifier = 1.0f;
        int now = GetCurrentTime();
        int endTime = playerData.conflictData.endTime;
        // Each step adds one full cycle of preparation plus battle. Example: preparation 3600 and
        // battle 1800 with end time 1000 and now 6000 gives 1000 + 5400 = 6400, leaving 400
        // seconds, so the battle phase applies.
        while(now >= endTime)
        {
            endTime += gameData.conflictTimes[(int)GameData.ConflictPhase.Preparation] + gameData.conflictTimes[(int)GameData.ConflictPhase.Battle];
        }
        int conflictTimeLeft = endTime - now;
        if(conflictTimeLeft <= gameData.conflictTimes[(int)GameData.ConflictPhase.Battle])
        {
            int boostLevel = 0;

            if (resourceType == FallingSkies.Constants.ResourceType.Food || resourceType == FallingSkies.Constants.ResourceType.Metal)
            {
                boostLevel = playerData.aGlobalContributionLevel[(int)resourceType];
            }

            if (boostLevel > 0)
            {
                int alienResource = 0, humanResource = 0;
                if(resourceType == FallingSkies.Constants.ResourceType.Food)
                {
                    alienResource = playerData.conflictData.alienFood;
                    humanResource = playerData.conflictData.humanFood;
                }
                else if(resourceType == FallingSkies.Constants.ResourceType.Metal)
                {
                    alienResource = playerData.conflictData.alienMetal;
                    humanResource = playerData.conflictData.humanMetal;
                }

                if(playerData.allegiance == FallingSkies.Constants.Allegiance.Alien)
                {
                    if(alienResource >= humanResource)
                    {
                        // Five percent per contribution level: level 3 gives 1.0 + 3 * 0.05 =
                        // 1.15, and a tie between the sides still counts.
                        modifier = 1.0f + ((float)boostLevel * 0.05f);
                    }
                }
                else
                {
                    if(humanResource >= alienResource)
                    {
                        modifier = 1.0f + ((float)boostLevel * 0.05f);
                    }
                }
            }
        }
        return modifier;
    }

    /// <summary>
    /// Maps a screen y into a z depth by where y sits between the isometric y of grid cell (0,0)
    /// and the far grid corner. The lower corner gives 10 and the far corner gives 49.5, with a
    /// linear spread between them.
    /// </summary>
    public static float GetSpriteDepthZFromY(float y)
    {
        GridManager grid = Singleton<GridManager>.Instance;

        // Get the y-range in isometric space
        float minimumY = grid.CartesianToIsometric(grid.GridCoordToCartesian(new GridManager.GridCoord(0,0))).y;
        float maximumY = grid.CartesianToIsometric(grid.GridCoordToCartesian(new GridManager.GridCoord(grid.gridWidth, grid.gridHeight))).y;

        float range = maximumY - minimumY;

        // Calculate the normalized position
        float normalisedPosition = (y - minimumY) / range;

        // Normalized position defines where we lie in the y-range in isometric space
        // Lerp that in the sprite z range
        float z = 10.0f + (normalisedPosition * 39.5f);  

        return z;
    }

    /// <summary>
    /// Same mapping as GetSpriteDepthZFromY, but spread over 50 to 60, so for y inside the grid the
    /// ground depths never fall inside the 10 to 49.5 sprite range.
    /// </summary>
    public static float GetGroundDepthZFromY(float y)
    {
        GridManager grid = Singleton<GridManager>.Instance;

        // Get the y-range in isometric space
        float minimumY = grid.CartesianToIsometric(grid.GridCoordToCartesian(new GridManager.GridCoord(0,0))).y;
        float maximumY = grid.CartesianToIsometric(grid.GridCoordToCartesian(new GridManager.GridCoord(grid.gridWidth, grid.gridHeight))).y;

        float range = maximumY - minimumY;

        // Calculate the normalized position
        float normalisedPosition = (y - minimumY) / range;

        // Normalized position defines where we lie in the y-range in isometric space
        // Lerp that in the sprite z range
        float z = 50.0f + (normalisedPosition * 10.0f);          

        return z;
    }

    /// <summary>
    /// Shows the two largest non-zero units, after rounding the input to whole seconds. Examples:
    /// 90061 gives "1d 1h", 3600 gives "1h", 125 gives "2m 5s", and 0 gives "0s". includeZeroValue
    /// only matters in the minutes case: 120 shows "2m 0s" by default and "2m" when it is false.
    /// </summary>
    public string FormatTimeStringFromSeconds(float totalSeconds, bool includeZeroValue = true)
    {
        string result;
        int days, hours, minutes, seconds;
        int iTotalSeconds = (int)Mathf.Round(totalSeconds);

        days = iTotalSeconds / 86400;
        iTotalSeconds -= (days*86400);

        hours = iTotalSeconds / 3600;
        iTotalSeconds -= (hours*3600);

        minutes = iTotalSeconds / 60;
        iTotalSeconds -= (minutes*60);
        
        seconds = iTotalSeconds;
        
        if (days > 0)
        {
            if (hours > 0)
            {
                result = string.Format ("{0}d {1}h", days, hours);
            }
            else
            {
                result = string.Format ("{0}d", days);
            }
        }
        else if (hours > 0)
        {
            if (minutes > 0)
            {
                result = string.Format ("{0}h {1}m", hours, minutes);
            }
            else
            {
                result = string.Format ("{0}h", hours);
            }
        }
        else if (minutes > 0)
        {
            if (seconds > 0 || includeZeroValue)
            {
                result = string.Format ("{0}m {1}s", minutes, seconds);
            }
            else
            {
                result = string.Format ("{0}m", minutes, seconds);
            }
        }
        else
        {
            result = string.Format ("{0}s", seconds);
        }

        return result;
    }

	/// <summary>
	/// Each frame first advances the local clock and any deferred reload, then the conflict polling
	/// and any finished conflict replies, then the branch for the current state. Camera input and
	/// the inactivity timer run every frame in every state.
	/// </summary>
	void Update()
    {
        timeSinceServerTime += Time.deltaTime;

        if( reloadPending && allowReload )
        {
            Invoke( "ReturnFromSleep", 0.25f );
            reloadPending = false;
        }

        // A positive end time means no conflict refresh is in flight. A refresh starts when a
        // preparation phase crosses into its battle window or the end time passes. Setting the
        // time to 0 stops further refreshes until the conflict state reply sets it again.
        if(globalConflictEndTime > 0)
        {
            bool updateConflictData = false;
            if(isPreparationPhase && (globalConflictEndTime - GetCurrentTime() < gameData.conflictTimes[(int)GameData.ConflictPhase.Battle]))
            {
                updateConflictData = true;
            }
            else if(globalConflictEndTime - GetCurrentTime() < 0)
            {
                updateConflictData = true;
            }

            if(updateConflictData)
            {
                Web server = new Web();
                StartCoroutine(server.ConflictGetUserInfo());

                conflictWeb = new Web();
                StartCoroutine(conflictWeb.ConflictGetCurrentState());

                conflictPreviousWeb = new Web();
                StartCoroutine(conflictPreviousWeb.ConflictGetPreviousState());

                globalConflictEndTime = 0;
            }
        }

        // Same phase rule as OnPlayerLoadDataExit. When a new preparation phase begins, food and
        // metal contribution levels are reset, and the ore level is moved into index 3 before its
        // own slot is cleared.
        if(conflictWeb != null && conflictWeb.queryReady)
        {
            Web.ParseJSONConflictStateData(out playerData.conflictData, conflictWeb.json["value"]);
            if(playerData.conflictData.endTime - GetCurrentTime() < gameData.conflictTimes[(int)GameData.ConflictPhase.Battle])
            {
                isPreparationPhase = false;
            }
            else
            {
                playerData.aGlobalContributionLevel[(int)FallingSkies.Constants.ResourceType.Food] = 0;
                playerData.aGlobalContributionLevel[(int)FallingSkies.Constants.ResourceType.Metal] = 0;
                playerData.aGlobalContributionLevel[3] = playerData.aGlobalContributionLevel[(int)FallingSkies.Constants.ResourceType.Ore];
                playerData.aGlobalContributionLevel[(int)FallingSkies.Constants.ResourceType.Ore] = 0;
                isPreparationPhase = true;
            }
			
			globalConflictEndTime = playerData.conflictData.endTime;
            conflictWeb = null;
        }

        if(conflictPreviousWeb != null && conflictPreviousWeb.queryReady)
        {
            Web.ParseJSONConflictPreviousStateData(out playerData.previousConflictVictor, conflictPreviousWeb.json["value"]);
            conflictPreviousWeb = null;
        }

        // While an error dialog is shown, the state machine does nothing; the dialog's confirm
        // callback leaves this state.
        if (eState == GameState.Error)
        {
        }
        else if (eState == GameState.CheckVersion)
        {
            // Wait on web object create
            if (web == null)
            {
                web = new Web();
                StartCoroutine(web.GetVersion());
            }
            else if ((web.queryReady) && (web.json != null))
            {
                // The server version is compared as a string: one at or below the local version
                // goes on to sign-in, and a higher one shows the update screen.
                serverVersion = (string)web.json["Version"];

                StartCoroutine(GameManager.Instance.CreateBusinessAnalyticsManager(serverVersion));

                if (String.Compare(serverVersion, version) <= 0)
                {
                    eState = GameState.AuthenticateUser;
                }
                else
                {
                    eState = GameState.NewVersionRequiredPrepare;
                }  

                web = null;
            }
        }
        else if (eState == GameState.NewVersionRequiredPrepare)
        {
            // Pushes the update screen once and hands it GoToAppOrPlayStore as the button action;
            // the next state then waits with no further work.
            StructureController.Instance.PushFullScreen(ScreenUpdateAvailable.screenName);
            GameObject newVersionScreenObject = StructureController.Instance.GetCurrentScreen();
            ScreenUpdateAvailable newVersionScreen = newVersionScreenObject.GetComponent<ScreenUpdateAvailable>();
            newVersionScreen.InitialiseElements(GoToAppOrPlayStore);

            eState = GameState.NewVersionRequiredWaitForInput;
        }
        else if (eState == GameState.NewVersionRequiredWaitForInput)
        {
            // do nothing, wait until user presses button.
        }
        else if (eState == GameState.AuthenticateUser)
        {
            // Starts authentication only if it has not been tried yet, and then always waits for
            // the result in the next state.
            GameCenterManager gcManager = GameCenterManager.Instance;
            if (gcManager.authenticationStatus == GameCenterManager.AuthenticationStatus.NotYetAuthenticated)
            {
                gcManager.Authenticate();
            }
            eState = GameState.AuthenticateUserWait;
        }
        else if (eState == GameState.AuthenticateUserWait)
        {
            if (GameCenterManager.Instance.UserAuthenticated())
            {
                eState = GameState.QueryDBForUser;
            }
        }
        else if (eState == GameState.QueryDBForUser)
        {
            // Looks the account up by device identifier plus a Play Games player id, which stays
            // empty when no local player info is available.
            if (web == null)
            {
                web = new Web();

                string playGamesId = string.Empty;
                GPGPlayerInfo playerInfo = PlayGameServices.getLocalPlayerInfo();
                if (playerInfo != null && playerInfo.playerId != null)
                {
                    playGamesId = playerInfo.playerId;
                }

                StartCoroutine(web.UserCheckIDExists(SystemInfo.deviceUniqueIdentifier, string.Empty, playGamesId));
            }
            else if ((web.queryReady) && (web.json != null))
            {
                // A "TRUE" reply means the account exists and its data can be loaded. Any other
                // reply starts a new player at the allegiance choice, with build music loaded
                // first because no build data load will create it.
                if (string.Compare((string)web.json["value"], "TRUE") == 0)
                {
                    eState = GameState.BuildLoadData;
                }
                else
                {
                    //Load Build Audio Manager to Play Music.
                    if (AudioManager.Instance == null)
                    {
                        Instantiate(Resources.Load("Prefabs/AudioManagerBuild") as GameObject);
                    }
                    eState = GameState.RaceSelect;
					StructureController.Instance.PushFullScreen(ScreenInAppPurchasesMsg.screenName);
                }

                web = null;
            }
        }
        else if (eState == GameState.RaceSelect)
        {
            // Wait until user has picked their side
        }

        else if (eState == GameState.BuildLoadData)
        {
            // The first frame starts the static data request. When it is ready,
            // OnBuildLoadDataExit parses it and clears web, and the player data request starts at
            // once.
            if (web == null) OnBuildLoadDataEnter();   
            else if ((web.queryReady) && (web.json != null))
            {
                OnBuildLoadDataExit();
                OnPlayerLoadDataEnter();
                eState = GameState.PlayerLoadData;
                  
            }
        }
        else if (eState == GameState.PlayerLoadData)
        {
            // Two frames after the reply arrives. The first parses player data and instantiates
            // the allegiance-specific managers. The second, with buildingManagerReady set, builds
            // the base, fills the training queues and chooses between the under-attack screen and
            // build mode.
            if (web == null) OnPlayerLoadDataEnter();  
            else if ((web.queryReady) && (web.json != null))
            {
                if (!buildingManagerReady)
                {
                    OnPlayerLoadDataExit();
                }
                else
                {
                    buildingManagerReady = false;
                    BuildingManager.Instance.CreateBuildings(web.json["BaseData"], playerData.allegiance);
                    
                    // unit training queue
                    List<Building> barracks = BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.Barracks);
                    int barracksCount = barracks.Count;
                    if (barracksCount > 0)
                    {
                        // One queue per barracks, matched by grid cell index. Each queue is sized
                        // to hold one slot per unit archetype before the server's queue data is
                        // parsed into it.
                        playerData.unitTrainingQueues = new PlayerData.TrainingQueue[barracksCount];
                        for (int i = 0; i < barracksCount; i++)
                        {
                            BuildingBarracks barrack = (BuildingBarracks)barracks[i];
                            PlayerData.TrainingQueue queueData = playerData.unitTrainingQueues[i];

                            queueData.barracksCellIndex = barrack.gridCellIndex;
                            queueData.unitTrainingDataList = new PlayerData.TrainingQueue.TrainingData[(int)ActorManager.Archetype.UnitCount];
                            
                            for (int j = 0; j < (int)ActorManager.Archetype.UnitCount; j++)
                            {
                                // Every slot starts with archetype UnitCount, zero units and the
                                // current server time. The finished entry is written back into the
                                // array.
                                PlayerData.TrainingQueue.TrainingData trainingData = queueData.unitTrainingDataList[j];
                                trainingData.unitArchetype = ActorManager.Archetype.UnitCount;
                                trainingData.unitTrainingCount = 0;
                                trainingData.unitTrainingTimeInSeconds = GameSystems.Instance.serverTimeInSeconds;
                                queueData.unitTrainingDataList[j] = trainingData;
                            }

                            playerData.unitTrainingQueues[i] = queueData;
                            Web.ParseJSONUnitTrainingQueue(playerData.unitTrainingQueues[i], web.json["UnitTrainingQueue"]);
                        }
                    }

                    TransitionManager.Instance.Open();

                    int currentTime = GetCurrentTime();

                    int attackTimeBuffer = currentTime - playerData.attackTime;
                    int scoutTimeBuffer = currentTime - playerData.scoutTime;

                    // The base counts as under attack for 180 seconds after an attack and 30
                    // seconds after a scout. Example: an attack 100 seconds ago gives a buffer of
                    // 100, which is under 180, so the under-attack screen is shown and rechecked
                    // for up to 10 seconds.
                    if (playerData != null && (attackTimeBuffer < 180 || scoutTimeBuffer < 30))
                    {
                        StructureController.Instance.PushScreen(ScreenUnderAttack.screenName);
                        underAttackQueryTimer = 10.0f;
                        eState = GameState.UnderAttack; 
                    }
                    else
                    {
                        // hide scout and attack messages if our buffer has finished
                        StructureController structureController = StructureController.Instance;
                        GameObject oCurrentScreen = structureController.GetCurrentScreen();
                        // A leftover under-attack screen is popped before the build HUD is pushed
                        // on top.
                        if (oCurrentScreen != null && oCurrentScreen.name == ScreenUnderAttack.screenName)
                        {
                            StructureController.Instance.PopScreen();
                        }

                        OnBuildEnter();

                        //Tutorial or Build Music.
                        if (IsInTutorialMode())
                        {
                            AudioManager.Instance.SetCurrentMusicTrack(AudioManager.MusicTracks.Tutorial, false);

                            //Tutorial Manager
                            if (tutorialManager == null)
                            {
                                gameObject.AddComponent<TutorialManager>();
                                tutorialManager = gameObject.GetComponent<TutorialManager>();
                            }

                        }
                        else
                        {
                            AudioManager.Instance.PlayRandomMusicTrack((int)AudioManager.MusicTracks.Anticipation1, (int)AudioManager.MusicTracks.Tutorial);
                        }

                        AudioManager.Instance.SetCurrentEnvironmentTrack(AudioManager.EnvironmentTracks.City);


                        // The have-been-attacked screen appears when BuildingManager reports any
                        // of the player's buildings still under repair.
                        CheckHaveBeenAttacked();

                        eState = GameState.Build;
                        // Scheduled after eState becomes Build, because AddLocalNotifications does
                        // nothing in any other state.
                        AddLocalNotifications();
                    }

                    web = null;
                }
            }
        }
        else if (eState == GameState.UnderAttack)
        {
            // Goes back to PlayerLoadData, which starts a new request because web was cleared,
            // once both buffers have passed or the 10-second timer has run out.
            int currentTime = GetCurrentTime();

            int attackTimeBuffer = currentTime - playerData.attackTime;
            int scoutTimeBuffer = currentTime - playerData.scoutTime;

            if ( (playerData != null && attackTimeBuffer > 180 && scoutTimeBuffer > 30) || underAttackQueryTimer <= 0.0f)
            {
                eState = GameState.PlayerLoadData;
            }

            underAttackQueryTimer -= Time.deltaTime;
        }
        else if (eState == GameState.Build)
        {
			if( inputMode != FallingSkies.Constants.InputMode.UserInterface )
			{
				BuildingManager.Instance.UpdateInput();				
			}
        }
        else if (eState == GameState.BattleLoadData)
        {
            // Replays request the recorded battle and create the player's-side building manager
            // and the other side's actor manager. The battle starts as soon as the reply is ready,
            // with no second frame.
            if (isReplay)
            {
                if (web == null)
                {
                    QueryReplayData();

                    if (playerData.allegiance == FallingSkies.Constants.Allegiance.Alien)
                    {
                        //Replay Alien Buildings
                        if (BuildingManager.Instance == null)
                        {
                            Instantiate(Resources.Load("Prefabs/BuildingManagerAlien") as GameObject);
                        }
                        //Replay Human Units
                        if (ActorManager.Instance == null)
                        {
                            Instantiate(Resources.Load("Prefabs/ActorManagerHuman") as GameObject);
                        }
                    }

                    else
                    {
                        //Replay Human Buildings
                        if (BuildingManager.Instance == null)
                        {
                            Instantiate(Resources.Load("Prefabs/BuildingManagerHuman") as GameObject);
                        }
                        //Replay Alien Units
                        if (ActorManager.Instance == null)
                        {
                            Instantiate(Resources.Load("Prefabs/ActorManagerAlien") as GameObject);
                        }
                    }
                    
                    //Replay Battle Audio Music
                    if (AudioManager.Instance == null)
                    {
                        Instantiate(Resources.Load("Prefabs/AudioManagerBattle") as GameObject);
                    }
                }
                else if ((web.queryReady))
                {
                    StructureController.Instance.PushScreen("UIBattleHUD");
                    InitialiseBattleReplay();
                    TransitionManager.Instance.Open();
                    eState = GameState.Battle;
                }
            }
            else
            {
                if (web == null) OnBattleLoadDataEnter();
                else if ((web.queryReady))
                {
                    // Key "0" holds the battle id; a non-positive id or no reply returns to build
                    // mode. A valid reply goes through the same two-frame handshake as player
                    // loading.
                    if (web.json != null && (web.json["0"].AsInt > 0))
                    {
                        if (!buildingManagerReady)
                        {
                            noBattleLoadDataError = OnBattleLoadDataExit();
                        }
                        else
                        {
                            buildingManagerReady = false;

                            if (noBattleLoadDataError)
                            {
                                // New battle

                                FallingSkies.Constants.Allegiance opponentAllegiance = (playerData.allegiance == FallingSkies.Constants.Allegiance.Alien) ? FallingSkies.Constants.Allegiance.Human : FallingSkies.Constants.Allegiance.Alien;

                                BattleManager battleManager = BattleManager.Instance;

                                AudioManager.Instance.SetCurrentMusicTrack(AudioManager.MusicTracks.BattleStart, false);
                                // The opponent's base comes from key "4". Buildings are prepared
                                // with the loot targets set on BattleManager in
                                // OnBattleLoadDataExit, and the safe zone is worked out from the
                                // buildings just created.
                                BuildingManager.Instance.CreateBuildings(web.json["4"], opponentAllegiance, true);
                                BuildingManager.Instance.PrepareBuildingsForBattle(battleManager.targetFood, battleManager.targetMetal);
                                OnBattleEnter();
                                eState = GameState.Battle;
                                TransitionManager.Instance.Open();

                                // Safe zone
                                SafeZoneManager.Instance.CalculateSafeZone(BuildingManager.Instance.GetPlayerBuildings());
                                SafeZoneManager.Instance.ShowSafeZone();

                            }
                            else
                            {
                                // A unit count mismatch found on the first frame becomes a
                                // ServerSync error on the second frame.
                                GameSystems.Instance.DisplayErrorDialog(FallingSkies.Constants.EErrorType.ServerSync);
                            }
                            web = null;
                        }
                    }
                    else
                    {
                        TransitionToBuildMode();
                    } 
                }
            }
        }
        else if (eState == GameState.Battle)
        {
            BattleManager battleManager = BattleManager.Instance;
            // Replays take no player input; BattleManager drives them from the recorded data.
            if (!battleManager.bIsReplay)
            {
                battleManager.UpdateInput();
            }
        }
        else if (eState == GameState.Transition)
        {
            // Waits for the scene reload to finish before adopting the pending state; web is
            // cleared so that state starts its own request.
            if (!Application.isLoadingLevel)
            {
                web = null;
                eState = eStatePending;
                eStatePending = GameState.None;
            }
        }

        Singleton<CameraTopDown>.Instance.UpdateInput();
        InactivityTimerUpdate();
	}

    /// <summary>
    /// Queues a battle load and starts the visual transition. Resource capacities are captured only
    /// when leaving build mode, since BuildingManager still holds the player's base at that point.
    /// The call is ignored while another switch is pending or an error is shown.
    /// </summary>
    public void TransitionToAttackMode(int id = 0, bool replay = false, int oreAmount = 0, bool singlePlayerCampaign = false)
    {
        if (eStatePending == GameState.None && eState != GameState.Error)
        {
            if (eState == GameState.Build)
            {
                playerFoodCapacityForBattle = BuildingManager.Instance.GetTotalFoodCapacity();
                playerMetalCapacityForBattle = BuildingManager.Instance.GetTotalMetalCapacity();
                playerTotalFoodPerMinuteForBattle = BuildingManager.Instance.GetTotalFoodPerMinute();
                playerBaseCampLevel = BuildingManager.Instance.GetBaseCampLevel();
            }

            eStatePending = GameState.BattleLoadData;

            isReplay = replay;
            battleId = id;
            oreToSpendOnAttack = oreAmount;
            isSinglePlayerCampaign = singlePlayerCampaign;

            TransitionManager.Instance.TransitionTo(TransitionToAttackModeComplete);
        }
    }

    /// <summary>
    /// Runs when the transition finishes: it enters the Transition state and reloads the current
    /// scene, so the battle is rebuilt from scratch in the fresh scene.
    /// </summary>
    private void TransitionToAttackModeComplete()
    {
        eState = GameState.Transition;

        UIHealthBarManager.Instance.CleanUp();
        EffectManager.Instance.Reset();

        Application.LoadLevel(Application.loadedLevelName);
        System.GC.Collect();
    }

    /// <summary>
    /// Queues player data loading after a reload; the same guards as TransitionToAttackMode apply.
    /// </summary>
    public void TransitionToBuildMode()
    {
        if (eStatePending == GameState.None && eState != GameState.Error)
        {
            eStatePending = GameState.PlayerLoadData;
            TransitionManager.Instance.TransitionTo(TransitionToBuildModeComplete);
        }
    }

    /// <summary>
    /// With an error on record, the pending state is replaced by QueryDBForUser, so the account is
    /// verified again before data is reloaded. Screens and the tutorial are removed before the
    /// scene reload.
    /// </summary>
    private void TransitionToBuildModeComplete()
    {
        eState = GameState.Transition;
        if (eCurrentErrorType != FallingSkies.Constants.EErrorType.None)
        {
            eStatePending = GameState.QueryDBForUser;
        }

        UIHealthBarManager.Instance.CleanUp();
        EffectManager.Instance.Reset();

        if (StructureController.Instance) { StructureController.Instance.PopAllScreens(); }

        if (tutorialManager != null)
        {
            tutorialManager.enabled = false;
            Destroy(tutorialManager);
            tutorialManager = null;
        }

        Application.LoadLevel(Application.loadedLevelName);
        System.GC.Collect();
    }

    /// <summary>
    /// Restarts from the version check after an app resume. From build mode it uses
    /// ReturnFromSleepComplete, and from other states it uses the build transition completion,
    /// which also applies the error redirect.
    /// </summary>
    public void ReturnFromSleep()
    {
        if (eStatePending == GameState.None && eState != GameState.Error)
        {
            eStatePending = GameState.CheckVersion;
            if( eState != GameState.Build )
            {
                TransitionManager.Instance.TransitionTo(TransitionToBuildModeComplete);
            }
            else
            {
                TransitionManager.Instance.TransitionTo(ReturnFromSleepComplete);
            }
        }
    }
    /// <summary>
    /// Same teardown and reload as TransitionToBuildModeComplete, without the error redirect, so
    /// the pending version check always stands.
    /// </summary>
    private void ReturnFromSleepComplete()
    {
        eState = GameState.Transition;

        UIHealthBarManager.Instance.CleanUp();
        EffectManager.Instance.Reset();

        if( StructureController.Instance ) { StructureController.Instance.PopAllScreens(); }

        if (tutorialManager != null)
        {
            tutorialManager.enabled = false;
            Destroy(tutorialManager);
            tutorialManager = null;
        }
        
        Application.LoadLevel(Application.loadedLevelName);
        System.GC.Collect();
    }

    /// <summary>
    /// The static data request starts only when the transition callback runs. web is assigned at
    /// once, so BuildLoadData waits on queryReady and does not start another request in the
    /// meantime.
    /// </summary>
    void OnBuildLoadDataEnter()
    {
        web = new Web();

        TransitionManager.Instance.TransitionTo(() =>
        {
            StartCoroutine(web.StaticData());
        });
    }

    /// <summary>
    /// Each parse call fills the array already held in gameData; because the array is passed by
    /// value, the call cannot swap it for a new one. The engineer cost array is the only one sized
    /// here, from MaxEngineers, before it is filled.
    /// </summary>
    void OnBuildLoadDataExit()
    {
        Web.ParseJSONArray2D(gameData.buildingLimits, web.json["Limits"]);
        Web.ParseJSONArray2D(gameData.buildingTimes, web.json["Times"]);
        Web.ParseJSONArray2D(gameData.buildingCosts, web.json["Costs"]);
        Web.ParseJSONArray2D(gameData.buildingHealth, web.json["BuildingHealth"]);
        Web.ParseJSONArray2D(gameData.buildingCapacities, web.json["BuildingCapacities"]);
        Web.ParseJSONArray2D(gameData.buildingAttackRange, web.json["BuildingAttackRange"]);
        Web.ParseJSONArray2DAsFloat(gameData.buildingAttackRate, web.json["BuildingAttackRates"]);
        Web.ParseJSONArray2D(gameData.buildingAttackDamage, web.json["BuildingAttackDamage"]);
        Web.ParseJSONArray1D(gameData.buildingUpgradeResourceType, web.json["BuildingUpgradeResourceType"]);
        Web.ParseJSONArray2D(gameData.buildingBoostCosts, web.json["BuildingBoostCosts"]);
        Web.ParseJSONArray1DAsFloat(gameData.buildingWorkshopBoosts, web.json["BuildingWorkshopBoost"]);

        Web.ParseJSONArray1D(gameData.farmRates, web.json["FarmRates"]);
        Web.ParseJSONArray1D(gameData.mineRates, web.json["MineRates"]);
        
        Web.ParseJSONArray2D(gameData.unitHealth, web.json["UnitHealth"]);
        Web.ParseJSONArray2D(gameData.unitDamage, web.json["UnitDamage"]);
        Web.ParseJSONArray2D(gameData.unitDamageBonus, web.json["UnitDamageBonus"]);
        Web.ParseJSONArray1D(gameData.unitPriorityTarget, web.json["UnitPriorityTarget"]);
        Web.ParseJSONArray2DAsFloat(gameData.unitAttackRate, web.json["UnitAttackRate"]);
        Web.ParseJSONArray2D(gameData.unitAttackRange, web.json["UnitAttackRange"]);
        Web.ParseJSONArray2D(gameData.unitTimes, web.json["UnitTimes"]);
        Web.ParseJSONArray2D(gameData.unitCosts, web.json["UnitCosts"]);
        Web.ParseJSONArray1D(gameData.unitSizes, web.json["UnitSizes"]);
        Web.ParseJSONArray1D(gameData.unitLimits, web.json["UnitBarracksLimits"]);

        Web.ParseJSONArray1D(gameData.nextAttackTargetCosts, web.json["AttackFindTargetCosts"]);

        Web.ParseJSONArray2D(gameData.unitResearchAcademyLevels, web.json["UnitUpgradeAcademyLevel"]);
        Web.ParseJSONArray2D(gameData.unitUpgradeTimes, web.json["UnitUpgradeTimes"]);
        Web.ParseJSONArray2D(gameData.unitUpgradeCosts, web.json["UnitUpgradeCosts"]);

        Web.ParseJSONArray1D(gameData.permaBoostCosts, web.json["PermaBoostCosts"]);
        Web.ParseJSONArray1D(gameData.shieldCosts, web.json["ShieldCosts"]);
        Web.ParseJSONOreData(gameData.shopOreData, web.json["ShopOreAmounts"]);

        Web.ParseJSONAchievementList(AchievementManager.Instance.achievements, web.json["AchievementList"]);

        Web.ParseJSONDebrisCollectData(gameData.debrisCollectData, web.json["DebrisArray"]);

        // Synchronise client time with server
        timeSinceServerTime = 0.0f;
        serverTimeInSeconds = web.json["ServerTime"].AsInt;

        // Ore per minute cost
        orePerMinCost = web.json["OrePerMinCost"].AsFloat;

        // version
        serverVersion = (string)web.json["Version"];

        // engineer costs
        gameData.maxEngineers = web.json["MaxEngineers"].AsInt;
        gameData.engineerCosts = new int[gameData.maxEngineers];
        Web.ParseJSONArray1D(gameData.engineerCosts, web.json["EngineerCosts"]);

        AchievementManager.Instance.receivedAchievementDataFromServer = true;

        web = null;
    }

    void OnPlayerLoadDataEnter()
    {
        web = new Web();
        StartCoroutine(web.StartingData(SystemInfo.deviceUniqueIdentifier));
    }

    /// <summary>
    /// Reads the account as a positional array: fixed slots for identity, resources, timers,
    /// tutorial stage and engineers, followed by one flag per permanent boost from slot 9 up. It
    /// also reads conflict state, unit data and campaign data, then instantiates the managers the
    /// build scene needs and sets buildingManagerReady for the next frame.
    /// </summary>
    void OnPlayerLoadDataExit()
    {
        // Synchronise client time with server
        timeSinceServerTime = 0.0f;
        serverTimeInSeconds = web.json["ServerTime"].AsInt;

        // Parse JSON achievements

        Web.ParseJSONAchievementProgress(AchievementManager.Instance.achievementProgress, web.json["AchievementStatus"]);
        Web.ParseJSONGoalProgress(GoalManager.Instance.activeGoals, web.json["Goals"]);

        AchievementManager.Instance.receivedAchievementProgressDataFromServer = true;

        // player data
        JSONNode pData = web.json["UserData"];
        playerData.userId = pData[0].AsInt;
		playerData.userIdString = playerData.userId.ToString();
		playerData.userName = (string)pData[1];
        playerData.allegiance = (FallingSkies.Constants.Allegiance)pData[2].AsInt;

        playerData.metal = pData[3].AsInt;
        playerData.food = pData[4].AsInt;
        playerData.ore = pData[5].AsInt;
        playerData.prestige = pData[6].AsInt;
        playerData.shieldTime = pData[7].AsInt;
        playerData.attackTime = pData[8].AsInt;
        playerData.scoutTime = pData[23].AsInt;
        for( Int32 booster = 0; booster < (int)PlayerData.PermaBoost.Count; ++booster )
        {
            // Any non-zero value marks the boost as owned.
            playerData.aBoosts[booster] = (pData[9+booster].AsInt == 0) ? false : true;
        }

        playerData.userUniqId = (string)pData[15];

        playerData.tutorialStage = pData[16].AsInt;
        playerData.engineers = pData[17].AsInt;

		phpSessionID = (string)web.json["PHPSessionID"];

        Web.ParseJSONUnitData(playerData.aUnitData, web.json["UnitCounts"]);
        Web.ParseJSONArray1D(playerData.aUnitLevels, web.json["UnitLevels"]);

        Web.ParseJSONCampaignData(playerData.aCampaignData, web.json["CampaignData"]);
        Web.ParseJSONArray1D(playerData.aGlobalContributionLevel, web.json["ConflictContribution"]);

        Web.ParseJSONArray1D(gameData.conflictTimes, web.json["ConflictTimes"]);

        Web.ParseJSONConflictStateData(out playerData.conflictData, web.json["ConflictState"]);
		globalConflictEndTime = playerData.conflictData.endTime;

        isPreparationPhase = false;
        // The phase starts as preparation when the time left is at least a full battle phase.
        // Example: a 1800-second battle with 2000 seconds left is preparation, and with 1500 left
        // it is battle.
        int conflictTimeLeft = globalConflictEndTime - GetCurrentTime();
        if(conflictTimeLeft >= gameData.conflictTimes[(int)GameData.ConflictPhase.Battle])
        {
            isPreparationPhase = true;
        }
        Web.ParseJSONConflictPreviousStateData(out playerData.previousConflictVictor, web.json["ConflictPreviousState"]);

        // Records only the first unit archetype marked as upgrading and its seconds remaining
        // against the server clock; -1 means none is upgrading.
        playerData.unitArchetypeUpgradingIndex = -1;
        for (int i = 0; i < (int)ActorManager.Archetype.UnitCount; ++i)
        {
            if (playerData.aUnitData[i].isUpgrading)
            {
                playerData.unitArchetypeUpgradingIndex = i;
                playerData.unitArchetypeTimeToUpgrade = playerData.aUnitData[i].timeToUpgrade - serverTimeInSeconds;
                break;
            }
        }
        
        //Load Build Prefabs
        if (BuildingManager.Instance == null)
        {
            if (playerData.allegiance == FallingSkies.Constants.Allegiance.Alien)
            {
                Instantiate(Resources.Load("Prefabs/BuildingManagerAlien") as GameObject);
            }
            else
            {
                Instantiate(Resources.Load("Prefabs/BuildingManagerHuman") as GameObject);
            }
        }
        
        //Load Build Audio Manager to Play Music.
        if (AudioManager.Instance == null)
        {
            Instantiate(Resources.Load("Prefabs/AudioManagerBuild") as GameObject);
        }

        //Load Build Actor Manager to spawn engineers.
        if (ActorManager.Instance == null)
        {
            if (playerData.allegiance == FallingSkies.Constants.Allegiance.Alien)
            {
                Instantiate(Resources.Load("Prefabs/ActorManagerBuildModeAlien") as GameObject);
            }
            else
            {
                Instantiate(Resources.Load("Prefabs/ActorManagerBuildModeHuman") as GameObject);
            }
            
            // Engineers are spawned only when the actor manager is created here, so an existing
            // manager does not get a second set.
            ActorManager.Instance.SpawnEngineers();
        }

        buildingManagerReady = true;
    }
    
    /// <summary>
    /// Pushes the build HUD and centres the camera on the middle of the first base camp: half its
    /// size, taken with a shift, is added to its origin cell. Example: size 4 at (10,6) gives
    /// (12,8).
    /// </summary>
    void OnBuildEnter()
    {
        StructureController.Instance.PushScreen("UIHud");
        uiHud.Refresh();

        CameraTopDown cameraTopDown = Singleton<CameraTopDown>.Instance;

        Building baseCampBuilding = BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.BaseCamp)[0];
        GridManager.GridCoord baseCampGridCoord = baseCampBuilding.Location;
        int halfSize = (int)baseCampBuilding.size >> 1;
        baseCampGridCoord.gx += halfSize;
        baseCampGridCoord.gy += halfSize;
        cameraTopDown.FocusOnGridCoord(baseCampGridCoord);
    }

    /// <summary>
    /// The strike-back tutorial stage always requests target -1 with no ore. Otherwise a chosen
    /// battle id is sent with the ore amount, and 0 asks the server to pick a target.
    /// </summary>
    void OnBattleLoadDataEnter()
    {
        web = new Web();

        if (IsInTutorialMode() && playerData.tutorialStage == (int)TutorialManager.ETutorialStage.StrikeBack)
        {
            StartCoroutine(web.AttackStart(-1, 0));
        }
        else if (battleId != 0)
        {
            StartCoroutine(web.AttackStart(battleId, oreToSpendOnAttack));
        }
        else
        {
            StartCoroutine(web.AttackStart(0, oreToSpendOnAttack));
        }
    }

    /// <summary>
    /// Checks the server's copy of the player's units (key "7") against local counts. The load
    /// fails if any server count is below the local one, or if the server shows no units at all,
    /// and on failure the attack is cancelled. On success it builds the BattleManager from the
    /// reply and the saved build-mode snapshot and loads the battle-side managers.
    /// </summary>
    bool OnBattleLoadDataExit()
    {
        bool noError = true;
        
        PlayerData.UnitData[] defendingPlayerUnitData = new PlayerData.UnitData[(int)ActorManager.Archetype.UnitCount];
        
        Web.ParseJSONUnitData( defendingPlayerUnitData, web.json["7"] );

        bool anyDefendingUnits = false;
        bool defendingUnitsHaveIncreased = false;
                                
        for (int i = 0; i < (int)ActorManager.Archetype.UnitCount; i++)
        {
            if (defendingPlayerUnitData[i].unitCount > 0)
            {
                anyDefendingUnits = true;
            }

            if (defendingPlayerUnitData[i].unitCount < playerData.aUnitData[i].unitCount)
            {
                defendingUnitsHaveIncreased = true;
                break;
            }
        }

        if (defendingUnitsHaveIncreased || !anyDefendingUnits)
        {
            FSDebug.Log("Unit count mismatch between client and server!");
            noError = false;
        }

        int opponentUserId = web.json["5"].AsInt;

        if (noError)
        {
            StructureController.Instance.PushScreen("UIBattleHUD");

            JSONNode baseData = web.json["8"];
            
            GameObject battleManagerObject = new GameObject("BattleManager");
            BattleManager battleManager = battleManagerObject.AddComponent<BattleManager>();

            battleManager.bIsTutorial = IsInTutorialMode();
            battleManager.battleId = web.json["0"].AsInt;
            battleManager.bIsReplay = isReplay;
            battleManager.bIsSinglePlayerCampaign = isSinglePlayerCampaign;
            battleManager.singlePlayerLevel = playerData.singlePlayerMissionIndex;
            battleManager.targetName = (String)web.json["6"];
            battleManager.targetMetal = web.json["1"].AsInt;
            battleManager.targetFood = web.json["2"].AsInt;
            battleManager.targetUserId = opponentUserId;

            //Player Food and Metal pool counts
            battleManager.playerFood = baseData[4].AsInt;
            battleManager.playerFoodCapacity = playerFoodCapacityForBattle;
            // What can still be won is capacity minus current stock. Example: capacity 5000 with
            // 3200 food gives 1800.
            battleManager.maxFoodCanWin = playerFoodCapacityForBattle - baseData[4].AsInt;

            battleManager.playerMetal = baseData[3].AsInt;
            battleManager.playerMetalCapacity = playerMetalCapacityForBattle;
            battleManager.maxMetalCanWin = playerMetalCapacityForBattle - baseData[3].AsInt;

            battleManager.playerOre = baseData[5].AsInt;
            battleManager.playerTotalFoodPerMinute = playerTotalFoodPerMinuteForBattle;
            // The next-target cost is looked up by the base camp level captured before the attack.
            battleManager.playerNextTargetCost = Singleton<GameSystems>.Instance.gameData.nextAttackTargetCosts[playerBaseCampLevel];
            battleManager.defenderBattleReady = web.json["9"].AsInt;

            battleManager.attackerAllegiance = Singleton<GameSystems>.Instance.playerData.allegiance;

            for (int i = 0; i < (int)ActorManager.Archetype.UnitCount; ++i)
            {
                battleManager.aUnitCounts[i] = playerData.aUnitData[i].unitCount;
            }

            playerData.aUnitLevels.CopyTo(BattleManager.Instance.aUnitLevels, 0);

            FallingSkies.Constants.Allegiance opponentAllegiance = (playerData.allegiance == FallingSkies.Constants.Allegiance.Alien) ? FallingSkies.Constants.Allegiance.Human : FallingSkies.Constants.Allegiance.Alien;

            if (ActorManager.Instance == null)
            {
                if (playerData.allegiance == FallingSkies.Constants.Allegiance.Alien)
                {
                    Instantiate(Resources.Load("Prefabs/ActorManagerAlien") as GameObject);
                }
                else
                {
                    Instantiate(Resources.Load("Prefabs/ActorManagerHuman") as GameObject);
                }
            }

            if (BuildingManager.Instance == null)
            {
                if (opponentAllegiance == FallingSkies.Constants.Allegiance.Alien)
                {
                    Instantiate(Resources.Load("Prefabs/BuildingManagerAlien") as GameObject);
                }
                else
                {
                    Instantiate(Resources.Load("Prefabs/BuildingManagerHuman") as GameObject);
                }
            }
            
            if (AudioManager.Instance == null)
            {
                Instantiate(Resources.Load("Prefabs/AudioManagerBattle") as GameObject);
            }
        }
        else
        {
            Web temporaryWeb = new Web();
            StartCoroutine(temporaryWeb.AttackCancel(opponentUserId));
        }

        // The battle HUD setup and the handshake flag are applied on both outcomes, so the second
        // frame always runs.
        uiBattleHud.SetBattleElements();
        buildingManagerReady = true;
        return noError;
    }

    void OnBattleEnter()
    {
    }
    #endregion

    #region time

    /// <summary>
    /// Server time plus whole seconds elapsed locally since the last sync. Example: server 1000
    /// with 12.7 seconds elapsed gives 1012.
    /// </summary>
    public int GetCurrentTime()
    {
        return (serverTimeInSeconds + (int)timeSinceServerTime);
    }

    #endregion

    #region replay

    void QueryReplayData()
    {
        web = new Web();
        StartCoroutine(web.AttackData(battleId));
    }

    /// <summary>
    /// Unpacks the reply's "value" array: fixed attack fields, building rows of five ints and unit
    /// rows of five floats. Units are counted per archetype, using column 0 as the archetype and
    /// column 1 as the level. The BattleManager is then set up from attack fields 0, 2, 3, 5, 6 and
    /// 11, and field 1 is matched against the player to see which side the player was on.
    /// </summary>
    void InitialiseBattleReplay()
    {
        BuildingManager buildingManager = BuildingManager.Instance;

        var  attackData         = web.json["value"][0].AsArray;
        var  attackBuildingsData= web.json["value"][1].AsArray;
        var  attackUnitsData    = web.json["value"][2].AsArray;
        
        String targetName       = web.json["value"][3].ToString();
        
        int attackDataSize = 15;
        
        // attack data
        int[] attackDataArray = new int[attackDataSize];
        // Only the first 15 entries of the attack record are copied.
        for (int i = 0; i < attackDataSize; ++i)
            attackDataArray[i] = attackData[i].AsInt;

        // buildings
        int numBuildings = attackBuildingsData.Count;
        int numBuildingProps = 5;
        int[,] nativeArrayBuildings = new int[numBuildings, numBuildingProps];
        for (int i = 0; i < numBuildings; i++)
        {
            for (int j = 0; j < numBuildingProps; ++j)
            {
                nativeArrayBuildings[i,j] = attackBuildingsData[i].AsArray[j].AsInt;
            }
        }
                           
        // units
        int numUnits = attackUnitsData.Count;
        int numUnitProps = 5;
        float[,] nativeArrayUnits = new float[numUnits, numUnitProps];
        for (int i = 0; i < numUnits; i++)
        {
            for (int j = 0; j < numUnitProps; ++j)
            {
                nativeArrayUnits[i,j] = attackUnitsData[i].AsArray[j].AsFloat;
            }
        }
        
        replayData = new ReplayData(){
            attackData = attackDataArray,
            attackBuildingsData = nativeArrayBuildings,
            attackUnitsData = nativeArrayUnits,
        };

        GameObject battleManagerObject = new GameObject("BattleManager");
        BattleManager battleManager = battleManagerObject.AddComponent<BattleManager>();
        
        for (int i = 0; i < numUnits; i++)
        {
            battleManager.aUnitCounts[(int)replayData.attackUnitsData[i,0]]++;
            battleManager.aUnitLevels[(int)replayData.attackUnitsData[i,0]] = (int)replayData.attackUnitsData[i,1];
        }

        bool attacker = playerData.userId == replayData.attackData[1];
        
        battleManager.bIsReplay = true;
        battleManager.battleId = replayData.attackData[0];
        battleManager.targetName = targetName;
        battleManager.targetMetal = replayData.attackData[5];
        battleManager.targetFood = replayData.attackData[6];
        battleManager.targetUserId = replayData.attackData[2];
        battleManager.attackData = replayData.attackData;
        battleManager.attackUnitsData = replayData.attackUnitsData;
        battleManager.attackBuildingsData = replayData.attackBuildingsData;
        battleManager.prestigeWon = replayData.attackData[3];
        battleManager.defenderBattleReady = replayData.attackData[11];

        FallingSkies.Constants.Allegiance playerAllegiance = Singleton<GameSystems>.Instance.playerData.allegiance;

        FallingSkies.Constants.Allegiance attacker_allegiance;
        FallingSkies.Constants.Allegiance opponent_allegiance;
        
        if (attacker)
        {
            attacker_allegiance = playerAllegiance;
            // Adding 1 and taking modulo 2 flips between the two allegiance values, turning 0 into
            // 1 and 1 into 0.
            opponent_allegiance = (FallingSkies.Constants.Allegiance)(((int)playerAllegiance + 1) % 2);
        }
        else
        {
            attacker_allegiance = (FallingSkies.Constants.Allegiance)(((int)playerAllegiance + 1) % 2);
            opponent_allegiance = playerAllegiance;
        }

        battleManager.attackerAllegiance = attacker_allegiance;

        buildingManager.CreateReplayBuildings(attackBuildingsData, opponent_allegiance);
        buildingManager.PrepareBuildingsForBattle(battleManager.targetFood, battleManager.targetMetal);

        uiBattleHud.SetReplayElements();

        // Battles that won no prestige are reported with the flag set to 1.
        bool haveHushFlag = (battleManager.prestigeWon <= 0);
        BusinessAnalyticsManager.Instance.SendCustomUserEvent("replay", Singleton<GameSystems>.Instance.GetUserIdString(), battleManager.battleId.ToString(),
                                                              battleManager.targetUserId.ToString(), Singleton<GameSystems>.Instance.GetUserIdString(),
                                                              haveHushFlag ? 1 : 0);
    }

    #endregion replay

    #region other

    /// <summary>
    /// The tutorial counts as active until the stored stage reaches the stage count.
    /// </summary>
    public bool IsInTutorialMode()
    {
        // check here for tutorial terminal gating
        if (playerData.tutorialStage < (int)TutorialManager.ETutorialStage.Count)
        {
            return true;
        }
        
        return false;
    }
    
    /// <summary>
    /// Leaving the Error state first lets TransitionToBuildMode's guard pass; the build transition
    /// then re-queries the account because eCurrentErrorType is still set.
    /// </summary>
    private void FatalErrorConfirmCallback()
    {
        UIHealthBarManager.Instance.CleanUp();
        eState = GameSystems.GameState.None;
        TransitionToBuildMode(); 
    }

    /// <summary>
    /// Only the first error is shown; calls made while a dialog is up are ignored. Every dialog's
    /// button leads to FatalErrorConfirmCallback.
    /// </summary>
    public void DisplayErrorDialog(FallingSkies.Constants.EErrorType eErrorType)
    {
        if (eState != GameState.Error)
        {
            eState = GameState.Error;
            eCurrentErrorType = eErrorType;

            ScreenError screenError = StructureController.Instance.GetScreen(ScreenError.screenName).GetComponent<ScreenError>();

            if (screenError != null)
            {
                LocalisationManager localisationManager = LocalisationManager.Instance;

                switch (eErrorType)
                {
                    case FallingSkies.Constants.EErrorType.ServerSync:
                        //if error not logged first time around, creat new entry with timestamp now = 0, total = 1
                        //else if time since first is greater the 30 seconds, create new entry with timestamp now = 0, total = 1
                        //else increase total.
                        if ((ePrevErrorType != FallingSkies.Constants.EErrorType.ServerSync) || (Time.time - firstSyncErrorTime) >= 30.0f || syncErrorCount >= 3)
                        {
                            firstSyncErrorTime = Time.time;
                            syncErrorCount = 1;
                        }
                        else
                        {
                            syncErrorCount++;
                        }

                        if (syncErrorCount == 3)
                        {
                            screenError.InitialiseElements(
                                localisationManager.GetString("Screen_ConnectionFailed_Title"),
                                localisationManager.GetString("Screen_ConnectionFailed_Msg"),
                                localisationManager.GetString("Screen_ConnectionFailed_Button"),
                                FatalErrorConfirmCallback);
                        }
                        else
                        {
                            screenError.InitialiseElements(
                                localisationManager.GetString("Screen_Error_Title"),
                                localisationManager.GetString("Screen_Error_Msg_SynchError"),
                                localisationManager.GetString("Screen_Error_Button"),
                                FatalErrorConfirmCallback);
                        }
                    break;

                    case FallingSkies.Constants.EErrorType.ServerMaintenance:
                        screenError.InitialiseElements(
                            localisationManager.GetString("Screen_Error_Title"),
                            localisationManager.GetString("Screen_Error_Msg_ServerMaintenance"),
                            localisationManager.GetString("Screen_Error_Button"),
                            FatalErrorConfirmCallback);
                    break;

                    case FallingSkies.Constants.EErrorType.ServerSessionExpired:
                        screenError.InitialiseElements(
                            localisationManager.GetString("Screen_SessionExpired_Title"),
                            localisationManager.GetString("Screen_SessionExpired_Msg"),
                            localisationManager.GetString("Screen_SessionExpired_Button"),
                            FatalErrorConfirmCallback);
                    break;

                    case FallingSkies.Constants.EErrorType.ClientInactivityTimeout:
                        screenError.InitialiseElements(
                            localisationManager.GetString("Screen_ClientInactivityTimeout_Title"),
                            localisationManager.GetString("Screen_ClientInactivityTimeout_Msg"),
                            localisationManager.GetString("Screen_ClientInactivityTimeout_Button"),
                            FatalErrorConfirmCallback);
                        break;

                    // Error types without their own case use the unknown-error text.
                    default:
                    case FallingSkies.Constants.EErrorType.Unknown:
                        screenError.InitialiseElements(
                            localisationManager.GetString("Screen_UnknownError_Title"),
                            localisationManager.GetString("Screen_UnknownError_Msg"),
                            localisationManager.GetString("Screen_UnknownError_Button"),
                            FatalErrorConfirmCallback);
                    break;
                }

                StructureController.Instance.PushFullScreen("ScreenError");
            }
        }
    }

    void CheckHaveBeenAttacked()
    {
        if( BuildingManager.Instance.GetPlayerBuildingRepairingListCount() > 0 )
        {
            StructureController.Instance.PushFullScreen("ScreenHaveBeenAttacked");
        }
    }

    /// <summary>
    /// The update screen's button only pops that full screen; nothing else happens here.
    /// </summary>
    void GoToAppOrPlayStore()
    {
        StructureController.Instance.PopFullScreen();
    }

     /// <summary>
     /// Sends the text to the server prefixed with the player's user id and a space.
     /// </summary>
     public void DebugLogSyncError (string text){
        Web temporaryWeb = new Web();
        int playerId = Singleton<GameSystems>.Instance.playerData.userId;
        StartCoroutine( temporaryWeb.DebugSyncError( playerId + " " + text ) );
    }

    /// <summary>
    /// Runs every frame in every state. Any touch resets the count, and 300 seconds with no touches
    /// raise the inactivity error and restart the count.
    /// </summary>
    public void InactivityTimerUpdate()
    {
        if( Input.touchCount != 0 )
        {
            inactivityTimer = 0.0f;
        }

        inactivityTimer += Time.deltaTime;

        if( inactivityTimer >= 300.0f )
        {
            inactivityTimer = 0.0f;
            DisplayErrorDialog( FallingSkies.Constants.EErrorType.ClientInactivityTimeout );
        }
    }



	public string GetUserIdString()
	{
		return playerData.userIdString;
	}
	
	/// <summary>
	/// Logs the message and forces a garbage collection.
	/// </summary>
	public void didReceiveMemoryWarningDelegate (string message)
	{
		FSDebug.Log ("didReceiveMemoryWarningDelegate: " + message);
		
		System.GC.Collect ();
	}

    #endregion

    /// <summary>
    /// Runs only in build mode, both on entering it and when NotificationManager reports its
    /// notifications were cancelled. It schedules a return prompt two days out, plus either the
    /// start of the conflict battle phase during preparation or the conflict's end otherwise.
    /// </summary>
    private void AddLocalNotifications()
    {
        if (eState == GameSystems.GameState.Build)
        {
            var notificationManager = NotificationManager.Instance;
            var localisationManager = LocalisationManager.Instance;

            notificationManager.AddLocalNotification(localisationManager.GetString("PN_ReturnPrompt"), DateTime.Now.AddDays(2.0f));

            if (isPreparationPhase)
            {
                string battleStart_string = localisationManager.GetString("PN_GlobalConflict_BattleStart");
                // The conflict state number picks a localised name, which is placed into the
                // battle-start text.
                string state = localisationManager.GetString(string.Format("GC_state_{0}", playerData.conflictData.state));
                string final_string = string.Format(battleStart_string, state);

                // The battle phase begins one battle length before the conflict end. Example: end
                // 10000, battle 1800 and now 7000 give a notification in 1200 seconds.
                float battleStart = (globalConflictEndTime - gameData.conflictTimes[(int)GameData.ConflictPhase.Battle]) - GetCurrentTime();
                notificationManager.AddLocalNotification(final_string, battleStart);                
            }
            else
            {
                float battleEnd = globalConflictEndTime - GetCurrentTime();
                notificationManager.AddLocalNotification(localisationManager.GetString("PN_GlobalConflict_BattleEnd"), battleEnd);                
            }
        }
    }

}

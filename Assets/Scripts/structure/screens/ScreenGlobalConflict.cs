/*
 * Drives the global conflict screen: on Enable it draws the UI from cached
 * playerData.conflictData, hooks button events and starts a web query for the current conflict
 * state. Update then polls the pending Web objects each frame and parses their JSON into
 * playerData once queryReady is set. It compares the end time against the battle phase length to
 * choose the donation (preparation) layout or the battle layout. During battle the state is
 * re-queried every refreshDuration seconds and the alien-versus-human bar is animated toward the
 * new ratio. Disable unhooks events and finalises the child panels, and must stay paired with
 * Enable.
 */
using System;
using Constants = FallingSkies.Constants;

public class ScreenGlobalConflict : StructureScreen {

	
	/// <summary>
	/// Seconds between battle-phase re-queries; UpdateGlobalConflictState resets refreshTimer to
	/// this after every applied update.
	/// </summary>
	private const float refreshDuration = 30f;
	/// <summary>
	/// UpdateTimer uses this twice: as a threshold on the seconds remaining, and as the value
	/// refreshTimer is pinned to. Within the last 20 seconds the countdown is reset every frame and
	/// never reaches zero.
	/// </summary>
	private const float dontRefreshCooldown = 20f;

	/// <summary>
	/// Most uses test these references for null first. UpdatePreparationState,
	/// UpdateBattlePhaseState and UpdateFillAmount use PreparationPhasePanel, BattlePhasePanel or
	/// BattleProgress directly, so those three need to be assigned.
	/// </summary>
	public UnityEngine.GameObject switchTeamButton;
	public UnityEngine.GameObject humanButton;
	public UnityEngine.GameObject alienButton;
	public UnityEngine.GameObject exitButton;
	public UnityEngine.GameObject playButton;
	public UnityEngine.GameObject SwitchTeamPanel;
	public UnityEngine.GameObject PreparationPhasePanel;
	public UnityEngine.GameObject DonationInfoPanel;
	public UnityEngine.GameObject TargetStatePanelTablet;
	public UnityEngine.GameObject TargetStatePanel;
	public UnityEngine.GameObject BattlePhasePanel;
	public UnityEngine.GameObject BattleProgress;
	public UnityEngine.GameObject TitleText;
	public UnityEngine.GameObject LastWinnerText;
	public UnityEngine.GameObject BattleForStateText;
	public UnityEngine.GameObject StateNameText;
	public UnityEngine.GameObject StateIcon;
    public UnityEngine.GameObject BattleTimerText;

	/// <summary>
	/// Counts down in Update only during the battle phase while no current-state query is pending;
	/// a query starts when it reaches zero.
	/// </summary>
	private float refreshTimer;

	/// <summary>
	/// A fresh Web is created for each request; Update polls queryReady on these and reads
	/// json["value"] once it is set.
	/// </summary>
	private Web currentStateWeb;
	private Web previousStateWeb;

	/// <summary>
	/// Querying means a request was started and its response has not been parsed yet; Ready means
	/// none is pending.
	/// </summary>
	private enum QueryState {
		Querying,
		Ready
	}

	private QueryState queryStateCurrent = QueryState.Ready;
	private QueryState queryStatePrevious = QueryState.Ready;

	/// <summary>
	/// Conflict state index currently drawn; -1 never matches real data, so the first
	/// UpdateTargetState always draws the state and queries the previous winner.
	/// </summary>
	private int showingStateIndex = -1;

	/// <summary>
	/// Set in UpdateGlobalConflictState by comparing time left with the battle length; it chooses
	/// the panels, the timer text and where the info buttons read their resource type.
	/// </summary>
	public bool isPreparationStage {get; private set;}

	/// <summary>
	/// Alien share of the progress bar in 0..1, where 0.5 means level. UpdateFillAmount moves
	/// currentFillAmount toward targetFillAmount within fillTimer seconds, at fillPerSecond.
	/// </summary>
	private float currentFillAmount = 0.5f;
	private float targetFillAmount = 0.5f;
	private float fillTimer;
	private float fillPerSecond;

	/// <summary>
	/// InitialiseChildren draws from cached conflictData before the query starts, so the screen
	/// shows the last known values until the response arrives.
	/// </summary>
	public override void Enable() {
		// start fresh
		isPreparationStage = true;
		// recycle any building in progress
		BuildingManager.Instance.DestroyNewBuilding();

		InitialiseChildren();
		InitialiseEvents();

		QueryBattleProgress();
	}

	/// <summary>
	/// Unhooks events before finalising panels, reversing the order used in Enable.
	/// </summary>
	public override void Disable() {
		FinaliseEvents();
		FinaliseChildren();
	}

	private void InitialiseChildren() {
		GameSystems gameSys = GameSystems.Instance;
		PlayerData playerData = gameSys.playerData;

		// The player's own team button gets the monochrome shader and the other team's button has
		// it removed; InitialiseEvents makes only that other button start a switch.
		if (playerData.allegiance == Constants.Allegiance.Human) {
			if (humanButton && alienButton) {
				UIShader.Enable(humanButton, "Torus/Monochrome");
				UIShader.Disable(alienButton, "Torus/Monochrome");
			}
		}
		else {
			if (alienButton && humanButton) {
				UIShader.Enable(alienButton, "Torus/Monochrome");
				UIShader.Disable(humanButton, "Torus/Monochrome");
			}
		}

		if (TitleText) {
			// Initialise title text.
			tk2dTextMesh titleTextMesh = TitleText.GetComponent<tk2dTextMesh>();
			string gcLocKey = "GLOBAL CONFLICT";
			titleTextMesh.text = LocalisationManager.Instance.GetString(gcLocKey).ToUpper();
			titleTextMesh.Commit();
		}

		if (BattleForStateText) {
			// Initialise battle for state text.
			BattleForStateText.SetActive(false);
		}
		if (TargetStatePanelTablet) {
			// Turn off the tablet target state panel by default.
			TargetStatePanelTablet.SetActive(false);
		}
		if (TargetStatePanel) {
			// Turn off the target state panel by default.
			TargetStatePanel.SetActive(false);
		}
		if (BattleProgress) {
			// Turn off the battle progress by default.
			BattleProgress.SetActive(false);
		}
		if (BattlePhasePanel) {
			// Turn off the battle phase panel by default.
			BattlePhasePanel.SetActive(false);
		}
		if (PreparationPhasePanel) {
			// Turn off the preparation phase panel by default.
			PreparationPhasePanel.SetActive(false);
		}
		if (LastWinnerText) {
			// Initialise last winner text.
			LastWinnerText.SetActive(false);
		}

		// The phase panels receive InfoButtonItem_onClick so their info buttons route back here;
		// the info panel receives InfoBackButton_onClick to return.
		if (PreparationPhasePanel) {
			// Initialise the preparation phase panel.
			UIDonationPanel preparationPhasePanel = PreparationPhasePanel.GetComponent<UIDonationPanel>();
			preparationPhasePanel.InitialisePanel(InfoButtonItem_onClick);
		}
		if (BattlePhasePanel) {
			// Initialise the battle phase panel.
			UIGCBattlePhasePanel battlePhasePanel = BattlePhasePanel.GetComponent<UIGCBattlePhasePanel>();
			battlePhasePanel.InitialisePanel(InfoButtonItem_onClick);
		}
		if (DonationInfoPanel) {
			// Initialise the donation info panel.
			UIGCDonationResourceInfo infoPanel = DonationInfoPanel.GetComponent<UIGCDonationResourceInfo>();
			infoPanel.InitialisePanel(InfoBackButton_onClick);
		}
		if (SwitchTeamPanel) {
			SwitchTeamPanel.SetActive(true);

			// Negating scale.x mirrors the arrow for alien players. FinaliseChildren negates it
			// again, so each Enable must be matched by a Disable to keep the arrow's orientation
			// consistent.
			if (playerData.allegiance == Constants.Allegiance.Alien) {
				UnityEngine.GameObject arrow = SwitchTeamPanel.transform.FindChild("Arrow").gameObject;
				if (arrow) {
					// Flip the arrow!
					tk2dSprite arrowSprite = arrow.GetComponent<tk2dSprite>();
					UnityEngine.Vector3 arrowScale = arrowSprite.scale;
					arrowScale.x = -arrowScale.x;
					arrowSprite.scale = arrowScale;
				}
			}
		}
		// The panels are hidden first; the forced state and last-winner updates that follow
		// rebuild the visible layout for the current phase from cached playerData.
		if (DonationInfoPanel) {
			DonationInfoPanel.SetActive(false);
		}


		// Initialise global conflict state.
		UpdateGlobalConflictState(true);

		// Initialise last winner.
		UpdateLastConflictWinner(true);
	}

	private void FinaliseChildren() {
		PlayerData playerData = GameSystems.Instance.playerData;

		if (PreparationPhasePanel) {
			// Finalise the donation panel.
			UIDonationPanel preparationPhasePanel = PreparationPhasePanel.GetComponent<UIDonationPanel>();
			preparationPhasePanel.FinalisePanel();
		}
		if (BattlePhasePanel) {
			// Finalise the battle phase panel.
			UIGCBattlePhasePanel battlePhasePanel = BattlePhasePanel.GetComponent<UIGCBattlePhasePanel>();
			battlePhasePanel.FinalisePanel();
		}
		if (DonationInfoPanel) {
			// Finalise the donation info panel.
			UIGCDonationResourceInfo infoPanel = DonationInfoPanel.GetComponent<UIGCDonationResourceInfo>();
			infoPanel.FinalisePanel();
		}
		if (SwitchTeamPanel) {
			// Undoes the flip only when allegiance is Alien, matching the test in
			// InitialiseChildren.
			if (playerData.allegiance == Constants.Allegiance.Alien) {
				UnityEngine.GameObject arrow = SwitchTeamPanel.transform.FindChild("Arrow").gameObject;
				if (arrow) {
					// Flip the arrow back!
					tk2dSprite arrowSprite = arrow.GetComponent<tk2dSprite>();
					UnityEngine.Vector3 arrowScale = arrowSprite.scale;
					arrowScale.x = -arrowScale.x;
					arrowSprite.scale = arrowScale;
				}
			}
		}
	}

	/// <summary>
	/// Every button gets press and release handlers for shader feedback; click handlers depend on
	/// the button's role.
	/// </summary>
	private void InitialiseEvents() {
		PlayerData playerData = GameSystems.Instance.playerData;
		tk2dUIItem uiItem;
		if (exitButton) {
			uiItem = exitButton.GetComponent<tk2dUIItem>();
			uiItem.OnClick += ExitButton_OnClick;
			uiItem.OnDownUIItem += Item_OnDownUIItem;
			uiItem.OnUpUIItem += Item_OnUpUIItem;
		}

		if (playButton) {
			uiItem = playButton.GetComponent<tk2dUIItem>();
			uiItem.OnClick += PlayButton_OnClick;
			uiItem.OnDownUIItem += Item_OnDownUIItem;
			uiItem.OnUpUIItem += Item_OnUpUIItem;
		}

		if (switchTeamButton) {
			uiItem = switchTeamButton.GetComponent<tk2dUIItem>();
			uiItem.OnClick += SwitchRaceButton_OnClick;
			uiItem.OnDownUIItem += Item_OnDownUIItem;
			uiItem.OnUpUIItem += Item_OnUpUIItem;
		}

		// The other team's button switches sides only for the matching allegiance. FinaliseEvents
		// removes the handler under the same test, so removal relies on allegiance being unchanged
		// since it was added.
		if (alienButton) {
			uiItem = alienButton.GetComponent<tk2dUIItem>();
			if (playerData.allegiance == Constants.Allegiance.Human) {
				uiItem.OnClick += SwitchRaceButton_OnClick;
			}
			uiItem.OnDownUIItem += Item_OnDownUIItem;
			uiItem.OnUpUIItem += Item_OnUpUIItem;
		}
		
		if (humanButton) {
			uiItem = humanButton.GetComponent<tk2dUIItem>();
			if (playerData.allegiance == Constants.Allegiance.Alien) {
				uiItem.OnClick += SwitchRaceButton_OnClick;
			}
			uiItem.OnDownUIItem += Item_OnDownUIItem;
			uiItem.OnUpUIItem += Item_OnUpUIItem;
		}
	}
	
	private void FinaliseEvents() {
		PlayerData playerData = GameSystems.Instance.playerData;
		tk2dUIItem uiItem;
		if (exitButton) {
			uiItem = exitButton.GetComponent<tk2dUIItem>();
			uiItem.OnClick -= ExitButton_OnClick;
			uiItem.OnDownUIItem -= Item_OnDownUIItem;
			uiItem.OnUpUIItem -= Item_OnUpUIItem;
		}

		if (playButton) {
			uiItem = playButton.GetComponent<tk2dUIItem>();
			uiItem.OnClick -= PlayButton_OnClick;
			uiItem.OnDownUIItem -= Item_OnDownUIItem;
			uiItem.OnUpUIItem -= Item_OnUpUIItem;
		}

		if (switchTeamButton) {
			uiItem = switchTeamButton.GetComponent<tk2dUIItem>();
			uiItem.OnClick -= SwitchRaceButton_OnClick;
			uiItem.OnDownUIItem -= Item_OnDownUIItem;
			uiItem.OnUpUIItem -= Item_OnUpUIItem;
		}
		
		if (alienButton) {
			uiItem = alienButton.GetComponent<tk2dUIItem>();
			if (playerData.allegiance == Constants.Allegiance.Human) {
				uiItem.OnClick -= SwitchRaceButton_OnClick;
			}
			uiItem.OnDownUIItem -= Item_OnDownUIItem;
			uiItem.OnUpUIItem -= Item_OnUpUIItem;
		}

		if (humanButton) {
			uiItem = humanButton.GetComponent<tk2dUIItem>();
			if (playerData.allegiance == Constants.Allegiance.Alien) {
				uiItem.OnClick -= SwitchRaceButton_OnClick;
			}
			uiItem.OnDownUIItem -= Item_OnDownUIItem;
			uiItem.OnUpUIItem -= Item_OnUpUIItem;
		}
	}

	/// <summary>
	/// Each frame: the timer text first, then (in the battle phase) the poll countdown and bar
	/// animation, then checks of both pending queries, then a forced redraw if the phase or state
	/// index differs from what is shown.
	/// </summary>
	public void Update() {
		PlayerData playerData = GameSystems.Instance.playerData;
		// Update the timer.
		UpdateTimer();

		if (!isPreparationStage) {
			// We are in the battle phase.

			// Should we refresh the battle progress?
			if (queryStateCurrent == QueryState.Ready) {
				// Refresh the timer is we can query.
				refreshTimer -= UnityEngine.Time.deltaTime;

				// The countdown only runs while Ready, so at most one current-state request is in
				// flight. QueryBattleProgress switches to Querying, which stops the countdown
				// until the response is applied and refreshTimer is reset to 30.
				if (refreshTimer <= 0f) {
					// Query the battle just after the timer expires.
					QueryBattleProgress();			
				}
			}

			UpdateFillAmount();
		}

		UpdateLastConflictWinner();
		UpdateGlobalConflictState();

		// Should we transition the panels on or off?
		if (isPreparationStage != GameSystems.Instance.isPreparationPhase || showingStateIndex != playerData.conflictData.state) {
			UpdateGlobalConflictState(true);
		}
	}

	/// <summary>
	/// Runs while the bar is off target or fillTimer has not gone negative. With current 0.5 and
	/// target 0.75, UpdateBattlePhaseState sets fillTimer to 1 and fillPerSecond to 0.25, so one
	/// second of frames brings the bar to 0.75. The Min/Max clamps stop overshoot, and the
	/// fillTimer &lt;= 0 branch snaps exactly to the target.
	/// </summary>
	private void UpdateFillAmount() {
		if (currentFillAmount != targetFillAmount || fillTimer >= 0) {
			fillTimer -= UnityEngine.Time.deltaTime;

			if (fillTimer <= 0) {
				currentFillAmount = targetFillAmount;
			}
			else if (currentFillAmount < targetFillAmount) {
				currentFillAmount += UnityEngine.Time.deltaTime * fillPerSecond;
				currentFillAmount = UnityEngine.Mathf.Min(currentFillAmount, targetFillAmount);
			}
			else {
				// fillPerSecond is negative when the target is below the current value, so adding
				// it moves the bar down; Max stops it at the target.
				currentFillAmount += UnityEngine.Time.deltaTime * fillPerSecond;
				currentFillAmount = UnityEngine.Mathf.Max(currentFillAmount, targetFillAmount);
			}

			// The alien percent is rounded and the human percent is its complement, so the two
			// labels always sum to 100; for example 0.746 gives 75% and 25%.
			float alienFill = UnityEngine.Mathf.Round(currentFillAmount * 100f);
			float humanFill = 100f - alienFill;

			// Children are looked up by name every frame; a missing child is skipped.
			UnityEngine.Transform trans = BattleProgress.transform.FindChild("AlienFill");
			UnityEngine.GameObject go; 

			if (trans) {
				go = trans.gameObject;
				tk2dUIProgressBar progressBar = go.GetComponent<tk2dUIProgressBar>();
				progressBar.Value = currentFillAmount;
			}

			trans = BattleProgress.transform.FindChild("AlienWinPercentText");
			if (trans) {
				go = trans.gameObject;
				tk2dTextMesh percentTextMesh = go.GetComponent<tk2dTextMesh>();
				percentTextMesh.text = string.Format("{0:F0}%", alienFill);
				percentTextMesh.Commit();
			}

			trans = BattleProgress.transform.FindChild("HumanWinPercentText");
			if (trans) {			
				go = trans.gameObject;
				tk2dTextMesh percentTextMesh = go.GetComponent<tk2dTextMesh>();
				percentTextMesh.text = string.Format("{0:F0}%", humanFill);
				percentTextMesh.Commit();
			}				
		}
	}

	/// <summary>
	/// endTime marks the end of the battle, so during preparation the battle length is subtracted
	/// to count down to the start of battle. For example, 5000 s to endTime with a 3600 s battle
	/// shows 1400 s of preparation.
	/// </summary>
	private void UpdateTimer() {
        GameData gameData = GameSystems.Instance.gameData;
		PlayerData playerData = GameSystems.Instance.playerData;

		if (BattleTimerText) {
			int timeRemain = playerData.conflictData.endTime - GameSystems.Instance.GetCurrentTime();
			if (isPreparationStage) {
                timeRemain -= gameData.conflictTimes[(int)GameData.ConflictPhase.Battle];
			}
            // Near the end of a phase this pins the poll timer at 20, so the countdown in Update
            // cannot reach zero; timeRemain here already includes the preparation adjustment.
            if (timeRemain <= dontRefreshCooldown)
            {
                refreshTimer = dontRefreshCooldown;
            }
			// Clamped only for display; negative values still pass the cooldown test above.
			if (timeRemain < 0) {
				timeRemain = 0;
			}
			string timeString = GameSystems.Instance.FormatTimeStringFromSeconds(timeRemain, true);
			string loc = isPreparationStage ? "GC_Timer_Preparation" : "GC_Timer_Battle";
			tk2dTextMesh timerTextMesh = BattleTimerText.GetComponent<tk2dTextMesh>();
			timerTextMesh.text = string.Format("{0} {1}", LocalisationManager.Instance.GetString(loc), timeString);
			timerTextMesh.Commit();
		}
	}

	/// <summary>
	/// Starts the previous-state request on this component; UpdateLastConflictWinner picks up the
	/// result.
	/// </summary>
	private void QueryLastBattleScores() {
		previousStateWeb = new Web();
		StartCoroutine(previousStateWeb.ConflictGetPreviousState());
		queryStatePrevious = QueryState.Querying;
	}

    /// <summary>
    /// Starts the current-state request and replaces currentStateWeb; UpdateGlobalConflictState
    /// parses the response once queryReady is set.
    /// </summary>
    private void QueryBattleProgress()
    {
        currentStateWeb = new Web();
        StartCoroutine(currentStateWeb.ConflictGetCurrentState());
        queryStateCurrent = QueryState.Querying;
    }

	/// <summary>
	/// With useOldData true, redraws from playerData.conflictData as it stands. Otherwise it
	/// applies only a finished pending current-state query, writing the parsed JSON into
	/// playerData.conflictData.
	/// </summary>
	private void UpdateGlobalConflictState(bool useOldData = false) {
        GameData gameData = GameSystems.Instance.gameData;
		PlayerData playerData = GameSystems.Instance.playerData;

		bool canUpdate = useOldData;

		if (!canUpdate && queryStateCurrent == QueryState.Querying && currentStateWeb != null && currentStateWeb.queryReady) {
			// We have new data to update.
			Web.ParseJSONConflictStateData(out playerData.conflictData, currentStateWeb.json["value"]);
			canUpdate = true;
		}

		if (canUpdate) {
            bool preparationState = false;
			int curTime = GameSystems.Instance.GetCurrentTime();
			int timeRemaining = playerData.conflictData.endTime - curTime;
			// Update text.

			if (BattleForStateText) {
				BattleForStateText.SetActive(true);
			}

			if (TargetStatePanelTablet) {
				TargetStatePanelTablet.SetActive(true);
			}

            // Preparation lasts while the time left is at least the battle length; with a 3600 s
            // battle, 3600 s left is still preparation and 3599 s is battle.
            preparationState = timeRemaining >= gameData.conflictTimes[(int)GameData.ConflictPhase.Battle];

            isPreparationStage = preparationState;

			// UpdateTargetState runs after isPreparationStage is set, and UpdateTimer is called so
			// the timer text reflects the new phase in the same frame.
			UpdateTargetState();

			UpdateTimer();

			if (isPreparationStage) {
				// Disable the battle phase.
				UpdatePreparationState();
			}
			else {
				// Disable the donation panels.
				UpdateBattlePhaseState();
			}

			// Restarts the battle-phase poll interval after every applied update, forced ones
			// included.
			refreshTimer = refreshDuration;

			// Forced redraws leave queryStateCurrent alone, so a request that is still pending is
			// parsed when it arrives.
			if (!useOldData) {
				// Update the monitoring state.
				queryStateCurrent = QueryState.Ready;
			}
		}
	}

	/// <summary>
	/// Panel toggling is skipped while the donation info panel is open, so periodic refreshes don't
	/// cover it; the donation display is updated either way.
	/// </summary>
	private void UpdatePreparationState() {
		if (!DonationInfoPanel || !DonationInfoPanel.activeSelf) {
			// Enable the switch team button if it's OK to do so.
			if (SwitchTeamPanel) {
				SwitchTeamPanel.SetActive(true);
			}

			// Enable the donation panel.
			PreparationPhasePanel.SetActive(true);

			// Disable the battle panel.
			BattlePhasePanel.SetActive(false);

			// Enable the target state panel.
			if (TargetStatePanel) {
				TargetStatePanel.SetActive(true);
			}
		}

		// Update the donation panel.
		PreparationPhasePanel.GetComponent<UIDonationPanel>().UpdateDonationDisplay();

		// Disable the battle progress.
		if (BattleProgress) {
			BattleProgress.SetActive(false);
		}
	}

	/// <summary>
	/// Mirrors UpdatePreparationState for the battle phase: panel toggling waits while the info
	/// panel is open, but donated totals and scores are always refreshed.
	/// </summary>
	private void UpdateBattlePhaseState() {
		PlayerData playerData = GameSystems.Instance.playerData;

		if (!DonationInfoPanel || !DonationInfoPanel.activeSelf) {
			// Enable the switch team button if it's OK to do so.
			if (SwitchTeamPanel) {
				SwitchTeamPanel.SetActive(true);
			}

			// Turn the donation panel off.
			if (PreparationPhasePanel) {
				PreparationPhasePanel.SetActive(false);
			}

			// Turn the battle phase panel on.
			if (BattlePhasePanel) {
				BattlePhasePanel.SetActive(true);
			}

			// Enable the target state panel.
			if (TargetStatePanel) {
				TargetStatePanel.SetActive(true);
			}
		}

		// Update the battle panel.
		BattlePhasePanel.GetComponent<UIGCBattlePhasePanel>().SetDonatedResourceValues(playerData.conflictData.humanFood, playerData.conflictData.alienFood, playerData.conflictData.humanMetal, playerData.conflictData.alienMetal, playerData.conflictData.humanOre, playerData.conflictData.alienOre);

		// Enable the battle progress.
		if (BattleProgress) {
			BattleProgress.SetActive(true);

			// Update the battle progress.
			float progress = playerData.conflictData.alienWins == playerData.conflictData.humanWins ? 0.5f : (float)playerData.conflictData.alienWins / (float)(playerData.conflictData.alienWins + playerData.conflictData.humanWins);
            // progress is the alien share of total wins, and level scores give 0.5, which includes
            // 0 to 0 and so avoids dividing by zero; for example, 30 alien and 10 human wins give
            // 0.75. fillPerSecond covers the whole gap, so the one-second fillTimer carries the
            // bar from where it is to the target.
            fillTimer = 1f;
            targetFillAmount = progress;
            fillPerSecond = targetFillAmount - currentFillAmount;
	
			// Update the scores.
			int i;
			// Scores are written to the children named AlienWins and HumanWins, and other children
			// are ignored; #,0 adds group separators for the current culture.
			for (i = 0; i < BattleProgress.transform.childCount; i++) {
				UnityEngine.GameObject child = BattleProgress.transform.GetChild(i).gameObject;
				switch (child.name) {
					case "AlienWins": {
						tk2dTextMesh textMesh = child.GetComponent<tk2dTextMesh>();
						textMesh.text = string.Format("{0:#,0}", playerData.conflictData.alienWins);
						textMesh.Commit();
						break;
					}
					case "HumanWins": {
						tk2dTextMesh textMesh = child.GetComponent<tk2dTextMesh>();
						textMesh.text = string.Format("{0:#,0}", playerData.conflictData.humanWins);
						textMesh.Commit();
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Acts only when the state index changes. The localised name feeds both the texts and the
	/// sprite name, and the change also starts a fresh previous-winner query.
	/// </summary>
	private void UpdateTargetState() {
		PlayerData playerData = GameSystems.Instance.playerData;

		// Initialise target state.
		if (showingStateIndex != playerData.conflictData.state) {
			// Update state.
			showingStateIndex = playerData.conflictData.state;

			string stateName = LocalisationManager.Instance.GetString(string.Format("GC_State_{0}", showingStateIndex));
			// Spaces are stripped for the sprite name; for example, a localised name "North
			// Region" gives UI_ConflictMapBkg_NorthRegion_02.
			string stateSpriteName = string.Format("UI_ConflictMapBkg_{0}_02", stateName.Replace(" ", string.Empty));
			if (BattleForStateText) {
				tk2dTextMesh textMesh = BattleForStateText.GetComponent<tk2dTextMesh>();
				textMesh.text = string.Format("{0} {1}", LocalisationManager.Instance.GetString("GC_Prefix_Battle"), stateName).ToUpper();
				textMesh.Commit();
			}
			if (StateNameText) {
				tk2dTextMesh textMesh = StateNameText.GetComponent<tk2dTextMesh>();
				textMesh.text = stateName.ToUpper();
				textMesh.Commit();
			}
			if (StateIcon) {
				tk2dSprite stateIconSprite = StateIcon.GetComponent<tk2dSprite>();
				stateIconSprite.SetSprite(stateSpriteName);
			}

			// Check the last battle winners.
			QueryLastBattleScores();
		}
	}

	/// <summary>
	/// Forced calls redraw the cached victor. Otherwise only a finished pending previous-state
	/// query is parsed into playerData.previousConflictVictor, which also marks queryStatePrevious
	/// as Ready.
	/// </summary>
	private void UpdateLastConflictWinner(bool useOlddata = false) {
		PlayerData playerData = GameSystems.Instance.playerData;

		bool canUpdatePrevious = useOlddata;

		if (!useOlddata && queryStatePrevious == QueryState.Querying && previousStateWeb != null && previousStateWeb.queryReady) {
			// We have new data to update.
			Web.ParseJSONConflictPreviousStateData(out playerData.previousConflictVictor, previousStateWeb.json["value"]);
			canUpdatePrevious = true;
			queryStatePrevious = QueryState.Ready;
		}

		if (canUpdatePrevious && LastWinnerText) {
			LastWinnerText.SetActive(true);

			// Initialise the previous state text.
			tk2dTextMesh textMesh = LastWinnerText.GetComponent<tk2dTextMesh>();
			// The victor enum name is upper-cased with an S appended, so Alien becomes ALIENS;
			// this string is not localised.
			textMesh.text = string.Format("PREVIOUS WINNER - {0}S", playerData.previousConflictVictor.ToString().ToUpper());
			textMesh.Commit();
		}
	}

	/// <summary>
	/// Opens a paid confirmation when the player has at least the cost in ore, passing SwitchTeams
	/// as the confirm callback; otherwise it opens the shop prompt.
	/// </summary>
	private void SwitchRaceButton_OnClick() {
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, UnityEngine.Vector3.zero);

		GameSystems gameSystems = GameSystems.Instance;
		PlayerData playerData = gameSystems.playerData;
		StructureController structureCtrl = StructureController.Instance;

		// SwitchTeams deducts the same 100 as a literal, so both values must change together.
		int cost = 100;

		if (playerData.ore >= cost) {			
			LocalisationManager locMgr = LocalisationManager.Instance;
			structureCtrl.PushScreen(ScreenConfirmOre.screenName);
			
			UnityEngine.GameObject screenDialogConfirmation = structureCtrl.GetCurrentScreen();
			string title = locMgr.GetString("GC_Button_Switch").ToUpper();
			string text = locMgr.GetString("GC_Switch_Confirm");
			ScreenConfirmOre screen = screenDialogConfirmation.GetComponent<ScreenConfirmOre>();
			// The localised confirm text is a format string that receives the cost as {0}.
			screen.InitialiseElements(title, string.Format(text, cost), cost, SwitchTeams);
		}
		else {
			structureCtrl.PushScreen(ScreenConfirmEnterShop.screenName);
		}
	}

	/// <summary>
	/// Confirm callback: closes the dialog and sends the purchase request without waiting for it.
	/// It then deducts ore locally, refreshes the HUD and moves to build mode.
	/// </summary>
	private void SwitchTeams() {
		StructureController.Instance.PopScreen();

		Web requestWeb = new Web();
		// The request runs on GameSystems rather than on this screen, so its coroutine is tied to
		// that object's lifetime instead of this screen's.
		GameSystems.Instance.StartCoroutine(requestWeb.BuySwitchTeams());

		GameSystems gameSystems = GameSystems.Instance;
		PlayerData playerData = gameSystems.playerData;

		playerData.ore -= 100;
		gameSystems.uiHud.Refresh();
		
		GameSystems.Instance.TransitionToBuildMode();
		
		AchievementManager.Instance.IncrementAchievement("ACH_MISC2", 1);
	}

	/// <summary>
	/// Each info button sits under a per-resource component on its parent. The type is read from
	/// UIDonateResourceType in preparation or UIGCBattlePhaseResourceDonations in battle, and
	/// defaults to Food when that component is absent. The phase panel, switch panel and target
	/// panel are hidden while the info panel shows.
	/// </summary>
	public void InfoButtonItem_onClick (tk2dUIItem uiItem) {
		Constants.ResourceType donationResourceType = Constants.ResourceType.Food;

		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, UnityEngine.Vector3.zero);

		if (isPreparationStage) {
			UIDonateResourceType donation = uiItem.gameObject.transform.parent.GetComponent<UIDonateResourceType>();
			if (donation) {
				donationResourceType = donation.donationResourceType;
			}

			if (PreparationPhasePanel) {
				PreparationPhasePanel.SetActive(false);
			}
		}
		else {
			UIGCBattlePhaseResourceDonations donation = uiItem.gameObject.transform.parent.GetComponent<UIGCBattlePhaseResourceDonations>();
			if (donation) {
				donationResourceType = donation.resourceType;
			}
			
			if (BattlePhasePanel) {
				BattlePhasePanel.SetActive(false);
			}
		}

		if (SwitchTeamPanel) {
			SwitchTeamPanel.SetActive(false);
		}

		if (DonationInfoPanel) {
			// Initialise the donation info panel.
			UIGCDonationResourceInfo infoPanel = DonationInfoPanel.GetComponent<UIGCDonationResourceInfo>();
			infoPanel.SetResourceType(donationResourceType);

			DonationInfoPanel.SetActive(true);
		}
		if (TargetStatePanel) {
			TargetStatePanel.SetActive(false);
		}
	}

	/// <summary>
	/// Reverses InfoButtonItem_onClick, restoring the panel for whichever phase is current now.
	/// </summary>
	public void InfoBackButton_onClick() {
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, UnityEngine.Vector3.zero);

		if (isPreparationStage) {
			if (PreparationPhasePanel) {
				PreparationPhasePanel.SetActive(true);
			}
		}
		else {
			if (BattlePhasePanel) {
				BattlePhasePanel.SetActive(true);
			}
		}

		if (SwitchTeamPanel) {
			SwitchTeamPanel.SetActive(true);
		}

		if (DonationInfoPanel) {
			DonationInfoPanel.SetActive(false);
		}

		if (TargetStatePanel) {
			TargetStatePanel.SetActive(true);
		}
	}

	/// <summary>
	/// Replaces this full screen with the single-player map.
	/// </summary>
	private void PlayButton_OnClick() {
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, UnityEngine.Vector3.zero);


		StructureController.Instance.PopFullScreen();
		StructureController.Instance.PushFullScreen(ScreenSinglePlayerMap.screenName);
	}

	private void ExitButton_OnClick() {
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, UnityEngine.Vector3.zero);

		StructureController.Instance.PopFullScreen();
	}

	/// <summary>
	/// Pressing keeps greyed buttons greyed: a monochrome button gets the combined
	/// brighten-monochrome shader, and other buttons get plain brighten.
	/// </summary>
	private void Item_OnDownUIItem(tk2dUIItem uiItem) {
		if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/Monochrome")) {
			// Enable brighten.
			UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
		}
		else {
			// Enable brighten.
			UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
		}
	}
	
	/// <summary>
	/// Releasing reverses the press: brighten-monochrome returns to monochrome, and otherwise
	/// brighten is removed.
	/// </summary>
	private void Item_OnUpUIItem(tk2dUIItem uiItem) {
		if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/BrightenMonochrome")) {
			// Enable monochrome.
			UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
		}
		else {			
			// Disable brighten.
			UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
		}
	}
}

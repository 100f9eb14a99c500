/*
 * Drives the academy's unit research screen: one button per unit shows its cost or max level, and
 * one of three side panels shows the selected unit's active upgrade, upgrade offer or info. Enable
 * builds the buttons from player and game data and picks the starting panel, and Disable tears the
 * buttons and exit-button events down again. A purchase spends food (topped up with ore when food
 * is short), marks the unit as upgrading in player data and sends the start request through a
 * coroutine. Update polls the selected academy each frame and, once it stops reporting an upgrade,
 * refreshes the panel and every button exactly once. The "finish now" path charges ore for the
 * remaining time and asks the server to speed the upgrade up.
 */
using UnityEngine;
using BuildingSelectionUI = UIBuildingSelectedHUD;

public class ScreenAcademy : StructureScreen
{

	public static string screenName = "ScreenAcademy";
	
	public GameObject textBuildingName;
	public GameObject textBuildingLevel;
	
	public GameObject btnExit;
	
	/// <summary>
	/// Indexed directly by archetype value, so it must hold at least UnitCount entries in archetype
	/// order; FinaliseButtons walks every entry.
	/// </summary>
	public GameObject[] unitResearchButtons;
	public GameObject upgradeTimeRemainingText;
	
	// Sub screen panels
	public UIUnitResearchPanel unitResearchPanelActive;
	public UIUnitResearchPanel unitResearchPanelUpgrade;
	public UIUnitResearchPanel unitResearchPanelInfo;
	
	// Event Listeners per button
	private UIUnitResearchButton.ResearchButtonClicked[] unitResearchButtonClickedDelegates;
	private UIUnitResearchButton.InfoButtonClicked[] unitInfoButtonClickedDelegates;
	private UIUnitResearchPanel.UnitActionButtonClicked unitUpgradeButtonClickedDelegate;
	private UIUnitResearchPanel.UnitActionButtonClicked unitFinishNowButtonClickedDelegate;
	
	/// <summary>
	/// The selected unit; UpdateSelectedButton also reads it as the previous selection, so it has
	/// to be reassigned only after that call.
	/// </summary>
	private ActorManager.Archetype unitArchetypeActive;
	
	// Unit Upgrade
	private bool unitUpgradeInProgress;
	/// <summary>
	/// -1 means no unit is upgrading as far as this screen knows.
	/// </summary>
	private int unitArchetypeUpgradingIndex;
	private int unitArchetypeActiveIndex;
	private int unitArchetypeActiveLevel;
	/// <summary>
	/// Kept in fields because the ore confirmation callback takes no arguments:
	/// UnitUpgradeButtonClicked fills them in and PurchaseUnitUpgrade or PurchaseUnitUpgradeWithOre
	/// reads them later.
	/// </summary>
	private int upgradeCost;	
	private int oreCost;
	
	/// <summary>
	/// Subscribes the exit events first, then sets up the title and buttons for whichever building
	/// is currently selected.
	/// </summary>
	public override void Enable()
	{
		InitialiseEvents();
		
		Building building = BuildingManager.Instance.BuildingSelected;
		
		if (building)
		{
			InitialiseBuildingTitle(building);
		}
		
		// With no building selected, the buttons are built as if the academy level were 0.
		int buildingLevel = building ? building.Level : 0;
		InitialiseButtons(buildingLevel);
	}
	
	/// <summary>
	/// Mirrors Enable, so that every Enable is matched by a Disable; without it, a second Enable
	/// would add the exit handlers again and each click would fire twice.
	/// </summary>
	public override void Disable()
	{
		FinaliseButtons();
		FinaliseEvents();
	}
	
	private void InitialiseEvents()
	{
		if (btnExit)
		{
			tk2dUIItem button = btnExit.GetComponent<tk2dUIItem>();
			button.OnClick += BtnExit_OnClick;
			button.OnDownUIItem += Item_OnDownUIItem;
			button.OnUpUIItem += Item_OnUpUIItem;
		}
	}
	
	private void FinaliseEvents()
	{
		if (btnExit)
		{
			tk2dUIItem button = btnExit.GetComponent<tk2dUIItem>();
			button.OnClick -= BtnExit_OnClick;
			button.OnDownUIItem -= Item_OnDownUIItem;
			button.OnUpUIItem -= Item_OnUpUIItem;
		}
	}
	
	/// <summary>
	/// Configures every unit button from the player's unit levels and the research tables, rebuilds
	/// the click delegates, records which unit is upgrading, then selects that unit (or unit 0) and
	/// shows the matching panel.
	/// </summary>
	private void InitialiseButtons(int academyLevel)
	{
		PlayerData playerData 	= Singleton<GameSystems>.Instance.playerData;
		GameData gameData		= Singleton<GameSystems>.Instance.gameData;
		
		UIUnitResearchButton uiUnitResearchButton;
		
		GameObject unitResearchButton;
		// Possibly edge case that unit is earned when upgrading
		bool isUnitLocked = false;
		
		bool isResearchMaxedOut;
		bool isButtonAvailable;
		
		// The archetype enum's UnitCount value sets how many buttons are handled, so the delegate
		// arrays and the button array must cover that many slots.
		int unitCount = (int)ActorManager.Archetype.UnitCount;
		
		// Only 8 units, infiltrator is different
		unitResearchButtonClickedDelegates 	= new UIUnitResearchButton.ResearchButtonClicked[unitCount];
		unitInfoButtonClickedDelegates 		= new UIUnitResearchButton.InfoButtonClicked[unitCount];
		
		// Only one instance needed per panel
		unitUpgradeButtonClickedDelegate 	= new UIUnitResearchPanel.UnitActionButtonClicked(UnitUpgradeButtonClicked);
		unitFinishNowButtonClickedDelegate 	= new UIUnitResearchPanel.UnitActionButtonClicked(UnitFinishNowButtonClicked);
		
		// Reset here so the loop below can record the upgrading unit it finds in player data.
		unitArchetypeUpgradingIndex = -1;
		
		for (int i = 0; i < unitCount; i++)
		{
			unitResearchButton 	= unitResearchButtons[i];			
			uiUnitResearchButton	= unitResearchButton.GetComponent<UIUnitResearchButton>();
			
			int unitLevel 	= playerData.aUnitLevels[i];
			// Levels 0 to 4 can still be upgraded; the tables are indexed by level only below 5,
			// so a maxed unit never reads past column 4.
			isResearchMaxedOut = unitLevel >= 5;
			
			// Unit is visible when its first rank's required academy level is at most one above
			// the current level, e.g. a table value of 3 passes at academy level 2 but not at
			// level 1.
			bool isRequiredAcademyLevelMetForFirstRank = gameData.unitResearchAcademyLevels[i, 0] <= academyLevel + 1;
			
			BoxCollider boxCollider = unitResearchButton.GetComponent<BoxCollider>();
			
			// collider is only active when the unit is unlocked
			if (boxCollider)
			{
				boxCollider.enabled = isRequiredAcademyLevelMetForFirstRank;
			}
			
			if (isRequiredAcademyLevelMetForFirstRank)
			{
				// Set Button to unselected frame
				tk2dSprite sprite = unitResearchButton.GetComponent<tk2dSprite>();
				sprite.SetSprite("UI_IconBase_05");
				
				// Icon bases
				for (int j = 0; j < unitResearchButton.transform.childCount; j++)
				{
					unitResearchButton.transform.GetChild(j).gameObject.SetActive(true);
				}
				
				isUnitLocked = false;
				if (!isResearchMaxedOut)
				{
					// Set unitLocked if required academy level is higher than the current academy level
					isUnitLocked = gameData.unitResearchAcademyLevels[i, unitLevel] - 1 > BuildingManager.Instance.BuildingSelected.Level;
				}
				
				// Unit is available to have an upgrade or starts the unupgradeable units as being highlighted
				isButtonAvailable = (i == playerData.unitArchetypeUpgradingIndex || playerData.unitArchetypeUpgradingIndex == -1) && !isResearchMaxedOut;
				
				// Assign Events
				unitResearchButtonClickedDelegates[i] 		= new UIUnitResearchButton.ResearchButtonClicked(UnitResearchButtonClicked);
				unitInfoButtonClickedDelegates[i] 			= new UIUnitResearchButton.InfoButtonClicked(UnitInfoButtonClicked);
	
				uiUnitResearchButton.Enable
				(
				 	unitResearchButtonClickedDelegates[i], 
					unitInfoButtonClickedDelegates[i],
					(ActorManager.Archetype)i,
					isUnitLocked, 
				 	isButtonAvailable
				);
				
				if (!isResearchMaxedOut)
				{
					uiUnitResearchButton.SetCostText(gameData.unitUpgradeCosts[i, unitLevel]);
				}
				else
				{
					uiUnitResearchButton.SetMaxLevelText();
				}
				
				uiUnitResearchButton.SetUnitSprite();
				
				// Only a single instance of unit upgrade research allowed
				bool isUnitUpgrading = Singleton<GameSystems>.Instance.playerData.aUnitData[i].isUpgrading;
	
				if (isUnitUpgrading)
				{
					unitArchetypeUpgradingIndex = i;
				}
			}
			else
			{
				// Locked to sprite
				tk2dSprite sprite = unitResearchButton.GetComponent<tk2dSprite>();
				sprite.SetSprite("UI_IconBase_08");
				
				// Icon bases
				for (int j = 0; j < unitResearchButton.transform.childCount; j++)
				{
					unitResearchButton.transform.GetChild(j).gameObject.SetActive(false);
				}
			}
		}
		
		// Opens on the upgrading unit's active panel when one exists; otherwise it opens on unit 0
		// with the upgrade panel, or the info panel if unit 0 is maxed.
		bool isUpgradingAUnit = unitArchetypeUpgradingIndex >= 0;
		
		if (isUpgradingAUnit)
		{
			UpdateSelectedButton(unitArchetypeUpgradingIndex);
			
			unitArchetypeActive = (ActorManager.Archetype)unitArchetypeUpgradingIndex;
			
			ShowUnitResearchActivePanel();
		}
		else
		{
			// Called before unitArchetypeActive is set so that the old selection's frame is
			// cleared first.
			UpdateSelectedButton(0);
			
			unitArchetypeActive = ActorManager.Archetype.CloseRange;
			
			int unitLevel 	= playerData.aUnitLevels[0];			
			isResearchMaxedOut = unitLevel >= 5;
			
			if (!isResearchMaxedOut)
			{
				ShowUnitResearchUpgradePanel();
			}
			else
			{
				ShowUnitResearchInfoPanel();	
			}
		}
	}
	
	/// <summary>
	/// Writes the localised, upper-cased building type, then places the level text just to the
	/// right of it.
	/// </summary>
	private void InitialiseBuildingTitle(Building building)
	{
		if (textBuildingName)
		{
			LocalisationManager lm = LocalisationManager.Instance;
			tk2dTextMesh textMesh;
			Vector2 textDimensions = Vector2.zero;
			
			// Set building name
            textMesh = textBuildingName.GetComponent<tk2dTextMesh>();
			string buildingTypeStr = lm.GetString("building_type_" + building.type.ToString()).ToUpper();
			textMesh.text = buildingTypeStr;
			textMesh.Commit();
			textDimensions = textMesh.GetMeshDimensionsForString(buildingTypeStr);
			
			// Overwrite building level
			if (textBuildingLevel)
			{
				textMesh = textBuildingLevel.GetComponent<tk2dTextMesh>();
				textMesh.text = string.Format("({0})", lm.GetString(building.LevelString).ToUpper());
				textMesh.Commit();
				
				Vector3 stringPos = textBuildingName.transform.position;
				// The level text sits 10 units past the name's measured width, e.g. a name at x
				// 100 that is 240 wide puts the level at x 350.
				stringPos.x = stringPos.x + textDimensions.x + 10.0f;
				textMesh.transform.position = stringPos;
			}
		}
	}
	
	/// <summary>
	/// Calls Disable on every unit button, including ones that InitialiseButtons left locked.
	/// </summary>
	private void FinaliseButtons()
	{
		// Manually finalise every unit
		UIUnitResearchButton uiUnitResearchButton;
		foreach (GameObject unitResearchButton in unitResearchButtons)
		{
			uiUnitResearchButton 	= unitResearchButton.GetComponent<UIUnitResearchButton>();
			uiUnitResearchButton.Disable();			
		}
	}
	
	/// <summary>
	/// While the selected academy reports an upgrade, keeps the active panel's timer text current
	/// and remembers the upgrade; on the first frame after it stops, refreshes the panel and all
	/// buttons once, then clears the flag.
	/// </summary>
	private void Update()
	{
		BuildingAcademy academy = BuildingManager.Instance.BuildingSelected as BuildingAcademy;
		if (academy && academy.IsUnitUpgrading)
		{	
			// Regardless of whether we pop back, update the unit upgrade time.
			UIUnitResearchPanelActive uiActiveUnitResearchPanel = unitResearchPanelActive.GetComponent<UIUnitResearchPanelActive>();
			// The timer text is only updated while time remains, so a zero value leaves the last
			// shown text in place.
			if (academy.UnitTimeToUpgrade > 0.0f)
			{
				uiActiveUnitResearchPanel.UpdatePanelText(academy.UnitTimeToUpgrade);
			}
			
			unitUpgradeInProgress = true;
			unitArchetypeUpgradingIndex = Singleton<GameSystems>.Instance.playerData.unitArchetypeUpgradingIndex;
		}
		else if (unitUpgradeInProgress)
		{
			// Check if upgrade finished and whether we're on a screen that shows the unit upgrade panel
			// If upgrade duration has finished show the unit upgrade screen
			GameSystems gameSystems = Singleton<GameSystems>.Instance;
			
			PlayerData playerData = gameSystems.playerData;
			
			// The panel is picked for the selected unit, not for the one that just finished, so a
			// finished upgrade on another unit still refreshes this view.
			int researchLevel = playerData.aUnitLevels[(int)unitArchetypeActive];			
			bool isResearchMaxedOut = researchLevel >= 5;
			
			if (!isResearchMaxedOut)
			{
				ShowUnitResearchUpgradePanel();
			}
			else
			{
				ShowUnitResearchInfoPanel();	
			}
			
			// Refresh all the buttons
			int unitCount = (int)ActorManager.Archetype.UnitCount;
			bool isUnitLocked = false;
			for (int i=0; i<unitCount; i++)
			{
				UIUnitResearchButton uiUnitResearchButton = unitResearchButtons[i].GetComponent<UIUnitResearchButton>();
				
				researchLevel = playerData.aUnitLevels[i];
				
				isResearchMaxedOut = researchLevel >= 5;
				// Assumption is, unless Dojo buildings aren't needing a higher academy level than the next upgrade they never change over
				if (!isResearchMaxedOut)
				{
					// Cost text comes from the unit's new level, so a finished rank immediately
					// shows the next rank's price.
					uiUnitResearchButton.SetCostText(gameSystems.gameData.unitUpgradeCosts[i, researchLevel]);
				}
				else
				{
					uiUnitResearchButton.SetMaxLevelText();
				}				
				uiUnitResearchButton.SetUnitSprite();
			
				// Locked buttons shouldn't change
				if (!uiUnitResearchButton.IsLocked)
				{
					// Buttons already locked by the academy level are left untouched, and maxed
					// units keep the previous lock value, which their unavailability makes
					// irrelevant.
					if (!isResearchMaxedOut)
					{
						// Set unitLocked if required academy level is higher than the current academy level
						isUnitLocked = gameSystems.gameData.unitResearchAcademyLevels[i, researchLevel] - 1 > BuildingManager.Instance.BuildingSelected.Level;
					}
					
					// Unit is available to have an upgrade if it is neither locked nor maxed out
					bool isButtonAvailable = !isUnitLocked && !isResearchMaxedOut;
					
					uiUnitResearchButton.SetButtonAvailable(isButtonAvailable);
				}
			}
			
			// Prevent another instance of this boolean check
			unitUpgradeInProgress = false;
			// Back to "none upgrading", so the next purchase or polling frame sets it again.
			unitArchetypeUpgradingIndex = -1;
		}
	}
	
	/// <summary>
	/// Each Show method disables all three panels before it updates and enables one, so exactly one
	/// panel is visible afterwards.
	/// </summary>
	private void ShowUnitResearchActivePanel()
	{
		unitResearchPanelActive.Disable();
		unitResearchPanelUpgrade.Disable();
		unitResearchPanelInfo.Disable();
		
		unitResearchPanelActive.UpdatePanel(unitArchetypeActive);
		unitResearchPanelActive.Enable(unitFinishNowButtonClickedDelegate);
	}
	
	private void ShowUnitResearchUpgradePanel()
	{
		unitResearchPanelActive.Disable();
		unitResearchPanelInfo.Disable();
		unitResearchPanelUpgrade.Disable();
		
		unitResearchPanelUpgrade.UpdatePanel(unitArchetypeActive);
		unitResearchPanelUpgrade.Enable(unitUpgradeButtonClickedDelegate);		
	}
	
	private void ShowUnitResearchInfoPanel()
	{
		unitResearchPanelInfo.Disable();
		unitResearchPanelActive.Disable();
		unitResearchPanelUpgrade.Disable();
		
		unitResearchPanelInfo.UpdatePanel(unitArchetypeActive);
		// The info panel has no action button, so it gets no click handler.
		unitResearchPanelInfo.Enable(null);
	}
	
	/// <summary>
	/// Swaps the frame of the old selection (read from unitArchetypeActive) back to unselected and
	/// gives the new index the selected frame, then calls UIShader.CacheMaterials on both buttons
	/// after their sprites change.
	/// </summary>
	private void UpdateSelectedButton(int newSelection)
	{
		int selectedIndex = (int)unitArchetypeActive;
		
		// Remove selection
		tk2dSprite sprite = unitResearchButtons[selectedIndex].GetComponent<tk2dSprite>();
		sprite.SetSprite("UI_IconBase_05");
		UIShader.CacheMaterials(unitResearchButtons[selectedIndex]);
		
		// Set new selection
		sprite = unitResearchButtons[newSelection].GetComponent<tk2dSprite>();
		sprite.SetSprite("UI_IconBase_07");
		UIShader.CacheMaterials(unitResearchButtons[newSelection]);		
	}
	
	#region BUTTON_EVENTS
	/// <summary>
	/// Selects the clicked unit and shows its active panel if it is upgrading, its upgrade panel if
	/// its level is below 5, or its info panel otherwise.
	/// </summary>
	private void UnitResearchButtonClicked(UIUnitResearchButton uiUnitResearchButton)
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
		
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		
		PlayerData playerData = gameSystems.playerData;
		
		int unitArchetypeIndex = (int)uiUnitResearchButton.UnitArchetype;
		
		bool isUpgrading = playerData.aUnitData[unitArchetypeIndex].isUpgrading;
		
		UpdateSelectedButton(unitArchetypeIndex);
		
		unitArchetypeActive = uiUnitResearchButton.UnitArchetype;
		
		// When display the right info panel based on what type of button is pressed
		if (isUpgrading)
		{
			ShowUnitResearchActivePanel();
		}
		else if (playerData.aUnitLevels[unitArchetypeIndex] < 5)
		{
			ShowUnitResearchUpgradePanel();
		}
		else
		{
			ShowUnitResearchInfoPanel();
		}
	}
	
	/// <summary>
	/// Always shows the info panel, whatever the unit's state.
	/// </summary>
	private void UnitInfoButtonClicked(UIUnitResearchButton uiUnitResearchButton)
	{
		int unitArchetypeIndex = (int)uiUnitResearchButton.UnitArchetype;
		UpdateSelectedButton(unitArchetypeIndex);
		
		unitArchetypeActive = uiUnitResearchButton.UnitArchetype;
		
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
		
		ShowUnitResearchInfoPanel();
	}
	
	/// <summary>
	/// Starts an upgrade for the selected unit when no other unit is upgrading and the academy
	/// level allows it; it pays directly if food suffices, else offers to cover the shortfall with
	/// ore.
	/// </summary>
	private void UnitUpgradeButtonClicked()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
		
		StructureController structureController = StructureController.Instance;
		
		LocalisationManager localisationManager = LocalisationManager.Instance;
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		unitArchetypeActiveIndex = (int)unitArchetypeActive;
		unitArchetypeActiveLevel = gameSystems.playerData.aUnitLevels[unitArchetypeActiveIndex];
		
		// One unit upgrade only!
		if (gameSystems.playerData.unitArchetypeUpgradingIndex < 0)
		{
			// Other checks
			// Check if required academy is higher than current level			
			bool isAcademyUpgradeRequired = 
					gameSystems.gameData.unitResearchAcademyLevels[unitArchetypeActiveIndex, unitArchetypeActiveLevel] - 1 >
					BuildingManager.Instance.BuildingSelected.Level;
			
			// Same rule as the button lock: table value minus one must not exceed the academy
			// level.
			if (!isAcademyUpgradeRequired)
			{
				upgradeCost = gameSystems.gameData.unitUpgradeCosts[unitArchetypeActiveIndex, unitArchetypeActiveLevel];
				
				if (gameSystems.playerData.food >= upgradeCost)
				{
					// Just start the upgrade
					PurchaseUnitUpgrade();
				}
				else
				{		
					// Ore cost is the farming time for the missing food priced in ore, e.g. cost
					// 500 with 200 food needs 300; at 120 food per minute that is 2.5 minutes, and
					// at 2 ore per minute CeilToInt gives 5 ore.
					int foodRequired = upgradeCost - gameSystems.playerData.food;
					float foodPerMin = BuildingManager.Instance.GetTotalFoodPerMinute();
					float minToFarm = foodRequired / foodPerMin;
				
					oreCost = Mathf.CeilToInt(minToFarm * Singleton<GameSystems>.Instance.orePerMinCost);
					
					// The confirm screen is pushed first so that GetCurrentScreen returns it for
					// initialisation.
					structureController.PushScreen(ScreenConfirmOre.screenName);
					GameObject currentScreen = structureController.GetCurrentScreen();
					ScreenConfirmOre ScreenConfirmOreRef = currentScreen.GetComponent<ScreenConfirmOre>();
					
					string resourceText = "FOOD";
					string title = localisationManager.GetString("confirm_ore_purchase_resource_shortfall_title");
					string text = localisationManager.GetString("confirm_ore_purchase_resource_shortfall_text");
					
					
					ScreenConfirmOreRef.InitialiseElements
					(
						string.Format(title, resourceText), 
						string.Format(text, foodRequired, resourceText.ToLower()), 
						oreCost, 
						PurchaseUnitUpgradeWithOre
					);
				}
			}
			else
			{
				// Get the level they need to upgrade to
				BuildingManager.BuildingLevel requiredAcademyLevel = (BuildingManager.BuildingLevel)Mathf.Max(gameSystems.gameData.unitResearchAcademyLevels[unitArchetypeActiveIndex, unitArchetypeActiveLevel] - 1, 0);
				
				// Max clamps the shown level to at least 0 when the table value is 0.
				string buildingType = localisationManager.GetString("building_type_" + BuildingManager.BuildingType.Academy.ToString());
				string error		= localisationManager.GetString("error_academy_upgrade_required");
				string buildingLevel = localisationManager.GetString(requiredAcademyLevel.ToString());
		
				structureController.PushErrorMessage(string.Format(error, buildingType, buildingLevel));
			}
		}
		else
		{ 
			// Cludge for now.. prevents a second unit upgrade request being sent to the server through the buggy case where
			// the upgrade finished in the background, causing a check upgrade request, then they proceeded to buy an upgrade
			// again meaning there is a two unit upgrade request.
			structureController.PushErrorMessage(localisationManager.GetString("error_unit_training_in_progress"));
		}
	}
	
	/// <summary>
	/// Prices the remaining time in ore and opens a confirmation that calls UnitFinishNow on
	/// accept.
	/// </summary>
	private void UnitFinishNowButtonClicked()
	{
		LocalisationManager localisationManager = LocalisationManager.Instance;
		StructureController structureController = StructureController.Instance;
		
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		// Remaining seconds are turned into minutes and rounded up, e.g. 150 seconds at 2 ore per
		// minute gives 2.5 × 2 = 5 ore, and 130 seconds gives 4.33 and rounds to 5.
		int finishCost = Mathf.CeilToInt(gameSystems.playerData.unitArchetypeTimeToUpgrade / 60.0f * gameSystems.orePerMinCost);
		
		// Ask for confirmation
		structureController.PushScreen(ScreenConfirmOre.screenName);
		GameObject currentScreen = structureController.GetCurrentScreen();
		
		ScreenConfirmOre screenConfirmOre = currentScreen.GetComponent<ScreenConfirmOre>();
		string title = localisationManager.GetString("confirm_ore_finish_unit_upgrade_title");
		string text = localisationManager.GetString("confirm_ore_finish_unit_upgrade_text");
		
		screenConfirmOre.InitialiseElements
		(
			title.ToUpper(), 
			string.Format(text, finishCost),
			finishCost, 
			UnitFinishNow
		);		
	}
	
	private void UnitFinishNow()
	{
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		// Recomputed because time has passed while the confirmation was open, so the charge uses
		// the current remaining time.
		int finishCost = Mathf.CeilToInt(gameSystems.playerData.unitArchetypeTimeToUpgrade / 60.0f * gameSystems.orePerMinCost);
		
		// The confirmation is popped before either outcome, so the shop screen replaces it instead
		// of stacking on top.
		StructureController.Instance.PopScreen();
		
		// Pay the ore
		if (finishCost <= gameSystems.playerData.ore)
		{
			Web web = new Web();
			Singleton<GameSystems>.Instance.StartCoroutine(web.UnitUpgradeSpeedup(gameSystems.playerData.unitArchetypeUpgradingIndex));
		
			// Zeroing the local timer lets the academy's polling see the upgrade as done without
			// waiting for the server reply.
			gameSystems.playerData.unitArchetypeTimeToUpgrade = 0.0f;
			
			gameSystems.playerData.ore = gameSystems.playerData.ore - finishCost;
			gameSystems.uiHud.UpdateGaugeOre(gameSystems.playerData);
			
			// Remove notification
			NotificationManager.Instance.CancelLocalNotifications();
		}
		else
		{
			StructureController.Instance.PushScreen(ScreenConfirmEnterShop.screenName);
		}
	}

	/// <summary>
	/// Closes the whole structure screen and reopens the selection HUD on the selected building.
	/// </summary>
	private void BtnExit_OnClick()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
		
		StructureController.Instance.PopFullScreen();
		
		Singleton<BuildingSelectionUI>.Instance.Enable(BuildingManager.Instance.BuildingSelected.gameObject);
	}

	private void Item_OnUpUIItem(tk2dUIItem uiItem)
	{
		UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
	}
	
	/// <summary>
	/// Down and up brighten the pressed item and restore it, giving press feedback on the exit
	/// button.
	/// </summary>
	private void Item_OnDownUIItem(tk2dUIItem uiItem)
	{
		UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
	}
	#endregion
	
	/// <summary>
	/// Takes the food cost (and optional ore) from player data, marks the selected unit as
	/// upgrading and sends the start request; it refuses with a storage error when the cost exceeds
	/// total food capacity.
	/// </summary>
	private void PurchaseUnitUpgrade(int oreAmount = 0)
	{
		// Check storage capacity
		BuildingManager buildingManager = BuildingManager.Instance;
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		if (upgradeCost <= buildingManager.GetTotalFoodCapacity())
		{
			// When ore covers a shortfall, only the food on hand is taken, e.g. cost 500 with 200
			// food deducts 200 food and the ore amount.
			upgradeCost = Mathf.Min(upgradeCost, gameSystems.playerData.food);
						
			gameSystems.playerData.aUnitData[unitArchetypeActiveIndex].isUpgrading = true;
			gameSystems.playerData.unitArchetypeUpgradingIndex = unitArchetypeActiveIndex;
			// Duration comes from the same unit and level column as the cost; a zero duration
			// takes the instant path below.
			gameSystems.playerData.unitArchetypeTimeToUpgrade = gameSystems.gameData.unitUpgradeTimes[unitArchetypeActiveIndex, unitArchetypeActiveLevel];
			
			gameSystems.playerData.food = gameSystems.playerData.food - upgradeCost;
			gameSystems.playerData.ore -= oreAmount;
			gameSystems.uiHud.UpdateGaugeFood(gameSystems.playerData);			

			Web web = new Web();
			// The request runs as a coroutine on GameSystems, so its lifetime is tied to that
			// object and not to this screen; an instant upgrade is finished by a string-named
			// Invoke one second later, so renaming FinishUpgradingFreeUnit breaks that call.
			Singleton<GameSystems>.Instance.StartCoroutine(web.UnitStartUpgrade(unitArchetypeActiveIndex, oreAmount));
			
			// Unlock the achievement if instantly upgraded for free.
			if (gameSystems.playerData.unitArchetypeTimeToUpgrade == 0.0f)
			{
				// Delayed as the call above is in a Coroutine and async
				Invoke("FinishUpgradingFreeUnit", 1.0f);
			}
			else
			{
				// Notification First
				buildingManager.AddUnitUpgradeNotification();
			}
			
			// Clean up
			// Stop all other buttons from upgrading
			int unitCount = (int)ActorManager.Archetype.UnitCount;
			// Every other unit is made unavailable so that only one upgrade can be started.
			for (int i=0; i<unitCount; i++)
			{
				UIUnitResearchButton uiUnitResearchButton = unitResearchButtons[i].GetComponent<UIUnitResearchButton>();
				if (i != unitArchetypeActiveIndex)
				{
					uiUnitResearchButton.SetButtonAvailable(false);
				}
			}
			
			// For an instant upgrade the panel is left as is, since no active progress exists to
			// show.
			if (gameSystems.playerData.unitArchetypeTimeToUpgrade > 0.0f)
			{
				ShowUnitResearchActivePanel();
				
				buildingManager.CreateUnitUpgradeProgressBar(buildingManager.BuildingSelected);
			}
			
			// Update Structure Controller Resources UI
			StructureController.Instance.RefreshResourceBars();
			
			// Arms Update's one-time refresh for when the academy no longer reports the upgrade.
			unitArchetypeUpgradingIndex = unitArchetypeActiveIndex;
			unitUpgradeInProgress = true;
		}
		else
		{
			LocalisationManager localisationManager = LocalisationManager.Instance;
			string error			= localisationManager.GetString("error_storagesfull");
			string buildingType		= "Unknown";
			
			buildingType = localisationManager.GetString("building_type_" + BuildingManager.BuildingType.FoodStore);
			
			StructureController.Instance.PushErrorMessage(string.Format(error, buildingType));
		}
		
	}
	
	/// <summary>
	/// Callback from the ore confirmation: pays with the stored oreCost when the player has enough
	/// ore, otherwise leads to the shop.
	/// </summary>
	private void PurchaseUnitUpgradeWithOre()
	{
		StructureController.Instance.PopScreen();
		
		if (Singleton<GameSystems>.Instance.playerData.ore >= oreCost)
		{
			PurchaseUnitUpgrade(oreCost);
		}
		else
		{
			StructureController.Instance.PushScreen(ScreenConfirmEnterShop.screenName);
		}
	}
	
	/// <summary>
	/// Asks the server for upgrade status and credits the unit achievement and goal once for the
	/// instant upgrade.
	/// </summary>
	private void FinishUpgradingFreeUnit()
	{
		// Get an update from the server
		Web web = new Web();
		Singleton<GameSystems>.Instance.StartCoroutine(web.UnitCheckUpgrades());
		
		AchievementManager.Instance.IncrementAchievement("ACH_UNITS2", 1);
		GoalManager.Instance.IncrementGoal("GOALD_UNITS2", 1);
	}
}

/*
 * Drives the base-screen HUD, whose gauges show metal, food, ore, shield time, engineers, prestige
 * and unit capacity, along with its row of navigation buttons. Awake caches the progress bars and
 * text meshes once. Refresh and the individual Update methods then redraw them from the shared
 * PlayerData and BuildingManager. Enable subscribes the button handlers and refreshes, and Disable
 * unsubscribes them, so the two calls must stay paired. Only the shield gauge ticks every frame,
 * and only while hudShieldUpdateEnabled is set. The attack-cost path stores a shortfall and an ore
 * price in fields, and the ore confirmation callback reads them back later.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// A StructureScreen whose Enable and Disable overrides tie the button subscriptions to the
/// screen's active state.
/// </summary>
public class UIHUD : StructureScreen
{
	/// <summary>
	/// Awake reads child components from these scene objects, so every one of them must be assigned
	/// before Awake runs.
	/// </summary>
	public GameObject	gaugeMetal;
	public GameObject	gaugeFood;
	public GameObject	gaugeOre;
	public GameObject	gaugeProtection;
	public GameObject	gaugeEngineer;
	public GameObject	gaugePrestige;
	public GameObject	gaugeUnits;
	public GameObject	btnShopProtect;
	public GameObject	btnShopOre;
	public GameObject	btnShopEngineer;
	public GameObject	btnShopMain;
	public GameObject	btnLog;
	public GameObject	btnAttack;
	public GameObject	btnConfig;
	public GameObject	btnGlobalConflict;
	public GameObject	achievementAlert;
	
	/// <summary>
	/// Cached in Awake so that the per-frame and refresh paths never search the hierarchy again.
	/// </summary>
	private tk2dUIProgressBar		gaugeMetalProgressBar;
	private tk2dUIProgressBar		gaugeFoodProgressBar;
	private tk2dUIProgressBar		gaugeOreProgressBar;
	private tk2dUIProgressBar		gaugeProtectionProgressBar;
	private tk2dUIProgressBar		gaugeEngineerProgressBar;
	private tk2dUIProgressBar		gaugePrestigeProgressBar;
	private tk2dTextMesh			gaugeMetalText;
	private tk2dTextMesh			gaugeMetalMaxText;
	private tk2dTextMesh			gaugeFoodText;
	private tk2dTextMesh			gaugeFoodMaxText;
	private tk2dTextMesh			gaugeOreText;
	private tk2dTextMesh			gaugeProtectionText;
	private tk2dTextMesh			gaugeEngineerText;
	private tk2dTextMesh			gaugePrestigeText;
	private tk2dTextMesh			gaugeUnitsText;
	private tk2dTextMesh			attackCostText;
	/// <summary>
	/// Gates the per-frame shield countdown in Update. UpdateGaugeProtection clears it when the
	/// shield has expired, and Start and ActivateShieldUpdate set it.
	/// </summary>
	private bool					hudShieldUpdateEnabled;
	int								hudEngineersFree;
	int								hudEngineersMax;
	int								hudPrestige;
	int								hudOre;
	/// <summary>
	/// Food that GetNextOpponentWithOre will deduct. TransitionToAttackCallback writes it, and on
	/// the ore path it is set to all of the player's current food.
	/// </summary>
	int								nextAttackResourceRequired;
	int								resourceShortfall;
	/// <summary>
	/// Ore price that TransitionToAttackCallback works out and GetNextOpponentWithOre charges when
	/// the purchase is confirmed.
	/// </summary>
	int								oreCost;
	
	public void Awake()
	{
		bIgnoreSetInputEnabledOnEnable = true;
		// [0] takes the first match in hierarchy order, which includes the gauge object itself. By
		// default inactive children are skipped, and an empty result throws
		// IndexOutOfRangeException.
		gaugeMetalProgressBar = gaugeMetal.GetComponentsInChildren<tk2dUIProgressBar>()[0];
		gaugeFoodProgressBar = gaugeFood.GetComponentsInChildren<tk2dUIProgressBar>()[0];
		gaugeOreProgressBar = gaugeOre.GetComponentsInChildren<tk2dUIProgressBar>()[0];
		gaugeProtectionProgressBar = gaugeProtection.GetComponentsInChildren<tk2dUIProgressBar>()[0];
		gaugeEngineerProgressBar = gaugeEngineer.GetComponentsInChildren<tk2dUIProgressBar>()[0];
		gaugePrestigeProgressBar = gaugePrestige.GetComponentsInChildren<tk2dUIProgressBar>()[0];
		// The metal and food gauges are looked up by exact child name. If a child is renamed,
		// FindChild returns null and GetComponent throws.
		gaugeMetalText = gaugeMetal.transform.FindChild ("CurrentResource").GetComponent<tk2dTextMesh>();
		gaugeMetalMaxText = gaugeMetal.transform.FindChild ("TotalResource").GetComponent<tk2dTextMesh>();
		gaugeFoodText = gaugeFood.transform.FindChild ("CurrentResource").GetComponent<tk2dTextMesh>();
		gaugeFoodMaxText = gaugeFood.transform.FindChild ("TotalResource").GetComponent<tk2dTextMesh>();
		gaugeOreText = gaugeOre.GetComponentsInChildren<tk2dTextMesh>()[0];
		gaugeProtectionText = gaugeProtection.GetComponentsInChildren<tk2dTextMesh>()[0];
		gaugeEngineerText = gaugeEngineer.GetComponentsInChildren<tk2dTextMesh>()[0];
		gaugePrestigeText = gaugePrestige.GetComponentsInChildren<tk2dTextMesh>()[0];
		gaugeUnitsText = gaugeUnits.GetComponentsInChildren<tk2dTextMesh>()[0];
		attackCostText = btnAttack.GetComponentsInChildren<tk2dTextMesh>()[0];
		
		// HACK: Scale based on height of view
		GameObject	cameraGO = GameObject.FindWithTag ("tk2dCameraUI") ;
		tk2dCamera	uiCamera = cameraGO.GetComponent<tk2dCamera>();
		// Raises the resolution ratio to the 0.2 power to damp it. A target height of 1536 gives a
		// scale of 1.0, and 768 gives 2^0.2, about 1.149.
		float fScale = Mathf.Pow (1536/uiCamera.TargetResolution.y , 0.2f);
		
		// Only direct children are rescaled; the HUD root keeps its own scale, and z stays at 1.
		for (int i = 0; i < gameObject.transform.childCount; i++)
			{
				Transform child = gameObject.transform.GetChild(i);
				child.localScale = new Vector3(fScale, fScale, 1.0f);
			}
	}
	
	/// <summary>
	/// Subscribes first and then redraws, so the gauges are current as soon as the screen can be
	/// interacted with.
	/// </summary>
	public override void Enable()
	{
		InitialiseEvents();
		Refresh();
	}
	
	public override void Disable()
	{
		FinaliseEvents();
	}
	
	/// <summary>
	/// Shield updates start enabled so that the first frames pick up any running shield. In
	/// tutorial mode, every tutorial-controlled button and gauge is hidden, and later tutorial
	/// calls reveal them selectively.
	/// </summary>
	void Start() 
	{
		hudShieldUpdateEnabled = true;
		
		if (Singleton<GameSystems>.Instance.IsInTutorialMode() == true)
		{
			TutorialSetActiveAll(false);
		}
	}
	
	void Update()
	{
		if (hudShieldUpdateEnabled == true)
		{
			UpdateGaugeProtection();
		}
	}
	
	/// <summary>
	/// Redraws every gauge from the current PlayerData and then asks StructureController to refresh
	/// its own resource bars.
	/// </summary>
	public void Refresh()
	{
		PlayerData	playerData = Singleton<GameSystems>.Instance.playerData;
		UpdateGaugeMetal(playerData);
		UpdateGaugeFood(playerData);
		UpdateGaugeOre(playerData);
		UpdateGaugePrestige(playerData);
		UpdateGaugeEngineer(playerData);
		UpdateGaugeProtection();
		UpdateGaugeUnits();

		StructureController.Instance.RefreshResourceBars();
	}
	
	/// <summary>
	/// Each button gets the same press and release brighten handlers, plus its own click handler.
	/// C# events keep duplicates, so a second call without FinaliseEvents in between would make
	/// each click fire twice.
	/// </summary>
	private void InitialiseEvents()
	{
		btnShopProtect.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnShopProtect.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnShopProtect.GetComponent<tk2dUIItem>().OnClick += ButtonClickShopProtect;
		
		btnShopOre.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnShopOre.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnShopOre.GetComponent<tk2dUIItem>().OnClick += ButtonClickShopOre;
		
		btnShopEngineer.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnShopEngineer.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnShopEngineer.GetComponent<tk2dUIItem>().OnClick += ButtonClickShopEngineer;
		
		btnShopMain.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnShopMain.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnShopMain.GetComponent<tk2dUIItem>().OnClick += ButtonClickShopMain;
		
		btnLog.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnLog.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnLog.GetComponent<tk2dUIItem>().OnClick += ButtonClickLog;
		
		btnAttack.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnAttack.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnAttack.GetComponent<tk2dUIItem>().OnClick += ButtonClickAttack;
		
		btnConfig.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnConfig.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnConfig.GetComponent<tk2dUIItem>().OnClick += ButtonClickConfig;	
		
		btnGlobalConflict.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnGlobalConflict.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnGlobalConflict.GetComponent<tk2dUIItem>().OnClick += ButtonClickGlobalConflict;	
	}
	
	/// <summary>
	/// Mirrors InitialiseEvents handler for handler. Removing a delegate that was never added is a
	/// no-op, so calling this first does no harm.
	/// </summary>
	private void FinaliseEvents()
	{
		btnShopProtect.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnShopProtect.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnShopProtect.GetComponent<tk2dUIItem>().OnClick -= ButtonClickShopProtect;
		
		btnShopOre.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnShopOre.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnShopOre.GetComponent<tk2dUIItem>().OnClick -= ButtonClickShopOre;
		
		btnShopEngineer.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnShopEngineer.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnShopEngineer.GetComponent<tk2dUIItem>().OnClick -= ButtonClickShopEngineer;
		
		btnShopMain.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnShopMain.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnShopMain.GetComponent<tk2dUIItem>().OnClick -= ButtonClickShopMain;
		
		btnLog.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnLog.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnLog.GetComponent<tk2dUIItem>().OnClick -= ButtonClickLog;
		
		btnAttack.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnAttack.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnAttack.GetComponent<tk2dUIItem>().OnClick -= ButtonClickAttack;
		
		btnConfig.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnConfig.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnConfig.GetComponent<tk2dUIItem>().OnClick -= ButtonClickConfig;

		btnGlobalConflict.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnGlobalConflict.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnGlobalConflict.GetComponent<tk2dUIItem>().OnClick -= ButtonClickGlobalConflict;	
	}

	public void UpdateGaugeMetal(PlayerData playerData)
	{
		// Metal is the only gauge that checks for a missing BuildingManager; the other gauges
		// assume it exists.
		if (BuildingManager.Instance != null) {
			// Bar fill is current over capacity, for example 300 of 1,200 gives 0.25. The division
			// is in float, so a capacity of 0 does not throw but yields Infinity or NaN.
			gaugeMetalProgressBar.Value = (float)playerData.metal / (float)BuildingManager.Instance.GetTotalMetalCapacity();
			// "{0:#,0}" adds group separators and drops decimals, so 12345 becomes "12,345" under
			// an English culture.
			gaugeMetalText.text = string.Format("{0:#,0}", playerData.metal);
			gaugeMetalText.Commit();
			// The localised string is itself the format, and the capacity is passed as its first
			// argument.
			gaugeMetalMaxText.text = string.Format(LocalisationManager.Instance.GetString("hud_resource_max"), BuildingManager.Instance.GetTotalMetalCapacity());
			gaugeMetalMaxText.Commit();
		}
	}
 
	public void UpdateGaugeFood(PlayerData playerData)
	{
		gaugeFoodProgressBar.Value = (float)playerData.food / (float)BuildingManager.Instance.GetTotalFoodCapacity();
		gaugeFoodText.text = string.Format("{0:#,0}", playerData.food);
		gaugeFoodText.Commit();
		gaugeFoodMaxText.text = string.Format(LocalisationManager.Instance.GetString("hud_resource_max"), BuildingManager.Instance.GetTotalFoodCapacity());
		gaugeFoodMaxText.Commit();
	}
	
	/// <summary>
	/// The ore bar is always drawn full, since only the count changes.
	/// </summary>
	public void UpdateGaugeOre(PlayerData playerData)
	{
		gaugeOreProgressBar.Value = 1.0f;
		gaugeOreText.text = string.Format("{0:#,0}", playerData.ore);
		gaugeOreText.Commit();
	}
	
	private void UpdateGaugeProtection()
	{
		GameSystems				gameSystems = Singleton<GameSystems>.Instance;
		int						remainingTime;
		
		// Both values are in seconds, for example a shieldTime of 1000 at time 940 leaves 60.
		remainingTime = gameSystems.playerData.shieldTime - gameSystems.GetCurrentTime();
		if (remainingTime > 0) 
		{
			gaugeProtectionProgressBar.Value = 1.0f;
			gaugeProtectionText.text = gameSystems.FormatTimeStringFromSeconds(remainingTime, true);
			gaugeProtectionText.Commit();
		}
		else
		{
			// At zero or below, the text reads "None", the bar value is left as it was, and
			// per-frame updates stop until ActivateShieldUpdate is called.
			gaugeProtectionText.text = "None";
			gaugeProtectionText.Commit();
			hudShieldUpdateEnabled = false;
		}
	}
	
	public void UpdateGaugeEngineer(PlayerData playerData)
	{
		gaugeEngineerProgressBar.Value = 1.0f;
		// Shows available over total engineers, for example "2/5".
		gaugeEngineerText.text = string.Format("{0}/{1}", BuildingManager.Instance.GetAvailableEngineers(), playerData.engineers);
		gaugeEngineerText.Commit();
	}
	
	public void UpdateGaugePrestige(PlayerData playerData)
	{
		gaugePrestigeProgressBar.Value = 1.0f;
		gaugePrestigeText.text = string.Format("{0:#,0}", playerData.prestige);
		gaugePrestigeText.Commit();
	}
	
	public void UpdateGaugeUnits()
	{
		// Shows units in use over capacity, using the same "used/max" layout as the engineer
		// gauge.
		int unitsUsed = BuildingManager.Instance.GetCurrentUnitCapacity();
		int unitsMax = BuildingManager.Instance.GetTotalUnitCapacity();
		
		gaugeUnitsText.text = string.Format("{0}/{1}", unitsUsed, unitsMax);
		gaugeUnitsText.Commit();
	}
	
	public void UpdateAttackCostText ()
	{
		GameSystems		gameSystem = Singleton<GameSystems>.Instance;
		int				buildingLevel = BuildingManager.Instance.GetBaseCampLevel();
		// The cost is looked up by base camp level, so the cost array needs an entry for every
		// level that can be reached.
		int				foodForNextAttack = gameSystem.gameData.nextAttackTargetCosts[buildingLevel];
		int				currentFood = gameSystem.playerData.food;
		
		// White means affordable and red means not. For example, 500 food against a cost of 800
		// shows "800" in red.
		if (currentFood >= foodForNextAttack)
		{
			attackCostText.color = Color.white;
		}
		else
		{
			attackCostText.color = Color.red;
		}
		
		attackCostText.text = string.Format("{0:#,0}", foodForNextAttack);
		attackCostText.Commit();
	}
	
	/// <summary>
	/// Blinks the alert if any achievement or goal is complete but not yet rewarded. Goals are
	/// checked only when no achievement has matched, and the loop stops at the first match.
	/// </summary>
	public void UpdateAchievementAlert()
	{
		AchievementManager a = AchievementManager.Instance;

		bool setAlert = false;

		if (a != null)
		{
			foreach (KeyValuePair<string, AchievementManager.AchievementProgress> kvp in a.achievementProgress)
			{
				if (a.IsCompleteAndUnrewarded(kvp.Key)) 
				{
					setAlert = true;
					break;
				}
			}
		}

		GoalManager gm = GoalManager.Instance;

		if (gm != null && !setAlert)
		{
			if (gm.AreAnyCompleteAndUnrewarded())
			{
				setAlert = true;
			}
		}
			
		if (setAlert == true)
		{
			// Invoke finds the methods by name, so renaming AchievementAlertOn or
			// AchievementAlertOff breaks the blink. The schedule turns the alert on at 0, 0.5, 1.0
			// and 1.5 seconds and off in between, so it ends visible.
			Invoke("AchievementAlertOn", 0.0f);
			Invoke("AchievementAlertOff", 0.25f);
			Invoke("AchievementAlertOn", 0.50f);
			Invoke("AchievementAlertOff", 0.75f);
			Invoke("AchievementAlertOn", 1.0f);
			Invoke("AchievementAlertOff", 1.25f);
			Invoke("AchievementAlertOn", 1.50f);
		}
		else 
		{
			achievementAlert.SetActive(false);
		}
	}
	
	void AchievementAlertOn()
	{
		// Runs later through Invoke, so it checks that the object still exists.
		if (achievementAlert != null)
		{
			achievementAlert.SetActive(true);
		}
	}
	
	void AchievementAlertOff()
	{
		if (achievementAlert != null)
		{
			achievementAlert.SetActive(false);
		}
	}
	
	/// <summary>
	/// Restarts the per-frame shield countdown that UpdateGaugeProtection switched off.
	/// </summary>
	public void ActivateShieldUpdate()
	{
		hudShieldUpdateEnabled = true;
	}
	
	// EVENTS
	
	private void ButtonClickShopProtect()
	{
		StructureController structureController = StructureController.Instance;
		structureController.PushFullScreen(ScreenShop.screenName);
		structureController.PushFullScreen(ScreenShopShield.screenName);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Open, Vector3.zero);
	}
	
	private void ButtonClickShopOre()
	{
		StructureController structureController = StructureController.Instance;
		structureController.PushFullScreen(ScreenShop.screenName);
		structureController.PushFullScreen(ScreenShopAlienOre.screenName);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Open, Vector3.zero);
	}
	
	private void ButtonClickShopEngineer()
	{
		StructureController structureController = StructureController.Instance;
		structureController.PushFullScreen(ScreenShop.screenName);
		structureController.PushFullScreen(ScreenShopBuilding.screenName);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Open, Vector3.zero);

		// Relies on GetCurrentScreen returning the building shop just pushed and on that screen
		// holding a UIScrollableWindow, which is then centred and redrawn.
		StructureScreen CurrentScreen = StructureController.Instance.GetCurrentScreen().GetComponent<StructureScreen>();
		UIScrollableWindow scrollable_Window = CurrentScreen.GetComponentInChildren<UIScrollableWindow> ();
		scrollable_Window.horizontalAlign = UIScrollableWindow.HoriontalAlign.Center;
		scrollable_Window.RefreshWindow ();
	}

	private void ButtonClickShopMain()
	{
		StructureController structureController = StructureController.Instance;
		structureController.PushFullScreen(ScreenShop.screenName);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Open, Vector3.zero);
	}
	
	private void ButtonClickAttack()
	{
		// In the tutorial, the map is skipped and attack mode starts directly, with zero ore and
		// no extra options. That only happens if at least one unit is trained; otherwise an error
		// message is shown.
		if (Singleton<GameSystems>.Instance.IsInTutorialMode() == true)
		{
			int nCurrentUnits = BuildingManager.Instance.GetCurrentUnitCapacity();
			if (nCurrentUnits > 0 )
			{
				Singleton<GameSystems>.Instance.TransitionToAttackMode(0, false,0,false);
			}
			else 
			{
				StructureController.Instance.PushErrorMessage("You need to train some units from the barracks!",false);
			}
		}
		else // normal mode
		{
			StructureController structureController = StructureController.Instance;
			structureController.PushFullScreen("ScreenSinglePlayerMap");
		}

		// The sounds play on every path, including the error message.
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Open, Vector3.zero);
	}
	
	/// <summary>
	/// The confirm callback handed to ScreenConfirmOre. It pops that screen, then reads
	/// nextAttackResourceRequired and oreCost as TransitionToAttackCallback left them.
	/// </summary>
	private void GetNextOpponentWithOre()
	{
		GameSystems 	gameSystem = Singleton<GameSystems>.Instance;
		StructureController	structureController = StructureController.Instance;
		structureController.PopScreen();
		
		// If the player has enough ore, they pay the remaining food and the ore price, both gauges
		// are redrawn, and oreCost is passed on to attack mode. Otherwise the shop confirmation
		// screen is pushed.
		if (gameSystem.playerData.ore >= oreCost)
		{
			gameSystem.playerData.food -= nextAttackResourceRequired;
			gameSystem.uiHud.UpdateGaugeFood(gameSystem.playerData);
			gameSystem.playerData.ore -= oreCost;
			gameSystem.uiHud.UpdateGaugeOre(gameSystem.playerData);
			gameSystem.TransitionToAttackMode(0, false, oreCost,false);
		}
		else
		{
			structureController.PushScreen(ScreenConfirmEnterShop.screenName);
		}
	}
	
	private void TransitionToAttackCallback()
	{
		GameSystems	gameSystem = Singleton<GameSystems>.Instance;
		int	buildingLevel = BuildingManager.Instance.GetBaseCampLevel();
		// Uses the same level-indexed cost table as UpdateAttackCostText.
		nextAttackResourceRequired = gameSystem.gameData.nextAttackTargetCosts[buildingLevel];
		
		// If food covers the cost, it is deducted and the attack starts with zero ore. Otherwise
		// the shortfall is priced in ore.
		if (nextAttackResourceRequired <= gameSystem.playerData.food)
		{
			gameSystem.playerData.food -= nextAttackResourceRequired;
			gameSystem.uiHud.UpdateGaugeFood(gameSystem.playerData);
			Singleton<GameSystems>.Instance.TransitionToAttackMode(0, false, 0,false);
		}
		else
		{
			LocalisationManager		localisationManager = LocalisationManager.Instance;
			StructureController		structureController = StructureController.Instance;
			float					foodPerMinute = BuildingManager.Instance.GetTotalFoodPerMinute();
			structureController.PopScreen();
			// Example: a cost of 800 with 500 food gives a shortfall of 300. At 50 food per minute
			// that is 6 minutes, and at an orePerMinCost of 2 the price is 12 ore.
			// nextAttackResourceRequired becomes 500, so confirming spends all current food.
			resourceShortfall = nextAttackResourceRequired - gameSystem.playerData.food;
			nextAttackResourceRequired = gameSystem.playerData.food;
			float timeToMake = (float)resourceShortfall / foodPerMinute;
			oreCost = Mathf.CeilToInt(timeToMake * Singleton<GameSystems>.Instance.orePerMinCost);
			// The pushed confirm screen is fetched back as the current screen so it can be filled
			// in straight away.
			structureController.PushScreen(ScreenConfirmOre.screenName);
			GameObject			oreScreen = structureController.GetCurrentScreen();
			ScreenConfirmOre	oreScreenComponent = oreScreen.GetComponent<ScreenConfirmOre>();
			string				resourceRequired = "FOOD";
			string				oreTitle = localisationManager.GetString("confirm_ore_purchase_resource_shortfall_title");
			string				oreText = localisationManager.GetString("confirm_ore_purchase_resource_shortfall_text");
			// The title takes the resource name, and the text takes the shortfall plus the name in
			// lowercase. GetNextOpponentWithOre is supplied as the confirm action.
			oreScreenComponent.InitialiseElements(
				string.Format(oreTitle, resourceRequired), 
				string.Format(oreText, resourceShortfall, resourceRequired.ToLower()),
				oreCost, 
				new ScreenConfirmOre.OnConfirmCallback(GetNextOpponentWithOre));
		}
	}
	
	private void ButtonClickLog()
	{
		StructureController.Instance.PushFullScreen("ScreenLogBook");
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Open, Vector3.zero);
	}
	
	/// <summary>
	/// Only plays the click sounds; no screen is pushed.
	/// </summary>
	private void ButtonClickConfig()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Open, Vector3.zero);
	}

	private void ButtonClickGlobalConflict()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Open, Vector3.zero);
		StructureController.Instance.PushFullScreen("ScreenGlobalConflict");
	}
	
	private void ButtonClickAchievements()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Open, Vector3.zero);
		StructureController.Instance.PushFullScreen("ScreenAchievements");
	}
	
	/// <summary>
	/// Shows the main shop button and hides every other button. The shield, prestige and unit
	/// gauges are hidden too, while the metal, food, ore and engineer gauges are left as they are.
	/// The unit-count gauge can be brought back later with TutorialShowUnitCountGauge. Each check
	/// relies on Unity's object truth test, so unassigned or destroyed objects are skipped.
	/// </summary>
	public void TutorialSetActiveShopOnly()
	{
		if (btnShopMain) 
		{
			btnShopMain.SetActive (true);
		}
		if (btnShopProtect) 
		{
			btnShopProtect.SetActive (false);
		}
		if (btnShopOre) 
		{
			btnShopOre.SetActive (false);
		}
		if (btnShopEngineer) 
		{
			btnShopEngineer.SetActive (false);
		}
		if (btnLog) 
		{
			btnLog.SetActive (false);
		}
		if (btnAttack) 
		{
			btnAttack.SetActive (false);
		}
		if (btnConfig) 
		{
			btnConfig.SetActive (false);
		}
		if (btnGlobalConflict) 
		{
			btnGlobalConflict.SetActive (false);
		}
		
		if (btnShopProtect)
		{
			btnShopProtect.SetActive (false);
		}
		if (gaugeProtection) 
		{
			gaugeProtection.SetActive (false);
		}
		if (gaugePrestige) 
		{
			gaugePrestige.SetActive (false);
		}
		if (gaugeUnits) 
		{
			gaugeUnits.SetActive (false);
		}
	}

	/// <summary>
	/// Same pattern as the shop-only case, but the attack button is the visible one and the unit
	/// gauge keeps its current state.
	/// </summary>
	public void TutorialSetActiveAttackOnly()
	{
		if (btnAttack) 
		{
			btnAttack.SetActive (true);
		}
		
		if (btnShopMain) 
		{
			btnShopMain.SetActive (false);
		}
		if (btnShopProtect) 
		{
			btnShopProtect.SetActive (false);
		}
		if (btnShopOre) 
		{
			btnShopOre.SetActive (false);
		}
		if (btnShopEngineer) 
		{
			btnShopEngineer.SetActive (false);
		}
		if (btnLog) 
		{
			btnLog.SetActive (false);
		}
		if (btnConfig) 
		{
			btnConfig.SetActive (false);
		}
		if (btnGlobalConflict) 
		{
			btnGlobalConflict.SetActive (false);
		}
		
		if (btnShopProtect)
		{
			btnShopProtect.SetActive (false);
		}
		if (gaugeProtection) 
		{
			gaugeProtection.SetActive (false);
		}
		if (gaugePrestige) 
		{
			gaugePrestige.SetActive (false);
		}
	}
	
	/// <summary>
	/// Sets the tutorial-controlled buttons and the shield, prestige and unit gauges to bActive.
	/// btnConfig and the metal, food, ore and engineer gauges keep their current state.
	/// </summary>
	public void TutorialSetActiveAll(bool bActive)
	{
		if (btnShopMain) 
		{
			btnShopMain.SetActive (bActive);
		}
		if (btnShopProtect) 
		{
			btnShopProtect.SetActive (bActive);
		}
		if (btnShopOre) 
		{
			btnShopOre.SetActive (bActive);
		}
		if (btnShopEngineer) 
		{
			btnShopEngineer.SetActive (bActive);
		}
		if (btnLog) 
		{
			btnLog.SetActive (bActive);
		}
		if (btnAttack) 
		{
			btnAttack.SetActive (bActive);
		}
		if (btnGlobalConflict) 
		{
			btnGlobalConflict.SetActive (bActive);
		}
		
		if (btnShopProtect)
		{
			btnShopProtect.SetActive (bActive);
		}
		if (gaugeProtection) 
		{
			gaugeProtection.SetActive (bActive);
		}
		if (gaugePrestige) 
		{
			gaugePrestige.SetActive (bActive);
		}
		if (gaugeUnits) 
		{
			gaugeUnits.SetActive (bActive);
		}
	}
	
	public void TutorialShowUnitCountGauge()
	{
		if (gaugeUnits) 
		{
			gaugeUnits.SetActive (true);
		}
	}

	/// <summary>
	/// Brightens a button while it is held. The shader name must match the one used on release in
	/// Item_OnUpUIItem, or the brightening stays on.
	/// </summary>
	void Item_OnDownUIItem(tk2dUIItem uiItem)
	{
		UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
	}

	void Item_OnUpUIItem(tk2dUIItem uiItem)
	{
		UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
	}
}

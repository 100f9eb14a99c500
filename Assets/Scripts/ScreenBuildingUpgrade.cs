/*
 * Runs the full-screen panel that previews and starts an upgrade of the building BuildingManager
 * has selected. Enable hooks the button and manager events, then fills the title, cost, time,
 * sprite, stat bars, unlock icons and requirement text from GameData tables indexed by the
 * building's Level and UpgradeLevel. Disable removes those hooks. An upgrade click waits for the
 * button tween. UpgradeBuilding then either starts the PurchaseBuildingUpgrade coroutine at once
 * or pushes a ScreenConfirmOre, whose confirm callback pays ore for a resource shortfall or for
 * finishing a busy engineer's job. The fields upgradeResourceType, buildingUpgradeCost and oreCost
 * carry values from that decision to the callbacks and the coroutine, so they must be set before
 * either runs.
 */
using UnityEngine;

using System;
using System.Collections;
using System.Collections.Generic;

using FallingSkies.Constants;

public class ScreenBuildingUpgrade : StructureScreen
{
	public GameObject btnExit;
	public GameObject btnUpgrade;
	public GameObject btnUpgradeResourceIcon;
	public GameObject btnUpgradeCostText;
	public GameObject[] upgradeUnlockPanels;
	public GameObject[] unlockableBuildings;
	public GameObject[] unlockableUnits;
	public GameObject[] infoBars;
	public GameObject buildingSprite;
	public GameObject textBuildingName;
	public GameObject textBuildingLevel;
	public GameObject textBaseCampRequirement;
	public GameObject textUpgradeTime;
	public GameObject textUnlocks;
	public GameObject uiSpriteCollection;
	public GameObject progressBarPlayerFood;
	public GameObject progressBarPlayerMetal;
	
	/// <summary>
	/// Set when an upgrade click is queued and cleared at the end of UpgradeBuilding, so further
	/// clicks during the tween delay do not queue a second UpgradeBuilding call.
	/// </summary>
	private bool upgradeInProgress = false;

	/// <summary>
	/// Checked by the exit button; when it is false the click sound still plays but the screen
	/// stays open.
	/// </summary>
	private bool bExitEnabled = true;

	/// <summary>
	/// Resource the selected building's upgrade is paid in. UpgradeBuilding or
	/// PurchaseBuildingUpgradeDelayed records it, and the ore callbacks and PurchaseBuildingUpgrade
	/// read it later.
	/// </summary>
	private BuildingManager.BuildingUpgradeResourceType upgradeResourceType;
	
	/// <summary>
	/// Amount of food or metal the player lacks, shown in the ore confirmation message.
	/// </summary>
	private int resourceShortfall = 0;
	/// <summary>
	/// Amount of food or metal that PurchaseBuildingUpgrade deducts. In the shortfall case it is
	/// lowered to the player's whole stock, and ore pays for the rest.
	/// </summary>
	private int buildingUpgradeCost = 0;
	/// <summary>
	/// Ore charged for the current action. It is reset to 0 before each cost check and passed to
	/// BuildingManager and the web request as the ore spent.
	/// </summary>
	private int oreCost = 0;
	
	/// <summary>
	/// Set when no engineer is free; FreeUpEngineerWithOre finishes this building's upgrade or
	/// debris clearing with ore.
	/// </summary>
	private Building buildingWithShortestUpgradeTime = null;
	
	// indices into infoBars
	private enum InfoBar { A, B, C, Count }

	/// <summary>
	/// Static name used when other code pushes this screen by name; the instance property below
	/// returns this object's ToString() instead of this constant.
	/// </summary>
	public static string screenName = "ScreenBuildingUpgrade";
	public string ScreenName { get { return this.ToString(); } }


	/// <summary>
	/// Hooks the manager's upgraded event and the press, release and click events of both buttons.
	/// Every += here has a matching -= in FinaliseEvents. Enable and Disable must stay paired, or
	/// duplicate subscriptions make a handler run more than once per event.
	/// </summary>
	private void InitialiseEvents()
	{
		BuildingManager.Instance.BuildingUpgradedCallback += BuildingUpgradedCallback;
				
		if (btnExit)
		{
			btnExit.GetComponent<tk2dUIItem>().OnUpUIItem 		+= Item_OnUpUIItem;
			btnExit.GetComponent<tk2dUIItem>().OnDownUIItem 	+= Item_OnDownUIItem;
			btnExit.GetComponent<tk2dUIItem>().OnClick 			+= BtnExit_OnClick;
		}
		
		if (btnUpgrade)
		{
			btnUpgrade.GetComponent<tk2dUIItem>().OnUpUIItem 	+= Item_OnUpUIItem;
			btnUpgrade.GetComponent<tk2dUIItem>().OnDownUIItem 	+= Item_OnDownUIItem;
			btnUpgrade.GetComponent<tk2dUIItem>().OnClick 		+= BtnUpgrade_OnClick;
		}
		
		// Clears any flag left over from an earlier showing of the screen.
		upgradeInProgress = false;
	}
	
	private void FinaliseEvents()
	{
		if (btnExit)
		{
			btnExit.GetComponent<tk2dUIItem>().OnUpUIItem 		-= Item_OnUpUIItem;
			btnExit.GetComponent<tk2dUIItem>().OnDownUIItem 	-= Item_OnDownUIItem;
			btnExit.GetComponent<tk2dUIItem>().OnClick 			-= BtnExit_OnClick;
		}
		
		if (btnUpgrade)
		{
			btnUpgrade.GetComponent<tk2dUIItem>().OnUpUIItem 	-= Item_OnUpUIItem;
			btnUpgrade.GetComponent<tk2dUIItem>().OnDownUIItem 	-= Item_OnDownUIItem;
			btnUpgrade.GetComponent<tk2dUIItem>().OnClick 		-= BtnUpgrade_OnClick;
		}
		
		// BuildingManager is a singleton reached through Instance; without this removal it would
		// still call BuildingUpgradedCallback after the screen is disabled.
		BuildingManager.Instance.BuildingUpgradedCallback -= BuildingUpgradedCallback;
	}



	public override void Enable()
	{
		// Events are hooked before the selection check, so they are active even when nothing is
		// selected and all the UI setup below is skipped.
		InitialiseEvents();
		
		Building building = BuildingManager.Instance.BuildingSelected;
		if (building)
		{
			InitialisePlayerResourceProgressBars();
			InitialiseBuildingTitle(building);
			InitialiseUpgradeButton(building);
			InitialiseUpgradeCost(building);
			InitialiseUpgradeTime(building);
			InitialiseBuildingSprite(building);	
			InitialiseInfoBarsAndUnlocks(building);
			InitialiseRequirementsText(building);
			InitialiseUpgradesUnlocksPanel(building);
		}
	}
	
	public override void Disable()
	{
		FinaliseEvents();
		
		// Make sure the upgrade button is disabled in case it's still enabled after upgrading
		UIShader.Disable(btnUpgrade);
	}

	//
	// BUTTON CALLBACKS
	//
	
	private void BtnExit_OnClick()
	{
		AudioManager.Instance.PlayOnceOff( AudioManager.Sounds.Click, Vector3.zero );
		
		if (bExitEnabled)
		{
			StructureController.Instance.PopFullScreen();
		}
	}

	/// <summary>
	/// Brightens a pressed button while keeping its greyed-out look: a monochrome button switches
	/// to the monochrome-brighten shader, and any other button to the plain brighten shader.
	/// Item_OnUpUIItem reverses exactly this choice.
	/// </summary>
	private void Item_OnDownUIItem(tk2dUIItem uiItem)
	{
		if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/Monochrome"))
		{
			UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
		}
		else
		{
			UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
		}
	}

	/// <summary>
	/// Undoes the press highlight: a button brightened in monochrome returns to plain monochrome;
	/// otherwise the brighten shader is removed.
	/// </summary>
	private void Item_OnUpUIItem(tk2dUIItem uiItem)
	{
		if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/BrightenMonochrome"))
		{
			UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
		}
		else
		{
			UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
		}
	}

	private void BtnUpgrade_OnClick()
	{	
		// The greyed-out shader does not block this click. Refusal happens only in
		// UpgradeBuilding's CanBuildingBeUpgraded check.
		tk2dUITweenItem tweenItem = btnUpgrade.GetComponent<tk2dUITweenItem>();
		
		if (!upgradeInProgress)
		{
			upgradeInProgress = true;
			Invoke("UpgradeBuilding", tweenItem.tweenDuration * 2.0f);	// Total of 2x tween duration (one for 'up', one for 'down' animation)	
		}
	}

	//
	// SCREEN FUNCTIONS
	//

	private void UpgradeBuilding()
	{
		// Decides how the upgrade is paid. A free engineer plus enough food or metal starts the
		// purchase coroutine. A free engineer with too little resource leads to an offer to cover
		// the shortfall with ore. With no free engineer the offer is to buy the soonest-finishing
		// job's completion with ore. If the building cannot be upgraded, a base camp level error
		// is pushed.
		StructureController sc = StructureController.Instance;
		BuildingManager bm = BuildingManager.Instance;
		Building building = bm.BuildingSelected;
		
		if (building)
		{
			if (bm.CanBuildingBeUpgraded(building))
			{
				int num_available_engineers = bm.GetAvailableEngineers();
				
				upgradeResourceType = bm.GetBuildingUpgradeResourceType(building.type);
				
				buildingUpgradeCost = bm.GetBuildingUpgradeCost(building);
				// Cleared so a direct purchase charges no ore left over from an earlier
				// confirmation.
				oreCost = 0;
				
				if (num_available_engineers > 0)
				{
					GameSystems gameSystems = GameSystems.Instance;
					// Any type other than Food is checked against metal.
					int playerResourceTotal = (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food ? gameSystems.playerData.food : gameSystems.playerData.metal);
				
					if (buildingUpgradeCost <= playerResourceTotal)
					{
						GameSystems.Instance.StartCoroutine( PurchaseBuildingUpgrade() );
					}
					else
					{
						// Worked example: a cost of 1000 with 700 food gives a shortfall of 300.
						// buildingUpgradeCost becomes 700, so the purchase later takes all the
						// food the player has.
						resourceShortfall = (buildingUpgradeCost - playerResourceTotal);
						buildingUpgradeCost = playerResourceTotal;
					
						// Starts at 1, so a type that is neither Food nor Metal divides the
						// shortfall by one.
						float resourceRhythm = 1.0f;
						
						if (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
						{
							resourceRhythm = BuildingManager.Instance.GetTotalFoodPerMinute();
						}
						else if (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
						{
							resourceRhythm = BuildingManager.Instance.GetTotalMetalPerMinute();
						}
						
						// resourceShortfall is an int, but dividing by the float rate gives
						// fractional minutes. Example: 300 short at 60 per minute is 5 minutes,
						// and with an orePerMinCost of 3 that costs CeilToInt(15) = 15 ore. Any
						// fraction rounds up, so 5.1 minutes at 3 per minute costs 16.
						float minutesToCollectResource = (resourceShortfall / resourceRhythm);
						oreCost = Mathf.CeilToInt(minutesToCollectResource * GameSystems.Instance.orePerMinCost);
						
						LocalisationManager localMan = LocalisationManager.Instance;
						
						// The confirmation screen is pushed first and then fetched as the current
						// screen, so its component is found only because PushScreen puts it on top
						// of the stack.
						sc.PushScreen(ScreenConfirmOre.screenName);
						
						GameObject confirm_ore_screen = sc.GetCurrentScreen();
						
						ScreenConfirmOre confirmOreScreen = confirm_ore_screen.GetComponent<ScreenConfirmOre>();
						
						// The uppercase name fills the title. The lowercase form and the shortfall
						// amount fill the message.
						string resourceName = (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food ? "FOOD" : "METAL");
						
						string shortTitle = localMan.GetString("confirm_ore_purchase_resource_shortfall_title");
						string shortMessage = localMan.GetString("confirm_ore_purchase_resource_shortfall_text");
					
						// PurchaseBuildingUpgradeWithOre runs only if the player confirms, and it
						// relies on upgradeResourceType, buildingUpgradeCost and oreCost still
						// holding the values set above.
						confirmOreScreen.InitialiseElements(string.Format(shortTitle, resourceName), string.Format(shortMessage, resourceShortfall, resourceName.ToLower()), oreCost, PurchaseBuildingUpgradeWithOre);
					}
				}
				else
				{
					buildingWithShortestUpgradeTime = bm.GetUpgradingBuildingOrDebrisWithShortestCompletionTime();
					// upgradeTimeRemaining is divided by 60 to give minutes. Example: 150 left
					// with an orePerMinCost of 2 costs CeilToInt(2.5 * 2) = 5 ore.
					oreCost = Mathf.CeilToInt( (buildingWithShortestUpgradeTime.upgradeTimeRemaining / 60.0f) * GameSystems.Instance.orePerMinCost);
					
					LocalisationManager localMan = LocalisationManager.Instance;
					
					sc.PushScreen(ScreenConfirmOre.screenName);
						
					GameObject confirm_ore_screen = sc.GetCurrentScreen();
						
					ScreenConfirmOre confirmOreScreen = confirm_ore_screen.GetComponent<ScreenConfirmOre>();

					// This title is upper-cased in code, while the shortfall title is used as the
					// localisation lookup returns it.
					confirmOreScreen.InitialiseElements(localMan.GetString("confirm_ore_engineers_busy_title").ToUpper(), localMan.GetString("confirm_ore_engineers_busy_text"), oreCost, FreeUpEngineerWithOre);
				}
			}
			else
			{
				LocalisationManager localMan = LocalisationManager.Instance;
				
				// Uses the first base camp in the player's list, so the list must not be empty
				// here.
				Building baseCampBuilding = bm.GetPlayerBuildingList(BuildingManager.BuildingType.BaseCamp)[0];
				// The base camp's UpgradeLevel, cast to BuildingLevel, gives the enum name used as
				// the localisation key for the level quoted in the error.
				BuildingManager.BuildingLevel buildingLevel = (BuildingManager.BuildingLevel)(baseCampBuilding.UpgradeLevel);
				
				// Push an error to say what needs to be unlocked.
				string shortMessage = localMan.GetString("error_bascamp_upgrade_required");
				string levelString = localMan.GetString(buildingLevel.ToString());
				sc.PushErrorMessage(string.Format(shortMessage, levelString), false);					
			}
		}
		
		// Reset on every path, including when no building is selected, so the button can queue an
		// upgrade again after any outcome.
		upgradeInProgress = false;
	}

	
	/// <summary>
	/// Coroutine that commits the upgrade. It is started on GameSystems rather than on this screen,
	/// so it keeps running after the screen it pops is deactivated. It uses the fields set
	/// beforehand: oreCost goes to the manager and the server, and buildingUpgradeCost is deducted
	/// from the chosen resource.
	/// </summary>
	IEnumerator PurchaseBuildingUpgrade()
	{
		GameSystems gameSystems = GameSystems.Instance;
		BuildingManager buildingManager = BuildingManager.Instance;
		
		// Captured once here; every later step uses this reference rather than rereading
		// BuildingSelected.
		Building building = buildingManager.BuildingSelected;
		
		// pop the screen, done here for BM calls
		StructureController.Instance.PopFullScreen();
		
		// if check still in progress, wait until it's complete before proceeding
		while (buildingManager.buildingCheckUpgradeInProgress)
		{
			// Yields one frame per loop, so UpgradeBuilding is never called while the manager's
			// upgrade check is still running.
			yield return null;
		}

		buildingManager.UpgradeBuilding(building, oreCost);
		
		Web web = new Web();
		
		// The web request runs as its own coroutine on GameSystems. This loop polls queryReady
		// once per frame, and the goal, resource and analytics updates below happen only once it
		// is true. The local upgrade call above has already been made by then.
		GameSystems.Instance.StartCoroutine(web.BuildingStartUpgrade((int)building.type, building.gridCellIndex, oreCost));
		
		while (web.queryReady != true)
		{			
			yield return null;
		}
	
		// CONSTRUCTION GOALS
		if (building.Level >= BuildingManager.Instance.GetBaseCampLevel())
		{
			// Upgrade a building to the same level as your base camp
			if (building.type != BuildingManager.BuildingType.Wall) 
			{
				GoalManager.Instance.IncrementGoal("GOALD_UPGRADE1", 1);
			}
			else 
			{				
				// upgrade to a wall at the same level as your base camp
				GoalManager.Instance.IncrementGoal("GOALD_UPGRADE2", 1);		
			}
		}
			
		// Upgrade your base camp to max level
		if (building.type == BuildingManager.BuildingType.BaseCamp) 
		{
			GoalManager.Instance.IncrementGoal("GOALD_UPGRADE3", 1);
		}
	
		// Only the part paid in resources is deducted here. In the shortfall case
		// buildingUpgradeCost equals the stock read earlier, so the stock reaches zero if it has
		// not changed since. The same amount counts toward the matching resource-spent goal.
		if (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
		{
			gameSystems.playerData.food -= buildingUpgradeCost;
			gameSystems.uiHud.UpdateGaugeFood(gameSystems.playerData);
			
			GoalManager.Instance.IncrementGoal("GOALD_RESOURCE4", buildingUpgradeCost);
		}
		else 
		{
			gameSystems.playerData.metal -= buildingUpgradeCost;
			gameSystems.uiHud.UpdateGaugeMetal(gameSystems.playerData);
			
			GoalManager.Instance.IncrementGoal("GOALD_RESOURCE3", buildingUpgradeCost);
		}

		if (building.UpgradeLevel > 0) // it's actually an upgrade (not just a build)
		{
			// Analytics reports the resource spent in its own slot and 0 in the other, together
			// with the ore paid.
			int apmetrixFood = 0;
			int apmetrixMetal = 0;
			int apmetrixOre = oreCost;
			
			if (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
			{
				apmetrixFood = buildingUpgradeCost;
			}
			else
			{
				apmetrixMetal = buildingUpgradeCost;
			}
			
			BusinessAnalyticsManager.Instance.SendVirtualItemEvent("upgrade", 1, building.type.ToString(), GameSystems.Instance.GetUserIdString(), apmetrixFood, apmetrixMetal, apmetrixOre);	
		}
	}

	/// <summary>
	/// Repeats the resource half of UpgradeBuilding after an engineer has been freed, without
	/// checking engineers or CanBuildingBeUpgraded again. It recomputes the type and cost, and
	/// resets oreCost, which still holds the price paid for the engineer.
	/// </summary>
	private void PurchaseBuildingUpgradeDelayed()
	{
		StructureController sc = StructureController.Instance;
		BuildingManager bm = BuildingManager.Instance;
		Building building = bm.BuildingSelected;
		
		upgradeResourceType = bm.GetBuildingUpgradeResourceType(building.type);
		
		buildingUpgradeCost = bm.GetBuildingUpgradeCost(building);
		oreCost = 0;
		
		GameSystems gameSystems = GameSystems.Instance;
		int playerResourceTotal = (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food ? gameSystems.playerData.food : gameSystems.playerData.metal);
	
		if (buildingUpgradeCost <= playerResourceTotal)
		{
			// The engineer confirmation screen is still on top here, so it is popped before the
			// coroutine pops the upgrade screen itself.
			StructureController.Instance.PopScreen();
			GameSystems.Instance.StartCoroutine( PurchaseBuildingUpgrade() );
		}
		else
		{
			// Same shortfall and ore arithmetic as in UpgradeBuilding. In this path the engineer
			// confirmation screen is not popped, so the new ore screen is pushed on top of it.
			resourceShortfall = (buildingUpgradeCost - playerResourceTotal);
			buildingUpgradeCost = playerResourceTotal;
		
			float resourceRhythm = 1.0f;
			
			if (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
			{
				resourceRhythm = BuildingManager.Instance.GetTotalFoodPerMinute();
			}
			else if (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
			{
				resourceRhythm = BuildingManager.Instance.GetTotalMetalPerMinute();
			}
			
			float minutesToCollectResource = (resourceShortfall / resourceRhythm);
			oreCost = Mathf.CeilToInt(minutesToCollectResource * GameSystems.Instance.orePerMinCost);
			
			LocalisationManager localMan = LocalisationManager.Instance;
			
			sc.PushScreen(ScreenConfirmOre.screenName);
			
			GameObject confirm_ore_screen = sc.GetCurrentScreen();
			
			ScreenConfirmOre confirmOreScreen = confirm_ore_screen.GetComponent<ScreenConfirmOre>();
			
			string resourceName = (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food ? "FOOD" : "METAL");
			
			string shortTitle = localMan.GetString("confirm_ore_purchase_resource_shortfall_title");
			string shortMessage = localMan.GetString("confirm_ore_purchase_resource_shortfall_text");

			confirmOreScreen.InitialiseElements(string.Format(shortTitle, resourceName), string.Format(shortMessage, resourceShortfall, resourceName.ToLower()), oreCost, PurchaseBuildingUpgradeWithOre);
		}
	}
	

	/// <summary>
	/// Confirm callback for the shortfall offer. It first requires the full upgrade cost, not just
	/// the remaining part, to fit within total storage capacity. Example: with food capacity 5000
	/// and a full cost of 6000, the storage error is shown however much ore the player has. Only
	/// after that check is ore checked and deducted.
	/// </summary>
	private void PurchaseBuildingUpgradeWithOre()
	{
		StructureController sc = StructureController.Instance;
		BuildingManager bm = BuildingManager.Instance;
		GameSystems gameSystems = GameSystems.Instance;
		Building building = bm.BuildingSelected;

		int maximumResourceCapacity = (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food ? bm.GetTotalFoodCapacity() : bm.GetTotalMetalCapacity());
		int fullBuildingUpgradeCost = bm.GetBuildingUpgradeCost(building);

		if (fullBuildingUpgradeCost <= maximumResourceCapacity)
		{
			if (gameSystems.playerData.ore >= oreCost)
			{
				// Ore is taken here, before the coroutine runs; PurchaseBuildingUpgrade then
				// deducts only the resource part.
				gameSystems.playerData.ore -= oreCost;
				gameSystems.uiHud.UpdateGaugeOre(gameSystems.playerData);

				sc.PopScreen();
				GameSystems.Instance.StartCoroutine( PurchaseBuildingUpgrade() );
			}
			else
			{
				// With too little ore, every screen down to the HUD is closed and the shop prompt
				// is pushed instead.
				sc.PopToHUD ();
				sc.PushScreen (ScreenConfirmEnterShop.screenName);
			}
		}
		else
		{
			sc.PopScreen();
			
			LocalisationManager localMan = LocalisationManager.Instance;
			
			string shortMessage = localMan.GetString("error_storagesfull");
			// Stays Unknown for a resource type other than Food or Metal; otherwise the matching
			// store building's localised name fills the message.
			string resourceName = "Unknown";
			
			if (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
			{
				resourceName = localMan.GetString("building_type_" + BuildingManager.BuildingType.FoodStore.ToString());
			}
			else if (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
			{
				resourceName = localMan.GetString("building_type_" + BuildingManager.BuildingType.MetalStore.ToString());
			}
					
			sc.PushErrorMessage(string.Format(shortMessage, resourceName), false);
		}
	}
	
	/// <summary>
	/// Confirm callback for the busy-engineer offer. It hands oreCost and the job chosen in
	/// UpgradeBuilding to BuildingManager, using the debris-clearing call when that job is debris.
	/// It then retries the purchase through PurchaseBuildingUpgradeDelayed after 0.25 seconds.
	/// </summary>
	private void FreeUpEngineerWithOre()
	{
		StructureController sc = StructureController.Instance;
		GameSystems gameSystems = GameSystems.Instance;
		
		// Ore is compared here but not subtracted in this method; the amount goes to the manager
		// call below.
		if (gameSystems.playerData.ore >= oreCost)
		{
			BuildingManager bm = BuildingManager.Instance;
		
			// first off, finish off the building which is upgrading with the shortest completion time
			
			if (!bm.IsDebrisType(buildingWithShortestUpgradeTime.type))
			{
				bm.FinishUpgradeBuilding(buildingWithShortestUpgradeTime, oreCost);
			}
			else 
			{
				bm.FinishDebrisClearing(buildingWithShortestUpgradeTime, oreCost);
			}			
			
			// this is done 'cause we don't want to push any screens from the button callback (so we delay it a bit)
			Invoke("PurchaseBuildingUpgradeDelayed", 0.25f);
		}
		else
		{
			sc.PopToHUD ();
			sc.PushScreen(ScreenConfirmEnterShop.screenName);
		}
	}
	
	/// <summary>
	/// Each bar shows stock as a fraction of total capacity; for example, 1500 food with 6000
	/// capacity gives 0.25.
	/// </summary>
	private void InitialisePlayerResourceProgressBars()
	{
		BuildingManager bm = BuildingManager.Instance;
		
		tk2dUIProgressBar uiProgressBar;
		
		if (progressBarPlayerFood)
		{
			uiProgressBar = progressBarPlayerFood.GetComponent<tk2dUIProgressBar>();
			
			uiProgressBar.Value = (float)GameSystems.Instance.playerData.food / (float)bm.GetTotalFoodCapacity();
		}
		
		if (progressBarPlayerMetal)
		{
			uiProgressBar = progressBarPlayerMetal.GetComponent<tk2dUIProgressBar>();
			
			uiProgressBar.Value = (float)GameSystems.Instance.playerData.metal / (float)bm.GetTotalMetalCapacity();
		}
	}

	private void InitialiseBuildingTitle(Building building)
	{
		if (textBuildingName)
		{
			tk2dTextMesh textMesh;
			Vector2 textDimensions = new Vector2(0, 0);
			
			LocalisationManager localisationManager = LocalisationManager.Instance;

			textMesh = textBuildingName.GetComponent<tk2dTextMesh>();
			string buildingName = localisationManager.GetString("building_type_"+ building.type.ToString()).ToUpper();
			textMesh.text = buildingName;
			textMesh.Commit();
			// The name's rendered width is measured after Commit, so the level text can be placed
			// just past it.
			textDimensions = textMesh.GetMeshDimensionsForString(buildingName);
		
			// Set building level string
			if (textBuildingLevel)
			{
				textMesh = textBuildingLevel.GetComponent<tk2dTextMesh>();
				
				textMesh.text = string.Format("({0})", localisationManager.GetString(building.LevelString)).ToUpper(); 
				textMesh.Commit();
				
				// Position the building level string based on the building name width
				Vector3 position = textBuildingName.transform.position;
				// The level text starts 10 units to the right of the name's end, in world x, and
				// keeps the name's own y and z.
				position.x += textDimensions.x + 10; 
				textMesh.transform.position = position;
			}
		}
	}

	private void InitialiseUpgradeButton(Building building)
	{
		// Set upgrade button graphic
		if (btnUpgradeResourceIcon)
		{		
			// The icon is left unchanged for any type other than Food or Metal.
			BuildingManager.BuildingUpgradeResourceType buildingUpgradeResourceType = BuildingManager.Instance.GetBuildingUpgradeResourceType(building.type);
			
			string spriteName = null;
			
			if (buildingUpgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
			{
				spriteName = "UI_IconGeneric_Food_01";
			}
			else if (buildingUpgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
			{
				spriteName = "UI_IconGeneric_Metal_01";
			}
			
			if (spriteName != null)
			{
				tk2dSprite tk2dSprite = btnUpgradeResourceIcon.GetComponent<tk2dSprite>();		
				tk2dSprite.SetSprite(spriteName);
			}
		}
		
		if (btnUpgrade)
		{
			// Uses the first base camp in the player's list, so the list must not be empty.
			Building baseCampBuilding = BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.BaseCamp)[0];
			
			int buildingUpgradeLevel = building.UpgradeLevel;
				
			UIShader.CacheMaterials(btnUpgrade);
			
			// Greyed out when the level the upgrade reaches is above the base camp's current
			// level, for example UpgradeLevel 4 with base camp Level 3. The base camp itself is
			// never greyed by this test, which InitialiseRequirementsText repeats.
			if (buildingUpgradeLevel > baseCampBuilding.Level && building.type != BuildingManager.BuildingType.BaseCamp)
			{
				UIShader.Enable(btnUpgrade, "Torus/Monochrome");
			}
			else 
			{
				UIShader.Disable(btnUpgrade, "Torus/Monochrome");
			}
		}
	}

	private void InitialiseUpgradeCost(Building building)
	{
		// Set upgrade cost
		if (btnUpgradeCostText)
		{
			
			// The cost is shown with group separators, so 12500 becomes 12,500. It turns red when
			// the player's matching resource is below it.
			PlayerData playerData = GameSystems.Instance.playerData;
			BuildingManager bm = BuildingManager.Instance;
		
			BuildingManager.BuildingUpgradeResourceType buildingUpgradeResourceType = bm.GetBuildingUpgradeResourceType(building.type);
			
			int playerResourceTotal = (buildingUpgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food ? playerData.food : playerData.metal);
			int buildingUpgradeCost = BuildingManager.Instance.GetBuildingUpgradeCost(building);
			
			tk2dTextMesh textMesh = btnUpgradeCostText.GetComponent<tk2dTextMesh>();
			textMesh.text = string.Format("{0:#,0}", buildingUpgradeCost);
			textMesh.color = (playerResourceTotal < buildingUpgradeCost) ? Color.red : Color.white;
			textMesh.Commit();
		}	
	}

	private void InitialiseUpgradeTime(Building building)
	{
		// Set building upgrade time
		if (textUpgradeTime)
		{
			tk2dTextMesh textMesh = textUpgradeTime.GetComponent<tk2dTextMesh>();
			// The returned value goes to FormatTimeStringFromSeconds, and a value of 0 shows the
			// literal None instead of a formatted time.
			int buildingUpgradeTime = BuildingManager.Instance.GetBuildingUpgradeTime((int)building.type, building.UpgradeLevel, true);
			string buildingUpgradeTimeString = GameSystems.Instance.FormatTimeStringFromSeconds(buildingUpgradeTime, false);
			textMesh.text = string.Format("{0} {1}", LocalisationManager.Instance.GetString("screen_building_upgrade_building_upgrade_time"), buildingUpgradeTime > 0 ? buildingUpgradeTimeString : "None");
			textMesh.Commit();
		}
	}

	private void InitialiseBuildingSprite(Building building)
	{
		if (buildingSprite)
		{
			BuildingManager buildingManager = BuildingManager.Instance;
			GameSystems gameSys = GameSystems.Instance;
			
			tk2dSprite tk2dSprite = buildingSprite.GetComponent<tk2dSprite>();
			
			// Set building sprite from appropriate sprite collection
			FallingSkies.Constants.Allegiance allegiance = gameSys.playerData.allegiance;
			GameObject spriteCollection = null;
			
			// The sprite shows the building at its UpgradeLevel. Non-wall types pick one
			// collection prefab per level from the allegiance's array, while walls use a single
			// collection for all levels.
			int upgradeLevelToSet = building.UpgradeLevel;
			
			switch (allegiance)
			{
				case FallingSkies.Constants.Allegiance.Human:
					if (building.type != BuildingManager.BuildingType.Wall)
					{
						spriteCollection = buildingManager.buildingHumanSpriteCollectionPrefabs[upgradeLevelToSet];
					}
					else
					{
						spriteCollection = buildingManager.wallHumanSpriteCollectionPrefab;
					}
					break;
				case FallingSkies.Constants.Allegiance.Alien:
					if (building.type != BuildingManager.BuildingType.Wall)
					{
						spriteCollection = buildingManager.buildingAlienSpriteCollectionPrefabs[upgradeLevelToSet];
					}
					else
					{
						spriteCollection = buildingManager.wallAlienSpriteCollectionPrefab;
					}
					break;
			}
			
			if (spriteCollection)
			{
				// Example: a Human Farm with UpgradeLevel 2 gives Human_Farm_03, because the level
				// is made one-based and zero-padded to two digits.
				string spriteName = string.Format("{0}_{1}_{2:00}", allegiance, building.type, upgradeLevelToSet + 1);		
				tk2dSpriteCollectionData collectionData = spriteCollection.GetComponent<tk2dSpriteCollection>().spriteCollection;
				tk2dSprite.SetSprite(collectionData, spriteName);
			}
			
			// Negating the bounds centre moves the sprite so that its visual centre sits at the
			// parent's origin. This runs even when no collection was found.
			Vector3 newPosition = tk2dSprite.GetBounds().center;
			newPosition = newPosition * -1.0f;
			buildingSprite.transform.localPosition = newPosition;
		}
	}

	private void InitialiseInfoBarsAndUnlocks(Building building)
	{
		// Get building limits and set unlocked building images
		HideUnlockItems();

		switch (building.type)
		{
			case BuildingManager.BuildingType.BaseCamp:
				InitialiseInfoBarsForBaseCamp(building);
				InitialiseUnlocksForBaseCamp(building);
				break;
			case BuildingManager.BuildingType.MetalMine:
			case BuildingManager.BuildingType.Farm:
				InitialiseInfoBarsForResourceGatherer(building);
				break;
			case BuildingManager.BuildingType.FoodStore:
			case BuildingManager.BuildingType.MetalStore:
				InitialiseInfoBarsForResourceStorage(building);
				break;
			case BuildingManager.BuildingType.Tower_Straight:
			case BuildingManager.BuildingType.Tower_Spread:
			case BuildingManager.BuildingType.Tower_Heavy:
			case BuildingManager.BuildingType.Tower_Long:
				InitialiseInfoBarsForTower(building);
				break;
			case BuildingManager.BuildingType.Barracks:
				InitialiseInfoBarsForBarracks(building);
				break;
			case BuildingManager.BuildingType.Workshop:
				InitialiseInfoBarsForHealthOnly(building);
				break;
			case BuildingManager.BuildingType.Academy:
				InitialiseInfoBarsForHealthOnly(building);
				InitialiseUnlocksForAcademy(building);
				break;
			default:
				InitialiseInfoBarsForHealthOnly(building);
				break;
		}
	}

	private void InitialiseRequirementsText(Building building)
	{
		// Uses the first base camp in the player's list for the level comparison.
		Building baseCampBuilding = BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.BaseCamp)[0];
		
		// Set basecamp level requirement string
		if (textBaseCampRequirement)
		{
			int buildingUpgradeLevel = building.UpgradeLevel;
			
			// Shown only when UpgradeLevel is above the base camp's Level and the building is not
			// the base camp.
			if (buildingUpgradeLevel > baseCampBuilding.Level && building.type != BuildingManager.BuildingType.BaseCamp)
			{
				LocalisationManager localisationManager = LocalisationManager.Instance;
				
				tk2dTextMesh textMesh = textBaseCampRequirement.GetComponent<tk2dTextMesh>();
				string shortMessage = localisationManager.GetString("screen_building_upgrade_basecamp_level_required");
				// UpgradeLevel cast to BuildingLevel gives the enum name used as the localisation
				// key for the required level.
				string buildingUpgradeLevelString = localisationManager.GetString( ((BuildingManager.BuildingLevel)buildingUpgradeLevel).ToString() );
				
				textMesh.text = string.Format(shortMessage, buildingUpgradeLevelString);
				textMesh.Commit();
					
				textBaseCampRequirement.SetActive(true);
			}
			else
			{
				textBaseCampRequirement.SetActive(false);
			}
		
		}
	}

	private void InitialiseUpgradesUnlocksPanel(Building building)
	{
		// Indices 0 to 12 are compared with the building type's integer value, so
		// upgradeUnlockPanels needs at least 13 entries in BuildingType order. Only the panel
		// matching the type is enabled and shown; null entries are skipped.
		for (int buildingTypeID = 0; buildingTypeID < 13; ++buildingTypeID)
		{
			GameObject unlockPanel = upgradeUnlockPanels[buildingTypeID];
			
			if (unlockPanel)
			{
				UIBuildingUnlockPanel uiBuildingUnlockPanel = unlockPanel.GetComponent<UIBuildingUnlockPanel>();
			
				BuildingManager.BuildingType buildingType = building.type;
				
				if ((int)buildingType == buildingTypeID)
				{
					if (uiBuildingUnlockPanel)
					{
						uiBuildingUnlockPanel.Enable();
					}
					
					unlockPanel.SetActive(true);
				}
				else 
				{
					if (uiBuildingUnlockPanel)
					{
						uiBuildingUnlockPanel.Disable();
					}
					
					unlockPanel.SetActive(false);
				}
			}	
		}
	}

	/// <summary>
	/// Base camp fills all three bars. Gatherers also fill three, storage, towers and barracks fill
	/// two, and health-only types fill one and hide the rest.
	/// </summary>
	private void InitialiseInfoBarsForBaseCamp(Building building)
	{
		// Set capacities
		InitialiseInfoBarForResourceCapacity((int)InfoBar.A, building, "Food Capacity: ", true);
		InitialiseInfoBarForResourceCapacity((int)InfoBar.B, building, "Metal Capacity: ", true);
		InitialiseInfoBarForHealth((int)InfoBar.C, building);
	}
	
	private void InitialiseInfoBarsForResourceGatherer(Building building)
	{
		InitialiseInfoBarForResourceCapacity((int)InfoBar.A, building, "Capacity: ", true);
		InitialiseInfoBarForProductionRate((int)InfoBar.B, building);
		InitialiseInfoBarForHealth((int)InfoBar.C, building);
	}
	
	private void InitialiseInfoBarsForResourceStorage(Building building)
	{
		InitialiseInfoBarForResourceCapacity((int)InfoBar.A, building, "Capacity: ", true);
		InitialiseInfoBarForHealth((int)InfoBar.B, building);
		HideInfoBar((int)InfoBar.C);
	}
	
	private void InitialiseInfoBarsForTower(Building building)
	{
		InitialiseInfoBarForDamage((int)InfoBar.A, building);
		InitialiseInfoBarForHealth((int)InfoBar.B, building);
		HideInfoBar((int)InfoBar.C);
	}
	
	private void InitialiseInfoBarsForBarracks(Building building)
	{
		InitialiseInfoBarUnitCapacity((int)InfoBar.A, building);
		InitialiseInfoBarForHealth((int)InfoBar.B, building);
		HideInfoBar((int)InfoBar.C);
	}
	
	private void InitialiseInfoBarsForHealthOnly(Building building)
	{
		InitialiseInfoBarForHealth((int)InfoBar.A, building);
		HideInfoBar((int)InfoBar.B);
		HideInfoBar((int)InfoBar.C);
	}
	
	/// <summary>
	/// Reads buildingCapacities[type, level] at the current Level, at the UpgradeLevel and at
	/// column 9, which the bars use as their maximum. Example: 2000 now, 3000 after and 10000 in
	/// column 9 show + 1,000 with bars at 0.2 and 0.3.
	/// </summary>
	private void InitialiseInfoBarForResourceCapacity(int infoBarIndex, Building building, string capacityText, bool useBaseCampLevel = true)
	{
		GameSystems gSystems = GameSystems.Instance;
		GameData gameData = gSystems.gameData;

		int buildingLevel = building.Level;
		int buildingUpgradeLevel = building.UpgradeLevel;		
		int buildingId = (int)building.type;
		
		float capacityMax = gameData.buildingCapacities[buildingId, 9];
		float capacityCurr = gameData.buildingCapacities[buildingId, buildingLevel];
		float capacityUpgrade = gameData.buildingCapacities[buildingId, buildingUpgradeLevel];
		
		GameObject infoBar = infoBars[infoBarIndex];
		if (infoBar)
		{
			Transform tranformChild;
			GameObject gameObjectChild;
			tk2dTextMesh textMesh;
			
			// Children are looked up by the exact names Text and IncreaseText here, and
			// ProgressBarCurrent and ProgressBarUpgrade in InitialiseInfoBarProgressBar; a missing
			// child is skipped.
			tranformChild = infoBar.transform.FindChild("Text");
			if (tranformChild)
			{
				gameObjectChild = tranformChild.gameObject;
				if (gameObjectChild)
				{
					textMesh = gameObjectChild.GetComponent<tk2dTextMesh>();
					textMesh.text = capacityText;
					textMesh.Commit();
				}
			}
			
			tranformChild = infoBar.transform.FindChild("IncreaseText");
			if (tranformChild)
			{
				gameObjectChild = tranformChild.gameObject;
				if (gameObjectChild)
				{
					textMesh = gameObjectChild.GetComponent<tk2dTextMesh>();
					textMesh.text = string.Format("+ {0:#,0}", capacityUpgrade - capacityCurr);		// increase in capacity!, not total))
					textMesh.Commit();
				}
			}
			
			InitialiseInfoBarProgressBar(infoBar, capacityCurr, capacityUpgrade, capacityMax);
			
			infoBar.SetActive(true);		
		}
	}
	
	/// <summary>
	/// Same layout as the capacity bar, using buildingHealth with column 9 as the maximum and a
	/// localised label.
	/// </summary>
	private void InitialiseInfoBarForHealth(int infoBarIndex, Building building)
	{
		GameSystems gSystems = GameSystems.Instance;
		GameData gameData = gSystems.gameData;
		
		int buildingLevel = building.Level;
		int buildingUpgradeLevel = building.UpgradeLevel;		
		int buildingId = (int)building.type;
		
		GameObject infoBar = infoBars[infoBarIndex];
		if (infoBar)
		{
			Transform tranformChild;
			GameObject gameObjectChild;
			tk2dTextMesh textMesh;
		
			tranformChild = infoBar.transform.FindChild("Text");
			if (tranformChild)
			{
				gameObjectChild = tranformChild.gameObject;
				if (gameObjectChild)
				{
					textMesh = gameObjectChild.GetComponent<tk2dTextMesh>();
					textMesh.text = LocalisationManager.Instance.GetString("screen_building_upgrade_building_health");
					textMesh.Commit();
				}
			}
			
			float healthMax = gameData.buildingHealth[buildingId, 9];
			float healthCurr = gameData.buildingHealth[buildingId, buildingLevel];
			float healthUpgrade = gameData.buildingHealth[buildingId, buildingUpgradeLevel];
			
			tranformChild = infoBar.transform.FindChild("IncreaseText");
			if (tranformChild)
			{
				gameObjectChild = tranformChild.gameObject;
				if (gameObjectChild)
				{
					textMesh = gameObjectChild.GetComponent<tk2dTextMesh>();
					textMesh.text = string.Format("+ {0:#,0}", healthUpgrade - healthCurr);		// increase in health!, not total))
					textMesh.Commit();
				}
			}
			
			InitialiseInfoBarProgressBar(infoBar, healthCurr, healthUpgrade, healthMax);
			
			infoBar.SetActive(true);		
		}	
	}
	
	/// <summary>
	/// Farm rates come from farmRates and mine rates from mineRates, indexed by level with entry 9
	/// as the maximum. Any other type keeps 0 over 1.
	/// </summary>
	private void InitialiseInfoBarForProductionRate(int infoBarIndex, Building building)
	{
		GameSystems gSystems = GameSystems.Instance;
		GameData gameData = gSystems.gameData;
		
		int buildingLevel = building.Level;
		int buildingUpgradeLevel = building.UpgradeLevel;		
		
		float productionMax = 1.0f;
		float productionCurr = 0.0f;
		float productionUpgrade = 0.0f;
		
		if (building.type == BuildingManager.BuildingType.Farm)
		{
			productionMax = (float)gameData.farmRates[9];
			productionCurr = (float)gameData.farmRates[buildingLevel];
			productionUpgrade = (float)gameData.farmRates[buildingUpgradeLevel];
		}
		else if (building.type == BuildingManager.BuildingType.MetalMine)
		{
			productionMax = (float)gameData.mineRates[9];
			productionCurr = (float)gameData.mineRates[buildingLevel];
			productionUpgrade = (float)gameData.mineRates[buildingUpgradeLevel];
		}
		
		GameObject infoBar = infoBars[(int)InfoBar.B];
		if (infoBar)
		{
			Transform tranformChild;
			GameObject gameObjectChild;
			tk2dTextMesh textMesh;
		
			tranformChild = infoBar.transform.FindChild("Text");
			if (tranformChild)
			{
				gameObjectChild = tranformChild.gameObject;
				if (gameObjectChild)
				{
					textMesh = gameObjectChild.GetComponent<tk2dTextMesh>();
					textMesh.text = LocalisationManager.Instance.GetString("screen_building_upgrade_building_production_rate");
					textMesh.Commit();
				}
			}
			
			tranformChild = infoBar.transform.FindChild("IncreaseText");
			if (tranformChild)
			{
				gameObjectChild = tranformChild.gameObject;
				if (gameObjectChild)
				{
					textMesh = gameObjectChild.GetComponent<tk2dTextMesh>();
					textMesh.text = string.Format("+ {0:#,0}", productionUpgrade - productionCurr);		// increase in production rate!, not total))
					textMesh.Commit();
				}
			}
			
			InitialiseInfoBarProgressBar(infoBar, productionCurr, productionUpgrade, productionMax);
			
			infoBar.SetActive(true);		
		}	
	}
	
	/// <summary>
	/// Uses buildingAttackDamage[type, level], with column 9 as the top of the bar.
	/// </summary>
	private void InitialiseInfoBarForDamage(int infoBarIndex, Building building)
	{
		GameSystems gSystems = GameSystems.Instance;
		GameData gameData = gSystems.gameData;
		
		int buildingLevel = building.Level;
		int buildingUpgradeLevel = building.UpgradeLevel;		
		int buildingId = (int)building.type;
		
		GameObject infoBar = infoBars[infoBarIndex];
		if (infoBar)
		{
			Transform tranformChild;
			GameObject gameObjectChild;
			tk2dTextMesh textMesh;
		
			tranformChild = infoBar.transform.FindChild("Text");
			if (tranformChild)
			{
				gameObjectChild = tranformChild.gameObject;
				if (gameObjectChild)
				{
					textMesh = gameObjectChild.GetComponent<tk2dTextMesh>();
					textMesh.text = LocalisationManager.Instance.GetString("screen_building_upgrade_building_damage_per_second");
					textMesh.Commit();
				}
			}
			
			float damageMax = gameData.buildingAttackDamage[buildingId, 9];
			float damageCurr = gameData.buildingAttackDamage[buildingId, buildingLevel];
			float damageUpgrade = gameData.buildingAttackDamage[buildingId, buildingUpgradeLevel];
			
			tranformChild = infoBar.transform.FindChild("IncreaseText");
			if (tranformChild)
			{
				gameObjectChild = tranformChild.gameObject;
				if (gameObjectChild)
				{
					textMesh = gameObjectChild.GetComponent<tk2dTextMesh>();
					textMesh.text = string.Format("+ {0:#,0}", damageUpgrade - damageCurr);		// increase in damage!, not total))
					textMesh.Commit();
				}
			}
			
			InitialiseInfoBarProgressBar(infoBar, damageCurr, damageUpgrade, damageMax);
			
			infoBar.SetActive(true);		
		}	
	}
		
	/// <summary>
	/// unitLimits is indexed only by level, so this bar depends on the barracks level and not on
	/// its type, with entry 9 as the maximum.
	/// </summary>
	private void InitialiseInfoBarUnitCapacity(int infoBarIndex, Building building)
	{
		GameSystems gSystems = GameSystems.Instance;
		GameData gameData = gSystems.gameData;
		
		int buildingLevel = building.Level;
		int buildingUpgradeLevel = building.UpgradeLevel;		
		
		GameObject infoBar = infoBars[infoBarIndex];
		if (infoBar)
		{
			Transform tranformChild;
			GameObject gameObjectChild;
			tk2dTextMesh textMesh;

			tranformChild = infoBar.transform.FindChild("Text");
			if (tranformChild)
			{
				gameObjectChild = tranformChild.gameObject;
				if (gameObjectChild)
				{
					textMesh = gameObjectChild.GetComponent<tk2dTextMesh>();
					textMesh.text = LocalisationManager.Instance.GetString("screen_building_upgrade_building_unit_capacity");
					textMesh.Commit();
				}
			}
			
			float unitCapacityMax = gameData.unitLimits[9];
			float unitCapacityCurr = gameData.unitLimits[buildingLevel];
			float unitCapacityUpgrade = gameData.unitLimits[buildingUpgradeLevel];
			
			tranformChild = infoBar.transform.FindChild("IncreaseText");
			if (tranformChild)
			{
				gameObjectChild = tranformChild.gameObject;
				if (gameObjectChild)
				{
					textMesh = gameObjectChild.GetComponent<tk2dTextMesh>();
					textMesh.text = string.Format("+ {0:#,0}", unitCapacityUpgrade - unitCapacityCurr);		// increase in capacity!, not total))
					textMesh.Commit();
				}
			}
			
			InitialiseInfoBarProgressBar(infoBar, unitCapacityCurr, unitCapacityUpgrade, unitCapacityMax);
			
			infoBar.SetActive(true);		
		}	
	}
		
	/// <summary>
	/// Both bars share progressMax, so the upgrade bar reaches past the current one by the gain;
	/// for example, 400, 600 and 2000 give 0.2 and 0.3.
	/// </summary>
	private void InitialiseInfoBarProgressBar(GameObject infoBar, float progressCurr, float progressNext, float progressMax)
	{
		Transform tranformChild = infoBar.transform.FindChild("ProgressBarCurrent");
		if (tranformChild)
		{
			GameObject gameObjectChild = tranformChild.gameObject;
			if (gameObjectChild)
			{
				tk2dUIProgressBar uiProgressBar = gameObjectChild.GetComponent<tk2dUIProgressBar>();
				uiProgressBar.Value = progressCurr / progressMax;
			}
		}
		
		tranformChild = infoBar.transform.FindChild("ProgressBarUpgrade");
		if (tranformChild)
		{
			GameObject gameObjectChild = tranformChild.gameObject;
			if (gameObjectChild)
			{
				tk2dUIProgressBar uiProgressBar = gameObjectChild.GetComponent<tk2dUIProgressBar>();
				uiProgressBar.Value = progressNext / progressMax;
			}
		}
	}
	
	/// <summary>
	/// Fills unlock slot index with the type's icon and count. prefabIndex steps by 10 per building
	/// type, so type 3 reads entry 30. That prefab's sprite, taken from the array for the player's
	/// allegiance, is copied onto the slot.
	/// </summary>
	private void SetUnlockedBuildingSprite(int index, BuildingManager.BuildingType buildingType, int unlockCount)
	{	
		// determine the alliegence
		GameSystems gameSys = GameSystems.Instance;
		PlayerData playerData = gameSys.playerData;
		
		FallingSkies.Constants.Allegiance allegiance = playerData.allegiance;
		
		GameObject building = null;
		
		int prefabIndex = (int)buildingType * 10;
		
		switch (allegiance)
		{
		case FallingSkies.Constants.Allegiance.Human:
			building = BuildingManager.Instance.buildingHumanPrefabs[prefabIndex];
			break;
		case FallingSkies.Constants.Allegiance.Alien:
			building = BuildingManager.Instance.buildingAlienPrefabs[prefabIndex];
			break;
		}
		
		tk2dSprite levelOneBuildingSprite = building.GetComponent<tk2dSprite>();
		
		// Set sprite collection and sprite name for prefab
		tk2dSpriteCollectionData collectionData = levelOneBuildingSprite.Collection;
		// The prefab's GameObject name is used as the sprite name, so the prefab must be named
		// after its sprite.
		string spriteName = levelOneBuildingSprite.name;
				
		if (unlockableBuildings[index])
		{
			unlockableBuildings[index].SetActive(true);
			
			for (int buildingSpriteChildIndex = 0; buildingSpriteChildIndex < unlockableBuildings[index].transform.childCount; ++buildingSpriteChildIndex)
			{
				GameObject childObject = unlockableBuildings[index].transform.GetChild(buildingSpriteChildIndex).gameObject;

				switch (childObject.name)
				{
					case "Text":
						// Set the unlock count text
						tk2dTextMesh textMesh = childObject.GetComponent<tk2dTextMesh>();
						// Example: 2 new buildings show 2x.
						textMesh.text = unlockCount.ToString() + "x";
						textMesh.Commit();
						break;
					case "Building":
						// set the building sprite for gui
						tk2dSprite tk2dSprite = childObject.GetComponent<tk2dSprite>();
						tk2dSprite.SetSprite(collectionData, spriteName);
				        Vector3 newPosition = tk2dSprite.GetBounds().center;
				        newPosition = newPosition * -1.0f;
						// Centred on the slot in the same way as InitialiseBuildingSprite, but
						// with z forced to -1 rather than taken from the negated centre.
						newPosition.z = -1;
				        tk2dSprite.transform.localPosition = newPosition;
						break;
				}
			}
		}
	}
	
	private void InitialiseUnlocksForBaseCamp(Building building)
	{
		foreach (GameObject unlockableBuildingObject in unlockableBuildings)
		{
			// Every slot is hidden first; SetUnlockedBuildingSprite shows again only the slots it
			// fills.
			unlockableBuildingObject.SetActive(false);
		}
	
		if (textUnlocks)
		{
			textUnlocks.SetActive(true);
		}
		
		GameSystems gSystems = GameSystems.Instance;

		int numberUnlocked = 0;
		
		for (int buildingTypeID = 0; buildingTypeID < 13; ++buildingTypeID)
		{
			// buildingLimits gives how many of each type a base camp level allows, and the gain
			// from Level to UpgradeLevel is what the upgrade unlocks. Example: a limit of 2 now
			// and 4 after fills the next slot with 2x. Slots are packed from 0 in type order.
			int buildingCurrentLimit = gSystems.gameData.buildingLimits[buildingTypeID, building.Level];
			int buildingMaxLimit = gSystems.gameData.buildingLimits[buildingTypeID, building.UpgradeLevel];
			int buildingUnlocked = (buildingMaxLimit - buildingCurrentLimit);
		
			if (buildingUnlocked > 0)
			{		
				SetUnlockedBuildingSprite(numberUnlocked, (BuildingManager.BuildingType)buildingTypeID, buildingUnlocked);
				++numberUnlocked;
			}
		}
	}
	
	private void SetUnlockedUnitSprite(int index, int unitLevel, ActorManager.Archetype UnitType)
	{
		PlayerData playerData = GameSystems.Instance.playerData;
		FallingSkies.Constants.Allegiance currentAllegiance = playerData.allegiance;
		
		string nameOfSprite;	
		
		switch (UnitType)
		{
			// Unlisted archetypes use the close range icon. Each name has an A or H variant, and
			// every allegiance other than Alien gets the H one.
			default:
			case ActorManager.Archetype.CloseRange:
				nameOfSprite = currentAllegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_ACloseRange" : "UI_Icon_HCloseRange";
				break;
			case ActorManager.Archetype.LongRange:
				nameOfSprite = currentAllegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_ALongRange" : "UI_Icon_HLongRange";
				break;
			case ActorManager.Archetype.Scout:
				nameOfSprite = currentAllegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_AScout" : "UI_Icon_HScout";
				break;
			case ActorManager.Archetype.CloseRangeElite:
				nameOfSprite = currentAllegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_ACloseRangeElite" : "UI_Icon_HCloseRangeElite";
				break;
			case ActorManager.Archetype.LongRangeElite:
				nameOfSprite = currentAllegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_ALongRangeElite" : "UI_Icon_HLongRangeElite";
				break;
			case ActorManager.Archetype.ScoutElite:
				nameOfSprite = currentAllegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_AScoutElite" : "UI_Icon_HScoutElite";
				break;
			case ActorManager.Archetype.Healer:
				nameOfSprite = currentAllegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_AHealer" : "UI_Icon_HHealer";
				break;
			case ActorManager.Archetype.HeavyWeapons:
				nameOfSprite = currentAllegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_AHeavyWeapons" : "UI_Icon_HHeavyWeapons";
				break;
		}
		
		if (unlockableUnits[index])
		{
			unlockableUnits[index].SetActive(true);
			
			for (int unitSpriteChildIndex = 0; unitSpriteChildIndex < unlockableUnits[index].transform.childCount; ++unitSpriteChildIndex)
			{
				GameObject childObject = unlockableUnits[index].transform.GetChild(unitSpriteChildIndex).gameObject;

				switch (childObject.name)
				{
					case "UIUnitLevelStars":
						UIUnitLevelStars uiUnitLevelStars = childObject.GetComponent<UIUnitLevelStars>();
						// The stars receive the one-based level passed in by the caller.
						uiUnitLevelStars.ShowLevelStars(unitLevel);
						break;
					case "Unit":
						tk2dSprite tk2dSprite = childObject.GetComponent<tk2dSprite>();
						tk2dSprite.SetSprite(nameOfSprite);
						break;
				}
			}
		}
	}
	
	private void InitialiseUnlocksForAcademy(Building building)
	{
		GameSystems gameSys = GameSystems.Instance;
		
		foreach (GameObject unlockableUnitObject in unlockableUnits)
		{
			unlockableUnitObject.SetActive(false);
		}
	
		if (textUnlocks)
		{
			textUnlocks.SetActive(true);
		}
		
		int numberUnlocked = 0;
		
		// Checks every archetype at research levels 0 to 4 and lists each entry whose required
		// academy value equals building.Level + 2. Example: an academy at Level 1 lists entries
		// equal to 3, each shown with level + 1 stars.
		for (int unitArchetype = 0; unitArchetype < (int)ActorManager.Archetype.UnitCount; ++unitArchetype)
		{
			for (int level = 0; level < 5; ++level)
			{
				if (gameSys.gameData.unitResearchAcademyLevels[unitArchetype, level] == building.Level + 2)
				{
					SetUnlockedUnitSprite(numberUnlocked, level + 1, (ActorManager.Archetype)unitArchetype);
					++numberUnlocked;
				}
			}
		}
	}
		
		
	
	private void HideInfoBar(int infoBarIndex)
	{
		// Used for the bars a building type does not fill.
		GameObject infoBar = infoBars[infoBarIndex];
		infoBar.SetActive(false);
	}
	
	private void HideUnlockItems()
	{
		if (textUnlocks)
		{
			textUnlocks.SetActive(false);
		}
	}
	
	// ------- callbacks
	
	private void BuildingUpgradedCallback()
	{
		// Registered only while this screen is enabled. When the manager reports an upgrade, the
		// top screen is popped if it is an ore confirmation or a shop prompt. Both checks run, so
		// a screen carrying both components is popped twice.
		StructureController sc = StructureController.Instance;
		GameObject screen = sc.GetCurrentScreen();
		
		ScreenConfirmOre confirmOreScreen = screen.GetComponent<ScreenConfirmOre>();
		ScreenConfirmEnterShop storageFullScreen = screen.GetComponent<ScreenConfirmEnterShop>();
		
		if (confirmOreScreen)
		{
			sc.PopScreen();
		}
		
		if (storageFullScreen)
		{
			sc.PopScreen();
		}
	}

}

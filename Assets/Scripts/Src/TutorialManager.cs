/*
 * Runs a fixed, ordered tutorial as a chain of Unity coroutines, one per ETutorialStage, resuming
 * from the stage number stored in player data. Start activates the tutorial HUD and launches the
 * coroutine for the saved stage. Each stage coroutine limits the player's HUD, points at the
 * control the player must use, and polls every frame until the game reaches the expected state. It
 * then yields to OnTutorialStageComplete, which increments the stored stage, waits for
 * Web.TutorialSetStage, and launches the next stage, or disables the component once the stage
 * reaches Count. CanBuildingBePurchased and CanBuyEngineer let other code limit purchases to what
 * the current stage asks for, and BuildingManager tutorial flags are set around steps that lock
 * selection, deselection or dragging.
 */
using System.Collections;
using BuildingSelectionUI = UIBuildingSelectedHUD;
using FallingSkies.Constants;
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Manages the logical flow of the tutorial.
/// </summary>
public class TutorialManager : MonoBehaviour
{
	/// <summary>
	/// Stages run in declaration order, and their int values are what playerData.tutorialStage
	/// stores, so inserting or reordering entries changes which stage a saved value resumes at.
	/// Count (10) is a sentinel: a stored stage at or above it means the tutorial is finished.
	/// </summary>
	public enum ETutorialStage
	{
		Introduction = 0,
		SentryTower,
		EnemyAttack,
		BuildBarracks,
		TrainTroops,
		StrikeBack,
		FoodStorage,
		SecondEngineer,
		MetalStorage,
		BaseCampUpgrade,
		Count
	}

	/// <summary>
	/// Fetched by InitialiseTutorialHUD at start and fetched again after switching into battle and
	/// back to build, since stage coroutines and Update use it every frame.
	/// </summary>
	private UITutorialHUD		uiTutorialHUD;
	/// <summary>
	/// Shared flag for WaitForButtonClick: cleared when a wait starts and set by ButtonClick, so
	/// only one such wait can be tracked at a time.
	/// </summary>
	private bool				bButtonClicked;
	/// <summary>
	/// A new instance is created on every stage completion and used only for that completion's
	/// TutorialSetStage call.
	/// </summary>
	private Web					web;
	/// <summary>
	/// Threshold used twice: TrainTroops compares it with units in training capacity, and
	/// StrikeBack compares it with the current unit capacity.
	/// </summary>
	private int					trainedUnitCount = 10;
	
	/// <summary>
	/// Use this for initialization
	/// </summary>
	private void Start ()
	{
		// Must run before BeginTutorialStage, because every stage coroutine reads uiTutorialHUD.
		InitialiseTutorialHUD();
		// A stored stage of Count or above falls through to the default case, so a finished
		// tutorial starts no coroutine.
		BeginTutorialStage((ETutorialStage)Singleton<GameSystems>.Instance.playerData.tutorialStage);
	}

	/// <summary>
	/// Each frame while the tutorial HUD is enabled and unfinished, the secondary arrow follows the
	/// building HUD's Finish button: shown on it while it is active, hidden when it is not. Nothing
	/// changes while the building HUD is inactive or has no such button.
	/// </summary>
	private void Update()
	{
		if (uiTutorialHUD.IsEnabled() &&
			!TutorialComplete())
		{
			// The screen is looked up by name every frame rather than cached.
			UIBuildingSelectedHUD buildingSelectedHUD = 
				StructureController.Instance.GetScreen("UIBuildingSelectedHUD").GetComponent<UIBuildingSelectedHUD>();
			if (buildingSelectedHUD.gameObject.activeSelf)
			{
				GameObject goButtonFinish = buildingSelectedHUD.GetSpriteGameObjectWithName("UI_HUDButton_Finish");
				// Unity's bool conversion is false for null or destroyed objects, so a missing
				// button leaves the secondary arrow untouched.
				if (goButtonFinish)
				{
					if (goButtonFinish.activeSelf)
					{
						uiTutorialHUD.ShowPointer(goButtonFinish, UITutorialHUD.ETutorialArrow.Secondary);
					}
					else
					{
						uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Secondary);
					}
				}
			}
		}
	}

	/// <summary>
	/// Allows exactly one building type per stage: Barracks at BuildBarracks, Tower_Straight at
	/// SentryTower, FoodStore at FoodStorage and MetalStore at MetalStorage. Every other pairing
	/// returns false, including every type at other stages and once the stage reaches Count. For
	/// example, Barracks during SentryTower gives false.
	/// </summary>
	public bool CanBuildingBePurchased(BuildingManager.BuildingType buildingType)
	{
		ETutorialStage tutorialStage = (ETutorialStage)Singleton<GameSystems>.Instance.playerData.tutorialStage;
		bool bCanBePurchased = false;
		
		if (buildingType == BuildingManager.BuildingType.Barracks &&
			tutorialStage == ETutorialStage.BuildBarracks)
		{
			bCanBePurchased = true;
		}
		else if (buildingType == BuildingManager.BuildingType.Tower_Straight &&
			tutorialStage == ETutorialStage.SentryTower)
		{
			bCanBePurchased = true;
		}
		else if (buildingType == BuildingManager.BuildingType.FoodStore &&
			tutorialStage == ETutorialStage.FoodStorage)
		{
			bCanBePurchased = true;
		}
		else if (buildingType == BuildingManager.BuildingType.MetalStore &&
			tutorialStage == ETutorialStage.MetalStorage)
		{
			bCanBePurchased = true;
		}

		return bCanBePurchased;
	}

	/// <summary>
	/// True only during SecondEngineer while the player has fewer than 2 engineers: 1 engineer
	/// gives true, 2 give false, and any other stage gives false.
	/// </summary>
	public bool CanBuyEngineer()
	{
		ETutorialStage tutorialStage = (ETutorialStage)Singleton<GameSystems>.Instance.playerData.tutorialStage;
		bool bCanBePurchased = false;

		if (Singleton<GameSystems>.Instance.playerData.engineers < 2 &&
			tutorialStage == ETutorialStage.SecondEngineer)
		{
			bCanBePurchased = true;
		}

		return bCanBePurchased;
	}
	
	/// <summary>
	/// Static and read straight from player data, so it works without a TutorialManager instance.
	/// Stage values 10 or more return true.
	/// </summary>
	public static bool TutorialComplete()
	{
		return (Singleton<GameSystems>.Instance.playerData.tutorialStage >= (int)ETutorialStage.Count);
	}

	/// <summary>
	/// As the UITutorialHUD is disabled by default, we need to initialise the instance and canvas.
	/// </summary>
	private void InitialiseTutorialHUD()
	{
		// Also called again from StrikeBack and FoodStorage once the game state changes, to
		// reacquire the HUD component.
		GameObject goHUD = StructureController.Instance.GetScreen("UITutorialHUD");
		goHUD.SetActive(true);
		uiTutorialHUD = goHUD.GetComponent<UITutorialHUD>();
	}

	/// <summary>
	/// The stage is incremented locally before the web call, so during the wait TutorialComplete
	/// and the purchase checks already see the next stage. Example: completing BaseCampUpgrade (9)
	/// stores 10, which equals Count, so the else branch runs.
	/// </summary>
	private IEnumerator OnTutorialStageComplete()
	{
		// Update server
		Singleton<GameSystems>.Instance.playerData.tutorialStage++;
		web = new Web();
		
		// The next stage starts only after the web coroutine has finished.
		yield return StartCoroutine(web.TutorialSetStage(Singleton<GameSystems>.Instance.playerData.tutorialStage));

		if (Singleton<GameSystems>.Instance.playerData.tutorialStage < (int)ETutorialStage.Count)
		{
			BeginTutorialStage((ETutorialStage)Singleton<GameSystems>.Instance.playerData.tutorialStage);
		}
		else
		{
			// Disabling stops Update. The calling stage coroutine still resumes after this yield,
			// which is how BaseCampUpgrade tops up resources after the final completion.
			enabled = false;
		}
	}

	/// <summary>
	/// Coroutines are started by string name, so each case string must exactly match a public stage
	/// method's name. A renamed method is not caught at compile time. Values outside the enum,
	/// including Count, start nothing.
	/// </summary>
	private void BeginTutorialStage(ETutorialStage eTutorialStage)
	{
		switch (eTutorialStage)
		{
			case ETutorialStage.Introduction:
			{
				StartCoroutine("TutorialStageIntroduction");
				break;
			}

			case ETutorialStage.SentryTower:
			{
				StartCoroutine("TutorialStageSentryTower");
				break;
			}

			case ETutorialStage.EnemyAttack:
			{
				StartCoroutine("TutorialStageEnemyAttack");
				break;
			}

			case ETutorialStage.BuildBarracks:
			{
				StartCoroutine("TutorialStageBuildBarracks");
				break;
			}

			case ETutorialStage.TrainTroops:
			{
				StartCoroutine("TutorialStageTrainTroops");
				break;
			}

			case ETutorialStage.StrikeBack:
			{
				StartCoroutine("TutorialStageStrikeBack");
				break;
			}

			case ETutorialStage.FoodStorage:
			{
				StartCoroutine("TutorialStageFoodStorage");
				break;
			}

			case ETutorialStage.SecondEngineer:
			{
				StartCoroutine("TutorialStageSecondEngineer");
				break;
			}

			case ETutorialStage.MetalStorage:
			{
				StartCoroutine("TutorialStageMetalStorage");
				break;
			}

			case ETutorialStage.BaseCampUpgrade:
			{
				StartCoroutine("TutorialStageBaseCampUpgrade");
				break;
			}

			default:
			{
				break;
			}
		}
	}

	/// <summary>
	/// Clears every lock the stages place on BuildingManager. Stages call it on entry and after any
	/// step that set a flag, so a lock never carries over into the next stage.
	/// </summary>
	private void ResetBuildingManagerTutorialFlags()
	{
		BuildingManager.Instance.tutorialBuildingSelectionDisabled = false;
		BuildingManager.Instance.tutorialBuildingDeselectionDisabled = false;
		BuildingManager.Instance.tutorialBuildingDragDisabled = false;
		BuildingManager.Instance.tutorialSelectableBuilding = null;
	}

	/// <summary>
	/// Subscribes to the item's OnClick, polls once per frame until ButtonClick sets the flag, then
	/// unsubscribes so the handler does not stay attached.
	/// </summary>
	public IEnumerator WaitForButtonClick(tk2dUIItem uiItem)
	{
		bButtonClicked = false;
		uiItem.OnClick += ButtonClick;

		while (!bButtonClicked)
		{
			yield return null;
		}

		uiItem.OnClick -= ButtonClick;
	}
	
	private void ButtonClick()
	{
		bButtonClicked = true;
	}

	/// <summary>
	/// After a fixed one-second delay, waits until no structure screen is active, shows the dialog,
	/// then waits for it to close. Callers that yield on it resume only after the player dismisses
	/// it.
	/// </summary>
	private IEnumerator DisplayTutorialDialog(string stringId)
	{
		yield return new WaitForSeconds(1.0f);

		// Wait for the base to fade in
		while (StructureController.Instance.IsStructureScreenActive())
		{
			yield return null;
		}
		
		uiTutorialHUD.ShowTutorialDialog(stringId);

		while (uiTutorialHUD.IsDisplayingTutorialDialog())
		{
			yield return null;
		}

		// Return to the selected building state
		if(BuildingManager.Instance.BuildingSelected)
		{
			Singleton<BuildingSelectionUI>.Instance.Enable(BuildingManager.Instance.BuildingSelected.gameObject);
		}
	}

	/// <summary>
	/// Restricts the HUD to the shop button and points at it, then at the building category once
	/// the shop opens. Callers rely on the current screen being ScreenShopBuilding when this
	/// returns, because they read that screen's scrollable window and buttons right away.
	/// </summary>
	private IEnumerator ForceUserToScreenShopBuilding()
	{
		Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveShopOnly();
		
		// Wait for user to navigate to the shop
		GameObject goShopButton = Singleton<GameSystems>.Instance.uiHud.GetSpriteGameObjectWithName("UI_HUDButton_Shop");
		if (goShopButton != null)
		{
			uiTutorialHUD.ShowPointer(goShopButton, UITutorialHUD.ETutorialArrow.Primary);
		}
		
		while (!StructureController.Instance.IsScreenActive(ScreenShop.screenName))
		{
			yield return null;
		}
		uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);
		// This also hides any message a stage showed before calling, such as
		// Tutorial_BuildBarracks02, once the shop opens.
		uiTutorialHUD.HideTutorialMessage();

		// Wait for user to navigate to screen shop building preventing free navigation to other tabs
		StructureScreen screenShop = StructureController.Instance.GetCurrentScreen().GetComponent<StructureScreen>();
		GameObject goCategoryBuildingButton = screenShop.GetSpriteGameObjectWithName("ScreenShopBuilding");
		uiTutorialHUD.ShowPointer(goCategoryBuildingButton, UITutorialHUD.ETutorialArrow.Primary);
		
		while (!StructureController.Instance.IsScreenActive(ScreenShopBuilding.screenName))
		{
			yield return null;
		}
		
		uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);
	}

	/// <summary>
	/// The introduction has no content: it waits one frame and completes.
	/// </summary>
	public IEnumerator TutorialStageIntroduction()
	{
		yield return null;
		yield return StartCoroutine("OnTutorialStageComplete");
	}

	public IEnumerator TutorialStageSentryTower()
	{
		// When a Tower_Straight already exists, for example after resuming at this stage, the
		// guided steps are skipped and the stage completes straight away.
		if (BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.Tower_Straight).Count == 0)
		{
			Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
			ResetBuildingManagerTutorialFlags();
			
			// Wait for the ui to fade in
			while (!uiTutorialHUD.IsEnabled())
			{
				yield return null;
			}
			uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);
			
			// Wait for input
			yield return StartCoroutine(DisplayTutorialDialog("Tutorial_SentryTower01"));

			yield return StartCoroutine("ForceUserToScreenShopBuilding");
			
			// Wait for user to purchase tower 
			ScreenShopBuilding screenShopBuilding = StructureController.Instance.GetCurrentScreen().GetComponentInChildren<ScreenShopBuilding>();
			UIScrollableWindow scrollableWindow = screenShopBuilding.GetComponentInChildren<UIScrollableWindow>();
			// Centering on the item keeps the pointed-at button on screen, and
			// SetNextBuildLocation presets where the tower will be placed (grid 22, 17).
			scrollableWindow.CenterOnItem("BtnStraightShooter");
			scrollableWindow.scrollMask = new Vector2(0, 0);
			screenShopBuilding.SetNextBuildLocation(22, 17);
			
			GameObject goButtonStraightShooter = screenShopBuilding.GetSpriteGameObjectWithName("BtnStraightShooter");
			uiTutorialHUD.ShowPointer(goButtonStraightShooter, UITutorialHUD.ETutorialArrow.Primary);

			// Compares by screen name, so the loop ends as soon as any other screen becomes
			// current.
			while (StructureController.Instance.GetCurrentScreen().name == "ScreenShopBuilding")
			{
				yield return null;
			}
			
			Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
			uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);
			uiTutorialHUD.ShowTutorialMessage("Tutorial_SentryTower03");

			// Wait for user to confirm building
			while (Singleton<GameSystems>.Instance.uiBuildingCreate == null)
			{
				yield return null;
			}

			UIBuildingCreate uiBuildingCreate = Singleton<GameSystems>.Instance.uiBuildingCreate;
			uiTutorialHUD.ShowPointer(uiBuildingCreate.btnConfirm, UITutorialHUD.ETutorialArrow.Primary);
			while (BuildingManager.Instance.buildingPurchaseInProgress)
			{
				yield return null;
			}
			uiTutorialHUD.HideTutorialMessage();
		}

		
		yield return StartCoroutine("OnTutorialStageComplete");
	}

	public IEnumerator TutorialStageEnemyAttack()
	{
		// The enemy is the opposite side: an Alien player faces Human soldiers, and any other
		// allegiance faces Alien CrustyKids.
		Allegiance enemyAllegiance = 
			(Singleton<GameSystems>.Instance.playerData.allegiance == Allegiance.Alien) ? Allegiance.Human : Allegiance.Alien;
		
		Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
		ResetBuildingManagerTutorialFlags();

		// Wait for the ui to fade in
		while (!uiTutorialHUD.IsEnabled())
		{
			yield return null;
		}
		uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);

		// Find the player's sentry tower
		Building buildingSentryTower = null;
		// Takes the first player building whose type is defensive, in BuildingManager's index
		// order.
		int count = BuildingManager.Instance.GetPlayerBuildingCount();
		for (int i = 0; i < count; ++i)
		{
			Building building = BuildingManager.Instance.GetPlayerBuilding(i).GetComponent<Building>();
			if (BuildingManager.Instance.IsDefensiveType(building.type))
			{
				buildingSentryTower = building;
				break;
			}
		}

		// Wait for building to upgrade if necessary
		while (buildingSentryTower.isUpgrading)
		{
			yield return new WaitForSeconds(1.0f);
		}

		// Wait for input
		yield return StartCoroutine(DisplayTutorialDialog("Tutorial_EnemyAttack01"));

		ResetBuildingManagerTutorialFlags();
		// Deselects first and then blocks selection, so no building HUD can open while the attack
		// plays out.
		BuildingManager.Instance.ForceBuildingDeselection();
		BuildingManager.Instance.tutorialBuildingSelectionDisabled = true;
		
		uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);

		// Give the tower the ai controller designed for static buildings
		AIControllerBuilding aiControllerBuilding = buildingSentryTower.gameObject.AddComponent<AIControllerBuilding>();
		aiControllerBuilding.OnBattleBegin();
		ActorManager.Instance.aiControllerBuildings.Add(aiControllerBuilding);

		// Three enemies spawn in a column at grid x 43, rows 12, 14 and 16, one per array slot.
		int enemyCount = 3;
		Vector3[] aWorldPos = new Vector3[enemyCount];
		aWorldPos[0] = Singleton<GridManager>.Instance.GridCoordToCartesian(43, 12);
		aWorldPos[1] = Singleton<GridManager>.Instance.GridCoordToCartesian(43, 14);
		aWorldPos[2] = Singleton<GridManager>.Instance.GridCoordToCartesian(43, 16);
		
		// Create the enemy actors
		for (int i = 0; i < enemyCount; ++i) 
		{
			GameObject goActor;
			if (enemyAllegiance == Allegiance.Alien)
			{
				goActor = ActorManager.Instance.SpawnAlienActor(
					ActorManager.AlienActorType.CrustyKid, ActorManager.ActorLevel.Level_1, aWorldPos[i]);
			}
			else
			{
				goActor = ActorManager.Instance.SpawnHumanActor(
					ActorManager.HumanActorType.Soldier, ActorManager.ActorLevel.Level_1, aWorldPos[i]);
			}
							
			// setup values and deploy the unit
			if (goActor != null)
			{
				// Gives the spawned actor a frame before its AIController and Actor are
				// configured.
				yield return null;
								
				// Sets the enemies' priority targets to defensive buildings, which steers them
				// toward the tower.
				goActor.GetComponent<AIController>().priorityTargetArchetype = BuildingManager.Archetype.Defensive;

				goActor.GetComponent<Actor>().RegisterActor();
				goActor.GetComponent<AIController>().DeployAt(aWorldPos[i]);
			}
		}

		// Wait a frame for actors to update
		while(ActorManager.Instance.actorInstanceList.Count == 0)
		{
			yield return null;
		}

		// The stage advances only once every actor of the enemy allegiance is dead.
		while (!ActorManager.Instance.AllActorsDead(enemyAllegiance))
		{
			yield return null;
		}
		
		// Clean up
		ActorManager.Instance.DestroyAllActors(enemyAllegiance);
		Destroy(buildingSentryTower.gameObject.GetComponent<AIControllerBuilding>());
		UIHealthBarManager.Instance.CleanUp();
		ResetBuildingManagerTutorialFlags();

		yield return StartCoroutine("OnTutorialStageComplete");
	}

	public IEnumerator TutorialStageBuildBarracks()
	{
		// Same purchase flow as SentryTower, without a preset build location, and skipped entirely
		// when a barracks already exists.
		if (BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.Barracks).Count == 0)
		{
			Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
			ResetBuildingManagerTutorialFlags();
			
			// Wait for the ui to fade in
			while (!uiTutorialHUD.IsEnabled())
			{
				yield return null;
			}
			
			uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);

			// Wait for input
			yield return StartCoroutine(DisplayTutorialDialog("Tutorial_BuildBarracks01"));
			uiTutorialHUD.ShowTutorialMessage("Tutorial_BuildBarracks02");
			
			yield return StartCoroutine("ForceUserToScreenShopBuilding");
			
			// Wait for user to purchase barracks 
			StructureScreen screenShopBuilding = StructureController.Instance.GetCurrentScreen().GetComponent<StructureScreen>();
			UIScrollableWindow scrollableWindow = screenShopBuilding.GetComponentInChildren<UIScrollableWindow>();
			scrollableWindow.CenterOnItem("BtnBarracks");
			scrollableWindow.scrollMask = new Vector2(0, 0);
			
			GameObject goButtonBarracks = screenShopBuilding.GetSpriteGameObjectWithName("BtnBarracks");
			uiTutorialHUD.ShowPointer(goButtonBarracks, UITutorialHUD.ETutorialArrow.Primary);
			
			while (StructureController.Instance.GetCurrentScreen().name == "ScreenShopBuilding")
			{
				yield return null;
			}
			
			Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
			uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);

			// Wait for user to confirm building
			while (Singleton<GameSystems>.Instance.uiBuildingCreate == null)
			{
				yield return null;
			}
			
			UIBuildingCreate uiBuildingCreate = Singleton<GameSystems>.Instance.uiBuildingCreate;
			uiTutorialHUD.ShowPointer(uiBuildingCreate.btnConfirm, UITutorialHUD.ETutorialArrow.Primary);
			while (BuildingManager.Instance.buildingPurchaseInProgress)
			{
				yield return null;
			}
		}
		
		yield return StartCoroutine("OnTutorialStageComplete");
	}

	public IEnumerator TutorialStageTrainTroops()
	{
		Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
		ResetBuildingManagerTutorialFlags();
		
		// Wait for the ui to fade in
		while (!uiTutorialHUD.IsEnabled())
		{
			yield return null;
		}
		uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);

		// Wait for user to upgrade barracks
		BuildingBarracks building = (BuildingBarracks)BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.Barracks)[0];
		// The pointer and message appear only after this barracks's UpgradeLevel rises above 0.
		while (building.UpgradeLevel <= 0)
		{
			yield return null;
		}
		uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);

		Singleton<GameSystems>.Instance.uiHud.TutorialShowUnitCountGauge();
		uiTutorialHUD.ShowTutorialMessage("Tutorial_TrainTroops01");

		// Wait for user to select barracks
		bool bReady = false;
		// When the barracks is not selected, points at it and waits for selection. Once it is
		// selected, waits for the HUD's deployability update and re-checks the selection, because
		// the player may have deselected it during that wait. Only a selection that survives the
		// update ends the loop.
		while (!bReady)
		{
			if (BuildingManager.Instance.BuildingSelected != building)
			{
				uiTutorialHUD.ShowPointer(building);
				while (BuildingManager.Instance.BuildingSelected != building)
				{
					yield return null;
				}
			}
			else
			{
				while (Singleton<BuildingSelectionUI>.Instance.DeployabilityIsUpdating(building.gameObject))
				{
					yield return null;
				}

				if (BuildingManager.Instance.BuildingSelected == building)
				{
					bReady = true;
				}
			}
		}
		
		// Locks the barracks as the selection and stops dragging while the player is taken through
		// training.
		BuildingManager.Instance.tutorialBuildingDeselectionDisabled = true;
		BuildingManager.Instance.tutorialBuildingDragDisabled = true;
		
		// If we don't have enough units in training, the user is led back through the training screen.
		do
		{
			while (StructureController.Instance.GetCurrentScreen().name != UIBuildingSelectedHUD.screenName)
			{
				yield return null;
			}
			uiTutorialHUD.HideTutorialMessage();

			// Wait for the train button to appear on the selected building hud
			UIBuildingSelectedHUD uiBuildingSelectedHUD = StructureController.Instance.GetCurrentScreen().GetComponent<UIBuildingSelectedHUD>();
			GameObject goTrainButton = null;
			// The Train button may not exist yet when the HUD first appears, so its lookup is
			// retried every frame.
			while(goTrainButton == null)
			{
				goTrainButton = uiBuildingSelectedHUD.GetSpriteGameObjectWithName("UI_HUDButton_Train");
				
				if (goTrainButton == null)
				{
					yield return null;
				}
			}
			uiTutorialHUD.ShowPointer(goTrainButton, UITutorialHUD.ETutorialArrow.Primary);
			
			// Wait for user to load screen unit training
			while (StructureController.Instance.GetCurrentScreen().name != "ScreenUnitTraining")
			{
				yield return null;
			}

			ScreenUnitTraining screenUnitTraining = 
				StructureController.Instance.GetCurrentScreen().GetComponentInChildren<ScreenUnitTraining>();
			GameObject goTrainUnitButton = screenUnitTraining.GetSpriteGameObjectWithName("UnitBackground1");
			uiTutorialHUD.ShowPointer(goTrainUnitButton, UITutorialHUD.ETutorialArrow.Primary);

			// Wait for user to queue units to train
			while (StructureController.Instance.GetCurrentScreen().name == "ScreenUnitTraining")
			{
				// While the training screen stays open, the pointer shows on the unit button until
				// the queued capacity reaches the target, then hides.
				if (BuildingManager.Instance.GetCurrentUnitInTrainingCapacity() < trainedUnitCount)
				{
					uiTutorialHUD.ShowPointer(goTrainUnitButton, UITutorialHUD.ETutorialArrow.Primary);
				}
				else
				{
					uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);
				}

				yield return null;
			}
		}
		while (BuildingManager.Instance.GetCurrentUnitInTrainingCapacity() < trainedUnitCount);
		
		ResetBuildingManagerTutorialFlags();
		yield return StartCoroutine("OnTutorialStageComplete");
	}

	public IEnumerator TutorialStageStrikeBack()
	{
		// Wait for the ui to fade in
		while (!uiTutorialHUD.IsEnabled())
		{
			yield return null;
		}
		
		ResetBuildingManagerTutorialFlags();
		Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
		
		// Wait until we have 10 units in our reserve
		while (BuildingManager.Instance.GetCurrentUnitCapacity() < trainedUnitCount)
		{
			yield return null;
		}

		// Wait for click to attack
		yield return StartCoroutine(DisplayTutorialDialog("Tutorial_StrikeBack01"));
		
		Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAttackOnly();

		GameObject goAttackButton = Singleton<GameSystems>.Instance.uiHud.GetSpriteGameObjectWithName("UI_HUDButton_Attack");
		if (goAttackButton != null)
		{
			uiTutorialHUD.ShowPointer(goAttackButton, UITutorialHUD.ETutorialArrow.Primary);
		}

		// Entering battle changes game state, so the HUD is reinitialised afterwards.
		while (Singleton<GameSystems>.Instance.eState != GameSystems.GameState.Battle)
		{
			yield return null;
		}

		InitialiseTutorialHUD();
		
		while (!uiTutorialHUD.IsEnabled())
		{
			yield return null;
		}
		
		uiTutorialHUD.ShowTutorialMessage("Tutorial_StrikeBack02");
		
		// Advancing here starts FoodStorage while still in battle. That stage waits for the Build
		// state, and this coroutine continues in parallel to hide the message after 3 seconds.
		yield return StartCoroutine("OnTutorialStageComplete");

		// Wait to show message
		yield return new WaitForSeconds(3.0f);
		
		uiTutorialHUD.HideTutorialMessage();
	}

	public IEnumerator TutorialStageFoodStorage()
	{
		// Return to build camp - it is expected that the user has won the skirmish but smart to wait
		while (Singleton<GameSystems>.Instance.eState != GameSystems.GameState.Build)
		{
			yield return null;
		}
		
		InitialiseTutorialHUD();

		// Wait for the ui to fade in
		while (!uiTutorialHUD.IsEnabled())
		{
			yield return null;
		}
		
		// Wait for user to purchase food storage if we don't already own one.
		if (BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.FoodStore).Count == 0)
		{
			Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
			ResetBuildingManagerTutorialFlags();
		
			// Wait for the ui to fade in
			while (!uiTutorialHUD.IsEnabled())
			{
				yield return null;
			}
			uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);

			// Wait for input
			yield return StartCoroutine(DisplayTutorialDialog("Tutorial_FoodStorage01"));
			uiTutorialHUD.ShowTutorialMessage("Tutorial_FoodStorage02");
			
			yield return StartCoroutine("ForceUserToScreenShopBuilding");
			
			// Wait for user to purchase food store
			StructureScreen screenShopBuilding = StructureController.Instance.GetCurrentScreen().GetComponent<StructureScreen>();
			UIScrollableWindow scrollableWindow = screenShopBuilding.GetComponentInChildren<UIScrollableWindow>();
			scrollableWindow.CenterOnItem("BtnFoodStorage");
			scrollableWindow.scrollMask = new Vector2(0, 0);
			
			GameObject goButtonFoodStorage = screenShopBuilding.GetSpriteGameObjectWithName("BtnFoodStorage");
			uiTutorialHUD.ShowPointer(goButtonFoodStorage, UITutorialHUD.ETutorialArrow.Primary);
			
			while (StructureController.Instance.GetCurrentScreen().name == "ScreenShopBuilding")
			{
				yield return null;
			}
			
			Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
			uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);

			// Wait for user to confirm building
			while (Singleton<GameSystems>.Instance.uiBuildingCreate == null)
			{
				yield return null;
			}
			
			UIBuildingCreate uiBuildingCreate = Singleton<GameSystems>.Instance.uiBuildingCreate;
			uiTutorialHUD.ShowPointer(uiBuildingCreate.btnConfirm, UITutorialHUD.ETutorialArrow.Primary);
			while (BuildingManager.Instance.buildingPurchaseInProgress)
			{
				yield return null;
			}
		}

		yield return StartCoroutine("OnTutorialStageComplete");
	}

	public IEnumerator TutorialStageSecondEngineer()
	{
		// Guides the purchase only when the player has at most one engineer, matching the limit of
		// 2 in CanBuyEngineer.
		if (Singleton<GameSystems>.Instance.playerData.engineers <= 1)
		{
			Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
			ResetBuildingManagerTutorialFlags();
			
			// Wait for the ui to fade in
			while (!uiTutorialHUD.IsEnabled())
			{
				yield return null;
			}
			uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);

			// Wait for input
			while (StructureController.Instance.GetCurrentScreen().name == ScreenConfirmOre.screenName)
			{
				yield return null;
			}
			yield return StartCoroutine(DisplayTutorialDialog("Tutorial_SecondEngineer01"));

			yield return StartCoroutine("ForceUserToScreenShopBuilding");
			
			// Wait for user to purchase engineer
			StructureScreen screenShopBuilding = StructureController.Instance.GetCurrentScreen().GetComponent<StructureScreen>();
			UIScrollableWindow scrollableWindow = screenShopBuilding.GetComponentInChildren<UIScrollableWindow>();
			scrollableWindow.CenterOnItem("BtnEngineer");
			scrollableWindow.scrollMask = new Vector2(0, 0);
			
			GameObject goEngineerButton = screenShopBuilding.GetSpriteGameObjectWithName("BtnEngineer");
			uiTutorialHUD.ShowPointer(goEngineerButton, UITutorialHUD.ETutorialArrow.Primary);
			
			// Engineers have no confirm step, so the stage ends once the building shop screen
			// closes.
			while (StructureController.Instance.IsScreenActive("ScreenShopBuilding"))
			{
				yield return null;
			}
		}

		yield return StartCoroutine("OnTutorialStageComplete");
	}

	public IEnumerator TutorialStageMetalStorage()
	{
		if (BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.MetalStore).Count == 0)
		{
			Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
			ResetBuildingManagerTutorialFlags();
		
			// Wait for the ui to fade in
			while (!uiTutorialHUD.IsEnabled())
			{
				yield return null;
			}
			uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);

			// This stage shows a message instead of a dialog, so no dismissal wait happens before
			// the shop flow starts.
			uiTutorialHUD.ShowTutorialMessage("Tutorial_MetalStorage01");
			
			yield return StartCoroutine("ForceUserToScreenShopBuilding");
			
			// Wait for user to purchase metal store
			StructureScreen screenShopBuilding = StructureController.Instance.GetCurrentScreen().GetComponent<StructureScreen>();
			UIScrollableWindow scrollableWindow = screenShopBuilding.GetComponentInChildren<UIScrollableWindow>();
			scrollableWindow.CenterOnItem("BtnMetalStorage");
			scrollableWindow.scrollMask = new Vector2(0, 0);
			
			GameObject goMetalStorageButton = screenShopBuilding.GetSpriteGameObjectWithName("BtnMetalStorage");
			uiTutorialHUD.ShowPointer(goMetalStorageButton, UITutorialHUD.ETutorialArrow.Primary);
			
			while (StructureController.Instance.IsScreenActive("ScreenShopBuilding"))
			{
				yield return null;
			}
			
			Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
			uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);

			// Wait for user to confirm building
			while (Singleton<GameSystems>.Instance.uiBuildingCreate == null)
			{
				yield return null;
			}
			
			UIBuildingCreate uiBuildingCreate = Singleton<GameSystems>.Instance.uiBuildingCreate;
			uiTutorialHUD.ShowPointer(uiBuildingCreate.btnConfirm, UITutorialHUD.ETutorialArrow.Primary);
			while (BuildingManager.Instance.buildingPurchaseInProgress)
			{
				yield return null;
			}
		}

		yield return StartCoroutine("OnTutorialStageComplete");
	}
		
	public IEnumerator TutorialStageBaseCampUpgrade()
	{
		BuildingManager buildingManager = BuildingManager.Instance;
		// Assumes a base camp exists and uses the first one. Guidance runs only when it is at
		// level 0 or below and not already upgrading.
		Building building = buildingManager.GetPlayerBuildingList(BuildingManager.BuildingType.BaseCamp)[0];
		
		if (building.Level <= 0 && !building.isUpgrading)
		{
			Singleton<GameSystems>.Instance.uiHud.TutorialSetActiveAll(false);
			ResetBuildingManagerTutorialFlags();
		
			// Wait for the hud to fade in
			while (!uiTutorialHUD.IsEnabled())
			{
				yield return null;
			}

			// Wait for engineers to return
			while (!building.isUpgrading && buildingManager.GetAvailableEngineers() <= 0)
			{
				yield return new WaitForSeconds(1.0f);
			}
			
			if (!building.isUpgrading)
			{
				yield return StartCoroutine(DisplayTutorialDialog("Tutorial_BaseCampUpgrade01"));
				
				// Each pass forces deselection, points at the base and waits. If an upgrade starts
				// without the base being selected, the loop breaks. Otherwise it locks the
				// selection, leads the player through the Upgrade button and screen, unlocks, and
				// waits for the main HUD to return. The loop repeats until the base is upgrading,
				// so a failed upgrade sends the player round again.
				do
				{
					// building may deselect itself so needs constant re-selection
					buildingManager.ForceBuildingDeselection();
					
					// Wait for user to select the base
					yield return null;
					uiTutorialHUD.ShowPointer(building);
					
					while (buildingManager.BuildingSelected != building && !building.isUpgrading)
					{
						yield return null;
					}

					if (buildingManager.BuildingSelected != building)
					{
						break;
					}
					
					buildingManager.tutorialBuildingDeselectionDisabled = true;
					buildingManager.tutorialBuildingDragDisabled = true;
					
					while (StructureController.Instance.GetCurrentScreen().name != UIBuildingSelectedHUD.screenName)
					{
						yield return null;
					}
		
					// Wait for user to upgrade base
					UIBuildingSelectedHUD uiBuildingSelectedHUD = StructureController.Instance.GetCurrentScreen().GetComponent<UIBuildingSelectedHUD>();
					GameObject goUpgradeButton = uiBuildingSelectedHUD.GetSpriteGameObjectWithName("UI_HUDButton_Upgrade");
					uiTutorialHUD.ShowPointer(goUpgradeButton, UITutorialHUD.ETutorialArrow.Primary);
				
					while (!StructureController.Instance.IsScreenActive(ScreenBuildingUpgrade.screenName))
					{
						yield return null;
					}
				
					while (StructureController.Instance.IsStructureScreenActive())
					{
						yield return null;
					}
					
					ResetBuildingManagerTutorialFlags();

					// If the building failed to be upgraded, need the hud to appear again so user can reselect.
					while (!Singleton<GameSystems>.Instance.uiHud.gameObject.activeSelf)
					{
						yield return null;
					}
				}
				while (!building.isUpgrading);
			}
		}
		
		// Wait for other upgrades
		Building foodStorage = buildingManager.GetPlayerBuildingList(BuildingManager.BuildingType.FoodStore)[0];
		Building metalStorage = buildingManager.GetPlayerBuildingList(BuildingManager.BuildingType.MetalStore)[0];

		while (foodStorage.isUpgrading)
		{
			yield return null;
		}
		
		while (metalStorage.isUpgrading)
		{
			yield return null;
		}
		
		// Notify user of HUD controls, re-enable hud
		yield return StartCoroutine(DisplayTutorialDialog("Tutorial_Finished"));
		// Deselects, waits a frame, and waits for any upgrade check to end before re-enabling the
		// full HUD and clearing all tutorial locks and pointers.
		buildingManager.ForceBuildingDeselection();
		yield return null;
		
		while (buildingManager.buildingCheckUpgradeInProgress)
		{
			yield return null;
		}

		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		gameSystems.uiHud.TutorialSetActiveAll(true);
		ResetBuildingManagerTutorialFlags();
		uiTutorialHUD.HidePointer(UITutorialHUD.ETutorialArrow.Count);
		uiTutorialHUD.HideTutorialMessage();

		// Finish
		yield return StartCoroutine("OnTutorialStageComplete");

		// Top up resources
		gameSystems.playerData.food = buildingManager.GetTotalFoodCapacity();
		gameSystems.playerData.metal = buildingManager.GetTotalMetalCapacity();
		gameSystems.playerData.shieldTime = gameSystems.GetCurrentTime() + Mathf.RoundToInt(43200);

		gameSystems.uiHud.Refresh();
	}
}

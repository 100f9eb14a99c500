/*
 * Runs the panel shown while a selected building is being upgraded: a live ore cost to finish, a
 * finish button that opens an ore confirmation or the shop, and a cancel button that opens a
 * confirm prompt. Enable applies the tutorial grey-out to the cancel button, hooks the button
 * handlers and subscribes to the manager's upgrade callback, and Disable removes them again. When
 * an upgrade completes, the callback closes any cancel or shop prompt still open. The finish cost
 * is worked out again from the remaining time each time it is needed, never stored for purchase.
 */
using UnityEngine;
using System;

public class UIBuildingSelectedTypeUpgrading : UIBuildingSelectedType
{
	public GameObject cancelButton;
	public GameObject finishButton;
	public GameObject finishCostText;

	private bool buttonActionInProgress;
	private int lastFinishCost;
	private bool tutorialMode;
	/// <summary>
	/// Holds the cancel sprite's colour from before it was whitened for the tutorial, so a later
	/// Enable outside tutorial mode can put it back.
	/// </summary>
	private Color cancelSpriteColor;

	public override void Enable (Building building)
	{
		base.Enable (building);
		tutorialMode = Singleton<GameSystems>.Instance.IsInTutorialMode ();
		InitialiseEvents ();
		buttonActionInProgress = false;
		lastFinishCost = 0;
		if (cancelButton) {
			// If monochrome isn't active yet, save the colour and grey the button only in tutorial
			// mode; if an earlier tutorial Enable left it monochrome, undo that once the tutorial
			// is over.
			if (!UIShader.IsActiveShader (cancelButton, "Torus/Monochrome")) {
				tk2dSprite sprite = cancelButton.GetComponent<tk2dSprite> ();
				cancelSpriteColor = sprite.color;
				if (tutorialMode) {
					sprite.color = Color.white;
					UIShader.Enable (cancelButton, "Torus/Monochrome");
				}
			} else if (!tutorialMode) {
				tk2dSprite sprite = cancelButton.GetComponent<tk2dSprite> ();
				sprite.color = cancelSpriteColor;
				UIShader.Disable (cancelButton, "Torus/Monochrome");
			}
		}
		// Must be removed in Disable, or upgrade completions would keep reaching a hidden panel.
		BuildingManager.Instance.BuildingUpgradedCallback += BuildingUpgradedCallback;
	}

	public override void Disable ()
	{
		BuildingManager.Instance.BuildingUpgradedCallback -= BuildingUpgradedCallback;
		FinaliseEvents ();
		base.Disable ();
	}

	/// <summary>
	/// Uses the screen captured before any pop, so a screen carrying both components is popped
	/// twice.
	/// </summary>
	private void BuildingUpgradedCallback ()
	{
		var structController = StructureController.Instance;
		var currentScreen = structController.GetCurrentScreen ();
		var promptCancelScreen = currentScreen.GetComponent<ScreenPromptOkCancel> ();
		var confirmEnterShopScreen = currentScreen.GetComponent<ScreenConfirmEnterShop> ();

		if (promptCancelScreen) {
			structController.PopScreen ();
		}

		if (confirmEnterShopScreen) {
			structController.PopScreen ();
		}
	}

	void Update ()
	{
		if (buildingSelected.isUpgrading) {
			// Rounds up, so any part of a minute costs a full step, e.g. 90 s left at 10 ore per
			// minute gives 15, and 61 s gives 10.17, shown as 11.
			int finishCost = Mathf.CeilToInt (buildingSelected.upgradeTimeRemaining / 60.0f * Singleton<GameSystems>.Instance.orePerMinCost);

			// Text is rewritten only when the cost changes; at zero the last value stays on
			// screen.
			if (finishCost > 0 && lastFinishCost != finishCost) {
				tk2dTextMesh textFinishCost = finishCostText.GetComponent<tk2dTextMesh> ();
				// Adds group separators, e.g. 12345 becomes "12,345" under a comma culture.
				textFinishCost.text = string.Format ("{0:#,0}", finishCost);
				textFinishCost.Commit ();
				lastFinishCost = finishCost;
			}
		}
	}

	protected override void Item_OnDownUIItem (tk2dUIItem uiItem)
	{
		// Pressing brightens the item; in tutorial mode the brighten keeps the monochrome look.
		if (tutorialMode) {
			UIShader.Enable (uiItem.gameObject, "Torus/BrightenMonochrome");
		} else {
			UIShader.Enable (uiItem.gameObject, "Torus/Brighten");
		}
	}
	
	protected override void Item_OnUpUIItem (tk2dUIItem uiItem)
	{
		// On release, tutorial items go back to plain monochrome.
		if (tutorialMode) {
			UIShader.Enable (uiItem.gameObject, "Torus/Monochrome");
		} else {
			UIShader.Disable (uiItem.gameObject, "Torus/Brighten");
		}
	}

	protected override void InitialiseEvents ()
	{
		base.InitialiseEvents ();
		if (cancelButton) {
			cancelButton.GetComponent<tk2dUIItem> ().OnDownUIItem += Item_OnDownUIItem;
			cancelButton.GetComponent<tk2dUIItem> ().OnUpUIItem += Item_OnUpUIItem;
			cancelButton.GetComponent<tk2dUIItem> ().OnClick += CancelButtonClicked;
		}
		if (finishButton) {
			finishButton.GetComponent<tk2dUIItem> ().OnDownUIItem += Item_OnDownUIItem;
			finishButton.GetComponent<tk2dUIItem> ().OnUpUIItem += Item_OnUpUIItem;
			finishButton.GetComponent<tk2dUIItem> ().OnClick += FinishButtonClicked;
		}
	}

	/// <summary>
	/// Mirrors InitialiseEvents so repeated Enable and Disable calls don't stack handlers.
	/// </summary>
	protected override void FinaliseEvents ()
	{
		if (finishButton) {
			finishButton.GetComponent<tk2dUIItem> ().OnDownUIItem -= Item_OnDownUIItem;
			finishButton.GetComponent<tk2dUIItem> ().OnUpUIItem -= Item_OnUpUIItem;
			finishButton.GetComponent<tk2dUIItem> ().OnClick -= FinishButtonClicked;
		}

		if (cancelButton) {
			cancelButton.GetComponent<tk2dUIItem> ().OnDownUIItem -= Item_OnDownUIItem;
			cancelButton.GetComponent<tk2dUIItem> ().OnUpUIItem -= Item_OnUpUIItem;
			cancelButton.GetComponent<tk2dUIItem> ().OnClick -= CancelButtonClicked;
		}

		base.FinaliseEvents ();
	}

	private void CancelButtonClicked ()
	{
		// Cancel is ignored entirely during the tutorial.
		if (buttonActionInProgress == false && tutorialMode == false) {
			DoCancelAction ();
		}
	}

	private void FinishButtonClicked ()
	{
		if (buttonActionInProgress == false) {
			DoFinishAction ();
		}
	}

	private void DoFinishAction ()
	{
		var structController = StructureController.Instance;
		// Does nothing while another structure screen is open, so prompts can't pile up.
		if (!structController.IsStructureScreenActive ()) {
			var gameSystems = Singleton<GameSystems>.Instance;
			int finishCost = Mathf.CeilToInt (buildingSelected.upgradeTimeRemaining / 60.0f * gameSystems.orePerMinCost);

			// A zero cost opens no screen at all.
			if (finishCost > 0) {
				if (finishCost <= gameSystems.playerData.ore) {
					LocalisationManager locManager = LocalisationManager.Instance;
					string description = locManager.GetString ("confirm_ore_finish_upgrade_text");

					// The screen must be pushed first so GetCurrentScreen returns it for setup.
					structController.PushScreen (ScreenConfirmOre.screenName);
					GameObject currentScreen = structController.GetCurrentScreen ();
					ScreenConfirmOre screenConfirmOre = currentScreen.GetComponent <ScreenConfirmOre> ();
					screenConfirmOre.InitialiseElements (locManager.GetString ("confirm_ore_finish_upgrade_title").ToUpper (),
					                                   string.Format (description, locManager.GetString ("building_type_" + buildingSelected.type.ToString ()), finishCost),
					                                   finishCost,
					                                   PurchaseFinishUpgradeBuilding);
				} else {
					StructureController.Instance.PushScreen (ScreenConfirmEnterShop.screenName);
				}
			}
		}
		buttonActionInProgress = false;
	}

	private void DoCancelAction ()
	{
		var structController = StructureController.Instance;
		var locManager = LocalisationManager.Instance;

		structController.PushScreen (ScreenPromptOkCancel.screenName);
		GameObject currentScreen = structController.GetCurrentScreen ();
		ScreenPromptOkCancel screenOkCancel = currentScreen.GetComponent <ScreenPromptOkCancel> ();
		string header = locManager.GetString ("screen_prompt_cancel_building_upgrade_title");
		string description = locManager.GetString ("screen_prompt_cancel_building_upgrade_text");
		string buildingType = locManager.GetString ("building_type_" + buildingSelected.type.ToString ());
		screenOkCancel.InitialiseElements (header, string.Format (description, buildingType), CancelUpgrade);

		buttonActionInProgress = false;
	}

	private void PurchaseFinishUpgradeBuilding ()
	{
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		// Recomputed at purchase, since time spent on the confirm screen may have lowered the
		// cost.
		int finishCost = Mathf.CeilToInt (buildingSelected.upgradeTimeRemaining / 60.0f * gameSystems.orePerMinCost);
		BuildingManager.Instance.FinishUpgradeBuilding (buildingSelected, finishCost);
		StructureController.Instance.PopScreen ();
	}

	private void CancelUpgrade ()
	{
		BuildingManager buildingManager = BuildingManager.Instance;
		// The prompt is closed before the upgrade is cancelled.
		StructureController.Instance.PopScreen ();
		buildingManager.CancelUpgradeBuilding (buildingSelected);
	}
}

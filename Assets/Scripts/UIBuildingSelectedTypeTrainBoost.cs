/*
 * Drives the boost option on a selected training building's HUD panel, building on the train
 * panel. Enabling shows the ore price taken from the boost cost table, indexed by building type
 * and level. Pressing the boost button opens an ore confirmation screen whose callback,
 * BoostTraining, pays the price, starts the boost locally and on the server, and rebuilds the
 * panel. The boost button's handlers are added in InitialiseEvents and removed in FinaliseEvents
 * before the base teardown runs.
 */
using UnityEngine;
using BuildingSelectionUI = UIBuildingSelectedHUD;
using System;

public class UIBuildingSelectedTypeTrainBoost : UIBuildingSelectedTypeTrain
{
	public GameObject boostCostText;
	public GameObject boostButton;
	/// <summary>
	/// Checked by BoostButtonClicked, which starts DoBoost only while this is false; Enable and
	/// DoBoost both set it back to false.
	/// </summary>
	private bool boostButtonInProgress;

	public override void Enable (Building building)
	{
		base.Enable (building);
		// The cost text is refreshed on every Enable because it depends on the selected building's
		// type and level.
		SetBoostCostText ();
		boostButtonInProgress = false;
	}

	public override void Disable ()
	{
		// The boost button's handlers are removed before the base class's Disable runs.
		FinaliseEvents ();
		base.Disable ();
	}

	protected override void InitialiseEvents ()
	{
		base.InitialiseEvents ();
		if (boostButton) {
			// The press and release handlers give visual feedback, and OnClick starts the boost
			// flow; FinaliseEvents removes these same three handlers.
			boostButton.GetComponent<tk2dUIItem> ().OnDownUIItem += Item_OnDownUIItem;
			boostButton.GetComponent<tk2dUIItem> ().OnUpUIItem += Item_OnUpUIItem;
			boostButton.GetComponent<tk2dUIItem> ().OnClick += BoostButtonClicked;
		}
	}

	protected override void FinaliseEvents ()
	{
		if (boostButton) {
			boostButton.GetComponent<tk2dUIItem> ().OnDownUIItem -= Item_OnDownUIItem;
			boostButton.GetComponent<tk2dUIItem> ().OnUpUIItem -= Item_OnUpUIItem;
			boostButton.GetComponent<tk2dUIItem> ().OnClick -= BoostButtonClicked;
		}
		base.FinaliseEvents ();
	}

	private void SetBoostCostText ()
	{
		if (boostCostText) {
			tk2dTextMesh boostCost = boostCostText.GetComponent<tk2dTextMesh> (); 
			int totalCost = Singleton<GameSystems>.Instance.gameData.buildingBoostCosts [(int)buildingSelected.type, buildingSelected.Level];
			// The "#,0" format groups thousands and shows zero as 0, so 12500 becomes 12,500 under
			// a culture that uses commas.
			boostCost.text = string.Format ("{0:#,0}", totalCost);
			boostCost.Commit ();
		}
	}

	private void BoostButtonClicked ()
	{
		if (boostButtonInProgress == false) {
			DoBoost ();
		}
	}

	private void DoBoost ()
	{
		LocalisationManager locManager = LocalisationManager.Instance;
		StructureController structController = StructureController.Instance;
		AudioManager.Instance.PlayOnceOff (AudioManager.Sounds.Click, Vector3.zero);

		// The confirm screen must be pushed before GetCurrentScreen, which then returns it so its
		// elements can be filled in.
		structController.PushScreen (ScreenConfirmOre.screenName);
		GameObject currentScreen = structController.GetCurrentScreen ();
		ScreenConfirmOre screenConfirmOre = currentScreen.GetComponent <ScreenConfirmOre> ();
		string description = locManager.GetString ("confirm_ore_boost_training_text");
		int totalCost = gameSystems.gameData.buildingBoostCosts [(int)buildingSelected.type, buildingSelected.Level];
		// The description template receives the cost as its first argument, and BoostTraining is
		// called back only if the player confirms.
		screenConfirmOre.InitialiseElements (locManager.GetString ("confirm_ore_boost_training_title").ToUpper (), string.Format (description, totalCost), totalCost, BoostTraining);

		boostButtonInProgress = false;
	}

	private void BoostTraining ()
	{
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		// The cost is read again from the same table entry rather than being passed back by the
		// confirm screen.
		int totalCost = gameSystems.gameData.buildingBoostCosts [(int)buildingSelected.type, buildingSelected.Level];

		// Kill confirm screen
		StructureController.Instance.PopScreen ();

		// With enough ore the price is deducted and the gauge redrawn; otherwise the shop-entry
		// screen is pushed instead.
		if (totalCost <= gameSystems.playerData.ore) {
			gameSystems.playerData.ore -= totalCost;
			gameSystems.uiHud.UpdateGaugeOre (gameSystems.playerData);

			var barracks = buildingSelected as BuildingBarracks;
			barracks.boostTimeRemaining = 3600;

			Web web = new Web ();
			// The server request runs as a coroutine on GameSystems and is given the building
			// type, the level plus one, and the grid cell.
			Singleton<GameSystems>.Instance.StartCoroutine (web.BuyBuildingBoost ((int)(barracks.type), barracks.Level + 1, barracks.gridCellIndex));

			// Re-enables the selection HUD on the same building so the HUD is set up again after
			// the purchase.
			Singleton<BuildingSelectionUI>.Instance.Enable (barracks.gameObject);
			GoalManager.Instance.IncrementGoal ("GOALD_UNITS4", 1);

			int virtualCurrencyAmount = totalCost;
			// The analytics event records the ore spent as alienore, with food and metal set to
			// zero.
			BusinessAnalyticsManager.Instance.SendVirtualItemEvent (verb: "boost", 
			                                                        quantity: 1, 
			                                                        itemname: barracks.type + " level " + barracks.Level, 
			                                                        location: Singleton<GameSystems>.Instance.GetUserIdString (), 
			                                                        foodcost: 0, 
			                                                        metalcost: 0, 
			                                                        alienore: virtualCurrencyAmount);
		} else {
			StructureController.Instance.PushScreen (ScreenConfirmEnterShop.screenName);
		}
		// The click sound plays whether or not the boost was bought.
		AudioManager.Instance.PlayOnceOff (AudioManager.Sounds.Click, Vector3.zero);
	}
}

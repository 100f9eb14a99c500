using UnityEngine;
using BuildingSelectionUI = UIBuildingSelectedHUD;
using BuildingList = System.Collections.Generic.List<Building>;

#if UNITY_IPHONE
using AnalyticsIOS;
#endif

#if UNITY_ANDROID
using AnalyticsAndroid;
#endif

public class UIBuildingSelectedTypeResourceBoost : UIBuildingSelectedTypeResource
{
	// Component Variables
	public GameObject boostButton = null;
	public GameObject boostCostText = null;

	// Methods
	public override void Enable(Building building)
	{
		base.Enable(building);

		SetBoostCostText();

		boostButtonInProgress = false;
	}
	
	public override void Disable()
	{
		FinaliseEvents();
		base.Disable();
	}
	
	protected override void InitialiseEvents()
	{
		base.InitialiseEvents();
		
		if(boostButton)
		{
			boostButton.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
			boostButton.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
			boostButton.GetComponent<tk2dUIItem>().OnClick += BoostButtonClicked;
		}
	}
	
	protected override void FinaliseEvents()
	{
		if(boostButton)
		{
			boostButton.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
			boostButton.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
			boostButton.GetComponent<tk2dUIItem>().OnClick -= BoostButtonClicked;
		}

		base.FinaliseEvents();
	}

	protected override void Update ()
	{
		base.Update();
	}
	
	private void SetBoostCostText()
	{
		GameSystems gameSystems = Singleton<GameSystems>.Instance;

		tk2dTextMesh textMesh = boostCostText.GetComponent<tk2dTextMesh>();

		int boostCost = gameSystems.gameData.buildingBoostCosts[(int)buildingSelected.type, buildingSelected.Level];

		textMesh.text = string.Format("{0:#,0}", boostCost);
		
		if(boostCost <= gameSystems.playerData.ore)
			textMesh.color = Color.white;
		else
			textMesh.color = Color.red;
		
		textMesh.Commit();
	}

	// Events
	private void BoostButtonClicked()
	{
		if(boostButtonInProgress == false)
		{
			DoBoost();
		}
	}
	
	// Internal Methods
	private bool boostButtonInProgress = false;

	private void DoBoost()
	{
		LocalisationManager localisationManager = LocalisationManager.Instance;
		StructureController structureController = StructureController.Instance;

		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

		structureController.PushScreen(ScreenConfirmOre.screenName);
		
		GameObject currentScreenObject = structureController.GetCurrentScreen();
		ScreenConfirmOre screenConfirmOre = currentScreenObject.GetComponent<ScreenConfirmOre>();
		
		string mainTextTemplate = localisationManager.GetString("confirm_ore_boost_production_text");

		int boostCost = gameSystems.gameData.buildingBoostCosts[(int)buildingSelected.type, buildingSelected.Level];

		screenConfirmOre.InitialiseElements(localisationManager.GetString("confirm_ore_boost_production_title").ToUpper(), string.Format(mainTextTemplate, boostCost), boostCost, BoostProduction);

		boostButtonInProgress = false;
	}
	
	private void BoostProduction()
	{
		GameSystems gameSystems = Singleton<GameSystems>.Instance;

		int boostCost = gameSystems.gameData.buildingBoostCosts[(int)buildingSelected.type, buildingSelected.Level];

		StructureController.Instance.PopScreen();
		
		if(boostCost <= gameSystems.playerData.ore)
		{
			gameSystems.playerData.ore -= boostCost;
			
			gameSystems.uiHud.UpdateGaugeOre(gameSystems.playerData);
			
			BuildingResource productionBuilding = buildingSelected as BuildingResource;
			
			int buildingLevel = buildingSelected.Level;
			
			productionBuilding.boostTimeRemaining = 86400f;

			Web webHelper = new Web();
			Singleton<GameSystems>.Instance.StartCoroutine(webHelper.BuyBuildingBoost((int) buildingSelected.type, buildingLevel + 1, buildingSelected.gridCellIndex));

			if(buildingSelected.type == BuildingManager.BuildingType.MetalMine)
			{
				int boostCount = 0;

				BuildingList metalMines = BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.MetalMine);

				foreach(Building building in metalMines)
				{
					BuildingResource mine = building as BuildingResource;

					if(mine.boostTimeRemaining > 0f)
						boostCount++;
				}

				AchievementManager.Instance.IncrementAchievementMax("ACH_RESOURCE3", boostCount);
                GoalManager.Instance.IncrementGoal("GOALW_RESOURCE2");
			}
			else if(buildingSelected.type == BuildingManager.BuildingType.Farm)
			{
				GoalManager.Instance.IncrementGoal("GOALD_MISC1");
				GoalManager.Instance.IncrementGoal("GOALW_RESOURCE2");
			}

			Singleton<BuildingSelectionUI>.Instance.Enable(buildingSelected.gameObject);

            int orePurchase = boostCost;
            BusinessAnalyticsManager.Instance.SendVirtualItemEvent("boost", 1, productionBuilding.type.ToString() + " level " + productionBuilding.Level,
                Singleton<GameSystems>.Instance.GetUserIdString(), 0, 0, orePurchase);
		}
		else
		{
			StructureController.Instance.PushScreen(ScreenConfirmEnterShop.screenName);
		}
	}
}

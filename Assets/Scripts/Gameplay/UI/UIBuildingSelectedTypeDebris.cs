using UnityEngine;

#if UNITY_IPHONE
using AnalyticsIOS;
#endif

#if UNITY_ANDROID
using AnalyticsAndroid;
#endif

public class UIBuildingSelectedTypeDebris : UIBuildingSelectedType
{
	// Component Variables
	public GameObject uiSpriteCollection = null;

	public GameObject removeButton = null;
	public GameObject removeButtonText = null;
	public GameObject removeButtonCost = null;
	public tk2dSprite removeResourceSprite = null;

	// Methods
	public override void Enable(Building building)
	{
		base.Enable(building);

		InitialiseEvents();

		if(removeButton)
		{
			GameData.DebrisCollectData debrisCollectData = new GameData.DebrisCollectData();

			tk2dSpriteCollection collection = uiSpriteCollection.GetComponent<tk2dSpriteCollection>();
			debrisCollectData = BuildingManager.Instance.GetDebrisCollectData(building);

			BuildingManager.BuildingUpgradeResourceType resourceSpendType = (BuildingManager.BuildingUpgradeResourceType) debrisCollectData.resourceSpendType;

			if(removeResourceSprite)
			{
				if(resourceSpendType == BuildingManager.BuildingUpgradeResourceType.Food)
				{
					removeResourceSprite.SetSprite(collection.spriteCollection, "UI_IconGeneric_Food_01");
				}
				else
				{
					removeResourceSprite.SetSprite(collection.spriteCollection, "UI_IconGeneric_Metal_01");
				}
			}

			tk2dTextMesh textMesh = removeButtonText.GetComponent<tk2dTextMesh>();
			textMesh.text = LocalisationManager.Instance.GetString("building_selection_hud_remove");
			textMesh.Commit();

			textMesh = removeButtonCost.GetComponent<tk2dTextMesh>();	
			textMesh.text = string.Format("{0:#,#}", debrisCollectData.cost);

			int resourceAmount = (resourceSpendType == BuildingManager.BuildingUpgradeResourceType.Food ? Singleton<GameSystems>.Instance.playerData.food : Singleton<GameSystems>.Instance.playerData.metal);

			if(resourceAmount >= debrisCollectData.cost)
				textMesh.color = Color.white;
			else
				textMesh.color = Color.red;

			textMesh.Commit();
		}
	}
	
	public override void Disable()
	{
		FinaliseEvents();

		base.Disable();
	}
	
	protected override void InitialiseEvents()
	{
		base.InitialiseEvents();
		
		if(removeButton)
		{
			removeButton.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
			removeButton.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
			removeButton.GetComponent<tk2dUIItem>().OnClick += RemoveButtonClicked;
		}
		
		BuildingManager.Instance.BuildingUpgradedCallback += DebrisClearedCallback;
	}
	
	protected override void FinaliseEvents()
	{
		BuildingManager.Instance.BuildingUpgradedCallback -= DebrisClearedCallback;
		
		if(removeButton)
		{
			removeButton.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
			removeButton.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
			removeButton.GetComponent<tk2dUIItem>().OnClick -= RemoveButtonClicked;
		}
		
		base.FinaliseEvents();
	}

	// Events
	private void RemoveButtonClicked()
	{
		if(removeDebrisInProgress == false)
		{
			RemoveDebris();
		}
	}

	// Internal Methods
	private bool removeDebrisInProgress = false;

	private BuildingManager.BuildingUpgradeResourceType upgradeResourceType = BuildingManager.BuildingUpgradeResourceType.Food;

	private Building buildingWithShortestUpgradeTime = null;
	private int resourceShortfall = 0;
	private int buildingUpgradeCost = 0;
	private int oreCost = 0;

	private void RemoveDebris()
	{
		StructureController structureController = StructureController.Instance;
		BuildingManager buildingManager = BuildingManager.Instance;

		Building debrisBuildingSelected = buildingManager.BuildingSelected;

		if(debrisBuildingSelected)
		{
			int numberOfEngineersAvailable = buildingManager.GetAvailableEngineers();
			
			oreCost = 0;
			
			GameSystems gameSystems = Singleton<GameSystems>.Instance;
			
			GameData.DebrisCollectData debrisCollectData = buildingManager.GetDebrisCollectData(debrisBuildingSelected);
			
			upgradeResourceType = (BuildingManager.BuildingUpgradeResourceType) debrisCollectData.resourceSpendType;
			buildingUpgradeCost = debrisCollectData.cost;
			
			int resourceAmount = (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food ? gameSystems.playerData.food : gameSystems.playerData.metal);
			
			resourceShortfall = buildingUpgradeCost - resourceAmount;
			
			if(numberOfEngineersAvailable > 0)
			{
				if(buildingUpgradeCost <= resourceAmount)
				{
					ClearDebris();
				}
				else
				{
					// Use ore to buy the required resource
					
					float resourcesPerMinute = 1.0f;
					
					if(upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
						resourcesPerMinute = buildingManager.GetTotalFoodPerMinute();
					else if(upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
						resourcesPerMinute = buildingManager.GetTotalMetalPerMinute();
					
					float minutesToCollectResource = resourceShortfall / resourcesPerMinute;
					
					oreCost = Mathf.CeilToInt(minutesToCollectResource * GameSystems.Instance.orePerMinCost);
					
					LocalisationManager localisationManager = LocalisationManager.Instance;
					
					structureController.PushScreen(ScreenConfirmOre.screenName);
					
					GameObject currentScreenObject = structureController.GetCurrentScreen();
					ScreenConfirmOre screenConfirmOre = currentScreenObject.GetComponent<ScreenConfirmOre>();
					
					string resourceTypeName = (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food ? "FOOD" : "METAL");
					
					string titleTextTemplate = localisationManager.GetString("confirm_ore_purchase_resource_shortfall_title");
					string mainTextTemplate = localisationManager.GetString("confirm_ore_purchase_resource_shortfall_text");
					
					screenConfirmOre.InitialiseElements(string.Format(titleTextTemplate, resourceTypeName), string.Format(mainTextTemplate, new object[] {resourceShortfall, resourceTypeName.ToLower()}), oreCost, ClearDebrisWithOre);
				}
			}
			else
			{
				// Buy an engineer (finish quickest construction/resource clearing)
				
				buildingWithShortestUpgradeTime = buildingManager.GetUpgradingBuildingOrDebrisWithShortestCompletionTime();
				
				oreCost = Mathf.CeilToInt((buildingWithShortestUpgradeTime.upgradeTimeRemaining / 60f) * GameSystems.Instance.orePerMinCost);
				
				LocalisationManager localisationManager = LocalisationManager.Instance;
				
				structureController.PushScreen(ScreenConfirmOre.screenName);
				
				GameObject currentScreenObject = structureController.GetCurrentScreen();
				ScreenConfirmOre screenConfirmOre = currentScreenObject.GetComponent<ScreenConfirmOre>();
				
				screenConfirmOre.InitialiseElements(localisationManager.GetString("confirm_ore_engineers_busy_title").ToUpper(), localisationManager.GetString("confirm_ore_engineers_busy_text"), oreCost, FreeUpEngineerWithOre);
			}
		}
		
		removeDebrisInProgress = false;   
	}

	private void ClearDebris(int oreAmount = 0)
	{
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
	
		Web webHelper = new Web();
		Singleton<GameSystems>.Instance.StartCoroutine(webHelper.DebrisStartCollecting((int)buildingSelected.type, buildingSelected.gridCellIndex, oreAmount));

		if(upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
		{
			gameSystems.playerData.food -= buildingUpgradeCost;

			gameSystems.uiHud.UpdateGaugeFood(gameSystems.playerData);
		}
		else
		{
			gameSystems.playerData.metal -= buildingUpgradeCost;
			
			gameSystems.uiHud.UpdateGaugeMetal(gameSystems.playerData);
		}

		int foodCost = (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food ? buildingUpgradeCost : 0);
		int metalCost = (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food ? 0 : buildingUpgradeCost);

		BusinessAnalyticsManager.Instance.SendScreenClickEvent("remove " + buildingSelected.type.ToString(), Singleton<GameSystems>.Instance.GetUserIdString(), buildingSelected.Location.gx.ToString(), buildingSelected.Location.gy.ToString());
		BusinessAnalyticsManager.Instance.SendCustomUserEvent("remove", Singleton<GameSystems>.Instance.GetUserIdString(), string.Empty, buildingSelected.type.ToString(), Singleton<GameSystems>.Instance.GetUserIdString(), buildingUpgradeCost);
		BusinessAnalyticsManager.Instance.SendVirtualItemEvent("remove", 1, buildingSelected.type.ToString(), Singleton<GameSystems>.Instance.GetUserIdString(), foodCost, metalCost, oreAmount);
		
		BuildingManager.Instance.ClearDebris(buildingSelected);
	}

	// Callbacks
	private void ClearDebrisWithOre()
	{
		StructureController structureController = StructureController.Instance;
		GameSystems gameSystems = GameSystems.Instance;

		structureController.PopScreen();

		if(oreCost <= GameSystems.Instance.playerData.ore)
		{
			BuildingManager buildingManager = BuildingManager.Instance;
			
			int resourceCapacity = 0;
			int resourceAmount = 0;
			
			if(upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
			{
				resourceCapacity = buildingManager.GetTotalFoodCapacity();
				resourceAmount = GameSystems.Instance.playerData.food;
			}
			else if(upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
			{
				resourceCapacity = buildingManager.GetTotalMetalCapacity();
				resourceAmount = GameSystems.Instance.playerData.metal;
			}
			
			if(buildingUpgradeCost <= resourceCapacity)
			{
				gameSystems.playerData.ore -= oreCost;
				
				gameSystems.uiHud.UpdateGaugeOre(gameSystems.playerData);
				
				buildingUpgradeCost = resourceAmount;

				Invoke ("ClearDebrisDelayed", 0.25f);
			}
			else
			{
				LocalisationManager localisationManager = LocalisationManager.Instance;
				
				string errorMessageTemplate = localisationManager.GetString("error_storagesfull");
				
				string storageBuildingType = "Unknown";
				
				if(upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
				{
					storageBuildingType = localisationManager.GetString("building_type_" + BuildingManager.BuildingType.FoodStore.ToString());
				}
				else if(upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
				{
					storageBuildingType = localisationManager.GetString("building_type_" + BuildingManager.BuildingType.MetalStore.ToString());
				}
			
				structureController.PushErrorMessage(string.Format(errorMessageTemplate, storageBuildingType), false);
			}
		}
		else
		{
			structureController.PushScreen(ScreenConfirmEnterShop.screenName);
		}
	}

	private void ClearDebrisDelayed()
	{
		ClearDebris (oreCost);
	}

	private void FreeUpEngineerWithOre()
	{
		StructureController structureController = StructureController.Instance;

		structureController.PopScreen();

		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		
		if(gameSystems.playerData.ore >= oreCost)
		{
			BuildingManager buildingManager = BuildingManager.Instance;
			
			if(buildingManager.IsDebrisType(buildingWithShortestUpgradeTime.type) == false)
			{
				buildingManager.FinishUpgradeBuilding(buildingWithShortestUpgradeTime, oreCost);
			}
			else
			{
				buildingManager.FinishDebrisClearing(buildingWithShortestUpgradeTime ,oreCost);
			}
			
			Invoke("RemoveDebris", 0.25f);
		}
		else
		{
			structureController.PushScreen(ScreenConfirmEnterShop.screenName);
		}
	}

	private void DebrisClearedCallback()
	{
		StructureController structureController = StructureController.Instance;

		GameObject currentScreenObject = structureController.GetCurrentScreen();
		ScreenConfirmOre screenConfirmOre = currentScreenObject.GetComponent<ScreenConfirmOre>();
		ScreenConfirmEnterShop screenConfirmEnterShop = currentScreenObject.GetComponent<ScreenConfirmEnterShop>();
		
		if(screenConfirmOre)
		{
			structureController.PopScreen();
		}
		
		if(screenConfirmEnterShop)
		{
			structureController.PopScreen();
		}
	}
}

using UnityEngine;
using System;

public class UIBuildingCreate : MonoBehaviour
{
    /// <summary>
    /// The cancel button.
    /// </summary>
    public GameObject btnCancel = null;

    /// <summary>
    /// The confirm button.
    /// </summary>
    public GameObject btnConfirm = null;

    #region private variables

    /// <summary>
    /// The building deployable.
    /// </summary>
    private bool buildingDeployable = false;

    /// <summary>
    /// Whether or not this new building has been created during the tutorial.
    /// </summary>
    private bool bTutorialMode = false;

    /// <summary>
    /// Whether or not there is a click action in progress.
    /// </summary>
    private bool clickInProgress = false;

    /// <summary>
    /// The upgrade resource type.
    /// </summary>
    private BuildingManager.BuildingUpgradeResourceType upgradeResourceType;

    /// <summary>
    /// The building with shortest upgrade time.
    /// </summary>
    private Building buildingWithShortestUpgradeTime;

    /// <summary>
    /// The building cost.
    /// </summary>
    private int buildingCost;

    /// <summary>
    /// The ore cost.
    /// </summary>
    private int oreCost;
    #endregion

    #region public properties

    /// <summary>
    /// The selected building.
    /// </summary>
    public Building selectedBuilding { get; set; }

    #endregion

    /// <summary>
    /// Enable the specified building.
    /// </summary>
    /// <param name='building'>
    /// Building.
    /// </param>
    public void Enable(Building building)
    {
        bTutorialMode = Singleton<GameSystems>.Instance.IsInTutorialMode();

        InitialiseEvents();
        selectedBuilding = building;
        buildingDeployable = true;
        gameObject.SetActive(true);

        // If it's a tutorial, disable the cancel button. The tutorial stage will force the user to deploy the building.
        if (bTutorialMode)
        {
            UIShader.Enable(btnCancel);
        }
        else
        {
            UIShader.Disable(btnCancel);
        }        
        
        UpdatePosition();
    }

    /// <summary>
    /// Disable this instance.
    /// </summary>
    public void Disable()
    {
        gameObject.SetActive(false);
        selectedBuilding = null;

        FinaliseEvents();
    }

    #region event handlers
    /// <summary>
    /// Initialises the events.
    /// </summary>
    private void InitialiseEvents()
    {
        // Building upgrades.
        BuildingManager.Instance.BuildingUpgradedCallback += BuildingUpgradedCallback;

        // Buttons.
        btnCancel.GetComponent<tk2dUIItem>().OnClick += BtnCancel_OnClick;
        btnConfirm.GetComponent<tk2dUIItem>().OnClick += BtnConfirm_OnClick;
    }

    /// <summary>
    /// Finalises the events.
    /// </summary>
    private void FinaliseEvents()
    {
        btnConfirm.GetComponent<tk2dUIItem>().OnClick -= BtnConfirm_OnClick;
        btnCancel.GetComponent<tk2dUIItem>().OnClick -= BtnCancel_OnClick;

        BuildingManager.Instance.BuildingUpgradedCallback -= BuildingUpgradedCallback;
    }

    /// <summary>
    /// Raises the button click callback.
    /// </summary>
    private void BtnCancel_OnClick()
    {
        if (!bTutorialMode)
        {
            AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Back, Vector3.zero);
            BuildingManager.Instance.DestroyNewBuilding();
        }
    }

    /// <summary>
    /// Raises the button click callback.
    /// </summary>
    private void BtnConfirm_OnClick()
    {
        if (!clickInProgress)
        {
            clickInProgress = true;

            ConfirmBuildingPurchase();
        }
    }
    #endregion

    /// <summary>
    /// Confirms the building purchase.
    /// </summary>
    private void ConfirmBuildingPurchase()
    {
        StructureController structureController = StructureController.Instance;
        BuildingManager buildingManager = BuildingManager.Instance;

        upgradeResourceType = buildingManager.GetBuildingUpgradeResourceType(selectedBuilding.type);

        // Ensure there's a building to instantiate.
        if (selectedBuilding)
        {
            // Ensure the building is deployable.
            if (buildingDeployable)
            {
                // Ensure there's a free builder (engineer).
                if (buildingManager.GetAvailableEngineers() > 0)
                {
                    GameData gameData = Singleton<GameSystems>.Instance.gameData;
                    int maxResourceAmount = 0;

                    // Get the resource required to purchase/upgrade the building.
                    buildingCost = gameData.buildingCosts[(int)selectedBuilding.type, 0];

                    // Get the maximum amount of resource the player has.
                    if (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
                    {
                        maxResourceAmount = Singleton<GameSystems>.Instance.playerData.food;
                    }
                    else if (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
                    {
                        maxResourceAmount = Singleton<GameSystems>.Instance.playerData.metal;
                    }

                    // Check if the building cost is within the player's resource range.
                    if (buildingCost <= maxResourceAmount)
                    {
                        Singleton<GameSystems>.Instance.StartCoroutine(buildingManager.ConfirmBuildingPurchase(0));

                        Disable();
                    }
                    // The building cost is greater than the player's max resource, request the deficit in Ore from the player.
                    else
                    {
                        // Get the number of resource short.
                        int buildingCostShortfall = buildingCost - maxResourceAmount;
                        
                        // Set the building cost to the max resource.
                        buildingCost = maxResourceAmount;

                        // Calculate the minutes of min/max left of the food/mine.  This will dictate how much Ore to use (higher-tiered birds will produce more energy/min => requiring more Ore).
                        float resourcePerMinute = 1f;

                        if (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
                        {
                            resourcePerMinute = BuildingManager.Instance.GetTotalFoodPerMinute();
                        }
                        else if (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
                        {
                            resourcePerMinute = BuildingManager.Instance.GetTotalMetalPerMinute();
                        }

                        float minutesShortfall = buildingCostShortfall / resourcePerMinute;
                        oreCost = Mathf.CeilToInt(minutesShortfall * Singleton<GameSystems>.Instance.orePerMinCost);

                        // Get the localized text.
                        LocalisationManager localisationInstance = LocalisationManager.Instance;

                        // Set up the screen to purchase with Ore.
                        structureController.PushScreen(ScreenConfirmOre.screenName);

                        GameObject screen = structureController.GetCurrentScreen();
                        ScreenConfirmOre screenConfirmOre = screen.GetComponent<ScreenConfirmOre>();

                        string resourceType = (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food) ? "FOOD" : "METAL"; 
                        string upgradeTitle = localisationInstance.GetString("confirm_ore_purchase_resource_shortfall_title");
                        string upgradeText = localisationInstance.GetString("confirm_ore_purchase_resource_shortfall_text");

                        screenConfirmOre.InitialiseElements(string.Format(upgradeTitle, resourceType), 
                                                            string.Format(upgradeText, buildingCostShortfall, resourceType.ToLower()), 
                                                            oreCost, 
                                                            PurchaseBuildingWithOre);

                        // Play a sound.
                        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
                    }
                }
                else
                {
                    // All engineers busy - use Ore to free one up.
                    // Get the building due to complete soonest.
                    buildingWithShortestUpgradeTime = buildingManager.GetUpgradingBuildingOrDebrisWithShortestCompletionTime();
                    oreCost = Mathf.CeilToInt((buildingWithShortestUpgradeTime.upgradeTimeRemaining / 60f) * Singleton<GameSystems>.Instance.orePerMinCost);

                    // Get the localized text.
                    LocalisationManager localisationInstance = LocalisationManager.Instance;

                    // Set up the screen to purchase with Ore.
                    structureController.PushScreen(ScreenConfirmOre.screenName);

                    GameObject screen = structureController.GetCurrentScreen();
                    ScreenConfirmOre screenConfirmOre = screen.GetComponent<ScreenConfirmOre>();

                    screenConfirmOre.InitialiseElements(localisationInstance.GetString("confirm_ore_engineers_busy_title").ToUpper(),
                                                        localisationInstance.GetString("confirm_ore_engineers_busy_text"), 
                                                        oreCost, 
                                                        FreeUpEngineerWithOre);
                }
            }
            else
            {
                // Not able to use or add building at this location, play a sound.
                AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.UnAvailable, Vector3.zero);
            }
        }

        clickInProgress = false;
    }

    /// <summary>
    /// Purchases the building.
    /// </summary>
    private void PurchaseBuilding()
    {
        Singleton<GameSystems>.Instance.StartCoroutine(BuildingManager.Instance.ConfirmBuildingPurchase(0));
        
        Disable();
    }

    /// <summary>
    /// Purchases the building with ore.
    /// </summary>
    private void PurchaseBuildingWithOre()
    {
        GameSystems gameSystems = Singleton<GameSystems>.Instance;
        PlayerData playerData = gameSystems.playerData;

        // Close the confirm screen.
        StructureController.Instance.PopScreen();

        // Test if the player has enough Ore for the upgrade.
        if (oreCost <= playerData.ore)
        {
            Singleton<GameSystems>.Instance.StartCoroutine(BuildingManager.Instance.ConfirmBuildingPurchase(oreCost));

            Disable();
        }
        else
        {
            StructureController.Instance.PushScreen(ScreenConfirmEnterShop.screenName);
        }
    }

    /// <summary>
    /// Frees up a builder using Ore.
    /// </summary>
    private void FreeUpEngineerWithOre()
    {
        StructureController structureController = StructureController.Instance;
        GameSystems gameSystems = Singleton<GameSystems>.Instance;

        // Test if the player has enough Ore for the upgrade, if so timer the building with Ore and continue purchasing it.
        if (gameSystems.playerData.ore >= oreCost)
        {
            BuildingManager buildingManager = BuildingManager.Instance;

            // close the confirm screen.
            StructureController.Instance.PopScreen();

            // Finish the building/debris upgrade/demolish.
            if (!buildingManager.IsDebrisType(buildingWithShortestUpgradeTime.type))
            {
                buildingManager.FinishUpgradeBuilding(buildingWithShortestUpgradeTime, oreCost);
            }
            else
            {
                buildingManager.FinishDebrisClearing(buildingWithShortestUpgradeTime, oreCost);
            }

            // Set a small delay before reattempting the building purchase (allow the BuildingManager to 'finish').
            Invoke("ConfirmBuildingPurchase", 0.25f);
        }
        else
        {
            structureController.PopToHUD();
            structureController.PushScreen(ScreenConfirmEnterShop.screenName);
        }
    }

    /// <summary>
    /// Raises the building upgraded callback event.
    /// </summary>
    private void BuildingUpgradedCallback()
    {
        StructureController structureController = StructureController.Instance;
        GameObject screen = structureController.GetCurrentScreen();
        ScreenConfirmOre screenResourceShortfall = screen.GetComponent<ScreenConfirmOre>();
        ScreenConfirmEnterShop screenConfirmEnterShop = screen.GetComponent<ScreenConfirmEnterShop>();

        if (screenResourceShortfall)
        {
            structureController.PopScreen();
        }

        if (screenConfirmEnterShop)
        {
            structureController.PopScreen();
        }
    }

    /// <summary>
    /// Update this instance.
    /// </summary>
    private void Update()
    {
        UpdatePosition();
    }

    /// <summary>
    /// Updates the position.
    /// </summary>
    private void UpdatePosition()
    {
        if (selectedBuilding)
        {
            Vector3 newPos = selectedBuilding.transform.position;
            float depth = transform.position.z;

            newPos.y += selectedBuilding.GetGroundSpriteHeight();

            GameObject cameraUI = GameObject.FindWithTag("tk2dCameraUI");
            tk2dCamera cameraUIScript = cameraUI.GetComponent<tk2dCamera>();

            // Convert the 3D building position to screen/world space.
            newPos = Camera.main.WorldToScreenPoint(newPos);
            newPos.x = ((newPos.x / Screen.width * 2.0f) - 1.0f) * (0.5f * cameraUIScript.ScreenExtents.width);
            newPos.y = ((newPos.y / Screen.height * 2.0f) - 1.0f) * (0.5f * cameraUIScript.ScreenExtents.height);
            newPos.z = depth;

            transform.position = newPos;

            // Test if the building can be placed here.
            GridManager gridManager = Singleton<GridManager>.Instance;
            GridManager.GridCoord gridLocation = selectedBuilding.Location;
            int size = (int)selectedBuilding.size;
            bool wasDeployable = buildingDeployable;
            buildingDeployable = gridManager.CanDeployObjectAt(gridLocation.gx, gridLocation.gy, size, size, selectedBuilding.gameObject);

            // If the state has changed.
            if (wasDeployable != buildingDeployable)
            {
                if (buildingDeployable)
                {
                    // Use the UI shader.
                    UIShader.Disable(btnConfirm);
                }
                else
                {
                    // Use lock sprite shader.
                    UIShader.Enable(btnConfirm);
                }
            }
        }
    }
}

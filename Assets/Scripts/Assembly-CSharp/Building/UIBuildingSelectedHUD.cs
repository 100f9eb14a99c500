using UnityEngine;

public partial class UIBuildingSelectedHUD : StructureScreen
{
    #region public variables

    public static string screenName = "UIBuildingSelectedHUD";

    /// <summary>
    /// The UI (Generic) available UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeGeneric;

    /// <summary>
    /// The UI (Info) available UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeInfo = null;

    /// <summary>
    /// The UI (Research) visible UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeResearch = null;

    /// <summary>
    /// The UI (ResearchLevelMax) visible UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeResearchLevelMax = null;

    /// <summary>
    /// The UI (Food) visible UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeResource = null;

    /// <summary>
    /// The UI (FoodLevelMax) visible UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeResourceLevelMax = null;

    /// <summary>
    /// The UI (ResourceBoost) available UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeResourceBoost = null;

    /// <summary>
    /// The UI (ResourceBoostLevelMax) visible UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeResourceBoostLevelMax = null;

    /// <summary>
    /// The UI (Train) visible UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeTrain = null;

    /// <summary>
    /// The UI (TrainLevelMax) visible UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeTrainLevelMax = null;

    /// <summary>
    /// The UI (TrainBoost) available UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeTrainBoost = null;

    /// <summary>
    /// The UI (TrainBoostLevelMax) available UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeTrainBoostLevelMax = null;

    /// <summary>
    /// The UI (Upgrade) visible UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeUpgrading;

    /// <summary>
    /// The UI (Wall) visible UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeWall = null;

    /// <summary>
    /// The UI (WallLevelMax) visible UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeWallLevelMax = null;

    /// <summary>
    /// The UI (Debris) visible UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeDebris = null;

    /// <summary>
    /// The UI (Remove) visible UI group.
    /// </summary>
    public GameObject uiBuildingSelectedTypeRemoving = null;
    #endregion

    /// <summary>
    /// The UI building selected active element.
    /// </summary>
    private GameObject uiBuildingSelectedActive = null;

    #region public methods
    /// <summary>
    /// Awake this instance.
    /// </summary>
    public void Awake()
    {
        // Set the standard input mode to NOT follow the center screen state.
        bIgnoreSetInputEnabledOnEnable = true;

        GameObject cameraUI = GameObject.FindWithTag("tk2dCameraUI");
        tk2dCamera cameraUIScript = cameraUI.GetComponent<tk2dCamera>();
        // Scale all child cameraAnchors.
        tk2dCameraAnchor[] cameraAnchorList = gameObject.GetComponentsInChildren<tk2dCameraAnchor>(true);
        float scaleValue = Mathf.Pow(1536f / cameraUIScript.TargetResolution.y, 0.2f);
        
        for (int i = 0; i < cameraAnchorList.Length; i++)
        {
            Transform anchorTransform = cameraAnchorList[i].transform;
            anchorTransform.localScale = new Vector3(scaleValue, scaleValue, 1f);
        }
    }

    /// <summary>
    /// Enable this instance.
    /// </summary>
    public override void Enable()
    {
        Building buildingManagerBuildingSelected = BuildingManager.Instance.BuildingSelected;

        // Ensure there's a selected building.
        if (null == buildingManagerBuildingSelected)
        {
            return;
        }

        BuildingManager.BuildingType buildingType = buildingManagerBuildingSelected.type;
        BuildingManager.BuildingLevel buildingLevel = (BuildingManager.BuildingLevel)buildingManagerBuildingSelected.Level;
        GameObject uiBuildingSelectedPrevious = uiBuildingSelectedActive;
        
        // Is there an ongoing upgrade for the current building?
        if (!buildingManagerBuildingSelected.isUpgrading)
        {
            switch (buildingType)
            {
                // Base camp.
                case BuildingManager.BuildingType.BaseCamp:
                    if ((Singleton<GameSystems>.Instance.IsInTutorialMode() && Singleton<GameSystems>.Instance.playerData.tutorialStage != (int)GameSystems.TutorialStages.BETTER_BIRDS) || buildingLevel >= BuildingManager.BuildingLevel.Level8)
                    {
                        uiBuildingSelectedActive = uiBuildingSelectedTypeInfo;
                    }
                    else
                    {
                        uiBuildingSelectedActive = uiBuildingSelectedTypeGeneric;

                    }
                    break;

                // Barracks.
                case BuildingManager.BuildingType.Barracks:
                    BuildingBarracks barracksScript = (BuildingBarracks)buildingManagerBuildingSelected;

                    // Is the building max level?
                    if (buildingLevel < BuildingManager.BuildingLevel.Level8)
                    {
                        // Ensure there's no active boost.
                        if (barracksScript.boostTimeRemaining <= 0.0f && Singleton<GameSystems>.Instance.IsInTutorialMode() == false)
                        {
                            uiBuildingSelectedActive = uiBuildingSelectedTypeTrainBoost;
                        }
                        else
                        {
                            uiBuildingSelectedActive = uiBuildingSelectedTypeTrain;
                        }
                    }
                    else
                    {
                        // Ensure there's no active boost.
                        if (barracksScript.boostTimeRemaining <= 0.0f)
                        {
                            uiBuildingSelectedActive = uiBuildingSelectedTypeTrainBoostLevelMax;
                        }
                        else
                        {
                            uiBuildingSelectedActive = uiBuildingSelectedTypeTrainLevelMax;
                        }
                    }
                    break;

                // Metal Mine, Farm.
                case BuildingManager.BuildingType.MetalMine:
                case BuildingManager.BuildingType.Farm:
                    BuildingResource buildingResource = (BuildingResource)buildingManagerBuildingSelected;

                    // Is the building max level?
                    if (buildingLevel < BuildingManager.BuildingLevel.Level8)
                    {
                        if (buildingLevel < BuildingManager.BuildingLevel.Level3 || buildingResource.boostTimeRemaining > 0)
                        {
                            uiBuildingSelectedActive = uiBuildingSelectedTypeResource;
                        }
                        else
                        {
                            uiBuildingSelectedActive = uiBuildingSelectedTypeResourceBoost;
                        }
                    }
                    else
                    {
                        if (buildingResource.boostTimeRemaining > 0)
                        {
                            uiBuildingSelectedActive = uiBuildingSelectedTypeResourceLevelMax;
                        }
                        else
                        {
                            uiBuildingSelectedActive = uiBuildingSelectedTypeResourceBoostLevelMax;
                        }
                    }
                    break;

                // Wall.
                case BuildingManager.BuildingType.Wall:
                    // Is the building max level?
                    if (buildingLevel < BuildingManager.BuildingLevel.Level8)
                    {
                        uiBuildingSelectedActive = uiBuildingSelectedTypeGeneric;
                    }
                    else
                    {
                        uiBuildingSelectedActive = uiBuildingSelectedTypeInfo;
                    }
                    break;

                // Academy.
                case BuildingManager.BuildingType.Academy:
                    BuildingAcademy academyScript = (BuildingAcademy)buildingManagerBuildingSelected;

                    // Is the building max level?
                    if (buildingLevel < BuildingManager.BuildingLevel.Level8 && !academyScript.IsUnitUpgrading)
                    {
                        uiBuildingSelectedActive = uiBuildingSelectedTypeResearch;
                    }
                    else
                    {
                        uiBuildingSelectedActive = uiBuildingSelectedTypeResearchLevelMax;
                    }
                    break;

                // Debris A to H.
                case BuildingManager.BuildingType.DebrisA:
                case BuildingManager.BuildingType.DebrisB:
                case BuildingManager.BuildingType.DebrisC:
                case BuildingManager.BuildingType.DebrisD:
                case BuildingManager.BuildingType.DebrisE:
                case BuildingManager.BuildingType.DebrisF:
                case BuildingManager.BuildingType.DebrisG:
                case BuildingManager.BuildingType.DebrisH:
                    if (Singleton<GameSystems>.Instance.IsInTutorialMode() == false)
                    {
                        uiBuildingSelectedActive = uiBuildingSelectedTypeDebris;
                    }
                    break;

                // Info.
                default:
                    // Is the building max level?
                    if (buildingLevel < BuildingManager.BuildingLevel.Level8)
                    {
                        uiBuildingSelectedActive = uiBuildingSelectedTypeGeneric;
                    }
                    else
                    {
                        uiBuildingSelectedActive = uiBuildingSelectedTypeInfo;
                    }
                    break;
            }
        }
        else
        {
            // Is the building demolishing?
            if (!BuildingManager.Instance.IsDebrisType(buildingManagerBuildingSelected.type))
            {
                // Regular upgrade.
                uiBuildingSelectedActive = uiBuildingSelectedTypeUpgrading;
            }
            else
            {
                // Demolition.
                uiBuildingSelectedActive = uiBuildingSelectedTypeRemoving;
            }
        }
        
        // Ensure there's a previously selected UI.
        if (uiBuildingSelectedPrevious && (uiBuildingSelectedPrevious != uiBuildingSelectedActive))
        {
            uiBuildingSelectedPrevious.SetActive(false);
        }

        // Set the new selected UI.
        if (uiBuildingSelectedActive)
        {
            uiBuildingSelectedActive.SetActive(true);

            // Perform any Enable overload actions on the script (overloaded).
            UIBuildingSelectedType uiBuildingSelectedScript = uiBuildingSelectedActive.GetComponent<UIBuildingSelectedType>();

            if (null != uiBuildingSelectedScript)
            {
                uiBuildingSelectedScript.Enable(buildingManagerBuildingSelected);
                uiBuildingSelectedScript.SetBuildingText(buildingType, buildingLevel);
            }
        }
    }

    /// <summary>
    /// Disable this instance.
    /// </summary>
    public override void Disable()
    {
        if (uiBuildingSelectedActive)
        {
            // Perform any Disable overload actions on the script (overloaded).
            UIBuildingSelectedType uiBuildingSelectedScript = uiBuildingSelectedActive.GetComponent<UIBuildingSelectedType>();

            if (null != uiBuildingSelectedScript)
            {
                uiBuildingSelectedScript.Disable();
            }

            // Disable the UI.
            uiBuildingSelectedActive.SetActive(false);
        }
        
        uiBuildingSelectedActive = null; 
    }
    #endregion
}

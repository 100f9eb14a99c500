using System;
using UnityEngine;

public abstract class UIBuildingSelectedType : MonoBehaviour
{
    #region public members

    public GameObject infoButton = null;
    public GameObject upgradeButton = null;

    public GameObject buildingText = null;
    public GameObject upgradeCostText = null;

    public tk2dSprite upgradeResourceSprite = null;
    #endregion

    #region private variables

    /// <summary>
    /// Whether or not there's a click action in progress.
    /// </summary>
    private bool buttonClickInProgress = false;

    #endregion

    #region public properties
    /// <summary>
    /// The building selected.
    /// </summary>
    public Building buildingSelected { get; set; }

    /// <summary>
    /// The game systems instance.
    /// </summary>
    public GameSystems gameSystems { get; set; }
    #endregion

    #region public methods
    /// <summary>
    /// Awake this instance.
    /// </summary>
    private void Awake()
    {
        gameSystems = Singleton<GameSystems>.Instance;
    }

    /// <summary>
    /// Sets the building text.
    /// </summary>
    /// <param name="buildingType">Building type.</param>
    /// <param name="buildingLevel">Building level.</param>
    public void SetBuildingText(BuildingManager.BuildingType buildingType, BuildingManager.BuildingLevel buildingLevel)
    {
        if (buildingText)
        {
            tk2dTextMesh textMesh = buildingText.GetComponent<tk2dTextMesh>();

            // Level.
            buildingLevel = (BuildingManager.BuildingLevel)Mathf.Max((int)buildingLevel, (int)BuildingManager.BuildingLevel.Level0);
            // The level was clamped above, so any value below Level0 uses Level0's key. Type keys
            // are "building_type_" plus the enum name; level keys are the bare enum name.
            string buildingTypeString = LocalisationManager.Instance.GetString("building_type_" + buildingType.ToString()).ToUpper();
            string buildingLevelString = LocalisationManager.Instance.GetString(buildingLevel.ToString()).ToUpper();

            // Debris has no level, so only its type is shown.
            if (!BuildingManager.Instance.IsDebrisType(buildingType))
           {
                textMesh.text = string.Format("{0} ({1})", buildingTypeString, buildingLevelString);
            }
            else
            {
                // Debris has no levels => format the string differently.
                textMesh.text = string.Format("{0}", buildingTypeString);
            }

            // The new text and colour take effect on the mesh only after Commit.
            textMesh.Commit();
        }
    }

    /// <summary>
    /// Enable the specified building.
    /// </summary>
    /// <param name='building'>
    /// Building.
    /// </param>
    public virtual void Enable(Building building)
    {
        buildingSelected = building;

        // Reset the button click state.
        buttonClickInProgress = false;

        // Set the resource type.
        if (upgradeResourceSprite)
        {
            // Needs a non-null building whenever upgradeResourceSprite is assigned.
            BuildingManager.BuildingUpgradeResourceType buildingUpgradeResourceType = BuildingManager.Instance.GetBuildingUpgradeResourceType( building.type);

            if (buildingUpgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food)
            {
                upgradeResourceSprite.SetSprite("UI_IconGeneric_Food_01");
            }
            else
            {
                // Every type other than Food shows the metal icon.
                upgradeResourceSprite.SetSprite("UI_IconGeneric_Metal_01");
            }
        }
    }

    /// <summary>
    /// Disable this instance.
    /// </summary>
    public virtual void Disable()
    {
        buildingSelected = null;
    }

    /// <summary>
    /// Initialises the events.
    /// </summary>
    protected virtual void InitialiseEvents()
    {
        // Ensure there's an info button.
        if (infoButton)
        {
            // Get the UIItem.
            tk2dUIItem uiItem = infoButton.GetComponent<tk2dUIItem>();

            // Set events.
            uiItem.OnDownUIItem += Item_OnDownUIItem;
            // Each subscription here is removed in FinaliseEvents; calling this twice without
            // finalising adds the handlers again, so each press fires them twice.
            uiItem.OnUpUIItem += Item_OnUpUIItem;
            uiItem.OnClick += InfoButtonClicked;
        }

        // Ensure there's an upgrade button.
        if (upgradeButton)
        {
            // Get the UIItem.
            tk2dUIItem uiItem = upgradeButton.GetComponent<tk2dUIItem>();

            // Set events.
            uiItem.OnDownUIItem += Item_OnDownUIItem;
            uiItem.OnUpUIItem += Item_OnUpUIItem;
            uiItem.OnClick += UpgradeButtonClicked;
        }

        // Ensure there's a upgrade cost text gameobject.
        if (upgradeCostText)
        {
            BuildingManager buildingManager = BuildingManager.Instance;
            tk2dTextMesh textMesh = upgradeCostText.GetComponent<tk2dTextMesh>();
            // This reads buildingSelected, so Enable must have run first; with no building
            // selected and upgradeCostText assigned, buildingSelected.type below throws.
            int upgradeCost = buildingManager.GetBuildingUpgradeCost(buildingSelected);

            // Whole number with group separators, e.g. 12500 shows as "12,500" (separator per
            // current culture) and 0 shows as "0".
            textMesh.text = string.Format("{0:#,0}", upgradeCost);

            // Determine the player's resource state.
            BuildingManager.BuildingUpgradeResourceType upgradeResourceType = buildingManager.GetBuildingUpgradeResourceType(buildingSelected.type);
            PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
            // Any type other than Food is paid in metal, matching the icon chosen in Enable.
            int playerResourceAmount = (upgradeResourceType == BuildingManager.BuildingUpgradeResourceType.Food ? playerData.food : playerData.metal);

            // Equal counts as affordable: cost 500 with 500 held stays white.
            if (playerResourceAmount >= upgradeCost)
            {
                textMesh.color = Color.white;
            }
            else
            {
                // Indicate to the player that they need more resource.
                textMesh.color = Color.red;
            }

            textMesh.Commit();
        }
    }

    /// <summary>
    /// Finalises the events.
    /// </summary>
    protected virtual void FinaliseEvents()
    {
        // Ensure there's a info button.
        if (infoButton)
        {
            // Get the UIItem.
            tk2dUIItem uiItem = infoButton.GetComponent<tk2dUIItem>();

            // Unset events.
            uiItem.OnDownUIItem -= Item_OnDownUIItem;
            // Must mirror InitialiseEvents handler for handler, or the button keeps calling into
            // this object.
            uiItem.OnUpUIItem -= Item_OnUpUIItem;
            uiItem.OnClick -= InfoButtonClicked;
        }

        // Ensure there's a upgrade button.
        if (upgradeButton)
        {
            // Get the UIItem.
            tk2dUIItem uiItem = upgradeButton.GetComponent<tk2dUIItem>();
            
            // Unset events.
            uiItem.OnDownUIItem -= Item_OnDownUIItem;
            uiItem.OnUpUIItem -= Item_OnUpUIItem;
            uiItem.OnClick -= UpgradeButtonClicked;
        }
    }

    /// <summary>
    /// Raises the generic down event.
    /// </summary>
    protected virtual void Item_OnDownUIItem(tk2dUIItem uiItem)
    {
        // One handler serves both buttons; it highlights whichever was pressed, and the up handler
        // removes it.
        UIShader.Enable(uiItem.gameObject);
    }

    /// <summary>
    /// Raises the generic up callback event.
    /// </summary>
    protected virtual void Item_OnUpUIItem(tk2dUIItem uiItem)
    {
        UIShader.Disable(uiItem.gameObject);
    }

    /// <summary>
    /// Raises the item select callback event.
    /// </summary>
    private void InfoButtonClicked()
    {
        // Clicks are ignored while buttonClickInProgress is set; Enable clears it for each newly
        // selected building.
        if (!buttonClickInProgress)
        {
            DoInfoAction();
        }
    }

    /// <summary>
    /// Raises the item select callback event.
    /// </summary>
    private void UpgradeButtonClicked()
    {
        if (!buttonClickInProgress)
        {
            DoUpgradeAction();
        }
    }
    #endregion

    /// <summary>
    /// Raises the button click callback.
    /// </summary>
    private void DoUpgradeAction()
    {
        // Ensure there is not a click action in progress.
        buttonClickInProgress = false;

        // The pushed screen gets no building passed here.
        StructureController.Instance.PushFullScreen(ScreenBuildingUpgrade.screenName);

        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
    }

    /// <summary>
    /// Raises the button click callback.
    /// </summary>
    private void DoInfoAction()
    {
        // Ensure there is not a click action in progress.
        buttonClickInProgress = false;

        StructureController.Instance.PushFullScreen(ScreenBuildingInfo.screenName);

        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
    }
}

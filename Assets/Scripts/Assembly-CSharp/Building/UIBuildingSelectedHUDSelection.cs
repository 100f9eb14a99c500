using UnityEngine;

// The selection HUD as callers name it "BuildingSelectionUI" (a using alias): (re)select a building and refresh the
// HUD, and tell whether a building is being dragged or placed.
public partial class UIBuildingSelectedHUD
{
    public static UIBuildingSelectedHUD Instance
    {
        get { return Singleton<GameSystems>.Instance.uiBuildingSelectedHud; }
    }

    public void Enable(GameObject building)
    {
        BuildingManager.Instance.SelectBuilding(building.GetComponent<Building>());
    }

    public bool DeployabilityIsUpdating(GameObject building)
    {
        return BuildingManager.Instance.IsBuildingHeld(building);
    }

    public void UpdateBuildingSelection()
    {
        BuildingManager.Instance.RefreshSelection();
    }
}

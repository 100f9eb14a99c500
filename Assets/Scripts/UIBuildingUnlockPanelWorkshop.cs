/*
 * Fills the benefit text with the workshop boost for the selected building's upgrade level, turned
 * from a multiplier into a whole percent.
 */
using UnityEngine;

public class UIBuildingUnlockPanelWorkshop : UIBuildingUnlockPanel
{
	public GameObject upgradeBenefitText;
	
	public override void Enable ()
	{
		tk2dTextMesh textMesh = upgradeBenefitText.GetComponent<tk2dTextMesh> ();
		string descriptionFormat = LocalisationManager.Instance.GetString ("screen_building_upgrade_workshop_unlock_benefit");
		float percentBoost = Singleton<GameSystems>.Instance.gameData.buildingWorkshopBoosts [BuildingManager.Instance.BuildingSelected.UpgradeLevel];
		// For example, a boost of 1.25 shows 25 and 1.0 shows 0.
		textMesh.text = string.Format (descriptionFormat, Mathf.RoundToInt((percentBoost - 1.0f) * 100.0f));
		textMesh.Commit ();
	}
	
	public override void Disable ()
	{
	}
}

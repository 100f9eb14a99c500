using UnityEngine;

public class EffectBuildTowerRange : Effect
{
	/// <summary>
	/// Needs a selected building, and its level must index the range table.
	/// </summary>
	public override void Reset ()
	{
        // Base.
        base.Reset();

        // Get building.
        Building building = BuildingManager.Instance.BuildingSelected;
        
        // Get building constants for its attack range according to its level.
        int buildingLevel = building.Level;
        int buildingAttackRange = Singleton<GameSystems>.Instance.gameData.buildingAttackRange[(int)building.type, buildingLevel];

        // Get list of all sprites used for the attack range indicator.
        tk2dSprite[] listSprites = gameObject.GetComponentsInChildren<tk2dSprite>();

        // Set its scale.
        float scale = (building.GetBuildingSize() * 0.5f + buildingAttackRange) * 0.3699422f;
        
        // Iterate through all sprites.
        foreach (tk2dSprite sprite in listSprites)
        {
            // Get scale sign.
            Vector3 scaleSign = new Vector3(sprite.scale.x / Mathf.Abs(sprite.scale.x),
                                            sprite.scale.y / Mathf.Abs(sprite.scale.y),
                                            sprite.scale.z / Mathf.Abs(sprite.scale.z));

            // Set the actual scale based on its sign and scale amount.
            sprite.scale = scaleSign * scale;
        }
	}
}

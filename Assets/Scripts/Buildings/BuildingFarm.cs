/*
 * Food-producing building that creates its collect icon as a child and decides at start whether to
 * show it. The icon appears only outside battle mode, on an existing, non-upgrading, undestroyed
 * farm holding more than 100 stored resource.
 */
using UnityEngine;

public class BuildingFarm : BuildingResource
{
	private GameObject collectFoodIcon;

	private void Start()
	{
		Initialise();
	}

	protected override void Initialise()
	{
		base.Initialise();
		buildingCollectResourceIcon = CreateCollectFoodIcon();
		if (!battleMode && !newBuilding && !isUpgrading && !isDestroyed)
		{
			if (resourceStored > 100)
			{
				ShowCollectResourceIcon();
			}
			else
			{
				HideCollectResourceIcon();
			}
		}
		else
		{
			HideCollectResourceIcon();
		}
	}

	private BuildingCollectResourceIcon CreateCollectFoodIcon()
	{
		Vector3 position = base.transform.position;
		position.y += GetGroundSpriteHeight() - 1f;
		position.z = 9f;
		collectFoodIcon = Object.Instantiate(BuildingManager.Instance.buildingCollectFoodIcon, position, Quaternion.identity) as GameObject;
		BuildingCollectResourceIcon component = collectFoodIcon.GetComponent<BuildingCollectResourceIcon>();
		collectFoodIcon.transform.parent = base.transform;
		return component;
	}

	protected override void CalculateResourceGenerationRate()
	{
		GameSystems instance = Singleton<GameSystems>.Instance;
		// The rate and capacity tables are indexed by level directly, clamped at 0, unlike the
		// unit tables, which use level minus 1.
		int levelIndex = Mathf.Max((int)level, 0);
		resourceGenerationRate = instance.gameData.farmRates[levelIndex];
		resourceCapacity = instance.gameData.buildingCapacities[(int)type, levelIndex];
	}

	protected override void UpdateResourceIconPosition()
	{
		Vector3 position = base.transform.position;
		// The icon is detached so its world position can be set, 1 unit below the sprite height at
		// z 9, and then re-attached.
		collectFoodIcon.transform.parent = null;
		position.y += GetGroundSpriteHeight() - 1f;
		position.z = 9f;
		collectFoodIcon.transform.position = position;
		collectFoodIcon.transform.parent = base.transform;
	}
}

using UnityEngine;
using FallingSkies.Constants;

// A farm or metal mine. While built, not upgrading and not wrecked it fills at GameData.farmRates/mineRates[level] per
// second (x2 while boosted, +0.1 with the Food/Metal Affinity perma boost, times the Global Conflict modifier) up to
// GameData.buildingCapacities[type, level]; the player empties it through BuildingManager.CollectResource.
public class BuildingResource : Building
{
	protected BuildingCollectResourceIcon buildingCollectResourceIcon;
	protected float resourceStored;
	protected float resourceGenerationRate;
	protected int resourceCapacity;

	private int iconLevel = -2;

	public float boostTimeRemaining { get; set; }

	public float ResourceStored
	{
		get { return resourceStored; }
		set { resourceStored = value; }
	}

	public bool CanCollect
	{
		get { return resourceStored >= 1f; }
	}

	public float ProductionRate
	{
		get
		{
			CalculateResourceGenerationRate();
			GameSystems gameSystems = Singleton<GameSystems>.Instance;
			bool food = (type == BuildingManager.BuildingType.Farm);
			float multiplier = (boostTimeRemaining > 0f) ? 2f : 1f;
			if (gameSystems.playerData.aBoosts[(int)(food ? PlayerData.PermaBoost.FoodAffinity : PlayerData.PermaBoost.MetalAffinity)])
				multiplier += 0.1f;
			return resourceGenerationRate * multiplier * gameSystems.GetResourceGlobalConflictBoostModifier(food ? ResourceType.Food : ResourceType.Metal);
		}
	}

	protected virtual void CalculateResourceGenerationRate()
	{
		GameData gameData = Singleton<GameSystems>.Instance.gameData;
		resourceGenerationRate = (type == BuildingManager.BuildingType.Farm) ? gameData.farmRates[Level] : gameData.mineRates[Level];
		resourceCapacity = gameData.buildingCapacities[(int)type, Level];
	}

	protected virtual void UpdateResourceIconPosition()
	{
		if (buildingCollectResourceIcon)
		{
			Vector3 position = transform.position;
			position.y += GetGroundSpriteHeight() - 1f;
			position.z = 9f;
			buildingCollectResourceIcon.transform.position = position;
		}
	}

	protected void ShowCollectResourceIcon()
	{
		if (buildingCollectResourceIcon)
			buildingCollectResourceIcon.gameObject.SetActive(true);
	}

	protected void HideCollectResourceIcon()
	{
		if (buildingCollectResourceIcon)
			buildingCollectResourceIcon.gameObject.SetActive(false);
	}

	public override void BuildingRepaired()
	{
		base.BuildingRepaired();
		UpdateResourceIconPosition();
	}

	protected void Update()
	{
		if (boostTimeRemaining > 0f)
			boostTimeRemaining -= Time.deltaTime;
		if (battleMode)
			return;
		bool producing = !newBuilding && !isUpgrading && !isDestroyed;
		if (producing)
			resourceStored = Mathf.Min(resourceStored + ProductionRate * Time.deltaTime, resourceCapacity);
		if (producing && resourceStored > 100f)
			ShowCollectResourceIcon();
		else
			HideCollectResourceIcon();
		if (iconLevel != Level)
		{
			iconLevel = Level;
			UpdateResourceIconPosition();
		}
	}
}

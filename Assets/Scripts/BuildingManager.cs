using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using SimpleJSON;
using FallingSkies.Constants;

// The loaded base (the player's in build mode, the target's in a battle or replay): builds it from the server's base
// rows (objects with type, loc = grid cell index, level 1-based with 0 = new, and the timers; CreateBuildings reads
// them), holds and places the buildings, selects, moves, upgrades, repairs and collects them, clears debris, counts
// capacities and rates, and ticks timers, barracks and academy in build mode.
public class BuildingManager : MonoBehaviour
{
	public enum BuildingType
	{
		BaseCamp, Headquarters = BaseCamp, BuildingCentral = BaseCamp,
		Barracks, Academy, Wall, Farm, FoodStore, MetalMine, MetalStore, Workshop,
		Tower_Heavy, Tower_Spread, Tower_Long, Tower_Straight,
		DebrisA, DebrisB, DebrisC, DebrisD, DebrisE, DebrisF, DebrisG, DebrisH
	}

	public enum BuildingLevel
	{
		Level_New = -1,
		Level_1, Level0 = Level_1, Level_2, Level_3, Level_4, Level3 = Level_4, Level_5, Level_6, Level_7, Level_8, Level_9, Level8 = Level_9
	}

	public enum BuildingSize { Size1 = 1, Size2, Size3, Size4 }

	public enum BuildingUpgradeResourceType { Food, Metal }

	public enum Archetype { Default, Resource, Defensive, Citadel }

	public struct BuildingInitialiseData
	{
		public int timeToUpgrade;
		public int timeLastCollection;
		public bool destroyed;
		public int health;
		public int boostEnd;
		public int stored;
	}

	public static BuildingManager Instance { get; private set; }

	public GameObject[] buildingHumanPrefabs;
	public GameObject[] buildingAlienPrefabs;
	public GameObject[] buildingHumanSpriteCollectionPrefabs;
	public GameObject[] buildingAlienSpriteCollectionPrefabs;
	public GameObject wallHumanSpriteCollectionPrefab;
	public GameObject wallAlienSpriteCollectionPrefab;
	public GameObject destroyedBuildingSpriteCollectionPrefab;
	public GameObject[] buildingGroundPatchPrefabs;
	public GameObject buildingCollectFoodIcon;
	public GameObject unitTrainingProgressBarPrefab;
	public GameObject unitUpgradeProgressBarPrefab;
	public GameObject uiResourceCollectedPrefab;
	public BuildingSize[] buildingSizes =
	{
		BuildingSize.Size4, BuildingSize.Size3, BuildingSize.Size3, BuildingSize.Size1, BuildingSize.Size3, BuildingSize.Size3,
		BuildingSize.Size3, BuildingSize.Size3, BuildingSize.Size3, BuildingSize.Size2, BuildingSize.Size2, BuildingSize.Size2,
		BuildingSize.Size2, BuildingSize.Size1, BuildingSize.Size1, BuildingSize.Size2, BuildingSize.Size2, BuildingSize.Size2,
		BuildingSize.Size2, BuildingSize.Size3, BuildingSize.Size3
	};

	public event Action BuildingUpgradedCallback;

	public Building BuildingSelected { get; private set; }
	public GameObject buildingPurchaseInProgress;
	public bool buildingCheckUpgradeInProgress { get; private set; }
	public bool tutorialBuildingSelectionDisabled;
	public bool tutorialBuildingDeselectionDisabled;
	public bool tutorialBuildingDragDisabled;
	public Building tutorialSelectableBuilding;

	private List<Building> buildings = new List<Building>();
	private List<Building> targetable = new List<Building>();
	private bool battle;
	private bool selectionDirty;
	private bool researching;
	private Building heldBuilding;
	private Building draggedBuilding;
	private GridManager.GridCoord dragGrab;
	private GridManager.GridCoord dragFrom;
	private int dragFromIndex;
	private bool dragLifted;
	private bool touchActive;
	private int touchFrame;
	private int frame;

	void Awake()
	{
		Instance = this;
	}

	void Start()
	{
		NotificationManager.Instance.LocalNotificationsCancelled += AddOwnNotifications;
	}

	void OnDestroy()
	{
		if (Instance == this)
			Instance = null;
		if (NotificationManager.Instance != null)
			NotificationManager.Instance.LocalNotificationsCancelled -= AddOwnNotifications;
	}

	#region Loading

	public void CreateBuildings(JSONNode baseData, Allegiance allegiance, bool opponent = false)
	{
		int now = Singleton<GameSystems>.Instance.GetCurrentTime();
		bool finishedAway = false;
		for (int i = buildings.Count - 1; i >= 0; --i)   // a re-query (the under-attack wait) replaces the base
			RemoveBuilding(buildings[i]);
		for (int i = 0; i < baseData.Count; ++i)
		{
			JSONNode row = baseData[i];
			BuildingType type = (BuildingType)row["type"].AsInt;
			BuildingLevel level = (BuildingLevel)(row["level"].AsInt - 1);
			BuildingInitialiseData data = new BuildingInitialiseData();
			data.timeToUpgrade = row["timeToUpgrade"].AsInt;
			data.timeLastCollection = row["timeLastCollection"].AsInt;
			data.destroyed = row["destroyed"].AsInt != 0;
			data.health = row["health"].AsInt;
			data.boostEnd = row["boostEnd"].AsInt;
			data.stored = row["stored"].AsInt;
			// work that ended while the player was away: debris is gone, a building takes its new level; the server settles it
			bool finished = !opponent && data.timeToUpgrade > 0 && data.timeToUpgrade <= now;
			if (finished && IsDebrisType(type))
			{
				Send(new Web().DebrisCompleteCollecting((int)type, row["loc"].AsInt));
				continue;
			}
			if (finished)
			{
				level = level + 1;
				finishedAway = true;
			}
			GameObject go = SpawnBuilding(type, level, Singleton<GridManager>.Instance.CellIndexToGridCoord(row["loc"].AsInt), allegiance, opponent, level == BuildingLevel.Level_New, data);
			AddBuilding(go.GetComponent<Building>());
		}
		if (finishedAway)
			Singleton<GameSystems>.Instance.StartCoroutine(CheckUpgrades());
		if (!opponent)
			OnBaseLoaded();
	}

	public void CreateReplayBuildings(JSONNode rows, Allegiance allegiance)
	{
		for (int i = 0; i < rows.Count; ++i)
		{
			JSONNode row = rows[i];
			GameObject go = SpawnBuilding((BuildingType)row[0].AsInt, (BuildingLevel)(row[2].AsInt - 1), Singleton<GridManager>.Instance.CellIndexToGridCoord(row[1].AsInt),
				allegiance, true, false, new BuildingInitialiseData());
			AddBuilding(go.GetComponent<Building>());
		}
	}

	private void OnBaseLoaded()
	{
		List<Building> academies = GetPlayerBuildingList(BuildingType.Academy);
		if (academies.Count > 0 && !academies[0].newBuilding)
		{
			BuildingAcademy academy = (BuildingAcademy)academies[0];
			academy.UnlockNewUnits();
			if (Singleton<GameSystems>.Instance.playerData.unitArchetypeUpgradingIndex >= 0)
				CreateUnitUpgradeProgressBar(academy);
		}
	}

	public GameObject SpawnBuilding(BuildingType type, BuildingLevel level, GridManager.GridCoord gridCoord, Allegiance allegiance, bool battleMode, bool newBuilding, BuildingInitialiseData data)
	{
		GameObject[] prefabs = (allegiance == Allegiance.Human) ? buildingHumanPrefabs : buildingAlienPrefabs;
		GameObject go = Instantiate(prefabs[(int)type * 10 + Mathf.Max((int)level, 0)]) as GameObject;
		go.transform.parent = transform;
		Building b = go.GetComponent<Building>();
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		int now = gameSystems.GetCurrentTime();

		b.type = type;
		b.size = buildingSizes[(int)type];
		b.Location = new GridManager.GridCoord(gridCoord.gx, gridCoord.gy - (int)b.size + 1);
		b.Level = (int)level;
		b.battleMode = battleMode;
		b.newBuilding = newBuilding;
		b.HealthMax = gameSystems.gameData.buildingHealth[(int)type, b.Level];
		b.HealthCurr = b.HealthMax;
		b.timeLastCollection = data.timeLastCollection;
		if (!battleMode)
		{
			if (data.timeToUpgrade > now)
			{
				b.isUpgrading = true;
				b.timeToUpgrade = data.timeToUpgrade;
				b.upgradeTimeRemaining = data.timeToUpgrade - now;
			}
			if (data.destroyed && data.health < b.HealthMax)
			{
				b.isDestroyed = true;
				b.HealthCurr = data.health;
			}
		}
		float boost = battleMode ? 0f : Mathf.Max(data.boostEnd - now, 0);
		BuildingResource resource = b as BuildingResource;
		if (resource != null)
		{
			resource.boostTimeRemaining = boost;
			resource.ResourceStored = data.stored;
		}
		BuildingBarracks barracks = b as BuildingBarracks;
		if (barracks != null)
			barracks.boostTimeRemaining = boost;
		PlaceBuilding(b, false);
		if (b.isDestroyed)
			StartCoroutine(ShowDestroyed(b));
		if (barracks != null && !battleMode)
			barracks.CreateUnitTrainingProgressBar(unitTrainingProgressBarPrefab);
		return go;
	}

	private IEnumerator ShowDestroyed(Building b)
	{
		yield return null;
		if (b && b.isDestroyed)
			b.DestroyBuilding();
	}

	public void PrepareBuildingsForBattle(int targetFood, int targetMetal)
	{
		ShareLoot(targetFood, true);
		ShareLoot(targetMetal, false);
		foreach (Building b in buildings)
		{
			if (IsDefensiveType(b.type))
				ActorManager.Instance.aiControllerBuildings.Add(b.gameObject.AddComponent<AIControllerBuilding>());
		}
	}

	// the target's loot sits in its food or metal buildings in proportion to their capacity
	private void ShareLoot(int total, bool food)
	{
		GameData gameData = Singleton<GameSystems>.Instance.gameData;
		List<Building> holders = new List<Building>();
		int capacityTotal = 0;
		foreach (Building b in buildings)
		{
			bool holds = (b.type == BuildingType.BaseCamp) ||
				(food ? (b.type == BuildingType.Farm || b.type == BuildingType.FoodStore) : (b.type == BuildingType.MetalMine || b.type == BuildingType.MetalStore));
			if (holds && gameData.buildingCapacities[(int)b.type, b.Level] > 0)
			{
				holders.Add(b);
				capacityTotal += gameData.buildingCapacities[(int)b.type, b.Level];
			}
		}
		int left = total;
		for (int i = 0; i < holders.Count; ++i)
		{
			Building b = holders[i];
			int share = (i == holders.Count - 1) ? left : (int)((long)total * gameData.buildingCapacities[(int)b.type, b.Level] / capacityTotal);
			left -= share;
			if (food)
			{
				b.food = share;
				b.foodPerUnitDamage = (float)share / b.HealthMax;
			}
			else
			{
				b.metal = share;
				b.metalPerUnitDamage = (float)share / b.HealthMax;
			}
		}
	}

	#endregion

	#region Building list

	private void AddBuilding(Building b)
	{
		buildings.Add(b);
		if (IsTargetableType(b.type))
			targetable.Add(b);
		Singleton<GridManager>.Instance.AddBuildingToGrid(b);
		battle = b.battleMode;
	}

	private void RemoveBuilding(Building b)
	{
		if (BuildingSelected == b)
			ForceBuildingDeselection();
		Singleton<GridManager>.Instance.RemoveBuildingFromGrid(b);
		buildings.Remove(b);
		targetable.Remove(b);
		Destroy(b.gameObject);
	}

	private void PlaceBuilding(Building b, bool held)
	{
		GridManager grid = Singleton<GridManager>.Instance;
		float half = ((int)b.size - 1) * 0.5f * grid.gridCellSize;
		Vector3 position = grid.CartesianToIsometric(grid.GridCoordToCartesian(b.Location) + new Vector3(half, half, 0f));
		position.z = held ? 10f : GameSystems.GetSpriteDepthZFromY(position.y);
		b.transform.position = position;
	}

	public int GetPlayerBuildingCount() => buildings.Count;

	public GameObject GetPlayerBuilding(int index) => buildings[index].gameObject;

	public List<GameObject> GetPlayerBuildings() => buildings.ConvertAll(b => b.gameObject);

	public void GetPlayerBuildings(List<Building> buildingList)
	{
		buildingList.Clear();
		buildingList.AddRange(buildings);
	}

	public List<Building> GetPlayerBuildingList(BuildingType type) => buildings.FindAll(b => b.type == type);

	public int GetPlayerBuildingListCount(BuildingType type) => GetPlayerBuildingList(type).Count;

	public List<Building> GetPlayerBuildingUpgradingList() => buildings.FindAll(b => b.isUpgrading && !IsDebrisType(b.type));

	public List<Building> GetPlayerDebrisClearingList() => buildings.FindAll(b => b.isUpgrading && IsDebrisType(b.type));

	public int GetPlayerBuildingRepairingListCount() => buildings.FindAll(b => b.isDestroyed).Count;

	public List<Building> GetPlayerBuildingTargetableList() => targetable;

	public List<Building> GetPlayerBuildingTargetableResourceList() => targetable.FindAll(b => CalculateArchetype(b.type) == Archetype.Resource);

	public List<Building> GetPlayerBuildingTargetableDefensiveList() => targetable.FindAll(b => CalculateArchetype(b.type) == Archetype.Defensive);

	public void RemoveBuildingFromTargetableLists(Building b)
	{
		targetable.Remove(b);
	}

	public float CalculateMaxPossibleDamage()
	{
		float damage = 0f;
		foreach (Building b in buildings)
		{
			if (b.type != BuildingType.Wall && !IsDebrisType(b.type))
				damage += b.HealthMax;
		}
		return damage;
	}

	#endregion

	#region Types

	public bool IsDebrisType(BuildingType type) => type >= BuildingType.DebrisA;

	public bool IsDefensiveType(BuildingType type) => type >= BuildingType.Tower_Heavy && type <= BuildingType.Tower_Straight;

	public bool IsTargetableType(BuildingType type) => type != BuildingType.Wall && !IsDebrisType(type);

	public Archetype CalculateArchetype(BuildingType type)
	{
		if (type == BuildingType.BaseCamp)
			return Archetype.Citadel;
		if (IsDefensiveType(type))
			return Archetype.Defensive;
		if (type == BuildingType.Farm || type == BuildingType.FoodStore || type == BuildingType.MetalMine || type == BuildingType.MetalStore)
			return Archetype.Resource;
		return Archetype.Default;
	}

	public bool IsArchetype(Archetype archetype, BuildingType type) => CalculateArchetype(type) == archetype;

	public BuildingUpgradeResourceType GetBuildingUpgradeResourceType(BuildingType type) => (BuildingUpgradeResourceType)Singleton<GameSystems>.Instance.gameData.buildingUpgradeResourceType[(int)type];

	public GameData.DebrisCollectData GetDebrisCollectData(Building b) => Singleton<GameSystems>.Instance.gameData.debrisCollectData[b.type - BuildingType.DebrisA];

	#endregion

	#region Capacities and rates

	public int GetBaseCampLevel()
	{
		List<Building> baseCamps = GetPlayerBuildingList(BuildingType.BaseCamp);
		return (baseCamps.Count > 0) ? baseCamps[0].Level : 0;
	}

	public int GetAvailableEngineers() => Singleton<GameSystems>.Instance.playerData.engineers - buildings.FindAll(b => b.isUpgrading).Count;

	public int GetTotalFoodCapacity() => GetStorageCapacity(BuildingType.FoodStore);

	public int GetTotalMetalCapacity() => GetStorageCapacity(BuildingType.MetalStore);

	// built stores of the kind plus the base camp
	private int GetStorageCapacity(BuildingType storeType)
	{
		GameData gameData = Singleton<GameSystems>.Instance.gameData;
		int capacity = 0;
		foreach (Building b in buildings)
		{
			if ((b.type == storeType || b.type == BuildingType.BaseCamp) && !b.newBuilding)
				capacity += gameData.buildingCapacities[(int)b.type, b.Level];
		}
		return capacity;
	}

	public float GetTotalFoodPerMinute() => GetProductionPerMinute(BuildingType.Farm);

	public float GetTotalMetalPerMinute() => GetProductionPerMinute(BuildingType.MetalMine);

	private float GetProductionPerMinute(BuildingType producerType)
	{
		float rate = 0f;
		foreach (Building b in buildings)
		{
			if (b.type == producerType && !b.newBuilding)
				rate += ((BuildingResource)b).ProductionRate * 60f;
		}
		return rate;
	}

	public bool AreResourceStoragesFull(Building b)
	{
		PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
		return (b.type == BuildingType.Farm) ? playerData.food >= GetTotalFoodCapacity() : playerData.metal >= GetTotalMetalCapacity();
	}

	public int GetTotalUnitCapacity()
	{
		GameData gameData = Singleton<GameSystems>.Instance.gameData;
		int capacity = 0;
		foreach (Building b in buildings)
		{
			if (b.type == BuildingType.Barracks && !b.newBuilding)
				capacity += gameData.unitLimits[b.Level];
		}
		return capacity;
	}

	// room taken by the trained army
	public int GetCurrentUnitCapacity()
	{
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		int used = 0;
		for (int i = 0; i < gameSystems.playerData.aUnitData.Length; ++i)
			used += gameSystems.playerData.aUnitData[i].unitCount * gameSystems.gameData.unitSizes[i];
		return used;
	}

	// room taken by the army and the units queued in every barracks
	public int GetCurrentUnitInTrainingCapacity()
	{
		int used = GetCurrentUnitCapacity();
		foreach (Building b in GetPlayerBuildingList(BuildingType.Barracks))
		{
			BuildingBarracks barracks = (BuildingBarracks)b;
			if (barracks.GetTrainingQueueCount() > 0)
				used += barracks.GetTotalBarracksCapacityInUse();
		}
		return used;
	}

	public int GetCurrentUnitCount()
	{
		int count = 0;
		foreach (PlayerData.UnitData unitData in Singleton<GameSystems>.Instance.playerData.aUnitData)
			count += unitData.unitCount;
		return count;
	}

	#endregion

	#region Costs and rules

	public int GetBuildingCost(BuildingType type, BuildingLevel level) => Singleton<GameSystems>.Instance.gameData.buildingCosts[(int)type, Mathf.Max((int)level, 0)];

	public int GetBuildingUpgradeCost(Building b) => Singleton<GameSystems>.Instance.gameData.buildingCosts[(int)b.type, b.UpgradeLevel];

	// seconds to reach level index `level`; the best built workshop speeds building work up by buildingWorkshopBoosts[its level]
	public int GetBuildingUpgradeTime(int type, int level, bool applyWorkshopBoost)
	{
		GameData gameData = Singleton<GameSystems>.Instance.gameData;
		float speed = 1f;
		if (applyWorkshopBoost)
		{
			foreach (Building workshop in GetPlayerBuildingList(BuildingType.Workshop))
			{
				if (!workshop.newBuilding)
					speed = Mathf.Max(speed, gameData.buildingWorkshopBoosts[workshop.Level]);
			}
		}
		return Mathf.CeilToInt(gameData.buildingTimes[type, level] / speed);
	}

	public bool CanBuildingBeUpgraded(Building b) => b.type == BuildingType.BaseCamp || b.UpgradeLevel <= GetBaseCampLevel();

	public bool CanBuildingBePurchased(BuildingType type)
	{
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		if (GetPlayerBuildingListCount(type) >= gameSystems.gameData.buildingLimits[(int)type, GetBaseCampLevel()])
			return false;
		return !gameSystems.IsInTutorialMode() || gameSystems.tutorialManager.CanBuildingBePurchased(type);
	}

	public Building GetUpgradingBuildingOrDebrisWithShortestCompletionTime()
	{
		Building shortest = null;
		foreach (Building b in buildings)
		{
			if (b.isUpgrading && (shortest == null || b.upgradeTimeRemaining < shortest.upgradeTimeRemaining))
				shortest = b;
		}
		return shortest;
	}

	#endregion

	#region Purchase, upgrade, debris

	public void SetBuildingHeld(GameObject building, bool held)
	{
		if (held)
		{
			ForceBuildingDeselection();
			heldBuilding = building.GetComponent<Building>();
			Singleton<GameSystems>.Instance.uiBuildingCreate.Enable(heldBuilding);
		}
		else
		{
			heldBuilding = null;
			draggedBuilding = null;
		}
	}

	public IEnumerator ConfirmBuildingPurchase(int ore)
	{
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		Building b = buildingPurchaseInProgress.GetComponent<Building>();
		SetBuildingHeld(buildingPurchaseInProgress, false);
		Spend(GetBuildingUpgradeResourceType(b.type), GetBuildingCost(b.type, BuildingLevel.Level_1));
		SpendOre(ore);
		AddBuilding(b);
		PlaceBuilding(b, false);
		UpgradeBuilding(b, ore);
		Web web = new Web();
		yield return gameSystems.StartCoroutine(web.BuildingAdd((int)b.type, b.gridCellIndex, ore));
		buildingPurchaseInProgress = null;
	}

	public void DestroyNewBuilding()
	{
		if (heldBuilding)
		{
			UIBuildingCreate uiBuildingCreate = Singleton<GameSystems>.Instance.uiBuildingCreate;
			if (uiBuildingCreate.selectedBuilding == heldBuilding)
				uiBuildingCreate.Disable();
			Destroy(heldBuilding.gameObject);
			heldBuilding = null;
			draggedBuilding = null;
			buildingPurchaseInProgress = null;
		}
	}

	// the caller pays and tells the server ("lvl")
	public void UpgradeBuilding(Building b, int ore)
	{
		StartWork(b, GetBuildingUpgradeTime((int)b.type, b.UpgradeLevel, true));
	}

	private void StartWork(Building b, int seconds)
	{
		b.isUpgrading = true;
		b.upgradeTimeRemaining = seconds;
		b.timeToUpgrade = Singleton<GameSystems>.Instance.GetCurrentTime() + seconds;
		Changed(b);
	}

	public void FinishUpgradeBuilding(Building b, int ore)
	{
		SpendOre(ore);
		Send(new Web().BuildingSpeedUp((int)b.type, b.gridCellIndex));
		b.upgradeTimeRemaining = 0f;
		b.UpdateUpgradeTimeRemaining();
		CompleteUpgrade(b, false);
	}

	public void CancelUpgradeBuilding(Building b)
	{
		Send(new Web().BuildingCancelUpgrade((int)b.type, b.gridCellIndex));
		Refund(GetBuildingUpgradeResourceType(b.type), GetBuildingUpgradeCost(b));
		b.isUpgrading = false;
		b.upgradeTimeRemaining = 0f;
		b.timeToUpgrade = 0;
		if (b.newBuilding)
			RemoveBuilding(b);
		Changed(b);
	}

	// the caller pays and tells the server ("debrisStartCollect")
	public void ClearDebris(Building b)
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.DebrisStart);
		StartWork(b, GetDebrisCollectData(b).time);
	}

	public void FinishDebrisClearing(Building b, int ore)
	{
		SpendOre(ore);
		Send(new Web().DebrisSpeedUp((int)b.type, b.gridCellIndex));
		CompleteUpgrade(b, false);
	}

	public void CancelClearDebris(Building b)
	{
		GameData.DebrisCollectData data = GetDebrisCollectData(b);
		Send(new Web().DebrisCancelCollecting((int)b.type, b.gridCellIndex));
		Refund((BuildingUpgradeResourceType)data.resourceSpendType, data.cost);
		b.isUpgrading = false;
		b.upgradeTimeRemaining = 0f;
		b.timeToUpgrade = 0;
		Changed(b);
	}

	private void CompleteUpgrade(Building b, bool timedOut)
	{
		if (IsDebrisType(b.type))
		{
			if (timedOut)
				Send(new Web().DebrisCompleteCollecting((int)b.type, b.gridCellIndex));
			AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.DebrisEnd);
			RemoveBuilding(b);
		}
		else
		{
			GameData gameData = Singleton<GameSystems>.Instance.gameData;
			b.isUpgrading = false;
			b.newBuilding = false;
			b.timeToUpgrade = 0;
			b.HealthMax = gameData.buildingHealth[(int)b.type, b.Level];
			b.HealthCurr = b.HealthMax;
			b.SetSprite(GetSpriteCollection(b));
			if (timedOut)
				Singleton<GameSystems>.Instance.StartCoroutine(CheckUpgrades());
			if (b.type == BuildingType.Academy)
				((BuildingAcademy)b).UnlockNewUnits();
		}
		if (BuildingUpgradedCallback != null)
			BuildingUpgradedCallback();
		Changed(b);
	}

	private IEnumerator CheckUpgrades()
	{
		buildingCheckUpgradeInProgress = true;
		Web web = new Web();
		yield return Singleton<GameSystems>.Instance.StartCoroutine(web.BuildingCheckUpgrades());
		buildingCheckUpgradeInProgress = false;
	}

	// a building changed state: HUD gauges and its selection panel
	private void Changed(Building b)
	{
		Singleton<GameSystems>.Instance.uiHud.Refresh();
		if (BuildingSelected == b)
			RefreshSelection();
	}

	private tk2dSpriteCollectionData GetSpriteCollection(Building b)
	{
		bool human = Singleton<GameSystems>.Instance.playerData.allegiance == Allegiance.Human;
		GameObject collection;
		if (b.type == BuildingType.Wall)
			collection = human ? wallHumanSpriteCollectionPrefab : wallAlienSpriteCollectionPrefab;
		else
			collection = (human ? buildingHumanSpriteCollectionPrefabs : buildingAlienSpriteCollectionPrefabs)[b.Level];
		return collection.GetComponent<tk2dSpriteCollection>().spriteCollection;
	}

	#endregion

	#region Resources

	public void CollectResource(Building b)
	{
		BuildingResource resource = (BuildingResource)b;
		if (!resource.CanCollect)
			return;
		GameSystems gameSystems = Singleton<GameSystems>.Instance;
		PlayerData playerData = gameSystems.playerData;
		bool food = (b.type == BuildingType.Farm);
		int room = food ? GetTotalFoodCapacity() - playerData.food : GetTotalMetalCapacity() - playerData.metal;
		int amount = Mathf.Max(Mathf.Min((int)resource.ResourceStored, room), 0);
		resource.ResourceStored -= amount;
		b.timeLastCollection = gameSystems.GetCurrentTime();
		if (food)
			playerData.food += amount;
		else
			playerData.metal += amount;
		Send(new Web().BuildingCollection((int)b.type, b.gridCellIndex));
		AudioManager.Instance.PlayOnceOff(food ? AudioManager.Sounds.Food : AudioManager.Sounds.Metal);
		GameObject popup = Instantiate(uiResourceCollectedPrefab) as GameObject;
		popup.GetComponent<UIResourceCollected>().Enable(b, amount);
		gameSystems.uiHud.Refresh();
	}

	private void Spend(BuildingUpgradeResourceType resourceType, int cost)
	{
		PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
		if (resourceType == BuildingUpgradeResourceType.Food)
			playerData.food -= Mathf.Min(cost, playerData.food);
		else
			playerData.metal -= Mathf.Min(cost, playerData.metal);
	}

	private void Refund(BuildingUpgradeResourceType resourceType, int amount)
	{
		PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
		if (resourceType == BuildingUpgradeResourceType.Food)
			playerData.food = Mathf.Min(playerData.food + amount, GetTotalFoodCapacity());
		else
			playerData.metal = Mathf.Min(playerData.metal + amount, GetTotalMetalCapacity());
	}

	private void SpendOre(int ore)
	{
		if (ore > 0)
			Singleton<GameSystems>.Instance.playerData.ore -= ore;
	}

	private void Send(IEnumerator query)
	{
		Singleton<GameSystems>.Instance.StartCoroutine(query);
	}

	#endregion

	#region Units

	public void CreateUnitUpgradeProgressBar(Building b)
	{
		Vector3 position = b.transform.position;
		position.y += b.GetGroundSpriteHeight();
		position.z = 9f;
		GameObject bar = Instantiate(unitUpgradeProgressBarPrefab, position, Quaternion.identity) as GameObject;
		bar.transform.parent = b.transform;
	}

	public void AddUnitUpgradeNotification()
	{
		float seconds = Singleton<GameSystems>.Instance.playerData.unitArchetypeTimeToUpgrade;
		if (seconds > 0f)
			NotificationManager.Instance.AddLocalNotification(LocalisationManager.Instance.GetString("PN_UnitUpgradeComplete"), seconds);
	}

	// a screen cancelled every notification: schedule this manager's own again (each adds none when its time is 0)
	private void AddOwnNotifications()
	{
		AddUnitUpgradeNotification();
		AddUnitTrainingCompleteNotificationMessage();
	}

	public void AddUnitTrainingCompleteNotificationMessage()
	{
		float seconds = 0f;
		foreach (Building b in GetPlayerBuildingList(BuildingType.Barracks))
			seconds = Mathf.Max(seconds, ((BuildingBarracks)b).GetTotalUnitTrainingTime());
		if (seconds > 0f)
			NotificationManager.Instance.AddLocalNotification(LocalisationManager.Instance.GetString("PN_UnitTrainingComplete"), seconds);
	}

	#endregion

	#region Selection and input

	public void SelectBuilding(Building b)
	{
		BuildingSelected = b;
		selectionDirty = true;
		ShowSelectionHud(true);
	}

	public void RefreshSelection()
	{
		if (BuildingSelected)
		{
			selectionDirty = true;
			ShowSelectionHud(false);
		}
	}

	// refresh the selection HUD when it is on top; push it when asked and it is not open
	private void ShowSelectionHud(bool push)
	{
		StructureController structureController = StructureController.Instance;
		GameObject hud = structureController.GetScreen(UIBuildingSelectedHUD.screenName);
		if (structureController.GetCurrentScreen() == hud)
		{
			UIBuildingSelectedHUD hudScript = hud.GetComponent<UIBuildingSelectedHUD>();
			hudScript.Disable();
			hudScript.Enable();
			selectionDirty = false;
		}
		else if (push && !structureController.IsScreenActive(UIBuildingSelectedHUD.screenName))
		{
			structureController.PushScreen(UIBuildingSelectedHUD.screenName);
			selectionDirty = false;
		}
	}

	public void ForceBuildingDeselection()
	{
		BuildingSelected = null;
		selectionDirty = false;
		StructureController structureController = StructureController.Instance;
		if (structureController.IsScreenActive(UIBuildingSelectedHUD.screenName))
		{
			structureController.PopToScreen(UIBuildingSelectedHUD.screenName);
			structureController.PopScreen();
		}
	}

	public bool IsBuildingHeld(GameObject building) => (heldBuilding && heldBuilding.gameObject == building) || (draggedBuilding && draggedBuilding.gameObject == building);

	public void StopInput()
	{
		DropBuilding();
		touchActive = false;
	}

	// build mode touches: a tap selects or deselects, a drag that starts on the held or selected building moves it;
	// a touch that skipped frames (UI input mode took it) or became a pinch is dropped
	public void UpdateInput()
	{
		if (touchActive && frame != touchFrame + 1)
			StopInput();
		touchFrame = frame;
		if (Input.touchCount != 1)
		{
			StopInput();
			return;
		}
		Touch touch = Input.touches[0];
		if (touch.phase == TouchPhase.Began)
		{
			touchActive = true;
			PickUpBuilding(touch.position);
		}
		else if (touchActive && touch.phase == TouchPhase.Ended)
		{
			touchActive = false;
			if (draggedBuilding)
				DropBuilding();
			else if (!heldBuilding && !Singleton<CameraTopDown>.Instance.allowPanning)
				TapAt(touch.position);
		}
		else if (touchActive && touch.phase == TouchPhase.Canceled)
			StopInput();
		else if (draggedBuilding)
			DragBuildingTo(touch.position);
	}

	private bool ScreenToGridCoord(Vector2 screenPosition, out GridManager.GridCoord gridCoord)
	{
		GridManager grid = Singleton<GridManager>.Instance;
		Vector3 world = Camera.main.ScreenToWorldPoint(new Vector3(screenPosition.x, screenPosition.y, 0f));
		return grid.CartesianToGridCoord(grid.IsometricToCartesian(world), out gridCoord);
	}

	private void PickUpBuilding(Vector2 screenPosition)
	{
		GridManager.GridCoord gridCoord;
		Building b = heldBuilding ? heldBuilding : (tutorialBuildingDragDisabled ? null : BuildingSelected);
		if (b && ScreenToGridCoord(screenPosition, out gridCoord) && Singleton<GridManager>.Instance.IsCoordInRect(gridCoord, b.GetBuildingGridRect()))
		{
			draggedBuilding = b;
			dragGrab = new GridManager.GridCoord(gridCoord.gx - b.Location.gx, gridCoord.gy - b.Location.gy);
			dragFrom = b.Location;
			dragFromIndex = b.gridCellIndex;
			dragLifted = false;
		}
	}

	private void DragBuildingTo(Vector2 screenPosition)
	{
		GridManager grid = Singleton<GridManager>.Instance;
		Building b = draggedBuilding;
		int size = (int)b.size;
		GridManager.GridCoord gridCoord;
		Singleton<GameSystems>.Instance.inputMode = InputMode.Default;
		ScreenToGridCoord(screenPosition, out gridCoord);
		GridManager.GridCoord location = new GridManager.GridCoord(
			Mathf.Clamp(gridCoord.gx - dragGrab.gx, 0, grid.gridWidth - size),
			Mathf.Clamp(gridCoord.gy - dragGrab.gy, 0, grid.gridHeight - size));
		if (location != b.Location)
		{
			if (!dragLifted && b != heldBuilding)
			{
				grid.RemoveBuildingFromGrid(b);
				dragLifted = true;
			}
			b.Location = location;
			PlaceBuilding(b, true);
		}
	}

	// a moved building lands where it can stand (server "move"), else goes back; the new building stays held
	private void DropBuilding()
	{
		Building b = draggedBuilding;
		draggedBuilding = null;
		if (!b || !dragLifted)
			return;
		dragLifted = false;
		GridManager grid = Singleton<GridManager>.Instance;
		if (!grid.CanDeployObjectAt(b.Location.gx, b.Location.gy, (int)b.size, (int)b.size, b.gameObject))
			b.Location = dragFrom;
		grid.AddBuildingToGrid(b);
		PlaceBuilding(b, false);
		if (b.gridCellIndex != dragFromIndex)
			Send(new Web().BuildingMove((int)b.type, dragFromIndex, b.gridCellIndex));
	}

	private void TapAt(Vector2 screenPosition)
	{
		GridManager.GridCoord gridCoord;
		GameObject tapped = ScreenToGridCoord(screenPosition, out gridCoord) ? Singleton<GridManager>.Instance.GetGridObject(gridCoord) : null;
		Building b = tapped ? tapped.GetComponent<Building>() : null;
		if (b)
		{
			if (b != BuildingSelected && !tutorialBuildingSelectionDisabled && (!BuildingSelected || !tutorialBuildingDeselectionDisabled) &&
				(!tutorialSelectableBuilding || tutorialSelectableBuilding == b))
			{
				SelectBuilding(b);
			}
		}
		else if (BuildingSelected && !tutorialBuildingDeselectionDisabled)
			ForceBuildingDeselection();
	}

	#endregion

	#region Update

	void Update()
	{
		++frame;
		if (battle)
			return;
		for (int i = buildings.Count - 1; i >= 0; --i)
		{
			Building b = buildings[i];
			if (b.isUpgrading)
			{
				b.UpdateUpgradeTimeRemaining();
				if (!b.isUpgrading)
				{
					CompleteUpgrade(b, true);
					continue;
				}
			}
			if (b.isDestroyed)
			{
				b.RepairBuilding();
				if (!b.isDestroyed)
					Repaired(b);
			}
			BuildingBarracks barracks = b as BuildingBarracks;
			if (barracks != null)
				barracks.UpdateUnitTraining();
		}
		Building academy = buildings.Find(b => b.type == BuildingType.Academy);
		if (academy)
		{
			bool stillResearching = ((BuildingAcademy)academy).UpdateUnitUpgrading();
			if (researching && !stillResearching)
			{
				Send(new Web().UnitCheckUpgrades());
				Changed(academy);
			}
			researching = stillResearching;
		}
		if (selectionDirty && BuildingSelected)
			ShowSelectionHud(false);
	}

	private void Repaired(Building b)
	{
		PlaceBuilding(b, false);
		b.SetSprite(GetSpriteCollection(b));
		b.BuildingRepaired();
		if (GetPlayerBuildingRepairingListCount() == 0)
			Send(new Web().BuildingRepairAll());
	}

	#endregion
}

/*
 * Runs unit training for one barracks. UpdateTrainingData rebuilds the queue from the player's
 * saved training queues for this grid cell, AddUnitToTrainingQueue and RemoveUnitFromTrainingQueue
 * change it, and UpdateUnitTraining counts down the front unit by Time.deltaTime and credits it to
 * the player's unit counts when it finishes. The queue state is split in two:
 * unitTrainingArchetypeList holds each queued archetype once, in training order, and
 * unitTrainingDataList holds one struct per archetype index with its count and timers. Every time
 * is divided by trainingTimeMultiplier, which the boostTimeRemaining setter sets, so a boost
 * shortens remaining timers while it lasts. Update shows the boost effect, and UpdateUnitTraining
 * drives the progress bar.
 */
using System.Collections.Generic;
using UnityEngine;

public class BuildingBarracks : Building
{
	/// <summary>
	/// Per-archetype queue entry; because it is a struct, methods copy it out of
	/// unitTrainingDataList, change the copy and write it back.
	/// </summary>
	private struct UnitTrainingData
	{
		public ActorManager.Archetype unitArchetype;

		public ActorManager.ActorLevel unitLevel;

		public int unitToTrainCount;

		/// <summary>
		/// unitTimeToTrain is the unboosted time for one unit, taken from gameData.unitTimes;
		/// currentUnitTrainingTime is the boosted countdown for the unit now training.
		/// </summary>
		public float unitTimeToTrain;

		public float currentUnitTrainingTime;
	}

	public delegate void UnitTrainingCompleted(ActorManager.Archetype unitArchetype);

	/// <summary>
	/// Indexed by archetype number, from 0 up to ActorManager.Archetype.UnitCount.
	/// </summary>
	private UnitTrainingData[] unitTrainingDataList;

	/// <summary>
	/// Training order; each archetype appears at most once, and index 0 is the archetype now
	/// training.
	/// </summary>
	private List<ActorManager.Archetype> unitTrainingArchetypeList;

	/// <summary>
	/// Boosted seconds left for the whole queue, kept in step with the per-unit timers.
	/// </summary>
	private float totalUnitTrainingTime;

	private float trainingTimeMultiplier;

	private UIUnitTrainingProgressBar uiUnitTrainingProgressBar;

	/// <summary>
	/// Previous-frame states, so UpdateUnitTraining reacts only to transitions.
	/// </summary>
	private bool wasUpgrading;

	private bool wasBoosting;

	private float _boostTimeRemaining;

	public GameObject effectBuildBoostTwirl;

	private UnitTrainingCompleted unitTrainingCompletedDelegate;

	public float boostTimeRemaining
	{
		get
		{
			return _boostTimeRemaining;
		}
		set
		{
			_boostTimeRemaining = value;
			// Times are divided by this value, so a boost of 4 turns a 20 s unit into ceil(20/4) =
			// 5 s. The TimerReduce perma boost adds 0.1, giving 1.1 unboosted or 4.1 boosted.
			trainingTimeMultiplier = ((_boostTimeRemaining > 0f) ? 4f : 1f);
			trainingTimeMultiplier += (Singleton<GameSystems>.Instance.playerData.aBoosts[(int)PlayerData.PermaBoost.TimerReduce] ? 0.1f : 0f);
		}
	}

	public float TrainingTimeMultiplier => trainingTimeMultiplier;

	private void Start()
	{
		Initialise();
	}

	protected override void Initialise()
	{
		base.Initialise();
		// Keeps the HUD unit gauge current whenever a building upgrades; OnDestroy unsubscribes.
		BuildingManager.Instance.BuildingUpgradedCallback += BuildingUpgradedCallback;
		UpdateTrainingData();
	}

	public void OnDestroy()
	{
		if (effectBuildBoostTwirl != null)
		{
			effectBuildBoostTwirl.GetComponent<Effect>().RequestDestroy();
			effectBuildBoostTwirl = null;
		}
		// Unity's bool conversion is false for a destroyed manager, so the unsubscribe is skipped
		// in that case.
		if (BuildingManager.Instance)
		{
			BuildingManager.Instance.BuildingUpgradedCallback -= BuildingUpgradedCallback;
		}
	}

	private void BuildingUpgradedCallback()
	{
		Singleton<GameSystems>.Instance.uiHud.UpdateGaugeUnits();
	}

	public void CreateUnitTrainingProgressBar(GameObject unitTrainingProgressBar)
	{
		if (!battleMode)
		{
			Vector3 position = base.transform.position;
			position.y += GetGroundSpriteHeight();
			position.z = 9f;
			GameObject progressBarObject = Object.Instantiate(unitTrainingProgressBar, position, Quaternion.identity) as GameObject;
			progressBarObject.transform.parent = base.transform;
			uiUnitTrainingProgressBar = progressBarObject.GetComponent<UIUnitTrainingProgressBar>();
			// New or destroyed barracks start with the bar hidden; BuildingRepaired shows it
			// again.
			if (newBuilding || isDestroyed)
			{
				uiUnitTrainingProgressBar.gameObject.SetActive(false);
			}
		}
	}

	private void UpdateTrainingData()
	{
		// Rebuilds from scratch, so any queue state not held in playerData is dropped.
		unitTrainingDataList = new UnitTrainingData[(int)ActorManager.Archetype.UnitCount];
		unitTrainingArchetypeList = new List<ActorManager.Archetype>();
		totalUnitTrainingTime = 0f;
		PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
		// With no saved queues, the queue stays empty but allocated.
		if (playerData.unitTrainingQueues == null)
		{
			return;
		}
		for (int i = 0; i < unitTrainingDataList.Length; i++)
		{
			unitTrainingDataList[i] = default(UnitTrainingData);
			unitTrainingDataList[i].unitArchetype = (ActorManager.Archetype)i;
			unitTrainingDataList[i].unitToTrainCount = 0;
		}
		bool firstUnit = true;
		for (int j = 0; j < playerData.unitTrainingQueues.Length; j++)
		{
			PlayerData.TrainingQueue trainingQueue = playerData.unitTrainingQueues[j];
			// Only queues saved for this barracks' grid cell apply.
			if (trainingQueue.barracksCellIndex != gridCellIndex)
			{
				continue;
			}
			int unitArchetypeQueueIndex = 0;
			PlayerData.TrainingQueue.TrainingData[] queueTrainingDataList = trainingQueue.unitTrainingDataList;
			foreach (PlayerData.TrainingQueue.TrainingData trainingData in queueTrainingDataList)
			{
				int archetypeIndex = (int)trainingData.unitArchetype;
				if (archetypeIndex >= (int)ActorManager.Archetype.UnitCount)
				{
					continue;
				}
				int unitsLeft = trainingData.unitTrainingCount;
				// Each saved unit is re-queued one at a time. A unit is skipped if its size would
				// push BuildingManager's current capacity above its total capacity.
				while (unitsLeft-- > 0)
				{
					int unitSize = Singleton<GameSystems>.Instance.gameData.unitSizes[archetypeIndex];
					if (BuildingManager.Instance.GetCurrentUnitCapacity() + unitSize > BuildingManager.Instance.GetTotalUnitCapacity())
					{
						continue;
					}
					AddUnitToTrainingQueue(trainingData.unitArchetype, (ActorManager.ActorLevel)playerData.aUnitLevels[archetypeIndex], out unitArchetypeQueueIndex);
					// Only the first restored unit has its timer, and the total, wound back by the
					// whole seconds since its saved training time. Example: current time 1000,
					// saved 990, a 20 s unit at multiplier 1 gives elapsed 10, leaving 10 s.
					if (firstUnit)
					{
						float elapsedTime = Mathf.CeilToInt(Mathf.Max(Singleton<GameSystems>.Instance.GetCurrentTime() - trainingData.unitTrainingTimeInSeconds, 0));
						unitTrainingDataList[archetypeIndex].currentUnitTrainingTime = unitTrainingDataList[archetypeIndex].unitTimeToTrain / trainingTimeMultiplier - elapsedTime;
						totalUnitTrainingTime = Mathf.Max(totalUnitTrainingTime - elapsedTime, 0f);
						firstUnit = false;
					}
				}
			}
		}
	}

	public void UpdateUnitTraining()
	{
		bool boosting = false;
		// Read before the setter below can drop the multiplier, so if the boost ends this frame
		// the remaining times can be scaled back up by the boosted value.
		float boostedMultiplier = trainingTimeMultiplier;
		if (boostTimeRemaining > 0f)
		{
			boostTimeRemaining -= Time.deltaTime;
			boosting = boostTimeRemaining > 0f;
		}
		if (unitTrainingArchetypeList == null)
		{
			wasBoosting = boostTimeRemaining > 0f;
			return;
		}
		if (unitTrainingArchetypeList.Count > 0)
		{
			int archetypeIndex = (int)unitTrainingArchetypeList[0];
			UnitTrainingData unitTrainingData = unitTrainingDataList[archetypeIndex];
			bool unitTrained = false;
			// When a boost starts, remaining times shrink by the multiplier: 8 s left at 4 becomes
			// 2 s. When it ends, the captured multiplier scales them back, so 2 s becomes 8 s.
			if (!wasBoosting && boosting)
			{
				totalUnitTrainingTime = Mathf.CeilToInt(totalUnitTrainingTime / trainingTimeMultiplier);
				unitTrainingData.currentUnitTrainingTime = Mathf.CeilToInt(unitTrainingData.currentUnitTrainingTime / trainingTimeMultiplier);
			}
			else if (wasBoosting && !boosting)
			{
				totalUnitTrainingTime = Mathf.CeilToInt(totalUnitTrainingTime * boostedMultiplier);
				unitTrainingData.currentUnitTrainingTime = Mathf.CeilToInt(unitTrainingData.currentUnitTrainingTime * boostedMultiplier);
			}
			unitTrainingData.currentUnitTrainingTime -= Time.deltaTime;
			totalUnitTrainingTime -= Time.deltaTime;
			// When a unit finishes, the timer restarts for the next unit of the same archetype and
			// the player's count rises. A Web().UnitProcessTrainingQueue coroutine is started on
			// GameSystems, and the achievement and goals advance.
			if (unitTrainingData.currentUnitTrainingTime <= 0f)
			{
				unitTrainingData.currentUnitTrainingTime = Mathf.CeilToInt(unitTrainingData.unitTimeToTrain / trainingTimeMultiplier);
				unitTrainingData.unitToTrainCount--;
				unitTrained = true;
				Singleton<GameSystems>.Instance.playerData.aUnitData[archetypeIndex].unitCount++;
				Singleton<GameSystems>.Instance.StartCoroutine(new Web().UnitProcessTrainingQueue());
				AchievementManager.Instance.IncrementAchievement("ACH_UNITS1", 1);
				GoalManager.Instance.IncrementGoal("GOALD_UNITS1", 1);
				GoalManager.Instance.IncrementGoal("GOALW_UNITS1", 1);
			}
			// Once this archetype is used up, the next one in the list moves to the front.
			if (unitTrainingData.unitToTrainCount <= 0)
			{
				unitTrainingArchetypeList.RemoveAt(0);
			}
			// Writes the struct copy back; without this, the countdown and count changes are lost.
			unitTrainingDataList[archetypeIndex] = unitTrainingData;
			if (unitTrained && unitTrainingCompletedDelegate != null)
			{
				unitTrainingCompletedDelegate(unitTrainingData.unitArchetype);
			}
			Singleton<GameSystems>.Instance.uiHud.UpdateGaugeUnits();
		}
		// The bar is hidden when upgrading starts and shown again when it ends. It is the one made
		// by CreateUnitTrainingProgressBar.
		if (!isUpgrading)
		{
			if (wasUpgrading)
			{
				uiUnitTrainingProgressBar.gameObject.SetActive(true);
			}
			uiUnitTrainingProgressBar.UpdateProgressBar(this);
		}
		else if (!wasUpgrading)
		{
			uiUnitTrainingProgressBar.gameObject.SetActive(false);
		}
		wasUpgrading = isUpgrading;
		wasBoosting = boostTimeRemaining > 0f;
	}

	/// <summary>
	/// Appends one unit. The first unit of an archetype fixes its level and per-unit time and
	/// starts its timer; levels 0 and 1 both read column 0 of unitTimes. The total gains
	/// ceil(time/multiplier), so 30 s at 1.1 adds 28. Returns the new count and the archetype's
	/// position in training order.
	/// </summary>
	public int AddUnitToTrainingQueue(ActorManager.Archetype unitArchetype, ActorManager.ActorLevel unitLevel, out int unitArchetypeQueueIndex)
	{
		UnitTrainingData value = unitTrainingDataList[(int)unitArchetype];
		if (value.unitToTrainCount == 0)
		{
			int levelIndex = Mathf.Max((int)(unitLevel - 1), 0);
			value.unitArchetype = unitArchetype;
			value.unitLevel = unitLevel;
			value.unitTimeToTrain = Singleton<GameSystems>.Instance.gameData.unitTimes[(int)unitArchetype, levelIndex];
			value.currentUnitTrainingTime = Mathf.CeilToInt(value.unitTimeToTrain / trainingTimeMultiplier);
		}
		value.unitToTrainCount++;
		// An empty queue discards any leftover total before adding.
		if (unitTrainingArchetypeList.Count == 0)
		{
			totalUnitTrainingTime = 0f;
		}
		totalUnitTrainingTime += Mathf.CeilToInt(value.unitTimeToTrain / trainingTimeMultiplier);
		if (!unitTrainingArchetypeList.Contains(value.unitArchetype))
		{
			unitTrainingArchetypeList.Add(value.unitArchetype);
		}
		int count = unitTrainingArchetypeList.Count;
		unitArchetypeQueueIndex = 0;
		for (int i = 0; i < count; i++)
		{
			if (unitArchetype == unitTrainingArchetypeList[i])
			{
				unitArchetypeQueueIndex = i;
				break;
			}
		}
		unitTrainingDataList[(int)unitArchetype] = value;
		return value.unitToTrainCount;
	}

	/// <summary>
	/// Removes one unit and returns how many remain; an archetype that is not queued returns 0 with
	/// index 0. Removing the last unit drops the archetype and subtracts its current countdown from
	/// the total. Otherwise one full boosted unit time is subtracted and floored, never going below
	/// 0.
	/// </summary>
	public int RemoveUnitFromTrainingQueue(ActorManager.Archetype unitArchetype, out int unitArchetypeQueueIndex)
	{
		int count = unitTrainingArchetypeList.Count;
		int result = 0;
		unitArchetypeQueueIndex = 0;
		for (int i = 0; i < count; i++)
		{
			int index = (int)unitTrainingArchetypeList[i];
			UnitTrainingData value = unitTrainingDataList[index];
			if (value.unitArchetype == unitArchetype)
			{
				unitArchetypeQueueIndex = i;
				value.unitToTrainCount--;
				result = value.unitToTrainCount;
				if (result == 0)
				{
					unitTrainingArchetypeList.Remove(unitArchetype);
					totalUnitTrainingTime = Mathf.CeilToInt(Mathf.Max(totalUnitTrainingTime - value.currentUnitTrainingTime, 0f));
				}
				else
				{
					totalUnitTrainingTime = Mathf.FloorToInt(Mathf.Max(totalUnitTrainingTime - value.unitTimeToTrain / trainingTimeMultiplier, 0f));
				}
				unitTrainingDataList[index] = value;
				break;
			}
		}
		return result;
	}

	/// <summary>
	/// Zero when the queue is empty.
	/// </summary>
	public float GetCurrentUnitTrainingTimeRemaining()
	{
		float result = 0f;
		if (unitTrainingArchetypeList.Count > 0)
		{
			UnitTrainingData unitTrainingData = unitTrainingDataList[(int)unitTrainingArchetypeList[0]];
			result = unitTrainingData.currentUnitTrainingTime;
		}
		return result;
	}

	public float GetTotalUnitTrainingTime()
	{
		return totalUnitTrainingTime;
	}

	public int GetUnitToTrainCount(ActorManager.Archetype unitArchetype)
	{
		return unitTrainingDataList[(int)unitArchetype].unitToTrainCount;
	}

	/// <summary>
	/// Player-wide count, not limited to this barracks.
	/// </summary>
	public int GetUnitTrainedCount(ActorManager.Archetype unitArchetype)
	{
		return Singleton<GameSystems>.Instance.playerData.aUnitData[(int)unitArchetype].unitCount;
	}

	/// <summary>
	/// Weighted by unit size, so three queued units of size 2 count as 6.
	/// </summary>
	public int GetTotalUnitToTrainCount()
	{
		int total = 0;
		for (int i = 0; i < unitTrainingDataList.Length; i++)
		{
			ActorManager.Archetype archetype = (ActorManager.Archetype)i;
			total += GetUnitToTrainCount(archetype) * GetUnitToTrainSize(archetype);
		}
		return total;
	}

	/// <summary>
	/// Capacity used by trained units across all archetypes, read from player data.
	/// </summary>
	public int GetCurrentBarracksCapacityInUse()
	{
		int capacityInUse = 0;
		for (int i = 0; i < unitTrainingDataList.Length; i++)
		{
			ActorManager.Archetype unitArchetype = (ActorManager.Archetype)i;
			capacityInUse += GetUnitTrainedCount(unitArchetype) * GetUnitToTrainSize(unitArchetype);
		}
		return capacityInUse;
	}

	public int GetTotalBarracksCapacityInUse()
	{
		int capacityInUse = 0;
		for (int i = 0; i < unitTrainingDataList.Length; i++)
		{
			ActorManager.Archetype unitArchetype = (ActorManager.Archetype)i;
			capacityInUse += GetUnitToTrainCount(unitArchetype) * GetUnitToTrainSize(unitArchetype);
		}
		return capacityInUse;
	}

	/// <summary>
	/// Reads gameData.unitCosts at the player's level for the archetype, with levels 0 and 1 both
	/// using column 0. Archetypes at or past UnitCount cost 0.
	/// </summary>
	public int GetUnitToTrainCost(ActorManager.Archetype unitArchetype)
	{
		int result = 0;
		if (unitArchetype < ActorManager.Archetype.UnitCount)
		{
			GameSystems instance = Singleton<GameSystems>.Instance;
			int levelIndex = Mathf.Max(instance.playerData.aUnitLevels[(int)unitArchetype] - 1, 0);
			result = instance.gameData.unitCosts[(int)unitArchetype, levelIndex];
		}
		return result;
	}

	public int GetUnitToTrainSize(ActorManager.Archetype unitArchetype)
	{
		return Singleton<GameSystems>.Instance.gameData.unitSizes[(int)unitArchetype];
	}

	public float GetUnitTimeToTrain(ActorManager.Archetype unitArchetype)
	{
		return unitTrainingDataList[(int)unitArchetype].unitTimeToTrain;
	}

	public int GetCurrentUnitToTrainCount()
	{
		int result = 0;
		if (unitTrainingArchetypeList.Count > 0)
		{
			result = GetUnitToTrainCount(unitTrainingArchetypeList[0]);
		}
		return result;
	}

	public int GetTrainingQueueCount()
	{
		return (unitTrainingArchetypeList != null) ? unitTrainingArchetypeList.Count : 0;
	}

	/// <summary>
	/// UnitCount serves as the "none" value when nothing is queued.
	/// </summary>
	public ActorManager.Archetype GetCurrentUnitToTrainArchetype()
	{
		ActorManager.Archetype result = ActorManager.Archetype.UnitCount;
		if (unitTrainingArchetypeList.Count > 0)
		{
			result = unitTrainingArchetypeList[0];
		}
		return result;
	}

	/// <summary>
	/// Returns the live list, so any change the caller makes alters the queue.
	/// </summary>
	public List<ActorManager.Archetype> GetUnitTrainingArchetypeQueue()
	{
		return unitTrainingArchetypeList;
	}

	public void SetUnitTrainingCompletedDelegate(UnitTrainingCompleted newUnitTrainingCompletedDelegate)
	{
		unitTrainingCompletedDelegate = newUnitTrainingCompletedDelegate;
	}

	/// <summary>
	/// Finishes everything at once: each queued count is added to the player's unit counts, then
	/// the queue and total are cleared.
	/// </summary>
	public void EmptyTrainingQueue()
	{
		for (int i = 0; i < unitTrainingDataList.Length; i++)
		{
			Singleton<GameSystems>.Instance.playerData.aUnitData[i].unitCount += unitTrainingDataList[i].unitToTrainCount;
			unitTrainingDataList[i].unitToTrainCount = 0;
			unitTrainingDataList[i].currentUnitTrainingTime = 0f;
		}
		unitTrainingArchetypeList.Clear();
		unitTrainingArchetypeList.TrimExcess();
		totalUnitTrainingTime = 0f;
	}

	public override bool HasProgressBar => true;

	private void Update()
	{
		// Spawns the twirl while a boost runs, scaled by building size over 5 and placed 0.1 below
		// the ground depth for the centre's y. The twirl is removed when the boost ends.
		if (boostTimeRemaining > 0f && effectBuildBoostTwirl == null)
		{
			Vector3 buildingCenterIsometric = GetBuildingCenterIsometric();
			buildingCenterIsometric.z = GameSystems.GetGroundDepthZFromY(buildingCenterIsometric.y) - 0.1f;
			effectBuildBoostTwirl = EffectManager.Instance.SpawnEffect("BuildBoostTwirl", buildingCenterIsometric);
			effectBuildBoostTwirl.transform.localScale = Vector3.one * (GetBuildingSize() / 5f);
		}
		else if (boostTimeRemaining <= 0f && effectBuildBoostTwirl != null)
		{
			effectBuildBoostTwirl.GetComponent<Effect>().RequestDestroy();
			effectBuildBoostTwirl = null;
		}
	}

	public override void BuildingRepaired()
	{
		base.BuildingRepaired();
		Vector3 position = base.transform.position;
		// Detaching first lets the bar's world position be set directly; it is then re-parented
		// and shown.
		uiUnitTrainingProgressBar.gameObject.transform.parent = null;
		position.y += GetGroundSpriteHeight();
		position.z = 9f;
		uiUnitTrainingProgressBar.gameObject.transform.position = position;
		uiUnitTrainingProgressBar.gameObject.transform.parent = base.transform;
		uiUnitTrainingProgressBar.gameObject.SetActive(true);
	}
}

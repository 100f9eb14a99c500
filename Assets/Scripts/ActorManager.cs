/*
 * Keeps the registry of live actors, spawns unit prefabs, and runs the fixed-step loop that drives
 * building AI, unit AI, projectiles and the battle in that order. Path requests are queued by
 * callers and resolved synchronously in FixedUpdate, at most 30 per step; those aimed at a target
 * building are stored in a cache keyed by the start grid cell with a reference count. Player
 * buildings are scanned each step to refresh flood paths, update walkability when a building dies,
 * and push dirty graph updates. The path cache exists only between OnBattleBegin and OnDestroy,
 * which releases every cached path.
 */
using UnityEngine;
using FallingSkies;
using Constants = FallingSkies.Constants;
using System;
using System.Collections.Generic;
using System.Collections;
using Pathfinding;

public class ActorManager : MonoBehaviour
{
    public static ActorManager Instance { get; set; }

    /// <summary>
    /// Seeded with 1 in Awake, so the engineer spawn rows repeat the same sequence every run.
    /// </summary>
    public System.Random randDet { get; set; }

    /// <summary>
    /// Human types, alien types and levels each end in Count; the spawn methods use
    /// ActorLevel.Count as the stride into the prefab arrays.
    /// </summary>
    public enum HumanActorType
    {
        Soldier,
        Fighter,
        Scout,
        Beserker,
        Bazooka,
        SpikedKid,
        FieldMedic,
        Truck50Calibre,
        Engineer,
        Count,
    }

    public enum AlienActorType
    {
        CrustyKid,
        HarnessedKid,
        Crawly,
        Skitter,
        Mech,
        Beamer,
        SkitterMedic,
        MegaMech,
        Engineer,
        Count,
    }

    /// <summary>
    /// Each archetype takes its integer value from a human type; SpawnActor casts that value to
    /// HumanActorType or AlienActorType, so archetype N picks entry N of whichever enum the
    /// allegiance selects.
    /// </summary>
    public enum Archetype
    {
        CloseRange = HumanActorType.Soldier,
        LongRange = HumanActorType.Fighter,
        Scout = HumanActorType.Scout,

        CloseRangeElite = HumanActorType.Beserker,
        LongRangeElite = HumanActorType.Bazooka,
        ScoutElite = HumanActorType.SpikedKid,

        Healer = HumanActorType.FieldMedic,

        HeavyWeapons = HumanActorType.Truck50Calibre,

        /// <summary>
        /// UnitCount has the same value as Engineer, so the two compare equal.
        /// </summary>
        UnitCount = HumanActorType.Engineer,

        Engineer = HumanActorType.Engineer,

        Count = HumanActorType.Count
    }

    public enum ActorLevel
    {
        Level_1,
        Level_2,
        Level_3,
        Level_4,
        Level_5,
        Count
    }

    /// <summary>
    /// Laid out as ActorLevel.Count consecutive prefabs per type, in enum order; see
    /// SpawnHumanActor for the index.
    /// </summary>
    public GameObject[] humanActors;
    public GameObject[] alienActors;

    public float[] actorArchetypeMoveSpeed;

    public List<Actor> actorInstanceList { get; set; }
    public List<AIController> aiControllers { get; set; }
    public List<AIControllerBuilding> aiControllerBuildings { get; set; }
    public List<Building> playerBuildings { get; set; }

    /// <summary>
    /// Filled by QueueRequestPath and drained in FixedUpdate, so a request is only resolved on a
    /// later fixed step.
    /// </summary>
    private Queue<PathData> pathQueue;

    public struct PathData
    {
        public Seeker seeker;
        public Vector3 position;
        public Vector3 destination;
        public OnPathDelegate onPathComplete;
        public Building targetBuilding;
    }

    /// <summary>
    /// Null until OnBattleBegin; each start cell holds one entry per cached target building path.
    /// </summary>
    public Dictionary<GridManager.GridCoord, List<PathCacheData>> pathCache = null;

    public struct PathCacheData
    {
        public GridManager.GridCoord gcdStart;
        public GridManager.GridCoord gcdEnd;
        public Building targetBuilding;
        public Pathfinding.Path path;
        /// <summary>
        /// Starts at 1 for the request that computed the path, rises on each cache hit and falls on
        /// each release.
        /// </summary>
        public int refCount;
    }

    /// <summary>
    /// The destroyed flag forces a flood path refresh on the next fixed step; the damaged flag only
    /// does so once 2 seconds have passed since the last refresh.
    /// </summary>
    private bool bGlobalFloodPathDirtyDestroyed { get; set; }
    private bool bGlobalFloodPathDirtyDamaged { get; set; }

    // Hack fix so nearby destroyed buildings don't end up trying to sync the path.
    private float timeLastRefreshFloodPath { get; set; }
    
    // Use this for initialization
    void Awake()
    {
        Instance = this;
        pathQueue = new Queue<PathData>();
        aiControllers = new List<AIController>();
        aiControllerBuildings = new List<AIControllerBuilding>();
        playerBuildings = new List<Building>();
        randDet = new System.Random(1);

        actorInstanceList = new List<Actor>();
    }

    void OnDestroy()
    {
        // The cache is null if no battle began, and ReleaseAllCachedPath would fail on a null
        // dictionary.
        if (pathCache != null)
        {
            ReleaseAllCachedPath();
        }

        Instance = null;
    }

    public void OnBattleBegin()
    {
        if (pathCache == null)
        {
            pathCache = new Dictionary<GridManager.GridCoord, List<PathCacheData>>();
        }
    }

    /// <summary>
    /// Only called from FixedUpdate after checking pathCache is non-null. Adds a new entry even if
    /// one for the same start and target exists.
    /// </summary>
    public void CachePath(Pathfinding.Path path, GridManager.GridCoord gcdStart, Building targetBuilding)
    {
        PathCacheData pathData = new PathCacheData();
        pathData.gcdStart = gcdStart;
        pathData.targetBuilding = targetBuilding;
        pathData.path = path;
        pathData.refCount = 1;

        List<PathCacheData> listPathData = null;
        if (!pathCache.TryGetValue(gcdStart, out listPathData))
        {
            listPathData = new List<PathCacheData>();
            pathCache.Add(gcdStart, listPathData);
        }

        if (listPathData != null)
        {
            listPathData.Add(pathData);
        }
    }

    /// <summary>
    /// Returns the first entry at this start cell whose target matches and counts a new holder; the
    /// caller must later hand the path to ReleaseCachedPath.
    /// </summary>
    public Pathfinding.Path GetCachedPath(GridManager.GridCoord gridPos, Building targetBuilding)
    {
        if (pathCache == null)
            return null;

        List<PathCacheData> listPathData = null;
        if (Instance.pathCache.TryGetValue(gridPos, out listPathData))
        {
            for (int i = 0; i < listPathData.Count; ++i)
            {
                if ((listPathData[i].targetBuilding == targetBuilding))
                {
                    // List indexing returns a copy of the struct, so the count is changed on a
                    // local and written back; changing the copy alone would not persist.
                    PathCacheData data = listPathData[i];
                    data.refCount++;
                    listPathData[i] = data;

                    return data.path;
                }
            }
        }

        return null;
    }

    public Pathfinding.Path GetCachedPathWithTarget(GridManager.GridCoord gridPos, BuildingManager.Archetype buildingArchetype, out Building targetBuilding)
    {
        if (pathCache != null)
        {
            List<PathCacheData> listPathData = null;
            if (Instance.pathCache.TryGetValue(gridPos, out listPathData))
            {
                for (int i = 0; i < listPathData.Count; ++i)
                {
                    // Citadel acts as a wildcard here: any target archetype matches, otherwise
                    // only entries whose target has the requested archetype are considered.
                    if (buildingArchetype != BuildingManager.Archetype.Citadel)
                    {
                        if (listPathData[i].targetBuilding.archetype != buildingArchetype)
                            continue;
                    }

                    // Entries whose building is dead are skipped, so the result is the first live
                    // target in list order, or null with a null building.
                    if (!listPathData[i].targetBuilding.IsDead)
                    {
                        PathCacheData data = listPathData[i];
                        data.refCount++;
                        listPathData[i] = data;

                        targetBuilding = listPathData[i].targetBuilding;
                        return data.path;
                    }
                }
            }
        }

        targetBuilding = null;
        return null;
    }

    /// <summary>
    /// Matches by path reference, not target. An entry is only removed once no holders remain and
    /// its target is dead; paths to live buildings stay cached at zero count for reuse.
    /// </summary>
    public void ReleaseCachedPath(GridManager.GridCoord gridPos, Pathfinding.Path path)
    {
        if (pathCache == null)
            return;

        List<PathCacheData> listPathData = null;
        if (Instance.pathCache.TryGetValue(gridPos, out listPathData))
        {
            for (int i = 0; i < listPathData.Count; ++i)
            {
                if ((listPathData[i].path == path))
                {
                    PathCacheData data = listPathData[i];
                    data.refCount--;
                    listPathData[i] = data;

                    if (data.refCount <= 0)
                    {
                        if (listPathData[i].targetBuilding.IsDead)
                        {
                            data.path.Release(this);
                            data.path = null;
                            // Returning right after RemoveAt keeps the loop from reading an index
                            // that has shifted.
                            listPathData.RemoveAt(i);
                            return;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Releases this manager's claim on every cached path, then empties each list and the
    /// dictionary.
    /// </summary>
    public void ReleaseAllCachedPath()
    {
        foreach (KeyValuePair<GridManager.GridCoord, List<PathCacheData>> kv in pathCache)
        {
            foreach (PathCacheData p in kv.Value)
            {
                p.path.Release(this);
            }
            kv.Value.RemoveRange(0, kv.Value.Count);
            kv.Value.TrimExcess();
        }
        pathCache.Clear();
        return;
    }


    /// <summary>
    /// Building AI runs before unit AI, then projectiles, then the battle, each once per fixed
    /// step.
    /// </summary>
    void FixedUpdate()
    {
        for (int i = 0; i < aiControllerBuildings.Count; ++i)
        {
            aiControllerBuildings[i].OnFixedUpdate();
        }

        for (int i = 0; i < aiControllers.Count; ++i)
        {
            aiControllers[i].OnFixedUpdate();
        }

        ProjectileManager pm = ProjectileManager.Instance;
        if (pm != null)
        {
            pm.OnFixedUpdate();
        }

        BattleManager bm = BattleManager.Instance;
        if (bm != null)
        {
            bm.OnFixedUpdate();
        }

        // The building list is filled lazily the first step it is empty.
        if (playerBuildings.Count == 0)
        {
            BuildingManager.Instance.GetPlayerBuildings(playerBuildings);
        }

        int refreshFloodPathCount = 0;
        bool bRefreshFloodPath = false;
        // Example: damage reported at 10.5s when the last refresh was at 9.0s waits until time
        // passes 11.0s; a destroyed building refreshes at once regardless.
        if (bGlobalFloodPathDirtyDestroyed || (bGlobalFloodPathDirtyDamaged && ((UnityEngine.Time.time - timeLastRefreshFloodPath) > 2.0f)))
        {
            bRefreshFloodPath = true;
            timeLastRefreshFloodPath = UnityEngine.Time.time;
            bGlobalFloodPathDirtyDamaged = false;
            bGlobalFloodPathDirtyDestroyed = false;
        }

        for (int i = 0; i < playerBuildings.Count; ++i)
        {
            Building building = playerBuildings[i];
            if (building.floodPath != null && bRefreshFloodPath)
            {
                building.RequestRefreshFloodPath();
            }

            // A building's death is handled once: isDestroyed guards it, the footprint of size by
            // size cells becomes walkable basic ground, and its flood path is rebuilt.
            if (building.IsDead && !building.isDestroyed)
            {
                building.isDestroyed = true;
                GridManager.Instance.UpdateAstarWalkability(building.Location.gx, building.Location.gy, (int)building.size, (int)building.size, true, GridManager.AstarTag.BasicGround);
                building.RefreshFloodPath();
            }
            else if (!building.isDestroyed && building.targetedCount > 0 && building.bRefreshFloodPath && refreshFloodPathCount < 2)
            {
                building.RefreshFloodPath();
                // Waits synchronously so the flood path is complete before any queued tracer in
                // this step reads it.
                AstarPath.WaitForPath(building.floodPath);
                ++refreshFloodPathCount;
            }
            else if (building.guoIsDirty)
            {
                AstarPath.active.UpdateGraphs(building.guo);
                building.guoIsDirty = false;
            }
        }

        // The counter is reused to cap queued path requests at 30 per fixed step; the rest wait
        // for later steps.
        refreshFloodPathCount = 0;
        while (refreshFloodPathCount < 30 && pathQueue.Count > 0)
        {
            PathData pd = pathQueue.Dequeue();
            Building targetBuilding = pd.targetBuilding;
            Pathfinding.Path path = null;
            // A target with a flood path gets a tracer that follows that flood path back from the
            // start position; otherwise a direct start to destination search is run.
            if (targetBuilding != null && targetBuilding.floodPath != null)
            {
                Pathfinding.FloodPathTracer ft = Pathfinding.FloodPathTracer.Construct(pd.position, targetBuilding.floodPath, null);
                // Both branches claim the path for this manager, which is the claim the cache
                // release methods later drop.
                ft.Claim(Instance);
                pd.seeker.StartPath(ft, pd.onPathComplete);
                AstarPath.WaitForPath(ft);
                path = ft;
            }
            else
            {
                path = pd.seeker.StartPath(pd.position, pd.destination, pd.onPathComplete);
                path.Claim(this);
                AstarPath.WaitForPath(path);
            }

            // Only successful paths with a target building are cached, keyed by the grid cell of
            // the start position.
            if (pathCache != null && path != null && !path.error && targetBuilding != null)
            { 
                GridManager.GridCoord gcd = new GridManager.GridCoord();
                GridManager.Instance.CartesianToGridCoord(pd.position, out gcd);
                CachePath(path, gcd, targetBuilding);
            }

            ++refreshFloodPathCount;
        }
    }

    public void SetGlobalFloodPathDirtyDestroyed(bool bGlobalFloodPathDirtyDestroyed)
    {
        this.bGlobalFloodPathDirtyDestroyed = bGlobalFloodPathDirtyDestroyed;
    }

    public void SetGlobalFloodPathDirtyDamaged(bool bGlobalFloodPathDirtyDamaged)
    {
        this.bGlobalFloodPathDirtyDamaged = bGlobalFloodPathDirtyDamaged;
    }

    /// <summary>
    /// Keeps the list ordered by descending archetype value, inserting after existing equals.
    /// Example: archetypes 8,4,4,0 with a new 4: indices 0 to 2 are not smaller, index becomes 3,
    /// index 3 holds 0 and breaks, giving 8,4,4,4,0.
    /// </summary>
    public void RegisterActor(Actor actorInstance)
    {
        int index = 0;
        for (int i = 0; i < actorInstanceList.Count; ++i)
        {
            if (actorInstanceList[i].archetype < actorInstance.archetype)
            {
                break;
            }
            index = i + 1;
        }

        actorInstanceList.Insert(index, actorInstance);
    }

    public void QueueRequestPath(Seeker seeker, Vector3 position, Vector3 destination, OnPathDelegate onPathComplete, Building targetBuilding = null)
    {
        PathData pd = new PathData();
        pd.seeker = seeker;
        pd.position = position;
        pd.destination = destination;
        pd.onPathComplete = onPathComplete;
        pd.targetBuilding = targetBuilding;
        pathQueue.Enqueue(pd);
    }

    /// <summary>
    /// Removing an actor that is not registered has no effect.
    /// </summary>
    public void DeregisterActor(Actor actorInstance)
    {
        actorInstanceList.Remove(actorInstance);
    }

    /// <summary>
    /// Counts registered actors with the Engineer archetype value; spawned engineers are only
    /// counted once registered.
    /// </summary>
    public int GetSpawnedEngineerCount()
    {
        int count = 0;
        for (int i = 0; i < actorInstanceList.Count; ++i)
        {
            if (actorInstanceList[i].archetype == Archetype.UnitCount)
            {
                ++count;
            }
        }
        return count;
    }

    /// <summary>
    /// Returns true when no actor of the allegiance is alive, including when none are registered.
    /// </summary>
    public bool AllActorsDead(Constants.Allegiance allegiance)
    {
        bool bResult = true;
        foreach (Actor a in actorInstanceList)
        {
            if (a.allegiance == allegiance && !a.actorDead)
            {
                bResult = false;
                break;
            }
        }
        return bResult;
    }

    public void DestroyAllActors(Constants.Allegiance allegiance)
    {
        foreach (Actor a in actorInstanceList)
        {
            if (a.allegiance == allegiance)
            {
                GameObject.DestroyObject(a.gameObject);
            }
        }
    }

    /// <summary>
    /// The archetype's integer value is reused as the type index for either allegiance.
    /// </summary>
    public GameObject SpawnActor(Constants.Allegiance allegiance, Archetype archetype, ActorLevel actorLevel, Vector3 worldPosition)
    {
        if (allegiance == Constants.Allegiance.Alien)
        {
            return SpawnAlienActor((AlienActorType)archetype, actorLevel, worldPosition);
        }
        else
        {
            return SpawnHumanActor((HumanActorType)archetype, actorLevel, worldPosition);
        }
    }

    public GameObject SpawnHumanActor(HumanActorType actorType, ActorLevel actorLevel, Vector3 worldPosition)
    {
        // Example: Bazooka (4) at Level_3 (2) gives 4 * 5 + 2 = 22.
        int index = ((int)actorType * (int)ActorLevel.Count) + (int)actorLevel;
        return SpawnActorPrefab(humanActors[index], worldPosition, Constants.Allegiance.Human);
    }

    public GameObject SpawnAlienActor(AlienActorType actorType, ActorLevel actorLevel, Vector3 worldPosition)
    {
        int index = ((int)actorType * (int)ActorLevel.Count) + (int)actorLevel;
        return SpawnActorPrefab(alienActors[index], worldPosition, Constants.Allegiance.Alien);
    }

    /// <summary>
    /// Returns null when the prefab slot is empty. The position is converted from cartesian to
    /// isometric before instancing, and the actor is parented under this manager.
    /// </summary>
    private GameObject SpawnActorPrefab(GameObject prefabActor, Vector3 worldPosition, Constants.Allegiance allegiance)
    {
		GameObject goActor = null;
		if (prefabActor)
        {
            worldPosition = GridManager.Instance.CartesianToIsometric(worldPosition);
			goActor = GameObject.Instantiate(prefabActor, worldPosition, Quaternion.identity) as GameObject;
			if (goActor)
			{
				goActor.GetComponent<Actor>().allegiance = allegiance;
				goActor.transform.parent = transform;
			}
		}
        return goActor;
    }

    /// <summary>
    /// Tops the player up to playerData.engineers by subtracting registered engineers, and does
    /// nothing when the result is zero or less.
    /// </summary>
    IEnumerator SpawnEngineersCoroutine()
    {
        int spawnedEngineerCount = GetSpawnedEngineerCount();
        int engineerCount = Singleton<GameSystems>.Instance.playerData.engineers - spawnedEngineerCount;

        if (engineerCount > 0)
        {
            AIController[] engineers = new AIController[engineerCount];
            for (int i = 0; i < engineerCount; ++i)
            {
                GameObject goActor = Instance.SpawnActor(Singleton<GameSystems>.Instance.playerData.allegiance, Archetype.UnitCount, ActorLevel.Level_1, Vector3.zero);
                engineers[i] = goActor.GetComponent<AIController>();
            }
            // Waits one frame between instancing and deploying the new engineers.
            yield return null;

            Vector3 spawnPos = Vector3.zero;
            List<Building> buildingList = BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.Workshop);
            if (buildingList.Count > 0)
            {
                GridManager.GridRect gridRect = buildingList[0].GetBuildingGridRect();
                GridManager.GridCoord gcd = default(GridManager.GridCoord);
                gcd.gx = gridRect.gx;
                // The row offset is the integer part of a value in [0, gh - 1); for gh 4 that
                // gives 0, 1 or 2, on the workshop's first column.
                gcd.gy = gridRect.gy + (int)(randDet.NextDouble() * (gridRect.gh-1));
                spawnPos = GridManager.Instance.GridCoordToCartesian(gcd);
            }
            // All engineers of a batch deploy at the same point, the world origin when there is no
            // workshop, and are registered only after deploying.
            for (int i = 0; i < engineerCount; ++i)
            {
                engineers[i].DeployAt(spawnPos);
                engineers[i].actor.RegisterActor();
            }
        }
    }

    public void SpawnEngineers()
    {
        StartCoroutine(SpawnEngineersCoroutine());
    }

    /// <summary>
    /// Engineers are melee for both sides; aliens also treat close range, close range elite and
    /// scout as melee, humans only close range.
    /// </summary>
    public bool IsMeleeType(Archetype archetype, FallingSkies.Constants.Allegiance allegiance)
    {
        if (archetype == Archetype.UnitCount)
        {
            return true;
        }

        if (allegiance == FallingSkies.Constants.Allegiance.Alien)
        {
            if (archetype == Archetype.CloseRange
                || archetype == Archetype.CloseRangeElite
                || archetype == Archetype.Scout)
            {
                return true;
            }
        }
        else
        {
            if (archetype == Archetype.CloseRange)
            {
                return true;
            }
        }
        return false;
    }
}

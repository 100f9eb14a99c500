/*
 * Drives one battle unit as a small state machine that advances once per call to OnFixedUpdate.
 * Each tick counts the delay timers down, runs Think (installed as ThinkCombat), moves worldPos
 * toward worldMoveDest, and writes the isometric result back to the transform. Non-healers pick a
 * building, queue or reuse a path, and when the path arrives they push every building cell on it
 * onto targetList, so obstacles are fought before the chosen target. Healers pick a living
 * non-healer actor and heal everyone around it. Fire (installed as FireCombat) deals the damage or
 * healing. OnStart must run before OnFixedUpdate, and DeployAt releases the unit from PreDeploy.
 */
using UnityEngine;
using System.Collections.Generic;
using Pathfinding;
using FallingSkies;
using Constants = FallingSkies.Constants;
using FallingSkies.Constants;

public class AIController : MonoBehaviour
{
    public enum EState
    {
        Deploying = 0,
        Idle,
        WaitForPath,
        MoveTo,
        Attack,
        Die,
        BattleEnded,
        PreDeploy,
        /// <summary>
        /// Wait shares the value 0 with Deploying, so any test against Wait also matches Deploying.
        /// </summary>
        Wait = Deploying,
    }

    public delegate void FireDelegate();
    public FireDelegate Fire;
    protected delegate void ThinkDelegate();
    protected ThinkDelegate Think;
    /// <summary>
    /// While the state is PreDeploy, OnFixedUpdate skips the timers, thinking and movement.
    /// DeployAt moves it on to Deploying.
    /// </summary>
    public EState eState = EState.PreDeploy;
    /// <summary>
    /// Measured in grid cells. OnStart overwrites it from gameData, and a value above 1 marks a
    /// ranged unit in IsInAttackRange.
    /// </summary>
    protected int attackRange = 1;
    protected OnPathDelegate OnPathComplete;
    /// <summary>
    /// Used as a stack: the current target is always the last element, and NextTarget pops it. For
    /// non-healers, index 0 holds the building chosen by ChooseTarget, and obstacles found along
    /// the path sit above it.
    /// </summary>
    public List<MonoBehaviour> targetList { get; protected set; }
    protected MonoBehaviour targetPrev;
    /// <summary>
    /// Snapshot of targetAttackRect taken when ChooseTarget picks the main target. It stays fixed
    /// while targetAttackRect is recomputed for each obstacle that NextTarget pops.
    /// </summary>
    protected GridManager.GridRect targetAttackRectPrimary;
    protected GridManager.GridRect targetAttackRect;
    /// <summary>
    /// A random point in a cell on the side of the target facing the unit; used as the path
    /// destination.
    /// </summary>
    protected Vector3 worldPosAttack;
    /// <summary>
    /// Footprint cell of the target nearest the unit; UpdateMoveToDestination turns the unit toward
    /// it while it stands still.
    /// </summary>
    protected Vector3 worldPosTarget;
    protected int attackDamage;
    protected BuildingManager.Archetype attackDamageBonusBuildingArchetype;
    protected int attackDamageBonus;
    /// <summary>
    /// The three delays are in seconds. OnFixedUpdate lowers each one only while it is above zero,
    /// so each ends at zero or slightly below.
    /// </summary>
    protected float fChooseTargetDelay;
    protected float fRetargetDelay;
    protected float fAttackTargetDelay;

    protected GridManager.GridCoord gridPos;
    protected Vector3 worldPos;
    protected Vector3 worldMoveDest;
    private Seeker seeker;
    private bool bUseFloodTracer = false;
    public Actor actor { get; set; }

    public BuildingManager.Archetype priorityTargetArchetype { get; set; }

    /// <summary>
    /// Grid position at the moment the path was taken or requested. ReleasePath hands it back to
    /// ActorManager with the path so the cache entry can be matched.
    /// </summary>
    private GridManager.GridCoord gcdCachedPathKey;
    public Path path { get; protected set; }
    /// <summary>
    /// Index of the current waypoint in path.vectorPath.
    /// </summary>
    protected int pathIndex;
    protected bool bWaitingForPath;
    /// <summary>
    /// Set once the unit has been diverted to an adjacent attack cell, so the diversion in
    /// ThinkCombat happens at most once per requested path.
    /// </summary>
    protected bool bMovingToAttackPos;
    /// <summary>
    /// Decided by a 50% roll in RequestPath; only units that pass may divert toward the primary
    /// attack rect.
    /// </summary>
    protected bool bCanChoosePrimaryAttackPosition;

    private tk2dSpriteAnimator spriteAnimator;

    /// <summary>
    /// Deploy this AI Controller at the specified world position.
    /// </summary>
    /// <param name="worldPosition">Initial world position.</param>
    public void DeployAt(Vector3 worldPosition)
    {
        // worldPos is kept in cartesian space. The transform gets the isometric conversion, with z
        // taken from the isometric y so that sprites lower on screen draw in front.
        worldPos = worldPosition;
        Vector3 isoPos = Singleton<GridManager>.Instance.CartesianToIsometric(worldPos);
        Singleton<GridManager>.Instance.CartesianToGridCoord(worldPos, out gridPos);

        // Update sprite depth (z) based on cartesian y.
        isoPos.z = GameSystems.GetSpriteDepthZFromY(isoPos.y);
        transform.position = isoPos;
        // Makes worldMoveDest equal worldPos so that no movement is left over from before
        // deployment.
        StopMoving();
        // Deploying lasts exactly one Think call, which turns it into Idle.
        eState = EState.Deploying;

        ActorManager actorManager = ActorManager.Instance;
        if (actorManager != null)
        {
            actorManager.aiControllers.Add(this);
        }
    }

    void Awake()
    {
        // Installed in Awake so the delegates exist before Start or any update. OnFixedUpdate
        // calls Think without a null check.
        Think = ThinkCombat;
        OnPathComplete = OnPathCompleteCombat;
        Fire = FireCombat;
    }

    protected void OnStart()
    {
        actor = gameObject.GetComponent<Actor>();
        spriteAnimator = gameObject.GetComponent<tk2dSpriteAnimator>();
        // The animator is disabled so it does not tick by itself; OnFixedUpdate advances it
        // manually with UpdateAnimation.
        spriteAnimator.enabled = false;

        seeker = GetComponent<Seeker>();
        if (seeker != null)
        {
            // Every archetype except ScoutElite gets a penalty of 2000 on tags 1 to 10, which
            // ProcessTargetsOnPath treats as building cells. The seeker therefore prefers routes
            // around buildings, while ScoutElite paths cross them at no extra cost.
            int tagPenaty = 0;

            if (actor.archetype != ActorManager.Archetype.ScoutElite)
            {
                tagPenaty = 2000;
            }

            for (int i = 1; i <= 10; i++)
            {
                seeker.tagPenalties[i] = tagPenaty;
            }

            // Keeps the requested destination as the exact end point instead of snapping it to the
            // nearest node.
            seeker.startEndModifier.exactEndPoint = StartEndModifier.Exactness.Original;

            // The flood tracer path in RequestPath is enabled only for archetypes numbered below
            // UnitCount that are not healers.
            if ((int)actor.archetype < (int)ActorManager.Archetype.UnitCount && !IsHealer())
            {
                // Use the flood tracer for scouts and infantry.
                bUseFloodTracer = true;
            }
        }

        BattleManager battleManager = BattleManager.Instance;
        if (battleManager != null)
        {
            // A replay reads its boost flags from the recorded attack data instead of the current
            // player's boosts. Each nonzero flag adds 10%. For example, with both flags set and a
            // base damage of 7: 1.2 × 7 = 8.4, which rounds up to 9.
            if (battleManager.bIsReplay)
            {
                float fBoost = 1.0f;

                if (Singleton<GameSystems>.Instance.replayData.attackData[12] != 0)
                {
                    fBoost += 0.1f;
                }

                if (Singleton<GameSystems>.Instance.replayData.attackData[14] != 0)
                {
                    fBoost += 0.1f;
                }

                attackDamage = Mathf.CeilToInt(fBoost * Singleton<GameSystems>.Instance.gameData.unitDamage[(int)actor.archetype, (int)actor.level]);
            }
            else
            {
                PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
                float fBoost = 1.0f;
                if (playerData.aBoosts[(int)PlayerData.PermaBoost.TheEdge]) // Offense
                {
                    fBoost += 0.1f;
                }

                if (playerData.aGlobalConflictBoosts[(int)PlayerData.GlobalConflictBoosts.MilitarySupremacy]) // Offense
                {
                    fBoost += 0.1f;
                }

                attackDamage = Mathf.CeilToInt(fBoost * Singleton<GameSystems>.Instance.gameData.unitDamage[(int)actor.archetype, (int)actor.level]);
            }
        }
        else
        {
            // Without a BattleManager no boosts are applied, and the table value is used as it is.
            attackDamage = Singleton<GameSystems>.Instance.gameData.unitDamage[(int)actor.archetype, (int)actor.level];
        }

        // Column 0 of the bonus row is a building archetype and column 1 is a multiplier.
        // FireCombat applies the multiplier only when it is greater than 1.
        attackDamageBonusBuildingArchetype = (BuildingManager.Archetype)Singleton<GameSystems>.Instance.gameData.unitDamageBonus[(int)actor.archetype, 0];
        attackDamageBonus = Singleton<GameSystems>.Instance.gameData.unitDamageBonus[(int)actor.archetype, 1];

        attackRange = Singleton<GameSystems>.Instance.gameData.unitAttackRange[(int)actor.archetype, (int)actor.level];

        // A priority already assigned before Start is kept; only Default is replaced with the
        // table value.
        if (priorityTargetArchetype == BuildingManager.Archetype.Default)
        {
            priorityTargetArchetype = (BuildingManager.Archetype)Singleton<GameSystems>.Instance.gameData.unitPriorityTarget[(int)actor.archetype];
        }

        eState = EState.PreDeploy;
        // Derives the cartesian position from wherever the transform was placed in the scene.
        worldPos = Singleton<GridManager>.Instance.IsometricToCartesian(transform.position);
        // targetList is created only here, so every target method depends on OnStart having run.
        targetList = new List<MonoBehaviour>();
    }

    void Start()
    {
        OnStart();
    }

    public virtual void OnFixedUpdate()
    {
        // A PreDeploy unit still has its actor updated and its animation advanced, but it neither
        // thinks nor moves.
        if (eState != EState.PreDeploy)
        {
            if (fAttackTargetDelay > 0.0f)
                fAttackTargetDelay -= Time.deltaTime;

            if (fChooseTargetDelay > 0.0f)
                fChooseTargetDelay -= Time.deltaTime;

            if (fRetargetDelay > 0.0f)
                fRetargetDelay -= Time.deltaTime;

            Think();

            // In Attack, worldMoveDest equals worldPos, so this call only turns the unit to face
            // its target.
            if (eState == EState.MoveTo || GetCurrentTarget() != null)
            {
                UpdateMoveToDestination();
            }

            // Converts the moved cartesian position back to isometric space and recomputes the
            // depth z.
            Vector3 isoPos = Singleton<GridManager>.Instance.CartesianToIsometric(worldPos);

            // Update sprite depth (z) based on cartesian y.
            isoPos.z = GameSystems.GetSpriteDepthZFromY(isoPos.y);
            transform.position = isoPos;
        }

        actor.OnFixedUpdate();
        spriteAnimator.UpdateAnimation(Time.deltaTime);
    }

    public GridManager.GridCoord GetGridPosition()
    {
        return gridPos;
    }

    public Vector3 GetWorldPosition()
    {
        return worldPos;
    }

    private bool IsHealer()
    {
        return actor.archetype == ActorManager.Archetype.Healer;
    }

    /// <summary>
    /// Cached paths go back through ReleaseCachedPath with the key recorded in RequestPath. Without
    /// a path cache, the path is released directly. In both cases path is cleared.
    /// </summary>
    private void ReleasePath()
    {
        ActorManager actorManager = ActorManager.Instance;
        if (actorManager != null && path != null)
        {
            if (actorManager.pathCache == null)
            {
                path.Release(actorManager);
            }
            else
            {
                actorManager.ReleaseCachedPath(gcdCachedPathKey, path);
            }
            path = null;
        }
    }

    /// <summary>
    /// Returns any held path and unregisters from ActorManager, balancing the Add in DeployAt.
    /// </summary>
    void OnDestroy()
    {
        ActorManager actorManager = ActorManager.Instance;
        if (actorManager != null)
        {
            ReleasePath();
            ActorManager.Instance.aiControllers.Remove(this);
        }
    }

    private void RandomiseChooseTargetDelay()
    {
        // A delay between 0 and 0.5 seconds, drawn from ActorManager's shared randDet, so that
        // units going idle at the same moment do not all retarget in the same tick.
        fChooseTargetDelay = (float)ActorManager.Instance.randDet.NextDouble() * 0.5f;
    }

    private void ThinkCombat()
    {
        // Death is caught here for any state except Deploying. A unit that dies while deploying
        // becomes Idle first and moves to Die on the next call.
        if (actor.actorDead && eState != EState.Die && eState != EState.Deploying)
        {
            eState = EState.Die;
        }

        if (eState == EState.Deploying)
        {
            eState = EState.Idle;
        }
        else if (eState == EState.Idle)
        {
            StopMoving();

            // See if there is a next target on our current path that has not yet been destroyed.
            if (NextTarget())
            {
                eState = EState.MoveTo;

                if (!HasValidPath())
                {
                    // Without a path the target list is emptied. The state stays MoveTo for one
                    // tick, and the MoveTo branch then sees no path or target and returns to Idle
                    // with a random delay.
                    targetList.Clear();
                    targetList.TrimExcess();
                }
                else
                {
                    MoveToDestination();
                }
            }
            else if (fChooseTargetDelay <= 0.0f)
            {
                // A unit keeps its target until it loses it or fRetargetDelay runs out.
                // ChooseTarget resets fChooseTargetDelay to 0.25 s, so attempts are spaced even
                // when nothing is found.
                if (!HasCurrentTarget() || fRetargetDelay <= 0.0f)
                {
                    ChooseTarget();
                }

                // RequestPath already sets WaitForPath. A cached path clears the waiting flag at
                // once, and the WaitForPath branch then moves on during the next tick.
                if (IsWaitingForPath())
                {
                    eState = EState.WaitForPath;
                }
            }
        }
        else if (eState == EState.WaitForPath)
        {
            // bWaitingForPath is cleared in OnPathCompleteCombat. A failed path leaves path null,
            // which sends the unit back to Idle.
            if (!IsWaitingForPath())
            {
                if (HasValidPath())
                {
                    eState = EState.MoveTo;
                    MoveToDestination();
                }
                else
                {
                    eState = EState.Idle;
                }
            }
        }
        else if (eState == EState.MoveTo)
        {
            if (!HasValidPath() || !HasCurrentTarget())
            {
                eState = EState.Idle;
                RandomiseChooseTargetDelay();
            }
            else if (HasReachedDestination())
            {
                if (IsInAttackRange())
                {
                    StopMoving();
                    // Zeroing the delay lets the first attack start on the next Attack tick.
                    fAttackTargetDelay = 0.0f;
                    eState = EState.Attack;
                }
                else if (IncrementPathIndex())
                {
                    // If the next waypoint's cell lies inside the primary attack rect, the unit
                    // steps one cell toward its attack point instead of following the path. This
                    // spreads units around the target.
                    if (!IsHealer() && bCanChoosePrimaryAttackPosition && !bMovingToAttackPos)
                    {
                        GridManager.GridCoord gcd = new GridManager.GridCoord();

                        // Get the grid cell position of the navigation graph node.
                        Singleton<GridManager>.Instance.CartesianToGridCoordFast(path.vectorPath[pathIndex], out gcd);

                        // Determine if this grid coord is in the 'primary' attack rect, and, if so, try to find a final destination grid cell.
                        bool bIsInGridRect = Singleton<GridManager>.Instance.IsCoordInRect(gcd, targetAttackRectPrimary);
                        if (bIsInGridRect && ChooseFinalDestination(out gcd))
                        {
                            int tag = Singleton<GridManager>.Instance.GetGridTag(gcd);
                            // Only basic ground or tags above 11 accept the diverted cell, and
                            // tags 12 to 19 get a directional offset. Any other tag falls back to
                            // the path waypoint.
                            if (tag == (int)GridManager.AstarTag.BasicGround || tag > 11)
                            {
                                worldMoveDest = Singleton<GridManager>.Instance.GridCoordToCartesian(gcd);
                                worldMoveDest = CalculateOffsetDestination(worldMoveDest, tag);
                                bMovingToAttackPos = true;
                            }
                            else
                            {
                                MoveToDestination();
                            }
                        }
                        else
                        {
                            MoveToDestination();
                        }
                    }
                    else
                    {
                        MoveToDestination();
                    }
                }
                else
                {
                    // The path has run out without the unit coming into range, so it goes idle and
                    // chooses again.
                    eState = EState.Idle;
                }
            }
        }
        else if (eState == EState.Attack)
        {
            if (IsHealer())
            {
                // A healer drops its target after the 5 s retarget delay set by ChooseTarget, when
                // the target dies, or when it leaves range. A zero choose delay lets Idle pick
                // again at once.
                if (fRetargetDelay <= 0.0f || !HasCurrentTarget() || !IsInAttackRange())
                {
                    fChooseTargetDelay = 0.0f;
                    eState = EState.Idle;
                    actor.state = Actor.EState.Idle;
                }
                else if (fAttackTargetDelay <= 0.0f)
                {
                    // Sets the actor to Attacking and rearms the delay with actor.attackDelay, so
                    // attacks are limited to one per attackDelay seconds.
                    actor.state = Actor.EState.Attacking;
                    fAttackTargetDelay = actor.attackDelay;
                }
            }
            else
            {
                // Non-healers do not recheck range while attacking; they stay in Attack until the
                // target building is gone.
                if (HasCurrentTarget())
                {
                    if (fAttackTargetDelay <= 0.0f)
                    {
                        actor.state = Actor.EState.Attacking;
                        fAttackTargetDelay = actor.attackDelay;
                    }
                }
                else
                {
                    eState = EState.Idle;
                    RandomiseChooseTargetDelay();
                    actor.state = Actor.EState.Idle;
                }
            }
        }
        else if (eState == EState.Die)
        {
            // Runs on every tick while dead, so the actor stays idle, stationary and unlinked from
            // the grid.
            actor.state = Actor.EState.Idle;
            StopMoving();

            // Remove this actor from the grid.
            if (actor.IsLinked())
            {
                Singleton<GridManager>.Instance.RemoveActorFromGridCell(actor);
            }
        }
        else if (eState == EState.BattleEnded)
        {
            actor.state = Actor.EState.Idle;
            StopMoving();
        }
    }

    protected void GetRandomWorldPosInGridCell(GridManager.GridCoord gcd, out Vector3 randomWorldPos)
    {
        // Despite its name, fGridCellSize is half a cell. The offset is half of that minus a
        // random fraction of it, so it ranges over about ±a quarter cell: with a cell size of 1,
        // the offset is 0.25 − r × 0.5, which lies in (−0.25, 0.25].
        float fGridCellSize = Singleton<GridManager>.Instance.gridCellSize * 0.5f;
        float fGridCellSizeHalf = fGridCellSize * 0.5f;

        randomWorldPos = Singleton<GridManager>.Instance.GridCoordToCartesian(gcd);
        randomWorldPos.x += fGridCellSizeHalf - (float)(ActorManager.Instance.randDet.NextDouble() * fGridCellSize);
        randomWorldPos.y += fGridCellSizeHalf - (float)(ActorManager.Instance.randDet.NextDouble() * fGridCellSize);
        randomWorldPos.z = 0.0f;
    }

    protected void InitialiseCurrentTargetData(MonoBehaviour target)
    {
        // Get target attack rect from target building or actor
        int gridX;
        int gridY;
        int buildingSize;

        // A healer target is the 1×1 cell of that actor. The healerCount increment here is undone
        // in ChooseTarget when the target becomes targetPrev.
        if (IsHealer())
        {
            AIController aiController = (target as Actor).aiController;
            aiController.actor.healerCount++;
            gridX = aiController.gridPos.gx;
            gridY = aiController.gridPos.gy;
            buildingSize = 1;
        }
        else
        {
            Building building = target as Building;
            gridX = building.Location.gx;
            gridY = building.Location.gy;
            buildingSize = building.GetBuildingSize();
        }

        // The attack rect is the footprint grown by attackRange on every side and clamped to the
        // grid. gw and gh start as right and bottom edges and become widths. Example: a size-3
        // building at (10,10) with range 1 gives gx = gy = 9 and gw = gh = 5.
        targetAttackRect.gx = System.Math.Max(gridX - (attackRange), 0);
        targetAttackRect.gy = System.Math.Max(gridY - (attackRange), 0);
        targetAttackRect.gw = System.Math.Min(gridX + buildingSize + (attackRange), Singleton<GridManager>.Instance.gridWidth);
        targetAttackRect.gw -= targetAttackRect.gx;
        targetAttackRect.gh = System.Math.Min(gridY + buildingSize + (attackRange), Singleton<GridManager>.Instance.gridHeight);
        targetAttackRect.gh -= targetAttackRect.gy;

        GridManager.GridCoord gcd;
        // Compares the unit's offset from the rect centre on each axis, and approaches the
        // footprint on the dominant axis. Example: centre 9 + 2.5 truncates to 11, and a unit at
        // (2,12) gives deltax 9 and deltay 1, so gx = clamp(2, 10, 12) = 10 with a random gy row.
        int deltax = Mathf.Abs(gridPos.gx - (int)(targetAttackRect.gx + (targetAttackRect.gw * 0.5f)));
        int deltay = Mathf.Abs(gridPos.gy - (int)(targetAttackRect.gy + (targetAttackRect.gh * 0.5f)));

        if (deltax > deltay)
        {
            gcd.gx = Mathf.Clamp(gridPos.gx, gridX, gridX + buildingSize - 1);
            gcd.gy = gridY + ActorManager.Instance.randDet.Next(0, buildingSize - 1);
        }
        else
        {
            gcd.gx = gridX + ActorManager.Instance.randDet.Next(0, buildingSize - 1);
            gcd.gy = Mathf.Clamp(gridPos.gy, gridY, gridY + buildingSize - 1);
        }

        // If the chosen cell holds a debris-type object, the cell at the centre of the footprint
        // is used instead.
        GameObject gridObject = Singleton<GridManager>.Instance.GetGridObject(gcd);
        {
            if (gridObject != null)
            {
                BuildingManager.BuildingType bt = gridObject.GetComponent<Building>().type;

                if (BuildingManager.Instance.IsDebrisType(bt))
                {
                    gcd.gx = gridX + (int)(buildingSize * 0.5f);
                    gcd.gy = gridY + (int)(buildingSize * 0.5f);
                }
            }
        }

        GetRandomWorldPosInGridCell(gcd, out worldPosAttack);

        // Clamping the unit's cell to the footprint gives the footprint cell closest to it, which
        // is used only for facing.
        gcd.gx = Mathf.Clamp(gridPos.gx, gridX, gridX + buildingSize - 1);
        gcd.gy = Mathf.Clamp(gridPos.gy, gridY, gridY + buildingSize - 1);
        worldPosTarget = Singleton<GridManager>.Instance.GridCoordToCartesian(gcd);
        worldPosTarget.z = 0.0f;

    }
    protected virtual void ChooseTarget()
    {
        // Set before either branch, so every call waits at least 0.25 s before Idle may choose
        // again.
        fChooseTargetDelay = 0.25f;

        if (IsHealer())
        {
            Actor prevActor = null;

            // Drops this healer's claim on its previous target. A dead previous target is
            // forgotten and cannot be kept.
            if (targetPrev != null)
            {
                prevActor = targetPrev as Actor;
                prevActor.healerCount--;

                if (prevActor.actorDead)
                {
                    targetPrev = null;
                    prevActor = null;
                }
            }

            targetList.Clear();
            targetList.TrimExcess();

            List<Actor> actors = ActorManager.Instance.actorInstanceList;
            int count = actors.Count;
            // healerCount starts at the count plus 1 as a sentinel. The strict < keeps the first
            // actor with the lowest count, and the search stops early at any actor with no
            // healers.
            int healerCount = count + 1;
            int i = count + 1;
            Actor bestActor = null;
            Actor actor = null;

            for (int idx = 0; idx < count; idx++)
            {
                actor = actors[idx];

                if (actor.archetype != ActorManager.Archetype.Healer && !actor.actorDead)
                {
                    if (actor.healerCount < healerCount)
                    {
                        bestActor = actor;
                        i = idx;
                        healerCount = actor.healerCount;

                        if (healerCount == 0)
                        {
                            break;
                        }
                    }
                }
            }

            if (bestActor != null)
            {
                // The previous target is kept if its archetype is at least that of the best
                // candidate and it has no more healers. Its count was already lowered above, so
                // this healer's own claim does not count against it.
                if (prevActor != null && prevActor.archetype >= bestActor.archetype &&
                    prevActor.healerCount <= healerCount)
                {
                    bestActor = prevActor;
                }
                else
                {
                    // Otherwise the best actor is refined by distance among the actors that follow
                    // it. The scan stops once the best actor is within attackRange cells (for
                    // example, range 3 with a cell size of 2 gives a squared limit of 36), or at
                    // the first actor with a different archetype.
                    float fBestDist = (bestActor.GetWorldPosition() - worldPos).sqrMagnitude;
                    float f = attackRange * Singleton<GridManager>.Instance.gridCellSize;
                    f *= f;

                    for (int idx = i + 1; idx < count; idx++)
                    {
                        if (fBestDist <= f)
                        {
                            break;
                        }

                        actor = actors[idx];

                        if (bestActor.archetype != actor.archetype)
                        {
                            break;
                        }

                        if (actor.healerCount > healerCount)
                        {
                            continue;
                        }

                        float fDist = (actor.GetWorldPosition() - worldPos).sqrMagnitude;

                        if (fDist < fBestDist)
                        {
                            bestActor = actor;
                            healerCount = actor.healerCount;
                            fBestDist = fDist;
                        }
                    }
                }

                targetList.Add(bestActor);

                InitialiseCurrentTargetData(bestActor);
                // A healer has a single target, so its primary rect is the same as its current
                // rect. fRetargetDelay forces a fresh choice after 5 s.
                targetAttackRectPrimary = targetAttackRect;
                
                RequestPath(worldPosAttack);
                fRetargetDelay = 5.0f;
                return;
            }
        }
        else
        {
            targetList.Clear();
            targetList.TrimExcess();
            List<Building> buildingList = null;
            int count = 0;
            BuildingManager.Archetype arch = BuildingManager.Archetype.Default;

            // Resource and Defensive priorities use their own lists. If the list is empty, or the
            // priority is anything else, all targetable buildings are used under the Default
            // archetype.
            if (priorityTargetArchetype == BuildingManager.Archetype.Resource)
            {
                buildingList = BuildingManager.Instance.GetPlayerBuildingTargetableResourceList();
                count = buildingList.Count;
                arch = priorityTargetArchetype;

            }
            else if (priorityTargetArchetype == BuildingManager.Archetype.Defensive)
            {
                buildingList = BuildingManager.Instance.GetPlayerBuildingTargetableDefensiveList();
                count = buildingList.Count;
                arch = priorityTargetArchetype;
            }

            if (count == 0)
            {
                buildingList = BuildingManager.Instance.GetPlayerBuildingTargetableList();
                count = buildingList.Count;
                arch = BuildingManager.Archetype.Default;
            }

            if (count > 0)
            {
                // Try to get a cached path.
                Building cachedBuilding;
                // The cache is keyed on the unit's cell and the archetype. A hit supplies both the
                // path and its building, and skips the distance search.
                Path cachedPath = ActorManager.Instance.GetCachedPathWithTarget(gridPos, arch, out cachedBuilding);
                if (cachedPath == null)
                {
                    // (W + H)² is larger than any squared distance on the grid, so the first
                    // building always replaces it.
                    float fBestDist = Singleton<GridManager>.Instance.gridWidth + Singleton<GridManager>.Instance.gridHeight;
                    fBestDist *= fBestDist;

                    GridManager.GridCoord gcdActor;
                    Singleton<GridManager>.Instance.CartesianToGridCoord(worldPos, out gcdActor);
                    Building building = null;

                    for (int i = 0; i < count; i++)
                    {
                        building = buildingList[i];

                        // Find the distance from the center of the grid coordinate position.
                        float fCenter = building.GetBuildingSize() * 0.5f;
                        // Distance is measured from the footprint centre. Example: a size-2
                        // building at (4,6) has centre (5,7), and a unit at (1,3) gives 4² + 4² =
                        // 32.
                        float dx = (building.Location.gx + fCenter) - gcdActor.gx;
                        float dy = (building.Location.gy + fCenter) - gcdActor.gy;
                        float fDist = (dx * dx) + (dy * dy);

                        if (fDist < fBestDist)
                        {
                            fBestDist = fDist;
                            cachedBuilding = building;
                        }
                    }
                }

                if (cachedBuilding != null)
                {
                    targetList.Add(cachedBuilding);

                    InitialiseCurrentTargetData(cachedBuilding);
                    targetAttackRectPrimary = targetAttackRect;
                    // cachedPath may be null here, in which case RequestPath queues a new request.
                    RequestPath(worldPosAttack, cachedPath);
                }
            }
        }
    }

    protected bool IsInAttackRange()
    {
        // A healer is in range when neither the x nor the y cell distance exceeds attackRange.
        if (IsHealer())
        {
            GridManager.GridCoord gcd = (GetCurrentTarget() as Actor).GetGridPosition();
            int dx = Mathf.Abs(gridPos.gx - gcd.gx);
            int dy = Mathf.Abs(gridPos.gy - gcd.gy);
            if (dx > attackRange || dy > attackRange)
            {
                return false;
            }
            return true;
        }
        else
        {
            // If we're a ranged unit and there are more that 1 targets for this prefered attack point, then remove the
            // other targets and instead attack the building occupying the primary attack grid rect.
            // This is an effect to spread ranged units out firing at the same target. If they share the same primary target
            // then they may spread out and target nearby buildings.
            if (targetList.Count > 0 && attackRange > 1.0f)
            {
                bool bIsInGridRect = Singleton<GridManager>.Instance.IsCoordInRect(gridPos, targetAttackRectPrimary);
                if (bIsInGridRect)
                {
                    while (targetList.Count > 1)
                    {
                        NextTarget();
                    }

                    return true;
                }
            }
            return Singleton<GridManager>.Instance.IsCoordInRect(gridPos, targetAttackRect);
        }
    }

    protected virtual bool NextTarget()
    {
        if (GetCurrentTarget() != null)
        {
            // targetPrev records the popped target; the healer branch of ChooseTarget releases its
            // claim on it.
            targetPrev = GetCurrentTarget();
            targetList.RemoveAt(targetList.Count - 1);
        }

        if (GetCurrentTarget() != null)
        {
            // Each time a target is popped, the attack rect and the attack and facing points are
            // rebuilt for the new top target.
            InitialiseCurrentTargetData(GetCurrentTarget());
            return true;
        }
        return false;
    }

    protected MonoBehaviour GetCurrentTarget()
    {
        if (targetList.Count > 0)
        {
            return (targetList[targetList.Count - 1]);
        }
        return null;
    }

    protected virtual bool HasCurrentTarget()
    {
        if (IsHealer())
        {
            Actor actor = GetCurrentTarget() as Actor;
            if (actor == null || actor.actorDead)
            {
                return false;
            }
            return true;
        }
        else
        {
            // Once the main target at index 0 is destroyed, the obstacles on the way to it no
            // longer matter, so the whole list is emptied.
            if (targetList.Count > 1 && (targetList[0] as Building).isDestroyed)
            {
                while (targetList.Count > 0)
                {
                    NextTarget();
                }
            }

            Building building = GetCurrentTarget() as Building;
            if (building == null || building.isDestroyed)
            {
                return false;
            }
            return true;
        }
    }

    Vector3 GetWorldFirePos()
    {
        Vector3 worldFirePos = worldPos;

        // Shots start from the sprite's first attach point, converted to cartesian, and otherwise
        // from the unit's own position.
        if (actor.spriteAttachPoint != null && actor.spriteAttachPoint.attachPoints.Count > 0)
        {
            worldFirePos = Singleton<GridManager>.Instance.IsometricToCartesian(actor.spriteAttachPoint.attachPoints[0].position);
        }

        return worldFirePos;
    }

    protected void FireProjectile()
    {
        // The projectile is sent to a random impact point on the current building and carries
        // attackDamage. Its damage radius is zero, so only that building is hit.
        Projectile projectile = ProjectileManager.Instance.Spawn(actor.projectilePrefab.name);
        if (projectile != null)
        {
            projectile.damageRadiusCells = 0;
            projectile.targetBuilding = GetCurrentTarget() as Building;
            Vector3 worldTarget = projectile.targetBuilding.GetRandomBulletImpactPosition();
           
            worldTarget = Singleton<GridManager>.Instance.IsometricToCartesian(worldTarget);
            projectile.Fire(this.gameObject, attackDamage, GetWorldFirePos(), worldTarget, projectile.targetBuilding);
        }
    }

    protected void FireTracer(Building targetBuilding)
    {
        Projectile projectile = null;

        // Tracers are visual only: they are fired with zero damage and no target building. Alien
        // units use the blue tracer.
        if (actor.allegiance == Constants.Allegiance.Alien)
        {
            projectile = ProjectileManager.Instance.Spawn("TracerBlueProjectile");
        }
        else
        {
            projectile = ProjectileManager.Instance.Spawn("TracerOrangeProjectile");
        }

        if (projectile != null)
        {
            projectile.damageRadiusCells = 0;
            projectile.targetBuilding = targetBuilding;
            Vector3 worldTarget = projectile.targetBuilding.GetRandomBulletImpactPosition();
            worldTarget = Singleton<GridManager>.Instance.IsometricToCartesian(worldTarget);
            projectile.Fire(this.gameObject, 0, GetWorldFirePos(), worldTarget, null);
        }
    }

    protected void FireTracerHealer(Actor targetActor)
    {
        Projectile projectile = null;

        // The healer tracer colours are the reverse of FireTracer, so healing is shown in the
        // opposite colour of attack fire.
        if (actor.allegiance == Constants.Allegiance.Alien)
        {
            projectile = ProjectileManager.Instance.Spawn("TracerOrangeProjectile");
        }
        else
        {
            projectile = ProjectileManager.Instance.Spawn("TracerBlueProjectile");
        }

        if (projectile != null)
        {
            projectile.damageRadiusCells = 0;
            projectile.targetBuilding = null;
            Vector3 worldTarget = targetActor.GetRandomBulletImpactPosition();
            worldTarget = Singleton<GridManager>.Instance.IsometricToCartesian(worldTarget);
            projectile.Fire(this.gameObject, 0, GetWorldFirePos(), worldTarget, null);
        }
    }

    public void FireCombat()
    {
        if (IsHealer())
        {
            Actor targetActor = GetCurrentTarget() as Actor;
            if (targetActor != null)
            {
                // Fire a tracer between the attacker and target.
                FireTracerHealer(targetActor);

                GridManager.GridCoord gcdTarget = targetActor.GetGridPosition();
                // Every non-healer in the clamped square of attackRange around the target's cell
                // is healed by attackDamage. Example: a target at (0,5) with range 2 covers x 0..2
                // and y 3..7, which is 15 cells. Each cell's actors are walked through their next
                // links.
                int xl = Mathf.Max(gcdTarget.gx - attackRange, 0);
                int yl = Mathf.Max(gcdTarget.gy - attackRange, 0);
                int xu = Mathf.Min(gcdTarget.gx + attackRange, Singleton<GridManager>.Instance.gridWidth - 1);
                int yu = Mathf.Min(gcdTarget.gy + attackRange, Singleton<GridManager>.Instance.gridHeight - 1);

                for (int y = yl; y <= yu; y++)
                {
                    for (int x = xl; x <= xu; x++)
                    {
                        Actor actor = Singleton<GridManager>.Instance.GetGridCellActorList(x, y);
                        while (actor != null)
                        {
                            if (!actor.aiController.IsHealer())
                            {
                                actor.HealDamage(attackDamage);
                            }

                            actor = actor.next;
                        }
                    }
                }
            }
        }
        else
        {
            // Units with a projectile prefab deal damage through the projectile, not directly
            // here.
            if (actor.projectilePrefab != null)
            {
                // Spawns a unit projectile prefab which interacts with the BattleManager to perform attacks.
                FireProjectile();
            }
            else
            {
                Building targetBuilding = GetCurrentTarget() as Building;
                if (targetBuilding != null)
                {
                    // Immediately decrement the health of the target building as there is no firing happening (for melee actors).
                    int attackForce = attackDamage;
                    
                    // The multiplier applies only when it is greater than 1 and the building
                    // matches the bonus archetype. Example: 12 damage against a matching building
                    // with a bonus of 3 deals 36.
                    if (attackDamageBonus > 1 &&
                        BuildingManager.Instance.IsArchetype(attackDamageBonusBuildingArchetype, targetBuilding.type))
                    {
                        attackForce *= attackDamageBonus;
                    }

                    targetBuilding.TakeDamage(attackForce);

                    // Ranged units without a prefab deal damage instantly and fire a zero-damage
                    // tracer for show. Melee units play an impact effect instead.
                    if (!actor.isMeleeType)
                    {
                        FireTracer(targetBuilding);
                    }
                    else
                    {
                        EffectManager.Instance.PlayEffectMeleeImpact(actor, targetBuilding.gameObject);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Determines a final destination based on the attack rect.
    /// </summary>
    /// <returns><c>true</c>, if final destination not equal to this position, <c>false</c> otherwise.</returns>
    /// <param name="gcdAttack">Gcd attack.</param>
    protected bool ChooseFinalDestination(out GridManager.GridCoord gcdAttack)
    {
        // The out parameter first holds the attack cell, then it is reset to the unit's cell and
        // stepped by at most one cell per axis toward the attack cell without leaving
        // targetAttackRect. Example: a unit at (9,12) with attack cell (10,11) in a rect starting
        // at (9,9) steps to (10,11) and returns true.
        Singleton<GridManager>.Instance.CartesianToGridCoord(worldPosAttack, out gcdAttack);

        if (gridPos == gcdAttack)
        {
            // The unit already stands on the attack cell, so there is nowhere to step.
            return false;
        }

        Vector3 dir = new Vector3(gcdAttack.gx - gridPos.gx, gcdAttack.gy - gridPos.gy, 0.0f);
        gcdAttack = gridPos;

        if (dir.x > 0)
        {
            if (gcdAttack.gx < targetAttackRect.gx + targetAttackRect.gw - 1)
            {
                gcdAttack.gx++;
            }
        }
        else if (dir.x < 0)
        {
            if (gcdAttack.gx > targetAttackRect.gx)
            {
                gcdAttack.gx--;
            }
        }

        if (dir.y > 0)
        {
            if (gcdAttack.gy < targetAttackRect.gy + targetAttackRect.gh - 1)
            {
                gcdAttack.gy++;
            }
        }
        else if (dir.y < 0)
        {
            if (gcdAttack.gy > targetAttackRect.gy)
            {
                gcdAttack.gy--;
            }
        }

        // False when no step stayed inside the rect, so the caller follows the path instead.
        return (gcdAttack.gx != gridPos.gx || gcdAttack.gy != gridPos.gy);
    }

    protected Vector3 CalculateOffsetDestination(Vector3 worldCellCenter, int tag)
    {
        // Tags 12 to 19 push the point from the cell centre toward one side or corner by a quarter
        // to half a cell: 12 toward −x, 13 toward +x, 14 toward +y, 15 toward −y, 16 toward −x+y,
        // 17 toward +x+y, 18 toward −x−y, 19 toward +x−y.
        if (tag >= 12 && tag <= 19)
        {
            float fGridCellSizeQuarter = Singleton<GridManager>.Instance.gridCellSize * 0.25f;
            float fGridCellSize = 0.25f * Singleton<GridManager>.Instance.gridCellSize + (float)(ActorManager.Instance.randDet.NextDouble() * fGridCellSizeQuarter);
            switch (tag)
            {
                case 12:
                    {
                        worldCellCenter.x -= fGridCellSize;
                        break;
                    }
                case 13:
                    {
                        worldCellCenter.x += fGridCellSize;
                        break;
                    } 
                case 14:
                    {
                        worldCellCenter.y += fGridCellSize;
                        break;
                    }
                case 15:
                    {
                        worldCellCenter.y -= fGridCellSize;
                        break;
                    }
                case 18:
                    {
                        worldCellCenter.x -= fGridCellSize;
                        worldCellCenter.y -= fGridCellSize;
                        break;
                    }
                 case 16:
                    {
                        worldCellCenter.x -= fGridCellSize;
                        worldCellCenter.y += fGridCellSize;
                        break;
                    }
                case 19:
                    {
                        worldCellCenter.x += fGridCellSize;
                        worldCellCenter.y -= fGridCellSize;
                        break;
                    }
                case 17:
                    {
                        worldCellCenter.x += fGridCellSize;
                        worldCellCenter.y += fGridCellSize;
                        break;
                    }
            }
        }
        else
        {
            // Any other tag gets the same ±quarter-cell random jitter as
            // GetRandomWorldPosInGridCell.
            float fGridCellSize = Singleton<GridManager>.Instance.gridCellSize * 0.5f;
            float fGridCellSizeHalf = fGridCellSize * 0.5f;
            worldCellCenter.x += fGridCellSizeHalf - (float)(ActorManager.Instance.randDet.NextDouble() * fGridCellSize);
            worldCellCenter.y += fGridCellSizeHalf - (float)(ActorManager.Instance.randDet.NextDouble() * fGridCellSize);
        }

        // Keeps the unit's own z so the destination differs only in x and y.
        worldCellCenter.z = worldPos.z;
        return worldCellCenter;
    }

    protected void MoveToDestination()
    {
        // Move to the next node in this path.
        if (pathIndex < path.path.Count)
        {
            // Get the world position of the path node.
            worldMoveDest = path.vectorPath[pathIndex];
            // No offset is added when the waypoint is exactly where the unit stands.
            if (worldMoveDest != worldPos)
            {
                worldMoveDest = CalculateOffsetDestination(worldMoveDest, (int)path.path[pathIndex].Tag);
            }
        }
    }

    private void UpdateMoveToDestination()
    {
        // Vector3.Normalize leaves a near-zero vector at zero, so a unit already at its
        // destination does not move. The zero vector also sends control to the facing branch
        // below.
        Vector3 v = worldMoveDest - worldPos;
        v.z = 0.0f;
        v.Normalize();

        worldPos += v * actor.moveSpeed * Time.deltaTime;

        if (v.sqrMagnitude > 0.0f)
        {
            actor.state = Actor.EState.Moving;
            actor.CalculateFacingDirection(v);

            // The actor is unlinked and relinked on every moving tick so that the grid cell lists
            // used by FireCombat's healing follow its current position.
            if (actor.IsLinked())
            {
                Singleton<GridManager>.Instance.RemoveActorFromGridCell(actor);
            }

            // Add this actor to the grid.
            Singleton<GridManager>.Instance.CartesianToGridCoord(worldPos, out gridPos);
            Singleton<GridManager>.Instance.AddActorToGridCell(actor);
        }
        else if (HasCurrentTarget())
        {
            // When standing still with a live target, the unit turns toward the nearest footprint
            // cell of the target.
            v = worldPosTarget - worldPos;
            v.z = 0.0f;
            v.Normalize();
            actor.CalculateFacingDirection(v);
        }
    }

    protected void StopMoving()
    {
        worldMoveDest = worldPos;
    }

    protected bool HasReachedDestination()
    {
        float sqrDist = (worldPos - worldMoveDest).sqrMagnitude;

        // Within 0.1 units the unit counts as arrived and worldMoveDest snaps to worldPos, which
        // stops further movement until a new destination is set.
        if (sqrDist <= 0.01f)
        {
            worldMoveDest = worldPos;
            return true;
        }

        return false;
    }

    protected bool IncrementPathIndex()
    {
        ++pathIndex;
        // False once the index passes the last waypoint; pathIndex is left past the end.
        if (pathIndex < path.vectorPath.Count)
        { 
            return true;
        }

        return false;
    }

    protected bool IsLastNodeInPath()
    {
        // True only while the index sits on the final waypoint; false when there is no path.
        if (path != null && (pathIndex == path.vectorPath.Count - 1))
        {
            return true;
        }

        return false;
    }

    protected bool IsWaitingForPath()
    {
        return bWaitingForPath;
    }

    protected bool HasValidPath()
    {
        return (path != null && !path.error);
    }

    protected void RequestPath(Vector3 destWorldPos, Path cachedPath = null)
    {
        // Any held path is returned first, so a controller never holds two paths.
        ReleasePath();

        bMovingToAttackPos = false;

        // Each new path re-rolls, with a 50% chance, whether this unit may divert to a primary
        // attack cell.
        bCanChoosePrimaryAttackPosition = ActorManager.Instance.randDet.Next(100) < 50;

        bWaitingForPath = true;
        eState = EState.WaitForPath;

        if (bUseFloodTracer && BattleManager.Instance != null)
        {
            Building targetBuilding = GetCurrentTarget() as Building;

            if (ActorManager.Instance.pathCache != null && cachedPath != null)
            {
                // A cached path is adopted synchronously with pathIndex 1, skipping the start
                // node. Its targets are gathered immediately instead of in OnPathCompleteCombat.
                path = cachedPath;
                gcdCachedPathKey = gridPos;
                bWaitingForPath = false;
                pathIndex = 1;
                ProcessTargetsOnPath(cachedPath);
            }
            else
            {
                // targetedCount is raised here and lowered in OnPathCompleteCombat. A flood path
                // refresh is requested only when the building has none.
                targetBuilding.targetedCount++;
                if (targetBuilding.floodPath == null)
                {
                    targetBuilding.RequestRefreshFloodPath();
                }
                gcdCachedPathKey = gridPos;
                ActorManager.Instance.QueueRequestPath(seeker, worldPos, destWorldPos, OnPathComplete, targetBuilding);
            }
        }
        else
        {
            ActorManager.Instance.QueueRequestPath(seeker, worldPos, destWorldPos, OnPathComplete, null);
        }
    }

    protected void ProcessTargetsOnPath(Path p)
    {
        // Walks the path from end to start and collects the building on every node tagged 1 to 10.
        // The last building added is the one nearest the start, so it becomes the current target
        // and the obstacles are fought in path order.
        for (int i = p.path.Count - 1; i >= 0; --i)
        {
            if (p.path[i].Tag >= 1u
                && p.path[i].Tag <= 10u)
            {
                GridManager.GridCoord gcd;
                Singleton<GridManager>.Instance.CartesianToGridCoord(p.vectorPath[i], out gcd);
                GameObject go = Singleton<GridManager>.Instance.GetGridObject(gcd);
                if (go != null)
                {
                    bool bIsRepeat = false;
                    if (i > 0)
                    {
                        GridManager.GridCoord prevGrid;
                        Singleton<GridManager>.Instance.CartesianToGridCoord(p.vectorPath[i - 1], out prevGrid);
                        // A building cell reached from a node already inside the primary attack
                        // rect is skipped, so cells at the main target are not added again.
                        if (Singleton<GridManager>.Instance.IsCoordInRect(prevGrid, targetAttackRectPrimary))
                        {
                            bIsRepeat = true;
                        }
                    }

                    if(!bIsRepeat)
                        targetList.Add(go.GetComponent<Building>());
                }
                else
                {
                    FSDebug.LogError("No game object found at grid position!");
                }
            }
        }

        if (targetList.Count > 0)
        {
            InitialiseCurrentTargetData(targetList[targetList.Count - 1]);
        }
    }

    private void OnPathCompleteCombat(Path p)
    {
        // Clearing the flag lets the WaitForPath branch of ThinkCombat continue on its next tick.
        bWaitingForPath = false;

        if (bUseFloodTracer && BattleManager.Instance!=null)
        {
            Building targetBuilding = GetCurrentTarget() as Building;

            if(targetBuilding!=null)
            {

                // Balances the increment made in RequestPath, and never lets the count go below
                // zero.
                targetBuilding.targetedCount--;

                if (targetBuilding.targetedCount<0)
                     targetBuilding.targetedCount = 0;
            }
        }


        if (p.error)
        {
            // A failed path is released to ActorManager and path is cleared, so HasValidPath is
            // false and the unit returns to Idle.
            p.Release(ActorManager.Instance);
            path = null;
        }
        else
        {
            // Get a list of all target Building instances that this path will eventually lead to.

            path = p;
            // Fresh paths start at index 0, unlike cached paths, which start at 1.
            pathIndex = 0;

            if (!IsHealer())
            {
                // This method populates the target list.
                ProcessTargetsOnPath(p);
            }
            else
            {
                // Targets are already populated
            }
        }

    }

    public void OnBattleComplete()
    {
        // Dead units stay in Die; only living units switch to BattleEnded, where they idle without
        // moving.
        if (actor.actorDead)
        {
            //Dead, nothing to do here.
        }
        else
        {
            eState = EState.BattleEnded;
        }
    }
}

/*
 * Runs an engineer unit: it picks a building to work on, walks to a cell on that building's edge,
 * and hammers it for a timed stretch before choosing again. Awake routes the base controller's
 * Think, path-complete and Fire hooks to the engineer methods, and ThinkEngineer runs a state
 * machine that goes Idle, WaitForPath, MoveTo, Attack and back to Idle. Real work comes from the
 * player's upgrading buildings and the debris queued for clearing, nearest first, and the chosen
 * building is claimed through Building.HasEngineer, which the search skips. When no work exists,
 * the engineer makes an "idle" visit to the least recently visited building instead. OnFixedUpdate
 * handles presentation only: it sets depth in front of structures and makes a small hop over some
 * path nodes.
 */
using System.Collections.Generic;
using BuildingSelectionUI = UIBuildingSelectedHUD;
using UnityEngine;

public class AIControllerEngineer : AIController
{
  public const float hammerTime = 6.5f; // How long a regular Engineer must wait to build or hammer a Building after they have arrived.
  public const float idleTargetHammerTime = 2.5f; // How long an "Idle" Engineer must wait to hammer a Building after they have arrived.
  public const float idleTargetTime = 30f; // How long an "Idle" Engineer will remember a target Building, then go on to check other Buildings.

  protected float attackStateTimer = 0.0f; // How long Engineer has been in their Attack state, needed for time delayed effects.

  /// <summary>
  /// Upward speed of the current hop. Zero means no hop is in progress, and a new hop only starts
  /// while it is zero.
  /// </summary>
  protected float jumpVelocityY = 0f;
  /// <summary>
  /// Height added to transform y during a hop, clamped to 0..1. When it returns to 0 the hop ends.
  /// </summary>
  protected float jumpOffsetY = 0f;
  protected GridManager.GridCoord gridPosJump;
  /// <summary>
  /// Set once a hop has started in gridPosJump, so the engineer hops only once per cell. It is
  /// cleared after the engineer leaves that cell.
  /// </summary>
  protected bool bJumpedForGridPos = false;
  /// <summary>
  /// The target's Location at the time it was chosen. HasCurrentTargetMoved compares against it, so
  /// a relocated building sends the engineer back to Idle to re-path.
  /// </summary>
  protected GridManager.GridCoord gridPosTargetPrev;

  /// <summary>
  /// True when the current target is an idle visit rather than real work. Such targets never get
  /// HasEngineer set, and non-debris idle targets always fail IsValidEngineeringTarget.
  /// </summary>
  protected bool bIsIdleTarget = false;
  /// <summary>
  /// Building kept for idle visits. ChooseTarget keeps returning it until idleTargetTime has passed
  /// since lastIdleTargetAcquiredAtTime.
  /// </summary>
  protected Building lastIdleTarget = null;
  protected float lastIdleTargetAcquiredAtTime = 0f;
  
  // ===========================================================================
  // Public
  // ===========================================================================
  // --------------------------------------------------------------------------
  void Awake()
  {
    // Point the base controller's hooks at the engineer versions, so the base's thinking, path
    // callbacks and fire calls run the code below.
    Think = this.ThinkEngineer; 
    OnPathComplete = this.OnPathCompleteEngineer; 
    Fire = this.FireEngineer;
  }
  // --------------------------------------------------------------------------
  void Start()
  {
    this.OnStart();
  }
  // ------------------------------------------------------------------------
  public override void OnFixedUpdate()
  {
    base.OnFixedUpdate();
    if (HasCurrentTarget())
    {
      // This reads the object in the engineer's own grid cell, not the target's cell, so only a
      // structure the engineer stands on matters here.
      GameObject tgtObj = GridManager.Instance.GetGridObject(gridPos);
      if (tgtObj)
      {
        // position in front of buildings, walls and gates
        int st = GridManager.Instance.GetGridTag(gridPos.gx, gridPos.gy);
        if (st == (int)ASTAR_NODE_TAG.CoordBuilding ||
            st == (int)ASTAR_NODE_TAG.CoordGate ||
            st == (int)ASTAR_NODE_TAG.CoordWall ||
            st == (int)ASTAR_NODE_TAG.CoordFortWall ||
            st == (int)ASTAR_NODE_TAG.CoordFortGate)
        {
          Building b = tgtObj.GetComponent<Building>();
          // Draw the engineer 0.2 in front of the structure in z. At a gate, an engineer whose y
          // is above the gate's isometric centre gets no offset and keeps its current z.
          float offSet = 0.2f;
          if (st == (int)ASTAR_NODE_TAG.CoordGate || st == (int)ASTAR_NODE_TAG.CoordFortGate)
          {
            Vector3 bc = b.GetBuildingCenterIsometric();
            if (this.transform.position.y > bc.y)
            {
              offSet = 0f;
            }
          }
          if (offSet != 0f)
          {
            Vector3 pos = this.transform.position;
            pos.z = b.transform.position.z - offSet;
            this.transform.position = pos;
          }
        }
      }
    }

    // Hops are only considered while walking a path and not already mid-hop.
    if (eState == EState.MoveTo &&
        jumpVelocityY == 0f)
    {
      if (path != null && pathIndex < path.path.Count)
      {
        int t = (int)path.path[pathIndex].Tag;
        // Path nodes tagged 1 to 10 trigger a single hop once the engineer stands in that node's
        // cell.
        if (t >= 1 && t <= 10)
        {
          GridManager.GridCoord gc;
          GridManager.Instance.CartesianToGridCoord(path.vectorPath[pathIndex], out gc);
          if (gridPos == gc && !bJumpedForGridPos)
          {
            jumpVelocityY = 0.4f;
            bJumpedForGridPos = true;
            gridPosJump = gc;
          }
        }
      }
      // Re-arm hopping once the engineer has left the cell it hopped in.
      if (bJumpedForGridPos &&
          gridPos != gridPosJump)
      {
        bJumpedForGridPos = false;
      }
    }

    if (jumpVelocityY != 0f)
    {
      // Apply jump
      jumpVelocityY += -1f * Time.deltaTime;
      // Velocity drops by 1 per second and the offset accumulates it, clamped. With deltaTime
      // 0.02: velocity 0.38 gives offset 0.38, then 0.36 gives 0.74, then the offset clamps at 1
      // until velocity turns negative and it falls back to 0.
      jumpOffsetY = Mathf.Clamp(jumpOffsetY + jumpVelocityY, 0f, 1f);
      if (jumpOffsetY != 0f)
      {
        Vector3 pos = this.transform.position;
        // Raises y by the full current offset on this update.
        pos.y += jumpOffsetY;
        this.transform.position = pos;
      }
      else
      {
        // The offset is back at 0, so end the hop and let a new one start.
        jumpVelocityY = 0f;
      }
    }
  }

  // ===========================================================================
  // Protected/Private
  // ===========================================================================
  // ------------------------------------------------------------------------
  protected void ClearTargetList()
  {
    // Release the claim on every live target, except idle targets, which ChooseTarget never marks
    // with HasEngineer.
    for (int i = 0; i < targetList.Count; ++i)
    {
      if (targetList[i])
      {
        Building b = targetList[i] as Building;
        if (!bIsIdleTarget)
        {
          b.HasEngineer = false;
        }
      }
    }
    targetList.Clear();
  }
  // ------------------------------------------------------------------------
  protected bool BuildingLocationIsPathable(Building b)
  {
    bool bIsPathable = true;
    // Debris always counts as pathable. Any other building is unpathable while the selection HUD
    // is updating its deployability, and ChooseTarget and ThinkEngineer skip it then.
    if (!BuildingManager.Instance.IsDebrisType(b.type))
    {
      GameObject buildingGameObject = b.gameObject;
      bool isUpdatingDeployability = BuildingSelectionUI.Instance.DeployabilityIsUpdating(buildingGameObject);
      if (isUpdatingDeployability)
      {
        bIsPathable = false;
      }
    }
    return bIsPathable;
  }
  
  // ------------------------------------------------------------------------
  private bool IsValidEngineeringTarget(Building b)
  {
    bool bIsValidTarget = false;
    
    // Debris stays valid only while it is still queued for clearing.
    if (BuildingManager.Instance.IsDebrisType(b.type))
    {
      if (BuildingManager.Instance.GetPlayerDebrisClearingList().Contains(b))
      {
        bIsValidTarget = true;
      }
    }
    else
    {
      // Non-debris is valid only while upgrading and not an idle visit, so an idle target is
      // re-evaluated every time the choose delay expires.
      bIsValidTarget = b.isUpgrading && !bIsIdleTarget;
    }

    return bIsValidTarget;    
  }

  // ------------------------------------------------------------------------
  private bool IsWorkShopType (BuildingManager.BuildingType buildingType)
  {
    return buildingType == BuildingManager.BuildingType.Workshop;
  }

  // ------------------------------------------------------------------------
  protected override bool HasCurrentTarget()
  {
    if (targetList.Count > 0)
    {
      MonoBehaviour first = targetList[0];
      // Unity's overloaded null check also catches a destroyed building. In that case the whole
      // list is released through ClearTargetList.
      if (first != null)
      {
        return true;
      }
      else
      {
        ClearTargetList();
        return false;
      }
    }
    return false;
  }
  // ------------------------------------------------------------------------
  protected bool HasCurrentTargetMoved()
  {
    // Assumes a current Building target exists. Both callers check HasCurrentTarget first.
    Building b = GetCurrentTarget() as Building;
    return (gridPosTargetPrev != b.Location);
  }
  // ------------------------------------------------------------------------
  protected override void ChooseTarget()
  {
    // Set the wait before ThinkEngineer may re-choose, and drop any earlier claim before
    // searching.
    fChooseTargetDelay = 2f;
    ClearTargetList();
    bIsIdleTarget = false;
    Building target = null;
    float dist = 0f;
    Vector3 pos;
    // Upper bound on any squared distance across the grid: ((width + height) * cellSize)^2. For
    // example, 40 + 40 cells of size 1 gives 6400, which is compared against squared distances
    // below.
    float distClosest = Mathf.Pow(
      (GridManager.Instance.gridWidth + GridManager.Instance.gridHeight) *
      GridManager.Instance.gridCellSize, 2f);

    List<Building> upgrading = BuildingManager.Instance.GetPlayerBuildingUpgradingList();
    if (upgrading != null)
    {
      int sz = upgrading.Count;
      for (int i = 0; i < sz; ++i)
      {
        Building b = upgrading[i];
        // A candidate must be upgrading, unclaimed, not a wall and pathable. The nearest by
        // squared distance wins.
        if (b.isUpgrading && !b.HasEngineer)
        {
          if (b.type == BuildingManager.BuildingType.Wall)
          {
            continue;
          }
          
          if (!BuildingLocationIsPathable(b))
          {
            continue;
          }
          
          pos = b.GetBuildingCenterCartesian();
          dist = (pos - this.worldPos).sqrMagnitude;
          if (dist < distClosest)
          {
            distClosest = dist;
            target = b;
          }
        }
      }
    }
    List<Building> debris = BuildingManager.Instance.GetPlayerDebrisClearingList();
    if (debris != null)
    {
      int sz = debris.Count;
      for (int i = 0; i < sz; ++i)
      {
        Building b = debris[i];
        // Unclaimed debris competes on the same running minimum, so nearer debris beats a farther
        // upgrade and the other way round.
        if (!b.HasEngineer)
        {
          pos = b.GetBuildingCenterCartesian();
          dist = (pos - this.worldPos).sqrMagnitude;
          if (dist < distClosest)
          {
            distClosest = dist;
            target = b;
          }
        }
      }
    }

    // "Idle" Engineer must decide to re-up (hammering already existing Buildings).
    if (!target)
    {
      // Pick a target only after some Building has been in the idle target state for sufficient time...
      Building idleTarget = null;
      
      // Keep the same idle building while within idleTargetTime of when it was first picked.
      // Reusing it does not restart the clock, because idleTarget then equals lastIdleTarget.
      if (lastIdleTarget != null &&
          Time.time - lastIdleTargetAcquiredAtTime < idleTargetTime)
      {
        idleTarget = lastIdleTarget;
      }
      else
      {
        lastIdleTarget = null;
                
        // Otherwise scan building types 0 to 12, skipping walls, for the unclaimed, pathable
        // building with the oldest visit stamp. Starting lastTime at now excludes buildings
        // stamped at this same instant.
        float lastTime = Time.time;
        const int buildingTypeCount = 13;
        const int invalidBuildingType = (int)BuildingManager.BuildingType.Wall;
        for (int j = 0; j < buildingTypeCount; ++j)
        {
          if (j == invalidBuildingType)
          {
            continue;
          }

          List<Building> bl = BuildingManager.Instance.GetPlayerBuildingList((BuildingManager.BuildingType)j);
          int blSz = bl.Count;
          
          for (int i = 0; i < blSz; ++i)
          {
            Building b = bl[i];
            
            if (b == lastIdleTarget)
            {
              continue;
            }
            
            if (b.HasEngineer)
            {
              continue;
            }
            
            if (!BuildingLocationIsPathable(b))
            {
              continue;
            }
            
            if (b.LastVistedByEngineerTime < lastTime)
            {
              idleTarget = b;
              lastTime = b.LastVistedByEngineerTime;
            }
          }
        }
      
        lastIdleTarget = null;
      }
      
      if (idleTarget)
      {
        target = idleTarget;
        if (idleTarget != lastIdleTarget)
        {
          // A newly found idle building starts its idleTargetTime window now.
          lastIdleTargetAcquiredAtTime = Time.time;
        }
        lastIdleTarget = target;
        bIsIdleTarget = true;
      }
    }
    
    if (target)
    {
      targetList.Add(target);
      // Remember where the target stood, for HasCurrentTargetMoved. Stamping the visit time below
      // pushes this building to the back of the idle scan's oldest-first order.
      gridPosTargetPrev = target.Location;
      if (!bIsIdleTarget)
      {
        target.HasEngineer = true;
      }
      target.LastVistedByEngineerTime = Time.time;
    }
  }

  // ------------------------------------------------------------------------
  protected void ChooseAttackPosition()
  {
    // Falls back to the engineer's own cell, and nothing changes when there is no target.
    GridManager.GridCoord gc = gridPos;
    if (HasCurrentTarget())
    {
      Building b = GetCurrentTarget() as Building;
      // The rect spans the building's cells, with gw and gh set to size minus one, so a 3-cell
      // building covers offsets 0 to 2 from Location.
      targetAttackRect.gx = b.Location.gx;
      targetAttackRect.gy = b.Location.gy;
      targetAttackRect.gw = b.GetBuildingSize() - 1;
      targetAttackRect.gh = b.GetBuildingSize() - 1;

      // The branches are tested in order: low x side, high x side, low y side, high y side, and a
      // position matching several takes the first. Each picks a cell on one edge using an offset
      // from randDet, and places worldPosTarget one unit off the attack point as the facing point.
      if (gridPos.gx <= targetAttackRect.gx)
      {
        gc.gx = targetAttackRect.gx + ActorManager.Instance.randDet.Next(0, targetAttackRect.gw);
        gc.gy = targetAttackRect.gy;

        worldPosAttack = GridManager.Instance.GridCoordToCartesian(gc);
        worldPosTarget = worldPosAttack;
        worldPosTarget.y += 1f;
      }
      else if (gridPos.gx >= (targetAttackRect.gx + targetAttackRect.gw))
      {
        gc.gx = targetAttackRect.gx + ActorManager.Instance.randDet.Next(0, targetAttackRect.gw);
        gc.gy = targetAttackRect.gy + targetAttackRect.gh;
        worldPosAttack = GridManager.Instance.GridCoordToCartesian(gc);
        worldPosTarget = worldPosAttack;
        worldPosTarget.y -= 1f;
      }
      else if (gridPos.gy <= targetAttackRect.gy)
      {
        gc.gx = targetAttackRect.gx + targetAttackRect.gw;
        gc.gy = targetAttackRect.gy + ActorManager.Instance.randDet.Next(0, targetAttackRect.gh);
        worldPosAttack = GridManager.Instance.GridCoordToCartesian(gc);
        worldPosTarget = worldPosAttack;
        worldPosTarget.x -= 1f;
      }
      else if (gridPos.gy >= (targetAttackRect.gy + targetAttackRect.gh))
      {
        gc.gx = targetAttackRect.gx;
        gc.gy = targetAttackRect.gy + ActorManager.Instance.randDet.Next(0, targetAttackRect.gh);

        worldPosAttack = GridManager.Instance.GridCoordToCartesian(gc);
        worldPosTarget = worldPosAttack;
        worldPosTarget.x += 1f;
      }
      else //inside the bounds.
      {
        // Inside the rect, go to the nearest corner on each axis, with ties going to the high
        // side, and face the engineer's current cell.
        if (Mathf.Abs(gridPos.gx - targetAttackRect.gx) < Mathf.Abs(gridPos.gx - (targetAttackRect.gx + targetAttackRect.gw)))
          gc.gx = targetAttackRect.gx;
        else
          gc.gx = targetAttackRect.gx + targetAttackRect.gw;

        if (Mathf.Abs(gridPos.gy - targetAttackRect.gy) < Mathf.Abs(gridPos.gy - (targetAttackRect.gy + targetAttackRect.gh)))
          gc.gy = targetAttackRect.gy;
        else
          gc.gy = targetAttackRect.gy + targetAttackRect.gh;

        worldPosAttack = GridManager.Instance.GridCoordToCartesian(gc);
        worldPosTarget = GridManager.Instance.GridCoordToCartesian(gridPos);
      }

      // An idle workshop visit faces the opposite way: the target is mirrored through the attack
      // point, so attack (5,3) with target (5,4) becomes target (5,2).
      if (IsWorkShopType(b.type) && b.isUpgrading == false)
      {
        Vector3 offset = worldPosTarget - worldPosAttack;
        worldPosTarget = worldPosAttack - offset;
      }
    }
  }
  
  // ------------------------------------------------------------------------
  protected void StateAttack_OnEnter()
  {
    // Restart the timing used by the hammerTime and idleTargetHammerTime checks.
    this.attackStateTimer = 0.0f;
  }
  
  // ------------------------------------------------------------------------
  private void ThinkEngineer()
  {
    // A dead actor is forced into Die, except while it is in Wait.
    if (actor.actorDead &&
        eState != EState.Die &&
        eState != EState.Wait)
    {
      eState = EState.Die;
    }

    // Re-choose only once the delay has expired and only while idle, walking or working, and only
    // when the target is missing or no longer valid.
    if (fChooseTargetDelay <= 0f)
    {
      if (eState == EState.Idle ||
          eState == EState.Attack ||
          eState == EState.MoveTo)
      {
        if (!HasCurrentTarget() ||
            !IsValidEngineeringTarget(GetCurrentTarget().GetComponent<Building>()))
        {
          Building prevTarget = GetCurrentTarget() as Building;
          
          ChooseTarget();
          if (HasCurrentTarget())
          {
            Building b = GetCurrentTarget() as Building;
            // Re-path only when a different building was chosen. Picking the same one again leaves
            // the current walk or work untouched.
            if ((b != prevTarget) &&
                BuildingLocationIsPathable(b))
            {
              ChooseAttackPosition();
              RequestPath(worldPosAttack);
              if (IsWaitingForPath())
              {
                StopMoving();
                eState = EState.WaitForPath;
              }
            }
          }
        }
      }
    }

    // Wait lasts a single think before falling to Idle.
    if (eState == EState.Wait)
    {
      eState = EState.Idle;
    }
    else if (eState == EState.Idle)
    {
      StopMoving();
      if (HasCurrentTarget())
      {
        Building b = GetCurrentTarget() as Building;
        if (BuildingLocationIsPathable(b))
        {
          ChooseAttackPosition();

  			// Request a path to the edge cell. Recording the target's location lets MoveTo and
  			// Attack notice if it moves.
  			RequestPath(worldPosAttack);
          if (IsWaitingForPath())
          {
            this.gridPosTargetPrev = b.Location;
            eState = EState.WaitForPath;
          }
        }
      }
    }
    else if (eState == EState.WaitForPath)
    {
      if (!IsWaitingForPath())
      {
        if (HasValidPath())
        {
          eState = EState.MoveTo;
          MoveToDestination();
        }
        else
        {
          // The search finished without a usable path.
          eState = EState.Idle; // Try again from start, path maybe invalidated.
        }
      }
    }
    else if (eState == EState.MoveTo)
    {
      // Abandon the walk if the path was dropped, the target vanished or the building moved.
      if (!HasValidPath() || !HasCurrentTarget() || HasCurrentTargetMoved())
      {
        eState = EState.Idle; // Try again, no longer wait for our path to invalidate.
      }
      else if (HasReachedDestination())
      {
        // Advance to the next waypoint. False means the path is finished, so work begins.
        if (IncrementPathIndex())
        {
          // If our next point is an Attackable, and its not our current target, we must have cut a corner,
          //  so go back to choose attack position.
          if (pathIndex < path.path.Count &&
              path.path[pathIndex].Tag == (uint)ASTAR_NODE_TAG.CoordAttackable)
          {
            GridManager.GridCoord gcPath;
            gcPath = new GridManager.GridCoord();
            GridManager.Instance.CartesianToGridCoord(path.vectorPath[pathIndex], out gcPath);
            GameObject g = GridManager.Instance.GetGridObject(gcPath);
            // State becomes Idle so the attack position is recomputed on the next think, while
            // MoveToDestination still runs for this think.
            if (g != GetCurrentTarget().gameObject)
            {
              // If our next point is an Attackable, and its not our current target, we must have cut a corner.
              eState = EState.Idle;
            }
          }
          MoveToDestination();
        }
        else
        {
          StopMoving();
          eState = EState.Attack;
          StateAttack_OnEnter();
        }
      }
    }
    else if (eState == EState.Attack)
    {
      if (HasCurrentTarget() && !HasCurrentTargetMoved())
      {
        Building b = GetCurrentTarget() as Building;

        // Counts time spent here for the hammerTime and idleTargetHammerTime limits below.
        attackStateTimer += Time.deltaTime;

        // Invalid targets, including idle visits and debris no longer queued, get a short visit:
        // the hammer animation plays for idleTargetHammerTime, then the state returns to Idle with
        // the choose delay zeroed, so a new target is picked on the next think.
        if (!IsValidEngineeringTarget(b))
        {
          if (attackStateTimer >= idleTargetHammerTime)
          {
            fChooseTargetDelay = 0f;
            eState = EState.Idle;
            actor.state = Actor.EState.Idle;
          }
          else
          {
            if (fAttackTargetDelay <= 0f)
            {
              // Engineers don't play attack animations for Workshop.
              if (!IsWorkShopType(b.type))
              {
                actor.state = Actor.EState.Attacking;
                fAttackTargetDelay = actor.attackDelay;
              }
              else
              {
                actor.state = Actor.EState.Idle;
              }
            }
          }
        }
        else if (b.isUpgrading)
        {
          // Upgrading non-debris is worked for hammerTime, then released the same way. Debris
          // keeps being hammered for as long as it is upgrading.
          if (!BuildingManager.Instance.IsDebrisType(b.type) && attackStateTimer >= hammerTime)
          {
            fChooseTargetDelay = 0f;
            eState = EState.Idle;
            actor.state = Actor.EState.Idle;
          }
          else
          {
            if (fAttackTargetDelay <= 0f)
            {
              // Each expiry of fAttackTargetDelay retriggers the attack animation and reloads the
              // delay from actor.attackDelay.
              actor.state = Actor.EState.Attacking;
              fAttackTargetDelay = actor.attackDelay;
            }
          }
        }
        else
        {
          // The target is valid but not upgrading, which the validity rules allow only for queued
          // debris, so release it and go Idle.
          ClearTargetList();
          eState = EState.Idle;
          actor.state = Actor.EState.Idle;
        }
      }
      else
      {
        // Target lost or moved, so return to Idle to re-path.
        eState = EState.Idle;
        actor.state = Actor.EState.Idle;
      }
    }
    else if (eState == EState.Die)
    {
      actor.state = Actor.EState.Idle;
      StopMoving();

      // Free the grid cell the dead actor still occupies.
      if (actor.IsLinked())
      {
        GridManager.Instance.RemoveActorFromGridCell(actor);
      }
    }
    else if (eState == EState.BattleEnded)
    {
      actor.state = Actor.EState.Idle;
      StopMoving();
    }
  }
  // ------------------------------------------------------------------------
  private void OnPathCompleteEngineer(Pathfinding.Path p)
  {
    // Always clear the waiting flag so WaitForPath can proceed. A failed search stores no path,
    // and WaitForPath's HasValidPath check decides where to go next.
    this.bWaitingForPath = false;
    if (p.error)
    {
      path = null;
    }
    else
    {
      path = p;
      // Walking restarts from the first waypoint of the new path.
      pathIndex = 0;
    }
  }
  // ------------------------------------------------------------------------
  public void FireEngineer()
  {
  }
}

/*
 * Runs the combat AI of a tower building. OnStart reads the range, fire rate and damage for the
 * building's type and level, grows the building's footprint into a grid rect that serves as the
 * attack area, and creates one muzzle flash per sprite attach point. Each OnFixedUpdate call
 * counts down the attack and retarget timers and calls Think. While Active, Think fires at a live
 * target that is still inside the rect, drops a target that has left it, and now and then chooses
 * a new one. Fire chooses between a single tracer hit, a cone spread that hits up to ten actors,
 * or a spawned projectile. Each of these fires from the barrel that faces the target best.
 * OnBattleBegin and OnBattleComplete switch between Active and Inactive, and once the building is
 * destroyed Think never reaches the Active branch again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
public class AIControllerBuilding : MonoBehaviour
{

	/// <summary>
	/// Read only by OnDrawGizmos, and only while a target is held, to draw the aim line or cone and
	/// every cell of the attack rect.
	/// </summary>
	public bool dbgDrawAttackArea;
	public bool dbgDrawAIState;
	/// <summary>
	/// Read only by OnDrawGizmos to draw the averaged barrel position and a unit line along each
	/// barrel direction.
	/// </summary>
	public bool dbgDrawBarrelData;

	private Building building;

	/// <summary>
	/// Inactive until OnBattleBegin sets Active. Think sets Destroyed as soon as
	/// building.isDestroyed is true, and it re-applies that state on any later call.
	/// </summary>
	protected enum EState
	{
		Inactive,
		Active,
		Destroyed
	}

	
	protected EState eState;
	
	/// <summary>
	/// The building footprint grown by attackRange cells on every side, e.g. a size-2 building at
	/// (10,10) with range 3 gives gx=gy=7 and gw=gh=8. Targeting, spread hits and range checks all
	/// test grid cells against this rect.
	/// </summary>
	private GridManager.GridRect targetAttackRect;
	
	private Actor targetActor;
	
	/// <summary>
	/// With fireAngleDeg 60 this is cos 30° ≈ 0.866. An actor is inside the spread cone when the
	/// dot of its unit direction with the look direction is at least this value.
	/// </summary>
	private float cosHalfFireAngle;
	
	private float fireAngleDeg = 60f;
	
	private int attackRange = 1;

	/// <summary>
	/// Fire sets this to attackDelayTime. Think does nothing at all, retargeting included, until it
	/// has counted down to zero or below.
	/// </summary>
	private float attackDelayTimer;

	/// <summary>
	/// ChooseTarget sets this to a random 0.1–0.3 s, which limits how often a new target is
	/// searched for.
	/// </summary>
	private float chooseTargetDelayTimer;

    private float attackDelayTime = 1f;
	private int attackDamage = 1;
	/// <summary>
	/// UnitCount works as a "no priority" sentinel. Any smaller value makes ChooseTarget prefer
	/// that archetype, and makes Think keep retargeting while the current target is of another
	/// archetype.
	/// </summary>
	private ActorManager.Archetype priorityTargetArchetype = ActorManager.Archetype.UnitCount;
	private EFireType eFireType;

	private struct TargetData
	{
		public Actor actor;
		public float dist;
	}
	/// <summary>
	/// Allocated only for Tower_Spread. It is the fixed buffer of nearest cone hits that
	/// FireSpreadShot fills on every shot.
	/// </summary>
	private TargetData[] targetArray;
	private int maxAllowedTargetCount;

	/// <summary>
	/// Holds unit directions from avgBarrelPosition to each attach point. Only the first
	/// barrelCount entries are filled.
	/// </summary>
	private Vector3[] barrelDirections = new Vector3[maxBarrelCount];
	
	/// <summary>
	/// Last target position and the barrel picked for it. GetWorldFirePos reuses the index when the
	/// position is exactly equal.
	/// </summary>
	private Vector3 targetActorPrevPos;
	private int targetActorPrevBarrelIndex;

	// World pos of target
	private Vector3 worldPosTarget;

	// World center of this tower
	private Vector3 worldPosCenter;
	
	// World pos where the shots fire from
	private Vector3 worldPosFire;
	
	private Vector3 avgBarrelPosition;
	private Effect[] muzzleFlashEffects;
	/// <summary>
	/// Stays 0 when the building has no attach points. GetWorldFirePos then falls back to
	/// worldPosFire and no muzzle flash plays.
	/// </summary>
	private int barrelCount;
	private static int maxBarrelCount = 12;

    /// <summary>
    /// Comparison for List.Sort that orders controllers by their building's gridCellIndex,
    /// ascending.
    /// </summary>
    public static int Sort(AIControllerBuilding a, AIControllerBuilding b)
    {
        return a.building.gridCellIndex.CompareTo(b.building.gridCellIndex);
    }

	protected enum EFireType
	{
		SingleShot,
		SpreadShot,
		Projectile
	};

	protected void OnStart()
	{
		building = gameObject.GetComponent<Building>();

		// Heavy towers fire projectiles and Spread towers fire cones. Long towers keep the default
		// SingleShot (enum value 0) but prefer Healers, as do other types without the preference.
		if(building.type == BuildingManager.BuildingType.Tower_Heavy)
		{
			eFireType = EFireType.Projectile;
		}
		else if (building.type == BuildingManager.BuildingType.Tower_Spread)
		{
			eFireType = EFireType.SpreadShot;
			maxAllowedTargetCount = 10;
			targetArray = new TargetData[maxAllowedTargetCount];
		}
		else if(building.type == BuildingManager.BuildingType.Tower_Long)
		{
			priorityTargetArchetype = ActorManager.Archetype.Healer;
		}

		// fire angle
		cosHalfFireAngle = Mathf.Cos( fireAngleDeg * 0.5f * Mathf.Deg2Rad );
		
		// attack Range from game def
		int buildingLevel = building.Level;
		attackRange = GameSystems.Instance.gameData.buildingAttackRange[(int)building.type, buildingLevel];
		// A zero table entry means no range was set, so the range falls back to 5 cells.
		if(attackRange == 0)
		{
			attackRange = 5; 
		}
		// The table holds shots per second, which is turned into seconds between shots, e.g. 2
		// gives 0.5 s. A value of zero or less falls back to 1 s.
		attackDelayTime = GameSystems.Instance.gameData.buildingAttackRate[(int)building.type, buildingLevel];
		attackDelayTime = (attackDelayTime > 0) ? (1f / attackDelayTime) : 1f;
		BattleManager battleManager = BattleManager.Instance;
		if( battleManager != null )
		{
			float scale = 1f;
			// A nonzero defenderBattleReady adds 10% damage, rounded up, e.g. 7 becomes ceil(7.7)
			// = 8.
			if (battleManager.defenderBattleReady != 0)
			{
				scale += 0.1f;
			}

			attackDamage = (int)Mathf.Ceil( scale * GameSystems.Instance.gameData.buildingAttackDamage[(int)building.type, buildingLevel] );
		}
		else
		{
			attackDamage = GameSystems.Instance.gameData.buildingAttackDamage[(int)building.type, buildingLevel];
		}
		

		// set target attack patterrn from the building rect and attackRange
		targetAttackRect.gx = building.Location.gx;
		targetAttackRect.gy = building.Location.gy;
		targetAttackRect.gw = building.GetBuildingSize();
		targetAttackRect.gh = building.GetBuildingSize();
		targetAttackRect.gx -= attackRange;
		targetAttackRect.gy -= attackRange;
		targetAttackRect.gw += attackRange*2;
		targetAttackRect.gh += attackRange*2;
		
		GridManager.GridCoord upRightCoord;
		// The corner one cell past the far edge of the rect. The midpoint between it and the near
		// corner is the world centre of the whole rect, which is also the building's centre.
		upRightCoord.gx = targetAttackRect.gx + targetAttackRect.gw;
		upRightCoord.gy = targetAttackRect.gy + targetAttackRect.gh;
		
		Vector3 attackRectCartesianBL = GridManager.Instance.GridCoordToCartesian(targetAttackRect.gx, targetAttackRect.gy);
		Vector3 attackRectCartesianTR = GridManager.Instance.GridCoordToCartesian(upRightCoord);
		worldPosCenter = (attackRectCartesianTR+attackRectCartesianBL) * 0.5f;
		worldPosFire = worldPosCenter;

		// calculate the world pos of gun barrel hardpoint
		worldPosFire = GridManager.Instance.CartesianToIsometric( worldPosCenter ); 
		worldPosFire.y += 2f; // hardcoded values ugh
		// Converting back gives a cartesian fire point that sits 2 isometric units above the
		// centre. Shots come from here only when there are no barrels.
		worldPosFire = GridManager.Instance.IsometricToCartesian( worldPosFire );
		
		if (building.spriteAttachPoint && building.spriteAttachPoint.attachPoints.Count > 0)
		{
			int count = building.spriteAttachPoint.attachPoints.Count;
			
			// average out the position for reference 
			avgBarrelPosition = Vector3.zero;
			for (int i = 0; i < count; ++i)
			{
				Vector3 position = building.spriteAttachPoint.attachPoints[i].position;
				avgBarrelPosition += position;
			}
			// Averages all attach points, e.g. barrels at x=-1 and x=+1 average to x=0, so their
			// directions become (-1,0,0) and (1,0,0).
			avgBarrelPosition *= (1.0f / count);
			
			// calculate direction to each gun / barrel
			for (int i = 0; i < count; ++i)
			{
				barrelDirections[i] = Vector3.Normalize(building.spriteAttachPoint.attachPoints[i].position - avgBarrelPosition);
			}
			
			barrelCount = count;
			
			// create muzzle flashes
			bool bIsAlienTower = (building.GetAllegiance() == FallingSkies.Constants.Allegiance.Alien);
			// Sized to the maximum, so an index from barrelDirections is always valid. An entry
			// stays null when InstantiateEffect returns null, and GetWorldFirePos checks for that.
			muzzleFlashEffects = new Effect[maxBarrelCount];
			for (int i = 0; i < barrelCount; ++i)
			{
				GameObject muzzleFlash = EffectManager.Instance.InstantiateEffect(bIsAlienTower ? "MuzzleFlashAlienTower" : "MuzzleFlashHumanTower");
				if (muzzleFlash == null)
					continue;
				
				muzzleFlash.transform.parent = transform;
				muzzleFlash.transform.localPosition = Vector3.zero;
				muzzleFlash.transform.localRotation = Quaternion.identity;
				
				muzzleFlashEffects[i] = muzzleFlash.GetComponent<Effect>();
				// With the Manual policy the effect stays alive after playing, so GetWorldFirePos
				// can replay it with Reset on every shot.
				muzzleFlashEffects[i].eDestroyPolicy = Effect.EEffectDestroyPolicy.Manual;
				muzzleFlashEffects[i].OnStart();
				
				// Initialize muzzle flash sprite and rotation
				int spriteIndex = 0;
				string spriteName = string.Empty;
				if (bIsAlienTower)
				{
					// Alien flashes use four directions taken from the dominant axis, e.g.
					// (0.3,-0.9) picks the S sprite.
					if (Mathf.Abs(barrelDirections[i].x) > Mathf.Abs(barrelDirections[i].y))
						spriteName = (barrelDirections[i].x < 0) ? "MuzzleFlashAlienTower_W" : "MuzzleFlashAlienTower_E";
					else
						spriteName = (barrelDirections[i].y < 0) ? "MuzzleFlashAlienTower_S" : "MuzzleFlashAlienTower_N";
				}
				else
				{
					// Human flashes use four diagonals from the signs of x and y. A zero component
					// falls to the W or S side.
					if (barrelDirections[i].x > 0)
						spriteName = (barrelDirections[i].y > 0) ? "MuzzleFlashHumanTower_NE" : "MuzzleFlashHumanTower_SE";
					else
						spriteName = (barrelDirections[i].y > 0) ? "MuzzleFlashHumanTower_NW" : "MuzzleFlashHumanTower_SW";
					
					// On spread towers, attach points named with "1" or "3" rotate their flash
					// from the neighbouring barrel's direction (the next one for "1", the previous
					// one for "3") to their own.
					if(building.type == BuildingManager.BuildingType.Tower_Spread)
					{
						if(building.spriteAttachPoint.attachPoints[i].name.Contains("1"))
						{
							Quaternion rot = Quaternion.FromToRotation(barrelDirections[i+1], barrelDirections[i]);
							muzzleFlashEffects[i].transform.rotation = rot;
						}
						else if(building.spriteAttachPoint.attachPoints[i].name.Contains("3"))
						{
							Quaternion rot = Quaternion.FromToRotation(barrelDirections[i-1], barrelDirections[i]);
							muzzleFlashEffects[i].transform.rotation = rot;
							
						}
					}

				}
				
				spriteIndex = muzzleFlashEffects[i].sprite.GetSpriteIdByName(spriteName);
				// The flash is hidden only when its sprite is found. Otherwise an error is logged
				// and the visibility is left unchanged.
				if (spriteIndex >= 0)
				{
					muzzleFlashEffects[i].sprite.SetSprite(spriteIndex);
					muzzleFlashEffects[i].SetIsVisible(false);
				}
				else
				{
					FSDebug.LogError("Unknown sprite name for muzzle flash");
				}

				// Set position
				Vector3 position = building.spriteAttachPoint.attachPoints[i].position;
				// The flash is placed at its attach point, with z set to a fixed 0.5 for draw
				// depth.
				position.z = 0.5f;
				muzzleFlashEffects[i].transform.position = position;
			}
		}
	}

    void Start()
    {
        OnStart();
    }




    /// <summary>
    /// Timers count down by Time.deltaTime and can go below zero. Think runs on every call,
    /// whatever the timer values.
    /// </summary>
    public void OnFixedUpdate()
	{	
		// update timers
		if(attackDelayTimer > 0)
		{
			attackDelayTimer -= Time.deltaTime;
		}
		
		if(chooseTargetDelayTimer > 0)
		{
			chooseTargetDelayTimer -= Time.deltaTime;
		}
		
		Think();

	}
	private void Think()
	{	
		if( building.isDestroyed && eState != EState.Destroyed )
		{
			ClearTarget();
			eState = EState.Destroyed;
		}

		switch(eState)
		{
		case EState.Inactive:
			break;

		case EState.Active:

			if(attackDelayTimer <= 0f )
			{

				// The target's position is refreshed before the range test, so a moving actor is
				// tracked and is dropped once its cell leaves the rect.
				if( HasCurrentTarget() )
				{
					// Keep an eye on those moving dudes
					worldPosTarget = targetActor. GetWorldPosition();
					if( IsInAttackRange() )
					{
						Fire();
					}
					else
					{
						ClearTarget();
					}
				}
				else
				{
					targetActor = null;
				}

				if(chooseTargetDelayTimer <= 0f)
				{
					// Retargets when there is no target, or in priority mode when the current
					// target is not the priority archetype. Even then ChooseTarget replaces that
					// target only with an in-range priority actor.
					if(!HasCurrentTarget() || ( priorityTargetArchetype < ActorManager.Archetype.UnitCount && targetActor.archetype != priorityTargetArchetype ) )
					{
						ChooseTarget();
					}
				}

			}
			
			break;
		}		
	}
	
	/// <summary>
	/// Picks the barrel whose direction has the largest dot product with the isometric vector from
	/// the tower centre to the target, then replays its flash and returns its position in cartesian
	/// space. If the target's position is exactly the cached one, the cached barrel is reused.
	/// </summary>
	private Vector3 GetWorldFirePos(Vector3 worldPosTarget)
	{
		Vector3 worldFirePos = worldPosFire;
		if (barrelCount > 0)
		{
			int whichBarrel = -1;
			if (worldPosTarget == targetActorPrevPos && targetActorPrevBarrelIndex >= 0)
			{
				whichBarrel = targetActorPrevBarrelIndex;
			}
			else
			{
				Vector3 isoTargetPos = GridManager.Instance.CartesianToIsometric(worldPosTarget);
				Vector3 isoTowerCenterPos = building.GetBuildingCenterIsometric();
				Vector3 towerToTargetDirection = isoTargetPos - isoTowerCenterPos;
				// Starts far below any real dot product so that the first barrel always sets
				// whichBarrel.
				float bestDot = -1000000f;
				float dot = -1000000f;
				for (int i = 0; i < barrelCount; ++i)
				{
					dot = Vector3.Dot(barrelDirections[i], towerToTargetDirection);
					if (bestDot < dot)
					{
						whichBarrel = i;
						bestDot = dot;
					}
				}
			}
			if (whichBarrel >= 0)
			{
				// Store target + barrel pair so we don't have to recompute similar barrel/target pairs
				targetActorPrevPos = worldPosTarget;
				targetActorPrevBarrelIndex = whichBarrel;
				
				// Attach point positions are isometric and must be converted before they are used
				// as a fire position.
				worldFirePos = GridManager.Instance.IsometricToCartesian(building.spriteAttachPoint.attachPoints[whichBarrel].position);
				
				// trigger muzzle flash 
				if (muzzleFlashEffects[whichBarrel] != null)
					muzzleFlashEffects[whichBarrel].Reset();
			}
		}
		
		return worldFirePos;
	}

	/// <summary>
	/// The projectile carries attackDamage itself. No damage is applied directly to an actor here.
	/// </summary>
	private void FireProjectile()
	{
		// spawn projectile
		Projectile projectile = ProjectileManager.Instance.Spawn(building.projectilePrefab.name);
		if( projectile != null )
		{
			projectile.Fire(gameObject, attackDamage, GetWorldFirePos(worldPosTarget), worldPosTarget);
		}
	}
	
	/// <summary>
	/// Visual only: the projectile is fired with zero damage and zero damage radius. When an actor
	/// is given, worldEnd is replaced by a random impact point on that actor, converted from
	/// isometric, so callers pass Vector3.zero.
	/// </summary>
	private void FireTracer(Vector3 worldStart, Vector3 worldEnd, Actor actor = null)
	{
		Projectile projectile = null;
		if (building.GetAllegiance() == FallingSkies.Constants.Allegiance.Alien)
		{
			if (eFireType == EFireType.SpreadShot)
				projectile = ProjectileManager.Instance.Spawn("TracerBlueSpreadProjectile");
			else
				projectile = ProjectileManager.Instance.Spawn("TracerBlueProjectile");
		}
		else
		{
			if (eFireType == EFireType.SpreadShot)
				projectile = ProjectileManager.Instance.Spawn("TracerOrangeSpreadProjectile");
			else
				projectile = ProjectileManager.Instance.Spawn("TracerOrangeProjectile");
		}

		if (projectile != null)
		{
			projectile.damageRadiusCells = 0;
			if (actor != null)
			{
				worldEnd = actor.GetRandomBulletImpactPosition();
				worldEnd = GridManager.Instance.IsometricToCartesian(worldEnd);
			}
				
			projectile.Fire(gameObject, 0, worldStart, worldEnd);
		}
	}


	private void FireSpreadShot()
	{
		// Find all enemies in a cone in front of us and kill em all
		Vector3 towerLookDir = worldPosTarget - worldPosCenter;
		towerLookDir.z = 0;
		towerLookDir.Normalize();

		List<AIController> actorControllerList = ActorManager.Instance.aiControllers;
		int actorControllerCount = actorControllerList.Count;
		Actor actor = null;

		int addedCount = 0;
		int farthestIndex =0;
		for( int i = 0; i < actorControllerCount; i++ )
		{
			actor = actorControllerList[i].actor;
			if(actor.actorDead) continue;

			GridManager.GridCoord gridCoord = actor.GetGridPosition();
			if( !GridManager.Instance.IsCoordInRect( gridCoord, targetAttackRect ) ) continue;
			Vector3 vecToActor = actor.GetWorldPosition() - worldPosCenter;
			vecToActor.z = 0;
			float distToActor = vecToActor.magnitude;
			// Guards the division for an actor at the exact centre. Its zero vector then gives a
			// dot of 0, which fails the cone test.
			if(distToActor > 0)
			{
				vecToActor *= (1f/distToActor);
			}

			float dot = Vector3.Dot(towerLookDir, vecToActor);			
			if( dot >= cosHalfFireAngle )
			{
				// it's in range, add to our arrays

				if(addedCount < maxAllowedTargetCount)
				{
					targetArray[addedCount].actor = actor;
					targetArray[addedCount].dist = distToActor;

					// While filling, the index of the largest distance is tracked, e.g. distances
					// 3, 5, 4 leave farthestIndex at 1.
					if(distToActor > 	targetArray[farthestIndex].dist)
					{
						farthestIndex = addedCount;
					}

					addedCount++;
				}
				else  // replace the "farthest" existing target if the new one is closer
				{
					// Once the buffer is full, a closer actor replaces the farthest entry and the
					// farthest index is found again by a rescan. This keeps the nearest
					// maxAllowedTargetCount actors.
					if(distToActor < targetArray[farthestIndex].dist)
					{
						targetArray[farthestIndex].actor = actor;
						targetArray[farthestIndex].dist = distToActor;

						// recalc farthest
						farthestIndex = 0;
						for(int j = 1; j < addedCount; j++)
						{
							if(targetArray[j].dist > targetArray[farthestIndex].dist)
							{
								farthestIndex = j;
							}
						}

					}
				}
	
			}
			

		}

		// now process and clear target data
		for(int i = 0; i < addedCount; i++)
		{
			actor = targetArray[i].actor;
			// Every buffered actor takes full damage at once. The tracer from its best barrel is
			// only visual.
			actor.TakeDamage(attackDamage);

			FireTracer(GetWorldFirePos(actor.GetWorldPosition()), Vector3.zero, actor);
		}
		addedCount = 0;

	}

	private void Fire()
	{
		// cache when the next shot will be okay
		attackDelayTimer = attackDelayTime;

		// Play Turret Sound
		int towerType = ((int)building.type - (int)(BuildingManager.BuildingType.Tower_Heavy)) * ((int)(GameSystems.Instance.playerData.allegiance) + 1);
		AudioManager.Instance.PlayClipOnceOffWithVariation(AudioManager.Instance.towerSounds[towerType], transform.position, 0.05f);

		switch(eFireType)
		{
		case EFireType.SingleShot:
			// Damage is applied at once, and the tracer drawn afterwards is only visual.
			targetActor.TakeDamage(attackDamage);
			//Play Bullet Tracer
			FireTracer(GetWorldFirePos(worldPosTarget), Vector3.zero, targetActor);
			break;
			
		case EFireType.SpreadShot:
			FireSpreadShot();
			break;
			
		case EFireType.Projectile:			
			FireProjectile();
			break;
		}
	}
	
	private void ClearTarget()
	{
		targetActor = null;
	}
	
	private void ChooseTarget()
	{		
		// Random delay drawn from ActorManager's randDet generator.
		chooseTargetDelayTimer = 0.1f + (float)ActorManager.Instance.randDet.NextDouble()*0.2f;
		
		List<AIController> actorControllerList = ActorManager.Instance.aiControllers;
		int actorControllerCount = actorControllerList.Count;
		Actor actor = null;
		Actor toBeTargeted = null;
		// The search radius is range plus half the building size, in cells, times the cell size.
		// The squared limit is doubled to reach the rect's corners, e.g. range 5, size 2 and cell
		// size 1 give r=6 and a limit of 72 (≈8.49 units).
		float radialDist = (attackRange + (int)building.size / 2.0f) * GridManager.Instance.gridCellSize;
		float closestDist = radialDist * radialDist * 2.0f;
		int controllerIndex = 0;
		float sqrDist;

		if(priorityTargetArchetype < ActorManager.Archetype.UnitCount)
		{
			Actor priorityTarget = null;
			float closestPriorityDist = closestDist;
			
			for( ; controllerIndex < actorControllerCount; controllerIndex++ )
			{
				actor = actorControllerList[controllerIndex].actor;
				// Dead actors and archetypes at or above UnitCount are never candidates.
				if(actor.actorDead || actor.archetype >= ActorManager.Archetype.UnitCount) continue;
				
				sqrDist = (actor.GetWorldPosition() - worldPosCenter).sqrMagnitude;
				if( sqrDist < closestDist)
				{
					closestDist = sqrDist;
					toBeTargeted = actor;
				}
				
				if((actor.archetype == priorityTargetArchetype) && sqrDist < closestPriorityDist)
				{
					closestPriorityDist = sqrDist;
					priorityTarget = actor;
				}
				
			}
			
			// The nearest priority actor wins only when its cell lies inside the rect, and it
			// replaces any current target.
			if(priorityTarget != null && GridManager.Instance.IsCoordInRect( priorityTarget.GetGridPosition(), targetAttackRect ))
			{
				targetActor = priorityTarget;
				return;
			}
		}
		else
		{
			for( ; controllerIndex < actorControllerCount; controllerIndex++ )
			{
				actor = actorControllerList[controllerIndex].actor;
				if(actor.actorDead || actor.archetype >= ActorManager.Archetype.UnitCount) continue;

				sqrDist = (actor.GetWorldPosition() - worldPosCenter).sqrMagnitude;
				if( sqrDist < closestDist)
				{
					closestDist = sqrDist;
					toBeTargeted = actor;
				}
			}
		}
		
		// The nearest actor is taken only when no target is held. The rect test is needed because
		// the distance limit reaches beyond the rect's edges.
		if(toBeTargeted!= null && targetActor==null && GridManager.Instance.IsCoordInRect( toBeTargeted.GetGridPosition(), targetAttackRect ))
		{
			targetActor = toBeTargeted;
		}

	}

    bool IsInAttackRange()
    {
        return GridManager.Instance.IsCoordInRect(targetActor.GetGridPosition(), targetAttackRect);
    }

    /// <summary>
    /// A target counts only while it is non-null and not dead, and Think and OnDrawGizmos both rely
    /// on this.
    /// </summary>
    protected bool HasCurrentTarget()
	{	
		if(targetActor == null || targetActor.actorDead) // Our target is back to base... or dead
		{
			return false;
		}
		
		return true;
	}

	// Received from BattleManager when battle starts
	public void OnBattleBegin()
	{
		eState = EState.Active;
	}
	
	// Received from BattleManager if battle is complete
	public void OnBattleComplete()
	{
		eState = EState.Inactive;
	}
	
	private void OnDrawGizmos()
	{
		// Debug AI
		if(dbgDrawBarrelData)
		{
			Gizmos.DrawSphere( avgBarrelPosition, 0.25f );
			for (int i = 0; i < barrelCount; ++i)
			{
				Gizmos.DrawLine( avgBarrelPosition, avgBarrelPosition+barrelDirections[i] );
			}
		}
		
		if(dbgDrawAttackArea && HasCurrentTarget())
		{
			if(eFireType == EFireType.SpreadShot)
			{
				Gizmos.color = Color.blue;
				Vector3 l1 = GridManager.Instance.CartesianToIsometric(worldPosCenter);
				// Each gizmo point gets a z derived from its isometric y so that it sorts with the
				// sprites.
				l1.z = GameSystems.GetSpriteDepthZFromY(l1.y);
				
				Vector3 p0 = targetActor.GetWorldPosition() - worldPosCenter;
				p0.Normalize();
				// The cone edges are attackRange cells long, rotated by plus and minus half the
				// fire angle about z, then converted to isometric.
				p0 *= attackRange* GridManager.Instance.gridCellSize;
				
				float halfAngle = fireAngleDeg * 0.5f;
				Vector3 p1 = Quaternion.Euler(0,0,halfAngle) * p0;
				p1 = GridManager.Instance.CartesianToIsometric(worldPosCenter + p1);
				p1.z = GameSystems.GetSpriteDepthZFromY(p1.y);
				Gizmos.DrawLine (l1, p1);
				
				p1 = Quaternion.Euler(0,0,-halfAngle) * p0;
				p1 = GridManager.Instance.CartesianToIsometric(worldPosCenter + p1);
				p1.z = GameSystems.GetSpriteDepthZFromY(p1.y);
				Gizmos.DrawLine (l1, p1);
				
			}
			else
			{
				
				// Line of doom
				Vector3 l1 = GridManager.Instance.CartesianToIsometric( worldPosFire );
				l1.z = GameSystems.GetSpriteDepthZFromY(l1.y);
				
				Vector3 p1 = GridManager.Instance.CartesianToIsometric(targetActor.GetWorldPosition());
				p1.z = GameSystems.GetSpriteDepthZFromY(p1.y);
				Gizmos.DrawLine (l1, p1);
				
				
			}
			
			// Attack Range
			
			Vector3 cellPos = Vector3.zero;
			// Draws a small red cube at every cell of the attack rect, in rows along gy and
			// columns along gx.
			for(int i = 0; i < targetAttackRect.gh; i++)
			{
				for(int j = 0; j < targetAttackRect.gw; j++)
				{
					cellPos = GridManager.Instance.GridCoordToCartesian(targetAttackRect.gx +j, targetAttackRect.gy+i);
					cellPos = GridManager.Instance.CartesianToIsometric(cellPos);
					cellPos.z = 0.5f;
					Gizmos.color = Color.red;
					Gizmos.DrawCube(cellPos, new Vector3(0.25f, 0.25f, 0.25f));
				}
			}
		}
		
		
	}
}

/*
 * Runs a single base building: it tracks the building's level and upgrade countdown, regenerates
 * lost health over time, and reacts to damage in battle. TakeDamage drives the damage path. It
 * creates a health bar on the first hit and raises OnTakeDamageEvent. It starts looping collect
 * effects while the building holds food or metal. For walls, it lowers an A* penalty step by step
 * through a graph update object, which is applied once guoIsDirty is set. Targetable buildings in
 * battle mode own a flood path from their centre, which is claimed here and released on refresh,
 * on destruction or in OnDestroy.
 */
using Pathfinding;
using UnityEngine;
using FallingSkies;
using Constants = FallingSkies.Constants;

public class Building : Health
{
	/// <summary>
	/// Receives the building and the damage counted for the hit, which on a killing blow is
	/// adjusted by the remaining health (see TakeDamage).
	/// </summary>
	public delegate void OnTakeDamageEventHandler(Building b, int damageTaken);
	public event OnTakeDamageEventHandler OnTakeDamageEvent;
	public BuildingManager.BuildingType type{get; set;}
	public BuildingManager.Archetype archetype{get; set;}
	//current level
	protected BuildingManager.BuildingLevel level{ get; set; }

	public int timeToUpgrade{get; set;}
	public int timeLastCollection{get; set;}
	public bool isDestroyed{get; set;}
	public bool isUpgrading{get; set;}
	public BuildingManager.BuildingSize size{get; set;}
	/// <summary>
	/// Set only by the Location setter, from the cell at column gx and row gy + size - 1, the last
	/// row of the footprint.
	/// </summary>
	public int gridCellIndex{ get; private set; }

	public Projectile projectilePrefab;
	public bool dbgDrawState = false;
	public UnityEngine.GameObject buildingGround;

	private GridManager.GridCoord location;
	public float healthRepairPerSecond;
	/// <summary>
	/// Fractional repair carried between frames, so slow regeneration still adds up to whole health
	/// points in RepairBuilding.
	/// </summary>
	private float healthToRestore = 0.0f;
	public float upgradeTimeRemaining{get;set;}
	public bool hasUpgraded{get;set;}
	public bool cancelUpgrade{get;set;}
	public int food{get;set;}
	public int metal{get;set;}
	public float metalPerUnitDamage{get;set;}
	public float unawardedMetal{get;set;}
	public float foodPerUnitDamage{get;set;}
	public float unawardedFood{get;set;}
	public bool newBuilding{get;set;}
	public bool battleMode{get; set;}
	public bool HasEngineer{get; set;}
	public float LastVistedByEngineerTime{get; set;}

	private tk2dSprite buildingSprite { get; set;}

	public tk2dSpriteAttachPoint spriteAttachPoint { get; private set; }
	public Vector3 effectCollectSpawnPos{get; private set;} 

	public Pathfinding.GraphUpdateObject guo { get; private set;}
	private Effect effectCollectMetal = null;
	private Effect effectCollectFood = null;
	private bool bEffectCollectPending = false;

	public bool guoIsDirty {get;set;} //denotes when changes to the guo object need to be applied
	/// <summary>
	/// Wall penalty bookkeeping: penalty is the budget still to remove, starting at 8000.
	/// penaltyPerUnitDamage spreads that budget over HealthMax, and penaltyDeltaAccum holds the
	/// part not yet applied.
	/// </summary>
	private float penaltyDeltaAccum = 0.0f;
	private float penaltyPerUnitDamage = 0.0f;
	private int penalty = 8000;

	public Pathfinding.FloodPath floodPath{ get; set;}
	/// <summary>
	/// Set by RequestRefreshFloodPath and cleared by RefreshFloodPath, so a refresh can wait until
	/// something polls this flag.
	/// </summary>
	public bool bRefreshFloodPath{get;set;}
	public int targetedCount{get;set;}

	//----------------------------------------------------------------
	public int Level
	{
		get
		{
			// Any negative stored level reads as 0.
			return Mathf.Max( (int)level, 0 );
		}
		set
		{
			// Values above 9 are capped at 9; smaller values, negatives included, are stored
			// unchanged.
			level = (BuildingManager.BuildingLevel)(Mathf.Min( value, 9 ));
		}
	}

	/// <summary>
	/// This is the level the next upgrade would reach: 0 while Level_New, otherwise one above the
	/// stored level and capped at 9. For example, stored 3 gives 4, and stored 9 stays 9.
	/// </summary>
	public int UpgradeLevel
	{
		get 
		{
			int upgradeLevel;
			if ( level == BuildingManager.BuildingLevel.Level_New )
			{
				upgradeLevel = 0;
			}
			else
			{
				upgradeLevel = Mathf.Min( (int)(level) + 1, 9 );
			}
			return ( upgradeLevel ); 
		}
	}
	public string LevelString
	{
		// Built from the clamped Level, so the name is never that of a negative value.
		get { return( ((BuildingManager.BuildingLevel)(this.Level)).ToString() ); }
	}

  //-------------------------------------
	// MonoBehaviour overrides
	//-------------------------------------
	// Use this for initialization
	void Start () 
	{
        Initialise();

	}
  void OnDestroy()
  {
    if (floodPath != null)
    {
      this.floodPath.Release(this);
    }
  }
	

	//-------------------------------------
	// Instance methods
	//-------------------------------------
	protected virtual void Initialise()
	{
        buildingSprite = this.GetComponent<tk2dSprite>();

		// Defensive buildings get a sprite attach point only in battle or tutorial mode;
		// everywhere else spriteAttachPoint stays null.
		if ( battleMode || GameSystems.Instance.IsInTutorialMode() )
		{
			if ( BuildingManager.Instance.IsDefensiveType( type ) )
			{
				spriteAttachPoint = this.gameObject.AddComponent<tk2dSpriteAttachPoint>();
			}
		}

		// Health of a level 9 Headquarters is the cap used to scale regeneration.
		float maxEnergyCap = GameSystems.Instance.gameData.buildingHealth[ (int)BuildingManager.BuildingType.Headquarters, (int)BuildingManager.BuildingLevel.Level_9 ];
		
		float energyRegenRate = 0.0f;
		
		float thisBuildingMaxHealth = HealthMax;
		
		if ( type != BuildingManager.BuildingType.Headquarters )
		{
			// Other buildings repair a tenth of their max health per second, reduced by how close
			// that max is to the cap. For example, max 1000 against a cap of 5000 gives 100 * 0.8
			// = 80 per second, and a building at the cap would regenerate nothing.
			float reduction = 1.0f - ( thisBuildingMaxHealth / maxEnergyCap );
			energyRegenRate = thisBuildingMaxHealth/10.0f;
			energyRegenRate *= reduction;
		}	
		else
		{
			//headquarters no modifier
			energyRegenRate = thisBuildingMaxHealth/10.0f;
			energyRegenRate *= 1.0f;
		}

        healthRepairPerSecond = energyRegenRate;

        // Spreads the 8000 penalty over the building's health: 1 damage on a 4000-health wall
        // accrues 2 penalty units, so losing all health uses the whole budget.
        penaltyPerUnitDamage = 8000.0f / HealthMax;
        //archetype
        archetype = BuildingManager.Instance.CalculateArchetype( type );

	}
	//
	public virtual void UpdateUpgradeTimeRemaining()
	{	
		// Counts down each frame. Once the time is used up and the upgrade was not cancelled, the
		// level advances and isUpgrading clears. Nothing here resets upgradeTimeRemaining, so the
		// caller must stop calling this once hasUpgraded is true, or the level advances again next
		// frame.
		if ( upgradeTimeRemaining > 0.0f )
		{
			upgradeTimeRemaining -= Time.deltaTime;
			hasUpgraded = false;
		}
		else if ( !cancelUpgrade )
		{
			level = level+1;
			hasUpgraded = true;
			//technically upgrading is complete 
			isUpgrading = false;
		}
	}
	//
	public void RepairBuilding()
	{
		// Owed repair is applied only in whole points once at least 1 has built up, and the
		// remainder is kept. For example, 0.6 per frame adds nothing at first, then 1.2 rounds to
		// 1 and leaves 0.2.
		if ( !IsFull )
		{
			float deltaTime = Time.deltaTime;
			healthToRestore += healthRepairPerSecond * deltaTime;
			if ( healthToRestore >= 1.0f )
			{
				int healthRestored = Mathf.RoundToInt( healthToRestore );
				healthToRestore -= healthRestored;
				healthCurr += healthRestored;
				if ( IsFull )
				{
					// isDestroyed clears only when health is back to full, not on partial repair.
					isDestroyed = false;
				}
			}
		}
	}
	public virtual void BuildingRepaired()
	{
	}

	public void SetSprite( tk2dSpriteCollectionData spriteCollectionData )
	{
		//fully regenerate the new string everytime, we don't know if the player allegiance has changed or not
		string spriteName = string.Format( "{0}_{1}_{2:00}", 
						GameSystems.Instance.playerData.allegiance.ToString(),
						type.ToString(),
						((int)(level)+1) );
		buildingSprite.SetSprite( spriteCollectionData, spriteName );
	}

	public Constants.Allegiance GetAllegiance()
	{
		Constants.Allegiance allegiance;
		
		// In a battle that is not a replay, the opposite of the player's allegiance is returned;
		// otherwise the player's own allegiance is returned.
		if ( battleMode && !GameSystems.Instance.isReplay )
		{
			allegiance = ( GameSystems.Instance.playerData.allegiance == Constants.Allegiance.Alien ) ? Constants.Allegiance.Human : Constants.Allegiance.Alien;
		}
		else
		{
			allegiance = ( GameSystems.Instance.playerData.allegiance == Constants.Allegiance.Alien ) ? Constants.Allegiance.Alien : Constants.Allegiance.Human;
		}
		
		return( allegiance );
	}
	
	//
	public int GetBuildingSize()
	{
		// Footprint side in cells, looked up by type rather than read from the size property.
		return( (int) BuildingManager.Instance.buildingSizes[ (int)type ] );
	}
	
	public GridManager.GridRect GetBuildingGridRect()
	{
		// A square rect anchored at Location, with the type-based size on both sides.
		return new GridManager.GridRect( Location.gx, Location.gy, GetBuildingSize(), GetBuildingSize() );
	}
	
	public Vector3 GetRandomBulletImpactPosition()
	{
		Vector3 retPos = Vector3.zero;
		retPos = buildingSprite.transform.position + buildingSprite.GetBounds().center;
		// Offsets from the sprite bounds centre by up to a quarter of the width and height either
		// way, drawn from ActorManager's randDet generator; z is fixed at 0.5.
		retPos.x += ((float)ActorManager.Instance.randDet.NextDouble() - 0.5f) * buildingSprite.GetBounds().size.x * 0.5f;
		retPos.y += ((float)ActorManager.Instance.randDet.NextDouble() - 0.5f) * buildingSprite.GetBounds().size.y * 0.5f;
		retPos.z = 0.5f;
		
		return( retPos );
	}

	public Vector3 GetRandomGroundPosition( float scale )
	{
		Vector3 retPos =  Vector3.zero;
		GameObject groundGameObject = buildingGround;
		// Without a ground object this returns Vector3.zero. At scale 1 the spread is a quarter of
		// the ground bounds each way, and it draws from GameSystems' rand rather than randDet.
		if ( groundGameObject )
		{
			tk2dSprite groundSprite = groundGameObject.GetComponent< tk2dSprite >();
			retPos = groundSprite.transform.position + groundSprite.GetBounds().center;
			retPos.x += ((float)Singleton<GameSystems>.Instance.rand.NextDouble() - 0.5f) * groundSprite.GetBounds().size.x * 0.5f * scale;
			retPos.y += ((float)Singleton<GameSystems>.Instance.rand.NextDouble() - 0.5f) * groundSprite.GetBounds().size.y * 0.5f * scale;
			retPos.z = 0.5f;
		}
		return( retPos );
	}

	//
	public float GetBuildingSizeCartesian()
	{
        // Uses the size property, not the type lookup in GetBuildingSize.
        return (int)size * Singleton<GridManager>.Instance.gridCellSize;
	}

	//
	public Vector3 GetBuildingCenterCartesian()
	{
		// Half the footprint is taken with an integer shift, so odd sizes round the centre cell
		// down. For example, size 3 at (10,10) gives cell (11,11).
		Vector3 center = Singleton<GridManager>.Instance.GridCoordToCartesian(new GridManager.GridCoord( (Location.gx + (GetBuildingSize() >> 1)), (Location.gy + (GetBuildingSize() >> 1)) )); 
		return center;
		
	}

	//
	public Vector3 GetBuildingCenterIsometric()
	{
		Vector3 center = Singleton<GridManager>.Instance.GridCoordToCartesian(new GridManager.GridCoord( (Location.gx + (GetBuildingSize() >> 1)), (Location.gy + (GetBuildingSize() >> 1)) )); 
		// Same centre cell as GetBuildingCenterCartesian, then converted to isometric.
		center = Singleton<GridManager>.Instance.CartesianToIsometric( center );

		return center;
	}

    public void CalculateEffectCollectSpawnPosition()
    {
        if ( buildingSprite )
        {
            Bounds spriteBounds = buildingSprite.GetBounds();
            effectCollectSpawnPos = buildingSprite.transform.position + spriteBounds.center;
        }
    }

    public void UpdateTakeDamageEffects()
    {
        // Once a hit has set bEffectCollectPending, this spawns at most one food and one metal
        // effect, each only while that resource is above zero. It marks them Manual so they
        // persist, and it replays both from the spawn position only after every existing one has
        // completed, so later hits do not restart a running effect.
        if ( bEffectCollectPending )
        {
			bool effectsPending = false;
            if ( food > 0 )
            {
				effectsPending = true;
                if ( effectCollectFood == null )
                {
                    CalculateEffectCollectSpawnPosition();
                    GameObject effectObject = EffectManager.Instance.SpawnEffect( "CollectFood", effectCollectSpawnPos );
                    if ( effectObject != null )
                    {
                        effectCollectFood = effectObject.GetComponent< Effect >();
                        effectCollectFood.eDestroyPolicy = Effect.EEffectDestroyPolicy.Manual;
                    }
                }
            }
            
            if ( metal > 0 )
            {
				effectsPending = true;
                if ( effectCollectMetal == null )
                {
                    CalculateEffectCollectSpawnPosition();
                    GameObject effectObject = EffectManager.Instance.SpawnEffect( "CollectMetal", effectCollectSpawnPos );
                    if ( effectObject != null )
                    {
                        effectCollectMetal = effectObject.GetComponent< Effect >();
                        effectCollectMetal.eDestroyPolicy = Effect.EEffectDestroyPolicy.Manual;
                    }
                }
            }


			if ( effectsPending )
			{
				bool bContinue = true;
				if ( (effectCollectFood != null) && (!effectCollectFood.IsComplete()) )
				{
					bContinue = false;
				}
				
				if ( (effectCollectMetal != null) && (!effectCollectMetal.IsComplete()) )
				{
					bContinue = false;
				}

				if ( bContinue )
				{
					if ( effectCollectFood != null )
					{
						effectCollectFood.Reset();
						effectCollectFood.gameObject.transform.position = effectCollectSpawnPos;
					}
					if ( effectCollectMetal != null )
					{
						effectCollectMetal.Reset();
						effectCollectMetal.gameObject.transform.position = effectCollectSpawnPos;
					}
				}
			}
        }
    }
    public void ReleaseTakeDamageEffects()
    {
		// Switches each effect to pooling; one that has already completed is destroyed at once,
		// and one still running is only dropped from this building.
		if ( effectCollectFood!= null )
		{
			effectCollectFood.eDestroyPolicy = Effect.EEffectDestroyPolicy.Pool;
            if ( effectCollectFood.IsComplete() )
            {
			    effectCollectFood.RequestDestroy();
            }
            effectCollectFood = null;
		}
		if ( effectCollectMetal != null )
		{
			effectCollectMetal.eDestroyPolicy = Effect.EEffectDestroyPolicy.Pool;
			if ( effectCollectMetal.IsComplete() )
            {
                effectCollectMetal.RequestDestroy();
            }
            effectCollectMetal = null;
		}
    }

    public void OnTakeDamageEffects()
    {
        // A dead building does not start collect effects.
        if ( !IsDead )
        {
            bEffectCollectPending = true;
        }
    }

    //
	public override void TakeDamage( int damage )
	{
	    // Hits on a building at zero health are ignored. The first hit on a full-health building
	    // creates its health bar, offset by the ground sprite height.
	    if ( HealthCurr > 0 )
	    {
			if ( HealthCurr >= HealthMax )
			{
				Vector3 healthPosOffset = new Vector3( 0.0f, GetGroundSpriteHeight(), 0.0f );
				UIHealthBarManager.Instance.CreateHealthBarForObject( gameObject, healthPosOffset, true );
			}	    
	        base.TakeDamage( damage );
	        
	        // When the hit kills, HealthCurr is added to damage, so any negative remainder left by
	        // base.TakeDamage lowers the reported amount. For example, a remainder of -10 from 30
	        // damage reports 20.
	        int takenDamage = IsDead ? damage + HealthCurr : damage;
	        if ( IsDead )
	        {
	            //remove it from the region list here
	            healthCurr = 0;
	            // A destroyed building leaves the targetable lists, gives up its effects, zeroes
	            // and drops any wall penalty object, and marks flood paths globally dirty.
	            BuildingManager.Instance.RemoveBuildingFromTargetableLists( this );       
                ReleaseTakeDamageEffects();
                if (guo != null)
                {
                    guo.addPenalty = 0;
                    guo = null;
                    guoIsDirty = false;
                }
                ActorManager.Instance.SetGlobalFloodPathDirtyDestroyed(true);
	        }	    
			else if ( type == BuildingManager.BuildingType.Wall )
			{
				// Walls lower their penalty in proportion to damage, but only in steps of at least
				// 200. The whole part of the step is applied, the fraction is carried, and the
				// step is capped by the remaining budget.
				penaltyDeltaAccum += takenDamage * penaltyPerUnitDamage;
				if ( penaltyDeltaAccum >= 200.0f )
				{
					//this is an arbitrary amount of accumulated damage to make sure we 
					//only add the penalty after a certain amount of damage has been taken
					int penaltyDelta = (int)(penaltyDeltaAccum);
					penaltyDeltaAccum -= penaltyDelta;
					if ( penaltyDelta > penalty )
					{
						penaltyDelta = penalty;
					}
					penalty -= penaltyDelta;
					if ( penaltyDelta > 0 )
					{
						if ( guo == null )
                        {
                            // The graph update object is created on first need, covering the wall
                            // footprint with zero penalty.
                            guo = Singleton<GridManager>.Instance.CreateAstarPenaltyGraphUpdateObject(Location.gx, Location.gy, (int)size, (int)size, 0);
                        }
						if ( guo != null )
						{
							// While an earlier change is still unapplied, reductions add up; once
							// guoIsDirty has been cleared, the object carries only the new delta.
							if ( guoIsDirty == true )
							{
								guo.addPenalty += -penaltyDelta;
							}
							else
							{
								guo.addPenalty = -penaltyDelta;
							}
							guoIsDirty = true;
                            ActorManager.Instance.SetGlobalFloodPathDirtyDamaged(true);

						}

					}
				}
			}
            // Listeners hear about every hit that lands, the killing blow included.
            if ( OnTakeDamageEvent != null )
            {
                OnTakeDamageEvent( this, takenDamage );
            }

            // The pending flag has to be set before UpdateTakeDamageEffects, which does nothing
            // without it; a killing hit leaves the flag as it was.
            OnTakeDamageEffects();
            UpdateTakeDamageEffects();
        }
    }

    public void DestroyBuilding()
    {
        tk2dSpriteCollection spriteCollection = BuildingManager.Instance.destroyedBuildingSpriteCollectionPrefab.GetComponent< tk2dSpriteCollection >();
        tk2dSpriteCollectionData spriteCollectionData = spriteCollection.spriteCollection;
        // Picks a debris sprite named after the size value from the destroyed-building collection,
        // and pushes the object back to z 50.
        string spriteName = string.Format( "Destroy{0}", size );
        Vector3 pos = transform.position;
        pos.z = 50.0f;
        transform.position = pos;
        buildingSprite.SetSprite( spriteCollectionData, spriteName );
    }
    //
    public float GetGroundSpriteHeight() //returns about where halfway up the ground sprite lands at
    {
        // The sprite is fetched again here so this also works before Initialise has run. The
        // default is half the building sprite height. Without a ground object, non-debris
        // buildings measure the ground patch prefab for their size, while debris uses 0.75 times
        // the sprite height, or 2 times while upgrading. Any ground object found replaces the
        // value with its full height.
        buildingSprite = this.GetComponent<tk2dSprite>();
        float retVal = buildingSprite.GetBounds().size.y*0.5f;
		GameObject groundGameObject = buildingGround;
		if ( null == groundGameObject )
		{
			if ( !BuildingManager.Instance.IsDebrisType( type ) )
			{
                groundGameObject = BuildingManager.Instance.buildingGroundPatchPrefabs[(int)size];
			}
			else if ( !isUpgrading )
			{
				retVal = buildingSprite.GetBounds().size.y*0.75f;
			}
			else
			{
				retVal = buildingSprite.GetBounds().size.y*2.0f;	
			}
		}
		
		if ( groundGameObject )
		{
			tk2dSprite tempSprite = groundGameObject.GetComponent< tk2dSprite >();
			retVal = tempSprite.GetBounds().size.y;
		}
		
		return retVal;
	}
	
    //
    public GridManager.GridCoord Location
    {
        get { return( location ); }
        // Set size before Location, because gridCellIndex uses size at the moment of assignment
        // and is not updated later.
        set
        {
            location = value;
            gridCellIndex = Singleton<GridManager>.Instance.GridCoordToCellIndex( location.gx, location.gy + (int)size - 1 );
        }
    }
	//
	public virtual bool HasProgressBar
    {
        // BuildingAcademy overrides this to follow unit research instead.
        get { return( isUpgrading ); }
    }

	public void RequestRefreshFloodPath()
	{
        // Only targetable buildings in battle mode raise the flag; the refresh itself waits for a
        // RefreshFloodPath call.
        if (battleMode && BuildingManager.Instance.IsTargetableType(type))
        {
            bRefreshFloodPath = true;
        }
	}

    //
    public void RefreshFloodPath()
    {
        // A living targetable building releases its old path, builds a flood path from its centre,
        // claims it and queues it on AstarPath. A destroyed building only releases and clears its
        // path. The request flag is cleared in every case.
        if (!isDestroyed)
        {
            if (battleMode && BuildingManager.Instance.IsTargetableType(type))
            {
                if (floodPath != null)
                {
                    floodPath.Release(this);
                }

                Vector3 point = GetBuildingCenterCartesian();
                floodPath = Pathfinding.FloodPath.Construct(point, null);

                if (floodPath != null)
                {
                    floodPath.Claim(this);
                    AstarPath.StartPath(floodPath, false);
                }
            }
        }
        else if (floodPath != null)
        {
            floodPath.Release(this);
            floodPath = null;
        }

        bRefreshFloodPath = false;

    }

    void OnDrawGizmos()
    {
        if (dbgDrawState)
        {
            // Debug cube at the anchor cell: green while alive, red when dead, widened by current
            // health.
            Vector3 pos = Singleton<GridManager>.Instance.GridCoordToCartesian(location);
            pos = Singleton<GridManager>.Instance.CartesianToIsometric( pos );
            if ( !IsDead )
            {
                Gizmos.color = Color.green;
            }
            else
            {
                Gizmos.color = Color.red;
            }
            Vector3 drawSize = new Vector3((0.5f + HealthCurr*0.5f),0.5f,0.5f);
            Gizmos.DrawCube(pos, drawSize);
        }
    }


}

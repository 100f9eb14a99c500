/*
 * Runs one attack on another player's base as a state machine stepped by OnFixedUpdate. It waits
 * for the base to load, then lets the attacker scout until a unit is placed, the auto-start
 * countdown runs out or a cancel is requested, then runs the timed battle and finishes it. Touch
 * input from UpdateInput only records a pending deployment, and the next fixed step turns it into
 * an actor taken from a pool that Start builds and the first Update hides. During the battle,
 * building damage events move food and metal from the target to the player, and destroyed
 * buildings add damage and stars. Replays skip scouting and enable actors from attackUnitsData
 * when the countdown matches each recorded time, while live attacks report the commit, each unit
 * and the end through Web coroutines.
 */
using FallingSkies.Constants;
using System.Collections.Generic;
using UnityEngine;

public class BattleManager : MonoBehaviour {

    // For replays, maintain a count of deployed unit for giving them id: unit's name
    private int deploymentCount = 0;

    /// <summary>
    /// Milliseconds the scout phase lasts before the battle starts on its own; it is copied into
    /// battleTimer when the base loads.
    /// </summary>
    public int battleAutoStartTime = 30000; // Shortcut for starting battle
    /// <summary>
    /// Length of a live battle in milliseconds; battleTimer counts down from it, and both duration
    /// and replay elapsed time are measured as battleTime minus battleTimer.
    /// </summary>
    public int battleTime = 180000;
    
    /// <summary>
    /// OnFixedUpdate moves through Initialise and LoadBase, then to Scout, or straight to Battle
    /// for replays and tutorials, then to Complete; the two Cancelled states only wait for the
    /// cancel web query before leaving the scene.
    /// </summary>
    enum EBattleState
    {
        None,
        Initialise,
        LoadBase,
        Scout,
        Battle,
        CancelledRequestNextTarget,
        CancelledReturnToBase,
        Complete,
    };
    EBattleState eBattleState = EBattleState.Initialise;

    // Indices into attackData (the replay's attack row); UnitLevel: the attacker had the unit health boost (PlayerData.PermaBoost.XFactor).
    public enum AttackData { UnitLevel = 13 }

    /// <summary>
    /// Set in Awake, so other scripts reach the most recently awoken BattleManager through this
    /// property.
    /// </summary>
    public static BattleManager Instance { get; set; }
    
    // attack ID to evaluate battle outcome
    public int battleId { get; set; } 

    /// <summary>
    /// Counts down in milliseconds: during Scout it holds the auto-start countdown and during
    /// Battle the remaining battle time.
    /// </summary>
    public int battleTimer { get; private set; }
    /// <summary>
    /// Caps for foodWon and metalWon; foodTaken and metalTaken keep counting past them.
    /// </summary>
    public int maxFoodCanWin { get; set; }
    public int maxMetalCanWin { get; set; }

    // AUTO-DEPLOYMENT
    public float autoDeployStartTime    = 0.5f;
    /// <summary>
    /// Both values are in seconds and are compared against sums of Time.deltaTime: how long a touch
    /// must be held before auto-deploy starts, then the gap between auto-deployed units.
    /// </summary>
    public float autoDeployTimeInterval = 0.1f;

    bool        bAutoDeployModeActive   = false;
    float       autoDeployTimer         = 0.0f;

    /// <summary>
    /// Set by touch input and cleared by OnFixedUpdate after UpdateUnitDeployment runs, so at most
    /// one deployment waits at a time and placement happens in the fixed step rather than in input
    /// handling.
    /// </summary>
    bool        bDeploymentPending;
    /// <summary>
    /// Previous and current raw touch positions; when they match during auto-deploy the unit goes
    /// to a randomised offset, and deployMousePosition holds the position actually used.
    /// </summary>
    Vector3     deployMousePositionOrigPrev;
    Vector3     deployMousePositionOrig;
    Vector3     deployMousePosition;

    public bool bIsReplay = false; // whether it is a replay or not

    public int singlePlayerLevel = 0;    // If in single player, which oneplayer attack level are we going to do?
    public bool bIsSinglePlayerCampaign; // If in single player, is this a campaign attack
    public bool bIsTutorial;             // If in tutorial mode (don't depend on bIsSinglePlayerCampaign because it's also true in replay)

    private bool bBattleHasBegun = false;

    /// <summary>
    /// Cancel state requested during scouting; OnFixedUpdate applies it only if the battle is not
    /// starting on the same step.
    /// </summary>
    private EBattleState eBattleStatePending = EBattleState.None;
    private bool bSurrendered = false;
    /// <summary>
    /// Set by RequestBeginBattle or by placing a unit; the next Scout step starts the battle.
    /// </summary>
    private bool bBeginBattleNextUpdate = false;

    // Checks for stars won
    public int targetUserId { get; set; }
    public string targetName { get; set; }

    public int targetFood { get; set; }
    public int targetMetal { get; set; }

    /// <summary>
    /// Star count, raised once each for destroying the base camp, reaching 50 percent damage and
    /// reaching 100 percent; any value above zero counts as a victory when prestige is worked out.
    /// </summary>
    public int isVictory { get; private set; }
    public bool killedBaseCamp { get; private set; }
    public bool killed50 { get; private set; }
    public bool killed75 { get; private set; }
    public bool killed100 { get; private set; }
   
    public int foodWon { get; private set; }
    public int metalWon { get; private set; }
    public int foodTaken { get; private set; }
    public int metalTaken { get; private set; }

    public int prestigeWon { get; set; }

    // defensive data
    public int defenderBattleReady { get; set; }
    /// <summary>
    /// Elapsed battle time in milliseconds, written when a live battle ends.
    /// </summary>
    public int duration { get; private set; }
    /// <summary>
    /// Replay input: attackData[10] bounds the replay length, and each attackUnitsData row holds
    /// archetype, level counting from 1, x, y and the battleTimer value at which the unit was
    /// placed.
    /// </summary>
    public int[] attackData { get; set; }

    public float[,] attackUnitsData { get; set; }

    public int[,] attackBuildingsData { get; set; }

    /// <summary>
    /// Indexed by the archetype's integer value: units still available, their level counting from
    /// 1, and units placed in live play.
    /// </summary>
    public int[] aUnitCounts = new int[ (int)ActorManager.Archetype.UnitCount ];
    public int[] aUnitLevels = new int[ (int)ActorManager.Archetype.UnitCount ];
    public int[] aUnitsPlaced = new int[ (int)ActorManager.Archetype.UnitCount ];

    UIBattleHUD uiBattleHUD;

    // Unit spawning
    ActorManager.Archetype depUnitArchetype;
    int depUnitIndex;

    // Actors    
    public Allegiance attackerAllegiance = Allegiance.Human;
    
    /// <summary>
    /// Pre-spawned actors per archetype, filled in Start and activated one at a time by
    /// EnableActor.
    /// </summary>
    private Dictionary<ActorManager.Archetype, List<GameObject>> actors;
    /// <summary>
    /// Becomes true once the first Update has hidden the whole pool.
    /// </summary>
    private bool actorsDisabled = false;

    // Player planetary
    public int playerFood;
    public int playerFoodCapacity;
    public int playerMetal;
    public int playerMetalCapacity;
    public int playerOre;
    public float playerTotalFoodPerMinute;

    public int playerNextTargetCost = 0;

    // Target planetary
    public string aiDebugLogging = "";

    /// <summary>
    /// totalDamage grows by each destroyed non-wall building's HealthMax, and maxPossibleDamage
    /// comes from BuildingManager when the base loads; their ratio drives the percentage and stars,
    /// for example 375 of 500 gives 75 percent.
    /// </summary>
    private float maxPossibleDamage;
    private float totalDamage;
    private float remainingFoodPerUnitDamage;
    private float remainingMetalPerUnitDamage;

    // Drag
    private bool    bMouseDown; 
    private float   mouseDownTime;
    private Vector3 mousePosDragStart;
    private Vector3 mousePosDragDelta;
    private float   fMaxDragDistSq;

    /// <summary>
    /// Ore amount passed to TransitionToAttackMode once the next-target cancel query finishes.
    /// </summary>
    private int oreCost = 0; // For sending information when we request next target

    //WEB
    IList<Web> depWebQueries = new List<Web>();
    Web webAttackCommit;
    /// <summary>
    /// Serves both the scout cancel query and the attack-end query; the Cancelled states poll its
    /// queryReady.
    /// </summary>
    Web webAttackCancel;

    private void Awake() {
        Instance = this;
    }
    /// <summary>
    /// Spawns the whole actor pool from aUnitCounts and aUnitLevels, so those arrays must be filled
    /// before Start runs.
    /// </summary>
    private void Start() {
        this.uiBattleHUD = GameSystems.Instance.uiBattleHud;

        if(!this.uiBattleHUD.gameObject.activeSelf) this.uiBattleHUD.gameObject.SetActive(true);

        // Initialise pool of actors
        actors = new Dictionary<ActorManager.Archetype, List<GameObject>>();
        for (int i = 0; i < aUnitCounts.Length; ++i)
        {
            uiBattleHUD.SetUnits((ActorManager.Archetype)i, aUnitCounts[i], aUnitLevels[i]);

            for(int j = 0; j < aUnitCounts[i]; ++j)
            {
                // Levels are stored counting from 1 while ActorLevel counts from 0, so level 2
                // spawns ActorLevel 1; an archetype with zero units gets no list in actors.
                GameObject gb = SpawnActor((ActorManager.Archetype)i, (ActorManager.ActorLevel)(aUnitLevels[i] - 1), Vector3.zero);
                if(actors.ContainsKey( (ActorManager.Archetype)i))
                {
                    // Add to existing list
                    List<GameObject> actorsOfType = actors[(ActorManager.Archetype)i];
                    actorsOfType.Add(gb);
                }
                else
                {
                    // New list
                    List<GameObject> actorsOfType = new List<GameObject>();
                    actorsOfType.Add(gb);

                    actors.Add((ActorManager.Archetype)i, actorsOfType);
                }
            }
        }

        // Starts with an empty query list and clears the base-camp, 50 and 100 percent star flags.
        depWebQueries = new List<Web>();
        killedBaseCamp = false;
        killed50 = false;
        killed100 = false;
    }

    private void Update() {
        // Disable actors in update so they can be enabled in time for update
        if(!actorsDisabled) {
            foreach (KeyValuePair<ActorManager.Archetype, List<GameObject>> kvp in actors) {
                List<GameObject> gameObjects = kvp.Value;
                if(gameObjects != null) {
                    for (int i = 0; i < gameObjects.Count; ++i) {
                        gameObjects[i].SetActive(false);
                    }
                }
            }
            actorsDisabled = true;
        }

        // HUD values are pushed every frame; during replays the looted totals are shown as well.
        if (this.uiBattleHUD != null)
        {
            if(bIsReplay) {
                uiBattleHUD.SetLootGained(foodTaken, metalTaken);
            }
            
            // Ceiling turns milliseconds into whole seconds rounded up, so 1500 ms shows as 2 and
            // the display reads 0 only when the timer does.
            uiBattleHUD.SetBattleTimer((int)System.Math.Ceiling(battleTimer / 1000f));
            uiBattleHUD.SetFoodPlayer(playerFood, playerFoodCapacity);
            uiBattleHUD.SetMetalPlayer(playerMetal, playerMetalCapacity);
            uiBattleHUD.SetFoodTarget(targetFood);
            uiBattleHUD.SetMetalTarget(targetMetal);
            uiBattleHUD.SetDamagePercentage(GetDamagePercentage());
        }

        // Clean up web queries
        for (int i = depWebQueries.Count - 1; i >= 0; --i)
        {
            if (depWebQueries[i].queryReady)
                depWebQueries.RemoveAt(i);
        }
    }

    /// <summary>
    /// Called from outside rather than by Unity's FixedUpdate. The upper chain advances at most one
    /// state per call, and if the state is Battle afterwards the battle step also runs in the same
    /// call.
    /// </summary>
    public void OnFixedUpdate()
    {
        // Milliseconds since the last frame, truncated to a whole number.
        int DeltaRealtimeMilliseconds = (int)(Time.deltaTime * 1000);

        if (eBattleState == EBattleState.Initialise)
        {
            // Do any initialisation and transition to next step
            eBattleState = EBattleState.LoadBase;
        }
        else if (eBattleState == EBattleState.LoadBase)
        {
            // Wait until we have a base loaded, then poll scout state
            if (BuildingManager.Instance.GetPlayerBuildingCount() > 0)
            {
                OnBaseLoaded();

                // Replays begin without scouting and without activating building AI here, because
                // UpdateReplay does that when the first recorded unit appears; tutorials also skip
                // scouting.
                if (bIsReplay)
                {
                    OnBattleBegin();
                    eBattleState = EBattleState.Battle;
                }
                else if(bIsTutorial) {
                    OnBattleBegin();
                    OnBattleBeginActivateBuildingAI();
                    eBattleState = EBattleState.Battle;
                }
                else
                {
                    eBattleState = EBattleState.Scout;
                    battleTimer = battleAutoStartTime;
                }
            }
        }
        else if (eBattleState == EBattleState.Scout)
        {
            battleTimer -= DeltaRealtimeMilliseconds;

            if(bDeploymentPending) {
                UpdateUnitDeployment(deployMousePosition);
                bDeploymentPending = false;
            }

            // The timer running out or a begin request takes precedence over a pending cancel on
            // the same step.
            if (battleTimer <= 0 || bBeginBattleNextUpdate)
            {
                OnBattleBegin();
                OnBattleBeginActivateBuildingAI();
                eBattleState = EBattleState.Battle;
            }
            else if (eBattleStatePending != EBattleState.None)
            {
                eBattleState = eBattleStatePending;
            }
        }
        else if (eBattleState == EBattleState.CancelledRequestNextTarget)
        {
            // Waits for the cancel request to finish before moving on to the next target.
            if (webAttackCancel.queryReady)
            {
                GameSystems.Instance.TransitionToAttackMode(0, false, oreCost, false);
            }
        }
        else if (eBattleState == EBattleState.CancelledReturnToBase)
        {
            if (webAttackCancel.queryReady)
            {
                GameSystems.Instance.TransitionToBuildMode();
            }
        }
        else if(eBattleState == EBattleState.Complete) {
        }

        if (eBattleState == EBattleState.Battle)
        {
            if (bIsReplay)
            {
                UpdateReplay();

                // A replay ends once the elapsed time reaches attackData[10] or the viewer
                // surrenders, not when battleTimer reaches zero.
                if ((battleTime - battleTimer) >= attackData[10] || bSurrendered)
                {
                    eBattleState = EBattleState.Complete;
                    OnBattleComplete();
                }
                else
                {
                    battleTimer -= DeltaRealtimeMilliseconds;
                }
            }
            else
            {
                if (bDeploymentPending)
                {
                    UpdateUnitDeployment(deployMousePosition);
                    bDeploymentPending = false;
                }

                // unitsRemaining ends equal to aUnitCounts.Length only when every archetype has
                // zero units left; any non-zero count stops the loop earlier.
                int unitsRemaining;
                for (unitsRemaining = 0; unitsRemaining < aUnitCounts.Length; ++unitsRemaining)
                {
                    if (aUnitCounts[unitsRemaining] != 0)
                    {
                        break;
                    }
                }

                // A live battle ends when all possible damage is done, time runs out, the player
                // surrenders, or no attacker is alive and none is left to deploy.
                if ((totalDamage >= maxPossibleDamage) ||
                    (battleTimer <= 0) ||
                    (bSurrendered) ||
                    (ActorManager.Instance.AllActorsDead(attackerAllegiance) && unitsRemaining == aUnitCounts.Length))
                {
                    // duration is taken before the clamp, so a timer that overshot to -20 gives
                    // battleTime plus 20.
                    duration = battleTime - battleTimer;
                    if (battleTimer < 0)
                    {
                        battleTimer = 0;
                    }

                    eBattleState = EBattleState.Complete;
                    OnBattleComplete();
                }
                else
                {
                    battleTimer -= DeltaRealtimeMilliseconds;
                }
            }
        }
    }

    /// <summary>
    /// Sets the archetype for the next placements; the integer form indexes aUnitCounts and
    /// aUnitLevels.
    /// </summary>
    public void SetDeploymentUnitArchetype(ActorManager.Archetype archetype)
    {
        depUnitArchetype    = archetype;
        depUnitIndex        = (int)archetype;
    }

    /// <summary>
    /// Damage handler for each player building, subscribed in OnBattleBegin; it awards loot in
    /// proportion to damage and ignores calls outside Battle.
    /// </summary>
    public void OnTargetTakeDamage(Building b, int damage)
    {
        if (eBattleState == EBattleState.Battle)
        {
            // Walls should have all rscs set to 0, otherwise we must check here and below. Definitely check "food" or "metal"
            if (b.type != BuildingManager.BuildingType.Wall)
            {
                // Metal
                if (b.metal > 0)
                {
                    // Fractional loot is carried on the building between hits. For example, 7
                    // damage at 0.3 metal per damage gives 2.1; with a carry of 0.5 the total of
                    // 2.6 awards 2 and leaves 0.6 on the building.
                    float unawardedMetalFloat = (float)damage * b.metalPerUnitDamage;
                    int unawardedMetal = (int)(unawardedMetalFloat + b.unawardedMetal);
                    b.unawardedMetal = unawardedMetalFloat + b.unawardedMetal - unawardedMetal;

                    // The award is capped by what the building still holds, and the player's stock
                    // by capacity; metalTaken counts the full award, and metalWon is metalTaken
                    // capped by maxMetalCanWin.
                    unawardedMetal = Mathf.Min(unawardedMetal, b.metal);
                    b.metal -= unawardedMetal;

                    targetMetal -= unawardedMetal;
                    playerMetal = Mathf.Min(playerMetal + unawardedMetal, playerMetalCapacity);
                    metalTaken += unawardedMetal;
                    metalWon = Mathf.Min(metalTaken, maxMetalCanWin);
                }

                // Food
                if (b.food > 0)
                {
                    // Food follows the same carry-and-cap steps as metal.
                    float unawardedFoodFloat = (float)damage * b.foodPerUnitDamage;
                    int unawardedFood = (int)(unawardedFoodFloat + b.unawardedFood);
                    b.unawardedFood = unawardedFoodFloat + b.unawardedFood - unawardedFood;

                    unawardedFood = Mathf.Min(unawardedFood, b.food);
                    b.food -= unawardedFood;

                    targetFood -= unawardedFood;
                    playerFood = Mathf.Min(playerFood + unawardedFood, playerFoodCapacity);
                    foodTaken += unawardedFood;
                    foodWon = Mathf.Min(foodTaken, maxFoodCanWin);
                }
            }

            // The killing hit first awards its share above, and then OnTargetDestroyed hands over
            // whatever the building still holds.
            if (b.IsDead)
            {
                OnTargetDestroyed(b);

                // Building destroyed sound/effect
                AudioManager.Instance.PlayUIClipOnceOffRand(AudioManager.Instance.uiSounds[(int)AudioManager.UISounds.Building_Destroyed], b.transform.position,0.05f);
                AudioManager.Instance.PlayUIClipOnceOffRand(AudioManager.Instance.uiSounds[(int)AudioManager.UISounds.Explosion], b.transform.position,0.05f);
                Instance.StartCoroutine(EffectManager.Instance.PlayEffectBuildingDestroyed(b));
            }
        }
    }

    /// <summary>
    /// Gives the player the food and metal left in the building, updates damage and stars, then
    /// destroys the building; outside Battle only the destruction happens.
    /// </summary>
    private void OnTargetDestroyed(Building b)
    {
        if (eBattleState == EBattleState.Battle)
        {
            playerMetal = Mathf.Min(playerMetal + b.metal, playerMetalCapacity);
            metalTaken += b.metal;
            metalWon = Mathf.Min(metalTaken, maxMetalCanWin);
            targetMetal -= b.metal;
            b.metal = 0;

            playerFood = Mathf.Min(playerFood + b.food, playerFoodCapacity);
            foodTaken += b.food;
            foodWon = Mathf.Min(foodTaken, maxFoodCanWin);
            targetFood -= b.food;
            b.food = 0;

            // Each star flag lets its star count once, even if later buildings pass the same
            // check.
            if (!killedBaseCamp && b.type == BuildingManager.BuildingType.BaseCamp)
            {
                ++isVictory;
                killedBaseCamp = true;
                GameSystems.Instance.uiBattleHud.UpdateStarCount(isVictory);
            }
            
            // Walls add no damage, so they never move the percentage toward the 50 and 100 percent
            // stars.
            if (b.type != BuildingManager.BuildingType.Wall)
            {
                totalDamage += b.HealthMax;
            }

            // Checked after totalDamage is raised, so this building's share counts, and a single
            // building can award both percentage stars.
            if (!killed50 && GetDamagePercentage() >= 50)
            {
                ++isVictory;
                killed50 = true;
                GameSystems.Instance.uiBattleHud.UpdateStarCount(isVictory);
            }

            if (!killed100 && GetDamagePercentage() >= 100)
            {
                ++isVictory;
                killed100 = true;
                GameSystems.Instance.uiBattleHud.UpdateStarCount(isVictory);
            }
        }

        b.DestroyBuilding();
    }

    /// <summary>
    /// Starts the cancel query; the Cancelled states poll webAttackCancel.queryReady before
    /// leaving.
    /// </summary>
    void NotifyBattleCancel()
    {
        webAttackCancel = new Web();

        StartCoroutine(webAttackCancel.AttackCancel(targetUserId));
    }

    // Begin a battle from scout
    public void RequestBeginBattle()
    {
        // Has an effect only during Scout; the battle then starts on the next OnFixedUpdate step.
        if (eBattleState == EBattleState.Scout)
        {
            bBeginBattleNextUpdate = true;
        }
    }

    // Request a next target from scout
    public void RequestNextTarget(int oreAmount = 0)
    {
        // Stored in every state, but it is used only after a scout cancel.
        oreCost = oreAmount;

        if (eBattleState == EBattleState.Scout)
        {
            NotifyBattleCancel();

            eBattleStatePending = EBattleState.CancelledRequestNextTarget;
        }
    }

    // Return to base
    public void RequestReturnToBase()
    {
        // During Scout this cancels and returns home once the query finishes; during Battle it
        // counts as surrender and the battle ends on the next step; during Complete it goes to
        // build mode at once.
        if (eBattleState == EBattleState.Scout)
        {
            NotifyBattleCancel();
            eBattleStatePending = EBattleState.CancelledReturnToBase;
        }
        else if (eBattleState == EBattleState.Battle)
        {
            bSurrendered = true;
        }
        else if (eBattleState == EBattleState.Complete) { // This allows replay to skip to end
            GameSystems.Instance.TransitionToBuildMode();
        }
    }

    private void InitialiseBattle()
    {
    }

    /// <summary>
    /// Runs once when the base appears, and maxPossibleDamage must be set before any damage
    /// percentage is computed.
    /// </summary>
    private void OnBaseLoaded()
    {
        uiBattleHUD.SetTargetName(targetName);

        maxPossibleDamage = BuildingManager.Instance.CalculateMaxPossibleDamage();
    }

    /// <summary>
    /// Tells each player building that has an AIControllerBuilding that fighting has started;
    /// buildings without one are skipped.
    /// </summary>
    private void OnBattleBeginActivateBuildingAI()
    {
        int count = BuildingManager.Instance.GetPlayerBuildingCount();
        for(int i = 0; i < count; ++i)
        {
            Building b = BuildingManager.Instance.GetPlayerBuilding(i).GetComponent<Building>();
            AIControllerBuilding aic = b.GetComponent<AIControllerBuilding>();
            if(aic != null)
            {
                aic.OnBattleBegin();
            }
        }
    }

    /// <summary>
    /// Shared start for live, tutorial and replay battles; it must run before damage can award
    /// loot, because it is what subscribes OnTargetTakeDamage.
    /// </summary>
    private void OnBattleBegin()
    {
        ActorManager.Instance.OnBattleBegin();

        AudioManager.Instance.SetCurrentMusicTrack(AudioManager.MusicTracks.Main, false, 120f);

        // Live attacks report the commit and restart battleTimer at the full battle length,
        // replacing the scout countdown; replays start it 100 fixed steps' worth of milliseconds
        // higher, so a 0.02 s step gives 180000 plus 2000.
        if (!bIsReplay)
        {
            webAttackCommit = new Web();
            StartCoroutine(webAttackCommit.AttackCommit(battleId, targetUserId));

            // start the clock on the battle timer
            battleTimer = battleTime;
        }
        else
        {
            // we don't want to terminate the attack by the authored data
            // switch to scaling up the aggression for attack replays
            battleTimer = battleTime + (int)(Time.fixedDeltaTime * 1000) * 100;
        }
        
        uiBattleHUD.OnBattleBegin();

        // Sort AI by priorities
        ActorManager.Instance.aiControllerBuildings.Sort(AIControllerBuilding.Sort);

        // Subscribe to buildings' damage event for unawarded metal/food
        int count = BuildingManager.Instance.GetPlayerBuildingCount();
        // Each building's event is unsubscribed again in OnBattleComplete, which stops loot
        // awards.
        for (int i = 0; i < count; ++i)
        {
            Building b = BuildingManager.Instance.GetPlayerBuilding(i).GetComponent<Building>();
            b.OnTakeDamageEvent += OnTargetTakeDamage;
        }
    }

    /// <summary>
    /// Stops every actor and building AI and unsubscribes the damage handlers, then either shows
    /// the replay result or computes prestige and reports the end of a live attack.
    /// </summary>
    void OnBattleComplete()
    {
        foreach (Actor actorInstance in ActorManager.Instance.actorInstanceList)
        {
            actorInstance.aiController.OnBattleComplete();
        }

        int count = BuildingManager.Instance.GetPlayerBuildingCount();
        for (int i = 0; i < count; ++i)
        {
            Building b = BuildingManager.Instance.GetPlayerBuilding(i).GetComponent<Building>();
            AIControllerBuilding aic = b.GetComponent<AIControllerBuilding>();
            if (aic != null)
            {
                aic.OnBattleComplete();
            }
            b.OnTakeDamageEvent -= OnTargetTakeDamage;
        }

        if (bIsReplay == true)
        {
            // A surrendered replay calls RequestReturnToBase while the state is already Complete,
            // which goes straight to build mode.
            if (bSurrendered)
            {
                RequestReturnToBase();
            }
            else
            {
                uiBattleHUD.OnBattleComplete();
            }
        }
        else
        {
            // System.Random.Next(3, 5) returns 3 or 4. A win adds that for the base camp and for
            // each of the 50, 75 and 100 percent marks reached; a loss subtracts it for each of
            // the 50, 40, 30 and 20 percent marks not reached, so a loss under 20 percent costs 12
            // to 16.
            prestigeWon = 0;
            System.Random ran = GameSystems.Instance.rand;

            if (isVictory > 0)
            {
                var percentageDestroyed = totalDamage / maxPossibleDamage;
                
                if(killedBaseCamp) prestigeWon += ran.Next(3, 5);
                if(percentageDestroyed >= 0.50f) prestigeWon += ran.Next(3, 5);
                if(percentageDestroyed >= 0.75f) prestigeWon += ran.Next(3, 5);
                if(percentageDestroyed >= 1.00f) prestigeWon += ran.Next(3, 5);
            }
            else
            {
                var percentageDestroyed = totalDamage / maxPossibleDamage;
                
                if(percentageDestroyed < 0.50f) prestigeWon -= ran.Next(3, 5);
                if(percentageDestroyed < 0.40f) prestigeWon -= ran.Next(3, 5);
                if(percentageDestroyed < 0.30f) prestigeWon -= ran.Next(3, 5);
                if(percentageDestroyed < 0.20f) prestigeWon -= ran.Next(3, 5);
            }

            // The end report reuses webAttackCancel, and the Complete state does not poll it.
            webAttackCancel = new Web();
            StartCoroutine(webAttackCancel.AttackEnd(battleId, targetUserId));

            // Transition to battle results
            uiBattleHUD.OnBattleComplete();
        }
    }

    /// <summary>
    /// The timer starts at zero, so the first auto-deployed unit goes out on the next held frame.
    /// </summary>
    private void AutoDeployModeEnter() {

        bAutoDeployModeActive   = true;
        autoDeployTimer         = 0.0f;
    }
    
    private void AutoDeployModeExit() {
        if(bAutoDeployModeActive) {
            bAutoDeployModeActive = false;
        }
    }

    private bool CanDeployUnitsInBattleState() {
        return eBattleState == EBattleState.Scout || eBattleState == EBattleState.Battle;
    }

    public bool IsBattleInProgress()
    {
        return eBattleState == EBattleState.Battle;
    }

    public bool IsBattleComplete()
    {
        return eBattleState == EBattleState.Complete;
    }

    public bool IsScouting()
    {
        return eBattleState == EBattleState.Scout;
    }

    /// <summary>
    /// Casts the archetype to the allegiance's own type enum, so Archetype values must line up with
    /// both HumanActorType and AlienActorType.
    /// </summary>
    GameObject SpawnActor(ActorManager.Archetype actorArchetype, ActorManager.ActorLevel level, Vector3 worldPos)
    {
        if(attackerAllegiance == Allegiance.Human)
        {
            return ActorManager.Instance.SpawnHumanActor((ActorManager.HumanActorType)actorArchetype, level, worldPos);
        }
        else
        {
            return ActorManager.Instance.SpawnAlienActor((ActorManager.AlienActorType)actorArchetype, level, worldPos);
        }
    }

    /// <summary>
    /// Turns a screen position into a grid cell and places one unit there if the cell allows
    /// deployment and the selected archetype has units left; otherwise the safe-zone overlay fades
    /// in, and a position outside the grid does nothing.
    /// </summary>
    void UpdateUnitDeployment(Vector3 inputPosition) {
        if ((eBattleState == EBattleState.Scout || eBattleState == EBattleState.Battle))
        {
            Vector3 mouseIso = Camera.main.ScreenToWorldPoint(inputPosition);
            Vector3 mouseCart = GridManager.Instance.IsometricToCartesian(mouseIso);
            GridManager.GridCoord gc;
            if (GridManager.Instance.CartesianToGridCoord(mouseCart, out gc))
            {
                if (GridManager.Instance.CanDeployUnitAt(gc.gx, gc.gy) && aUnitCounts[depUnitIndex] > 0)
                {
                    // The count drops before the actor is enabled, so the HUD shows the lower
                    // number even if the pool has no inactive actor left.
                    --aUnitCounts[depUnitIndex];
                    this.uiBattleHUD.SetUnits((ActorManager.Archetype)depUnitIndex, aUnitCounts[depUnitIndex], aUnitLevels[depUnitIndex]);

                    // Rounding to 3 digits
                    mouseCart.x = (float)System.Math.Round(mouseCart.x, 3);
                    mouseCart.y = (float)System.Math.Round(mouseCart.y, 3);
                    mouseCart.z = (float)System.Math.Round(mouseCart.z, 3);
                    // The same rounded position goes to the actor and to the AttackAddUnit report.
                    EnableActor(depUnitArchetype, (ActorManager.ActorLevel)(aUnitLevels[depUnitIndex] - 1), mouseCart, deploymentCount);
                    ++deploymentCount;
                    // Any placement made while scouting starts the battle on the next step.
                    bBeginBattleNextUpdate = true;

                    SafeZoneManager.Instance.hasUnitBeenDeployed = true;

                    // Send business analytics flow event for deployment
                    if (!bIsReplay)
                    {
                        BusinessAnalyticsManager.Instance.SendScreenClickEvent("invade " + depUnitArchetype.ToString(), targetUserId.ToString(), mouseCart.x.ToString(), mouseCart.y.ToString());

                        // Adding level
                        BusinessAnalyticsManager.Instance.SendCustomUserEvent("invade", GameSystems.Instance.GetUserIdString(), battleId.ToString(), depUnitArchetype.ToString(), targetUserId.ToString(), aUnitLevels[depUnitIndex]);
                    }
                }
                else
                {
                    SafeZoneManager.Instance.FadeIn();
                }
            }
        }
    }

    /// <summary>
    /// Activates the first inactive pooled actor of the archetype at a cartesian position, and
    /// returns null when the archetype has no pool or all its actors are already active. Live
    /// placements are also reported with a timer value and counted toward achievements and goals.
    /// </summary>
    GameObject EnableActor(ActorManager.Archetype archetype, ActorManager.ActorLevel level, Vector3 worldPosition, int deploymentIndex = -1) {
        if(actors.ContainsKey(archetype)) {
            List<GameObject> actorsOfType = actors[archetype];
            if(actorsOfType != null) {
                int i = 0;
                for(; i < actorsOfType.Count; ++i) {
                    if (!actorsOfType[i].activeSelf)
                    {
                        break;
                    }
                }
                if(i < actorsOfType.Count) {
                    Vector3 mouseIso = GridManager.Instance.CartesianToIsometric(worldPosition);
                    GameObject gb = actorsOfType[i];

                    gb.GetComponent<AIController>().DeployAt(worldPosition);
                    gb.GetComponent<Actor>().RegisterActor();
                    gb.SetActive(true);

                    // For replays, we give each actor a name, which is the current deployment count
                    if (deploymentIndex != -1) {
                        gb.name = deploymentIndex.ToString();
                    }

                    // The placement ring sits just in front of the ground depth for the unit's y.
                    mouseIso.z = GameSystems.GetGroundDepthZFromY(worldPosition.y) - 0.1f;
                    EffectManager.Instance.SpawnEffect("BattlePlacementRing", mouseIso);

                    // Send web event for deployment
                    if (!bIsReplay)
                    {
                        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

                        Web webAttackAddUnit;
                        webAttackAddUnit = new Web();

                        // Store the attacking unit with the battle timer for replaying attack
                        StartCoroutine(webAttackAddUnit.AttackAddUnit(battleId, (int)archetype, (int)level + 1, 1, worldPosition.x, worldPosition.y, IsScouting()?battleTime:battleTimer));
                        // The recorded time is battleTime while scouting and the current
                        // battleTimer in battle, which is the value UpdateReplay later matches
                        // against.
                        depWebQueries.Add(webAttackAddUnit);


                        // Achievements
                        ++aUnitsPlaced[(int)archetype];
                        AchievementManager.Instance.IncrementAchievement("ACH_UNITS3", 1);

                        // Goals
                        GoalManager.Instance.IncrementGoal("GOALD_UNITS3", 1);
                        GoalManager.Instance.IncrementGoal("GOALW_UNITS2", 1);
                    }

                    return gb;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Called from outside each frame; while the input mode is UserInterface it only clears the
    /// press flag, so a pause does not leave a press held.
    /// </summary>
    public void UpdateInput() {

        //Janky but for pausing the game previous input is set to user interface
        if(GameSystems.Instance.inputMode != InputMode.UserInterface) {
            UpdateTouchInput();

            if(bAutoDeployModeActive) {
                GameSystems.Instance.inputMode = InputMode.AutoDeployMode;
            }
        }
        else {
            bMouseDown = false;
        }
    }

    /// <summary>
    /// Offsets the screen position by up to 16 units each way on x and y; NextDouble times 2 minus
    /// 1 gives a factor from -1 up to, but not including, 1.
    /// </summary>
    public Vector3 RandomisedDeploymentPosition(Vector3 deployPos) {

        // Max deviation in IsoView 
        float maxDeviationIsoX = 16.0f;
        float maxDeviationIsoY = 16.0f;
        
        // Randomise Position
        deployPos.x += (float)(GameSystems.Instance.rand.NextDouble() * 2.0 - 1.0) * maxDeviationIsoX;
        deployPos.y += (float)(GameSystems.Instance.rand.NextDouble() * 2.0 - 1.0) * maxDeviationIsoY;

        return deployPos;
    }
    
    /// <summary>
    /// Acts only while exactly one touch is present. A press released within 0.25 s with panning
    /// off places one unit, and a hold of autoDeployStartTime places one unit every
    /// autoDeployTimeInterval seconds; any other touch count clears the press.
    /// </summary>
    void UpdateTouchInput() {

        // We only process single-touch input in the battle scene
        if (Input.touchCount == 1) {
            // Get first touch
            Touch touch = Input.touches[0];

            // Pick out the relevant parameters
            TouchPhase  touchPhase  = touch.phase;
            Vector3     inputPos    = new Vector3(touch.position.x, touch.position.y, 0);
            
            // Flag when we want to deploy a new unit
            bool doDeployment = false;
            
            // Process touch input

            // Saving a lot of typing
            CameraTopDown cameraTD = CameraTopDown.Instance;

            // MOUSE DOWN event begins potential Drag/Click event
            if(touchPhase == TouchPhase.Began && !bMouseDown) {
                bMouseDown = true;
                mouseDownTime = 0.0f;
                mousePosDragStart = inputPos;
                mousePosDragDelta = Vector3.zero;
                fMaxDragDistSq = 0.0f;
                AutoDeployModeExit();
            }
            else {
                // MOUSE STILL DOWN - check for Auto-Deploy
                if(bMouseDown && (touchPhase == TouchPhase.Moved || touchPhase == TouchPhase.Stationary)) {

                    mouseDownTime += Time.deltaTime;
                    // Drag distance is measured from where the press started, not from the
                    // previous frame.
                    mousePosDragDelta = inputPos - mousePosDragStart;
                    
                    float dragDistSq = mousePosDragDelta.sqrMagnitude;
                    if(dragDistSq > fMaxDragDistSq) {
                        fMaxDragDistSq = dragDistSq;
                    }

                    // CHECK FOR AUTODEPLOY - if enabled
                    if(CanDeployUnitsInBattleState()) {
                        if(!bAutoDeployModeActive) {
                            // Initial Mouse Hold
                            if(mouseDownTime >= autoDeployStartTime && !cameraTD.allowPanning) {
                                AutoDeployModeEnter();
                            }
                        }
                        else {
                            // Keep updating timer for AutoDeploy interval
                            autoDeployTimer -= Time.deltaTime;
                            if(autoDeployTimer <= 0.0f) {
                                doDeployment = true;
                                autoDeployTimer = autoDeployTimeInterval;
                            }
                        }
                    }
                }
                else {
                    // MOUSE UP - Exit Drag/Click behaviours
                    if(touchPhase == TouchPhase.Ended && bMouseDown) {

                        bMouseDown = false;
                        AutoDeployModeExit();

                        // Check for single click 
                        if(CanDeployUnitsInBattleState() && mouseDownTime < 0.25f && !cameraTD.allowPanning) {
                            doDeployment = true;
                        }
                    }
                }
            }

            // Auto-Deploy (if active) + Mouse-Up can call Deploy
            if(doDeployment && !bDeploymentPending) {
                bDeploymentPending = true;

                // The previous raw position is kept so a finger that has not moved can be
                // detected, and the pending flag stops a second deployment being queued before
                // OnFixedUpdate consumes the first.
                deployMousePositionOrigPrev = deployMousePositionOrig;
                deployMousePositionOrig = inputPos;
                deployMousePosition = inputPos;
                

                // Randomise the line being deployed on when a unit gets redeployed
                // Mouse hasn't moved since last deployment
                bool bRedeployingOnSameSpot = (autoDeployTimer > 0.0f) && (deployMousePositionOrig == deployMousePositionOrigPrev);
                
                // Randomise the deployment
                if(bRedeployingOnSameSpot) {                        
                    // Only the placed position is randomised; deployMousePositionOrig keeps the
                    // raw touch, so the next comparison still sees the same spot.
                    deployMousePosition = RandomisedDeploymentPosition(deployMousePosition);
                }
            }
        }
        else {
            // No touch, no mouse button
            bMouseDown = false;
        }
            
    }

    /// <summary>
    /// Ratio of totalDamage to maxPossibleDamage, capped at 1 and floored to a whole percent; 0.999
    /// gives 99, so the 100 percent star needs the full total.
    /// </summary>
    public int GetDamagePercentage() {
        return Mathf.FloorToInt(Mathf.Min(totalDamage / maxPossibleDamage, 1.0f) * 100.0f);
    }

    // Battling through replay loop
    public void UpdateReplay()
    {
        // Checks every recorded unit each step and enables those whose time equals battleTimer
        // exactly; OnFixedUpdate moves the timer in whole-millisecond steps.
        for (int i = 0; i < attackUnitsData.GetLength(0); i++)
        {
            int time = (int)attackUnitsData[i, 4];

            if (battleTimer == time)
            {
                // Building AI starts with the first replayed unit rather than at battle begin.
                if (deploymentCount == 0)
                {
                    // Start the replay by activating building AI
                    OnBattleBeginActivateBuildingAI();
                }

                Vector3 actorPos = new Vector3(attackUnitsData[i, 2], attackUnitsData[i, 3], 0);
                // Levels are stored counting from 1, as in live play, so the minus one maps them
                // onto ActorLevel.
                EnableActor((ActorManager.Archetype)((int)attackUnitsData[i, 0]), (ActorManager.ActorLevel)((int)(attackUnitsData[i, 1] - 1)), actorPos, deploymentCount);

                // give each actor a listed number to match the web attack unit db id
                ++deploymentCount;

                int index = (int)attackUnitsData[i, 0];
                // Lowers the archetype's remaining count and updates the HUD in the same way as a
                // live placement.
                --aUnitCounts[index];
                this.uiBattleHUD.SetUnits((ActorManager.Archetype)index, aUnitCounts[index], aUnitLevels[index]);
            }

        }
    }
}

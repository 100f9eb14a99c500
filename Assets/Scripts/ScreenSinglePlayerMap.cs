using UnityEngine;
using System;

/// <summary>
/// Map screen for choosing a single-player mission or starting a multiplayer attack. The attack is
/// paid for with food, and any food shortfall can be covered with ore.
/// </summary>
public class ScreenSinglePlayerMap : StructureScreen
{
    public static string screenName = "ScreenSinglePlayerMap";

    // Buttons
    public GameObject btnExit;
    public GameObject btnAttack;
    public GameObject AttackCost;
    public GameObject[] SinglePlayerMissions;
    public GameObject textMultiplayerAttack;
    public GameObject textPrestigeScore;
    public GameObject textSinglePlayerScore;

    public bool unlockAllMissions = false;

    GameObject[] attackButtons = null;
    tk2dTextMesh attackCostText = null;
    /// <summary>
    /// AttackVerification_Resource sets this and the ore confirm callback reads it later, so it
    /// must still hold the value from the most recent check when that prompt is confirmed.
    /// </summary>
    int nextAttackResourceRequired = 0;

    int resourceShortfall = 0;
    /// <summary>
    /// Ore price of the current food shortfall. It is written alongside the field above and read by
    /// the same callback.
    /// </summary>
    int oreCost = 0;


    public void UpdateAttackCostText()
    {
        // The cost table is indexed by base camp level, so it needs an entry for every level
        // GetBaseCampLevel can return. AttackVerification_Resource reads the same entry, so the
        // shown price matches the charged one.
        GameSystems gameSystems = GameSystems.Instance;

        // Calculate the cost of the next attack target before we can continue
        int nextAttackCostTarget = gameSystems.gameData.nextAttackTargetCosts[BuildingManager.Instance.GetBaseCampLevel()];

        // Check if we can afford it
        int totalFoodStored = gameSystems.playerData.food;
        if (totalFoodStored >= nextAttackCostTarget)
        {
            // We can afford it
            attackCostText.color = Color.white;
        }
        else
        {
            // Not enough food
            attackCostText.color = Color.red;
        }

        // Update
        attackCostText.text = string.Format("{0:#,0}", nextAttackCostTarget);
        // The format adds group separators, so 12500 shows as 12,500. Commit then applies the text
        // and colour to the mesh.
        attackCostText.Commit();
    }

    void InitialiseElements()
    {
        PlayerData playerData = GameSystems.Instance.playerData;
        int completedMission = 0;

        // Load in the mission icons
        for (int i = 0; i < SinglePlayerMissions.Length; ++i)
        {
            // Mission numbers are one-based: slot 0 is mission 1.
            int missionNumber = i + 1;

            // Empty slots are skipped for setup, but their campaign entry is still counted.
            // aCampaignData therefore needs at least as many entries as SinglePlayerMissions.
            if (SinglePlayerMissions[i])
            {
                UISinglePlayerMission missionScript = SinglePlayerMissions[i].GetComponent<UISinglePlayerMission>();

                // Each icon reports clicks to btnSinglePlayerAttach_OnClick, and unlockAllMissions
                // is passed through to every icon.
                missionScript.Initialise(missionNumber, new Action<tk2dUIItem>(btnSinglePlayerAttach_OnClick), unlockAllMissions);
            }

            // Once a mission is completed, it's set to 1
            completedMission += playerData.aCampaignData[i].complete;
        }

        // Update the score text and prestige text
        if (textSinglePlayerScore)
        {
            tk2dTextMesh textMesh = textSinglePlayerScore.GetComponent<tk2dTextMesh>();
            textMesh.text = string.Format("x{0}", completedMission);
            textMesh.Commit();
        }

        // Update prestige score
        if(textPrestigeScore)
        {
            tk2dTextMesh textMesh = textPrestigeScore.GetComponent<tk2dTextMesh>();
            textMesh.text = playerData.prestige.ToString();
            textMesh.Commit();
        }

        // We need to get the current cost for the attack button
        if (AttackCost)
        {
            // Cached here because UpdateAttackCostText writes to it, so that method must not run
            // before this assignment.
            attackCostText = AttackCost.GetComponent<tk2dTextMesh>();
            UpdateAttackCostText();
        }

        if(textMultiplayerAttack)
        {
            tk2dTextMesh textMesh = textMultiplayerAttack.GetComponent<tk2dTextMesh>();

            // Are we in preparation mode ?
            if (GameSystems.Instance.isPreparationPhase)
            {
                // No bust
                textMesh.text = LocalisationManager.Instance.GetString("UI_MP_Attack_Note");
            }
            else
            {
                // Busy
                string state = LocalisationManager.Instance.GetString(string.Format("GC_State_{0}", GameSystems.Instance.playerData.conflictData.state));
                // The localised note is a format string that takes the localised name of the
                // current conflict state.
                textMesh.text = string.Format(LocalisationManager.Instance.GetString("UI_MP_Attack_Note_GC"), state);
            }

            textMesh.Commit();
        }
    }

    void FinaliseElements()
    {
        // Destroy mission icons
        for (int i = 0; i < SinglePlayerMissions.Length; ++i)
        {
            if (SinglePlayerMissions[i])
            {
                UISinglePlayerMission missionScript = SinglePlayerMissions[i].GetComponent<UISinglePlayerMission>();
                missionScript.Finalise();
            }
        }
    }

    /// <summary>
    /// Start is called just before any of the Update methods is called for the first time.
    /// </summary>
	void Start ()
    {	
	}

    /// <summary>
    /// Subscriptions and element setup run on every push and are paired with the unsubscribe and
    /// cleanup in Disable. Each visit therefore holds one subscription per handler.
    /// </summary>
    public override void Enable()
    {
        // Remove any building placement
        BuildingManager.Instance.DestroyNewBuilding();

        // Setup our event subscriptions
        InitialiseEvents();
        // Setup any gui element data that may have changed from the last time the screen was popped
        InitialiseElements();
    }

    public override void Disable()
    {
        // End our event subscription
        FinaliseEvents();
        // Cleanup our gui elements
        FinaliseElements();
    }

    void InitialiseEvents()
    {
        // Subscribe to button events
        btnExit.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnClick += new System.Action(BtnExit_OnClick);

        btnAttack.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnAttack.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnAttack.GetComponent<tk2dUIItem>().OnClickUIItem += new System.Action<tk2dUIItem>(BtnAttack_OnClickUIItem);
    }

    /// <summary>
    /// Removing a freshly created delegate works because delegates compare by target and method, so
    /// each line matches the one added in InitialiseEvents.
    /// </summary>
    void FinaliseEvents()
    {
        // Unsubscribe from button events
        btnExit.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnClick -= new System.Action(BtnExit_OnClick);

        btnAttack.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnAttack.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnAttack.GetComponent<tk2dUIItem>().OnClickUIItem -= new System.Action<tk2dUIItem>(BtnAttack_OnClickUIItem);
    }


    void GetNextOpponentWithOre()
    {
        // Pop the ore purchase screen
        StructureController structureController = StructureController.Instance;
        // The ore confirmation screen is popped first, so the attack transition or the shop prompt
        // starts from this screen.
        structureController.PopScreen();

        // Ensure they have available ore
        GameSystems gameSystems = GameSystems.Instance;
        // On confirm this spends all the food stored at the time of the check, plus ore for the
        // rest. If ore has fallen short since then, the shop prompt opens and nothing is deducted.
        if (gameSystems.playerData.ore >= oreCost)
        {
            // Pass to the next attack target seeker and initialise an attack
            // Remove the amount of resource to lookup the player
            gameSystems.playerData.food -= nextAttackResourceRequired;

            // Deduct the ore
            gameSystems.playerData.ore -= oreCost;

            // Update the display
            gameSystems.uiHud.Refresh();

            // Add pending attack
            gameSystems.TransitionToAttackMode(0, false, oreCost);
        }
        else
        {
            // Not enought ore, request more
            structureController.PushScreen(ScreenConfirmEnterShop.screenName);
        }
    }

    void BtnAttack_OnClickUIItem(tk2dUIItem uiItem)
    {
        GameSystems gameSystems = GameSystems.Instance;
        PlayerData playerData = gameSystems.playerData;

        // Play sound
        AudioManager audio = AudioManager.Instance;
        audio.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

        // Attacks need at least one trained unit. The same check guards single-player missions.
        if (BuildingManager.Instance.GetCurrentUnitCapacity() > 0)
        {
            // Check if the player has an active base shield
            int shieldRemaining = playerData.shieldTime - gameSystems.GetCurrentTime();
            if (shieldRemaining > 0)
            {
                // Shield Active
                AttackVerification_Shield();
            }
            else
            {
                // Start the attack verification
                AttackVerification_Resource();
            }
        }
        else
        {
            // No units available
            StructureController.Instance.PushErrorMessage("You need to train some units from the barracks!");
        }
    }

    void AttackVerification_Shield()
    {
        StructureController structureController = StructureController.Instance;
        LocalisationManager localisation = LocalisationManager.Instance;

        structureController.PushScreen(ScreenPromptOkCancel.screenName);
        GameObject gameObj = structureController.GetCurrentScreen();
        ScreenPromptOkCancel confirmScreen = gameObj.GetComponent<ScreenPromptOkCancel>();
        string title = localisation.GetString("ScreenPromptOkCancel_ShieldActive_Title");
        string text = localisation.GetString("ScreenPromptOkCancel_ShieldActive_Text");
        confirmScreen.InitialiseElements(title, text, new ScreenPromptOkCancel.OnConfirmCallback(AttackVerification_Shield_Finish));
    }

    /// <summary>
    /// OK on the shield prompt: pop the prompt, then run the same food check as an unshielded
    /// attack.
    /// </summary>
    void AttackVerification_Shield_Finish()
    {
        // Remove the prompt and attack verification screen
        StructureController.Instance.PopScreen();

        // Initiate the resouce check
        AttackVerification_Resource();
    }

    void AttackVerification_Resource()
    {
        GameSystems gameSystems = GameSystems.Instance;
        PlayerData playerData = gameSystems.playerData;

        // We need to check if the player has enough resource, which will require the buildings
        nextAttackResourceRequired = gameSystems.gameData.nextAttackTargetCosts[BuildingManager.Instance.GetBaseCampLevel()];

        // Enough food: pay the full cost and start the attack directly, with no ore involved.
        if (playerData.food >= nextAttackResourceRequired)
        {
            // Pass to the next attack target seeker and initialise an attack
            // Remove the amount of resource to lookup the player
            playerData.food -= nextAttackResourceRequired;

            // Update Hud
            gameSystems.uiHud.UpdateGaugeFood(playerData);

            gameSystems.TransitionToAttackMode(0);
        }
        else
        {
            // We need to calculate the time required to generate the resource and convert to ore
            int totalFoodStored = playerData.food;
            // From here nextAttackResourceRequired is lowered to the food on hand. The confirm
            // callback then spends all stored food, and ore covers only the shortfall.
            LocalisationManager localisation = LocalisationManager.Instance;
            StructureController structureController = StructureController.Instance;

            // Calculate the amount of resource produced per minute
            float totalFoodGenerated = BuildingManager.Instance.GetTotalFoodPerMinute();

            // Ammount we can't afford
            resourceShortfall = nextAttackResourceRequired - totalFoodStored;

            // Modify the next attack resource cost
            nextAttackResourceRequired = totalFoodStored;

            // Calculate the total ore
            float minutes = resourceShortfall / totalFoodGenerated;
            // Ore buys the minutes needed to produce the shortfall, rounded up. Example: cost
            // 1000, stored 600, 50 food per minute gives a shortfall of 400 and 8 minutes, which
            // at 2 ore per minute costs 16 ore. At 1 ore per minute, 7.5 minutes would cost 8 ore.
            oreCost = Mathf.CeilToInt(minutes * GameSystems.Instance.orePerMinCost);

            // Push the confirm ore screen
            structureController.PushScreen(ScreenConfirmOre.screenName);

            // Retrieve the screen object
            GameObject confirmOreScreen = structureController.GetCurrentScreen();

            // Retrrieve the script component
            ScreenConfirmOre confirmOreScript = confirmOreScreen.GetComponent<ScreenConfirmOre>();
            string itemTitleFood = "FOOD";
            string title = localisation.GetString("confirm_ore_purchase_resource_shortfall_title");
            string text = localisation.GetString("confirm_ore_purchase_resource_shortfall_text");
            // The title takes the item name; the text takes the shortfall amount and the
            // lower-case item name.
            confirmOreScript.InitialiseElements(string.Format(title, itemTitleFood), string.Format(text, resourceShortfall, itemTitleFood.ToLower()), oreCost, new ScreenConfirmOre.OnConfirmCallback(GetNextOpponentWithOre));
        }
    }

    void BtnExit_OnClick()
    {
        AudioManager audio = AudioManager.Instance;
        audio.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

        StructureController.Instance.PopFullScreen();
    }

    /// <summary>
    /// When a single player mission is selected
    /// </summary>
    /// <param name="uiItem"></param>
    public void btnSinglePlayerAttach_OnClick(tk2dUIItem uiItem)
    {
        // Play sound
        AudioManager audio = AudioManager.Instance;
        audio.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

        if (BuildingManager.Instance.GetCurrentUnitCapacity() > 0)
        {
            // Get Mission Index
            UISinglePlayerMission singlePlayerMission = uiItem.gameObject.transform.parent.gameObject.GetComponent<UISinglePlayerMission>();
            // Falls back to mission 1 when the clicked item's parent has no mission component.
            int missionIndex = 1;
            if (singlePlayerMission)
            {
                missionIndex = singlePlayerMission.MissionNumber;
            }

            // The chosen mission number is stored on player data before this screen is replaced by
            // the briefing screen.
            GameSystems.Instance.playerData.singlePlayerMissionIndex = missionIndex;
            // Transition to the next screen
            StructureController.Instance.PopFullScreen();
            StructureController.Instance.PushFullScreen("ScreenMissionBriefing");
        }
        else
        {
            // No units available
            StructureController.Instance.PushErrorMessage("You need to train some units from the barracks!");
        }
    }

    void Item_OnDownUIItem(tk2dUIItem uiItem)
    {
        // Invoke the event
        UIShader.Enable(uiItem.gameObject);
    }

    void Item_OnUpUIItem(tk2dUIItem uiItem)
    {
        // Invoke the event
        UIShader.Disable(uiItem.gameObject);
    }
}

/*
 * Shows two goal panels, one labelled daily and one weekly, by reading GoalManager's first two
 * active goals and filling each panel's named child objects with localised text, reward amounts,
 * progress and a ribbon. Enable creates the claim button and end time arrays, builds the panels,
 * then subscribes the claim buttons; Disable unsubscribes them. Each frame Update compares the
 * stored end times with the game's current time and rebuilds both panels once either has passed. A
 * claim click maps the pressed button back to its goal index, then either claims the reward or
 * shows an expiry error, and refreshes the logbook alerts.
 */
using UnityEngine;

public class ScreenGoals : StructureScreen
{
    public static string screenName = "ScreenGoals";

    /// <summary>
    /// Panel roots indexed like GoalManager.Instance.activeGoals; only entries 0 and 1 are read,
    /// and only their direct children are matched by name.
    /// </summary>
    public GameObject[]     Goals;

    private Web web;
    /// <summary>
    /// Filled from each panel's ClaimRewardButton child; an entry stays null when a panel has no
    /// such child, which the event loops check for.
    /// </summary>
    private tk2dUIItem[] claimRewardButtons;
    /// <summary>
    /// Copy of each goal's timeEnd, compared against GameSystems' current time to detect expiry;
    /// reloaded on every panel rebuild.
    /// </summary>
    private int[] GoalEndTime;

    private void InitialiseGoalPanels ()
    {
        tk2dTextMesh textMesh;
        tk2dSprite ribSprite;
        tk2dUIProgressBar pBar;
       
        for (int goalIndex = 0; goalIndex < 2; ++goalIndex)
        {
             GoalManager.GoalProgress goal = GoalManager.Instance.activeGoals[goalIndex];

            GameObject child;
            // These flags give three looks: in progress (neither set, progress shown), complete
            // but unclaimed (claim button shown, progress hidden), and rewarded (reward texts,
            // progress and alpha box hidden, ribbon solid).
            bool isComplete = GoalManager.Instance.IsCompleteAndUnrewarded(goal.name);
            bool isRewarded = goal.rewarded == 1;

            GoalEndTime[goalIndex] = goal.timeEnd;

            for (int childIndex = 0; childIndex < Goals[goalIndex].transform.childCount; ++childIndex)
            {
                child = Goals[goalIndex].transform.GetChild(childIndex).gameObject;

                // Children whose names match no case are left as they are.
                switch (child.name)
                {
                    case "GoalDesc":
                        textMesh = child.GetComponent<tk2dTextMesh>();
                        string goalName = goal.name;
                        string str = LocalisationManager.Instance.GetString(goalName);
                
                        switch (goalName)
                        {
                            case "GOALW_ATTACK2":
                            case "GOALD_ATTACK2":
                                // Attack goals keep a building type number in goal.type; the enum
                                // member's name is appended to building_type_ to look up the
                                // localised building name.
                                string targetname = LocalisationManager.Instance.GetString(string.Format("building_type_{0}", (BuildingManager.BuildingType)goal.type));
                                textMesh.text = string.Format(str, goal.target, targetname);
                                break;
                            case "GOALW_RESOURCE1":
                                // Only type 1 means metal; any other value, including 0, is shown
                                // as food, and the enum name is inserted without localising it.
                                string resourceType = goal.type == 1 ? FallingSkies.Constants.ResourceType.Metal.ToString() : FallingSkies.Constants.ResourceType.Food.ToString();
                                textMesh.text = string.Format(str, goal.target, resourceType);
                                break;
                            default:
                                // Other goals pass the raw target and type as format arguments {0}
                                // and {1}; a localised string that uses neither is shown
                                // unchanged.
                                textMesh.text = string.Format(str, goal.target, goal.type);
                                break;
                        }

                        // tk2dTextMesh edits take effect on Commit, so each text change here ends
                        // with one.
                        textMesh.Commit();
                        break;
                    case "GoalOreReward":
                        child.SetActive (goal.oreReward > 0 && !isRewarded);
                        textMesh = child.GetComponent <tk2dTextMesh>();
                        textMesh.text = string.Format("{0}x", goal.oreReward);
                        textMesh.Commit();
                        break;
                    case "GoalPrestigeReward":
                        child.SetActive (goal.prestigeReward > 0 && !isRewarded);
                        textMesh = child.GetComponent <tk2dTextMesh>();
                        textMesh.text = string.Format("{0}x", goal.prestigeReward);
                        textMesh.Commit();
                        break;
                    case "Ribbon1":
                        ribSprite = child.GetComponent <tk2dSprite>();
                        // Rewarded goals get ribbon 01 at full opacity; all others get ribbon 02
                        // at half alpha.
                        string resource = isRewarded ? "UI_AchiveRibbon_01" : "UI_AchiveRibbon_02";
                        ribSprite.color = isRewarded ? new Color(1,1,1,1) : new Color(1,1,1,0.5f);
                        ribSprite.SetSprite (resource);
                        break;
                    case "CategoryText":
                        textMesh = child.GetComponent <tk2dTextMesh>();
                        string locCategory = (goalIndex == 0 ? "Goals_Daily" : "Goals_Weekly");
                        textMesh.text = LocalisationManager.Instance.GetString(locCategory);
                        textMesh.Commit();
                        break;
                    case "GoalReward":
                        child.SetActive ( !isRewarded );
                        break;
                    case "ClaimRewardButton":
                        child.SetActive (isComplete);
                        // The reference is stored even while the button is hidden, so Enable
                        // subscribes it whatever the goal's state.
                        claimRewardButtons[goalIndex] = child.GetComponent <tk2dUIItem>();
                        break;
                    case "ProgressBar":
                        child.SetActive (!isRewarded && !isComplete);
                        break;
                    case "ProgressBarHighlight":
                        child.SetActive (!isRewarded && !isComplete);
                        // A target of 0 or less is treated as 1 to avoid dividing by zero; e.g.
                        // progress 30 with target 120 gives a bar value of 0.25.
                        float goalTarget = (goal.target > 0 ? goal.target : 1);
                        float goalPercent = goal.progress / (float)goalTarget;
                        pBar = child.GetComponent<tk2dUIProgressBar>();
                        pBar.Value = goalPercent;
                        break;
                    case "GoalProgress":
                        child.SetActive (!isRewarded && !isComplete);
                        textMesh = child.GetComponent <tk2dTextMesh>();
                        // The #,0 format adds group separators, e.g. 12500 and 20000 show as
                        // 12,500 / 20,000 in a culture using commas.
                        textMesh.text = string.Format("{0:#,0} / {1:#,0}", goal.progress, goal.target);
                        textMesh.Commit();
                        break;
                    case "RewardAlphaBox":
                        child.SetActive (!isRewarded);
                        break;
                }
            }
        }
    }
    
    public override void Enable ()
    {
        // Arrays are created here, so InitialiseGoalPanels, ValidateGoalTimes and Update all need
        // Enable to have run first.
        claimRewardButtons = new tk2dUIItem[2];
        GoalEndTime = new int[2];

        InitialiseGoalPanels ();
        InitialiseEvents();
        ValidateGoalTimes();
    }
    
    public override void Disable ()
    {
        // Enable and Disable must alternate: a second Enable without a Disable would add each
        // handler again to the same buttons.
        FinaliseEvents();
    }
    
    private void InitialiseEvents ()
    {
        for ( int i = 0; i < 2; ++i)
        {
            // Unity's implicit bool test, false for a null or destroyed component.
            if (claimRewardButtons[i])
            {
                claimRewardButtons[i].OnClickUIItem += BtnClaimReward_onClick; 
                claimRewardButtons[i].OnUpUIItem += Item_OnUpUIItem;
                claimRewardButtons[i].OnDownUIItem += Item_OnDownUIItem;
            }

        }

    }

    private void FinaliseEvents ()
    {
        for (int i = 0; i < 2; ++i)
        {
            if (claimRewardButtons[i])
            {
                claimRewardButtons[i].OnClickUIItem -= BtnClaimReward_onClick; 
                claimRewardButtons[i].OnUpUIItem -= Item_OnUpUIItem;
                claimRewardButtons[i].OnDownUIItem -= Item_OnDownUIItem;
            }
        }
    }

    public void Update()
    {
        // Once a goal's end time is reached, the panels are rebuilt from GoalManager's current
        // goals, which also reloads GoalEndTime; while a stored end time stays in the past, the
        // rebuild repeats every frame.
        bool validGoalTimes = ValidateGoalTimes ();

        if (!validGoalTimes) 
        {
            InitialiseGoalPanels ();
        }
    }

    bool ValidateGoalTimes()
    {
        int time = GameSystems.Instance.GetCurrentTime();

        for(int i =0; i < 2;++i)
        {
            // Reaching the end time exactly counts as expired, matching the strict < test in
            // BtnClaimReward_onClick; e.g. end 1000 at time 1000 returns false.
            if(time >= GoalEndTime[i])
            {
                return false;
            }
        }
        return true;
    }
    
    private void BtnClaimReward_onClick(tk2dUIItem uiItem)
    {
        for ( int i = 0; i < 2; ++i)
        {  
            // The sender is compared with the stored buttons; the matching index picks both the
            // end time to check and the goal passed to ClaimReward.
            if (claimRewardButtons[i] == uiItem)
            {
                int time = GameSystems.Instance.GetCurrentTime();
                if(time < GoalEndTime[i])
                {
                    GoalManager.Instance.ClaimReward(i);
                    // Rebuild so the panel shows the goal's state after ClaimReward.
                    InitialiseGoalPanels();
                }
                else
                {
                    string errorMessage = LocalisationManager.Instance.GetString("UI_Goal_Expired");
                    StructureController.Instance.PushErrorMessage(errorMessage, false);
                }
                // Present the alert
                GameObject logBook = StructureController.Instance.GetScreen(ScreenLogbook.screenName);
                // Alerts are refreshed after both a claim and an expiry error; nothing is
                // refreshed when GetScreen returns null.
                if(logBook != null)
                {
                    ScreenLogbook screen = logBook.GetComponentInChildren<ScreenLogbook>();
                    screen.UpdateAlerts();
                }
                break;
            }
        }
    }

    private void Item_OnDownUIItem(tk2dUIItem uiItem)
    {
        // Highlight is added on press and removed on release by the matching handler below.
        UIShader.Enable(uiItem.gameObject);
    }
    private void Item_OnUpUIItem(tk2dUIItem uiItem)
    {
        UIShader.Disable(uiItem.gameObject);
    }
}

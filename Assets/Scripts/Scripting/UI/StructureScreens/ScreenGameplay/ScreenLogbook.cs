/*
 * Makes the logbook screen behave as a tab bar over a set of sub-screens. Enable hooks press,
 * release and click handlers onto each assigned button, calls BuildingManager.DestroyNewBuilding,
 * pushes the battle log sub-screen and greys out its tab. Each tab click pops the current
 * sub-screen, restores the old tab, records the new choice in selectedOption, greys that tab and
 * pushes the matching sub-screen by name. The selectedOption field is the state shared between the
 * click handlers and EnableSelectedButton. Disable unhooks the handlers and restores the selected
 * tab, while UpdateAlerts shows or hides badges for unclaimed achievements and goals.
 */
using UnityEngine;

public class ScreenLogbook : StructureScreen
{
    public static string screenName = "ScreenLogBook";

    /// <summary>
    /// Any of these buttons may be left unassigned, because InitialiseEvents, FinaliseEvents and
    /// EnableSelectedButton check each one for null and skip it.
    /// </summary>
    public GameObject   btnExit;
    public GameObject   btnBattleLog;
    public GameObject   btnAchievments;
    public GameObject   btnGoals;
    public GameObject   btnActiveBoosts;
    public GameObject   btnSettings;

    /// <summary>
    /// These are badge objects that UpdateAlerts shows or hides; a null badge is ignored.
    /// </summary>
    public GameObject   achievementAlert;
    public GameObject   goalAlert;

    private enum logOptions {BattleLog, Achievements, Goals, ActiveBoosts, Settings}
    /// <summary>
    /// This records which tab is currently greyed and unclickable, so EnableSelectedButton knows
    /// which button to restore before the selection changes.
    /// </summary>
    private logOptions selectedOption;

    ///Buttons functions.
    private void InitialiseEvents ()
    {
        // Materials are cached before any handler can switch shaders. Handlers are added with +=,
        // so every Enable must be matched by a Disable, or a second subscription would make one
        // click run its handler twice.
        if (btnExit != null)
        {
            UIShader.CacheMaterials(btnExit);
            tk2dUIItem buttonInfo = btnExit.GetComponent<tk2dUIItem>();
            buttonInfo.OnUpUIItem += Item_OnUpUIItem;
            buttonInfo.OnDownUIItem += Item_OnDownUIItem;
            buttonInfo.OnClick += btnExit_OnClick;
        }

        if ( btnBattleLog != null )
        {
            UIShader.CacheMaterials(btnBattleLog);
            tk2dUIItem buttonInfo = btnBattleLog.GetComponent <tk2dUIItem>();
            buttonInfo.OnUpUIItem += Item_OnUpUIItem;
            buttonInfo.OnDownUIItem += Item_OnDownUIItem;
            buttonInfo.OnClick += btnBattleLog_onClick;
        }

        if ( btnAchievments != null )
        {
            UIShader.CacheMaterials(btnAchievments);
            tk2dUIItem buttonInfo = btnAchievments.GetComponent <tk2dUIItem>();
            buttonInfo.OnUpUIItem += Item_OnUpUIItem;
            buttonInfo.OnDownUIItem += Item_OnDownUIItem;
            buttonInfo.OnClick += btnAchievements_onClick;
        }

        if ( btnGoals != null )
        {
            UIShader.CacheMaterials(btnGoals);
            tk2dUIItem buttonInfo = btnGoals.GetComponent <tk2dUIItem>();
            buttonInfo.OnUpUIItem += Item_OnUpUIItem;
            buttonInfo.OnDownUIItem += Item_OnDownUIItem;
            buttonInfo.OnClick += btnGoals_onClick;
        }

        if ( btnActiveBoosts != null )
        {
            UIShader.CacheMaterials(btnActiveBoosts);
            tk2dUIItem buttonInfo = btnActiveBoosts.GetComponent <tk2dUIItem>();
            buttonInfo.OnUpUIItem += Item_OnUpUIItem;
            buttonInfo.OnDownUIItem += Item_OnDownUIItem;
            buttonInfo.OnClick += btnActiveBoosts_onClick;
        }
        
        if ( btnSettings != null )
        {
            UIShader.CacheMaterials(btnSettings);
            tk2dUIItem buttonInfo = btnSettings.GetComponent <tk2dUIItem>();
            buttonInfo.OnUpUIItem += Item_OnUpUIItem;
            buttonInfo.OnDownUIItem += Item_OnDownUIItem;
            buttonInfo.OnClick += btnSettings_onClick;
        }

        // Refreshing here means the badges match the managers' state each time the screen opens.
        UpdateAlerts();
    }

    public void UpdateAlerts ()
    {
        // If a badge or its manager singleton is missing, the badge keeps its current active
        // state.
        if (achievementAlert != null)
        {
            AchievementManager achievementManager = AchievementManager.Instance;
            if (achievementManager != null)
            {
                //check to see if there are any achievements available
                bool achievementAvailable = false;
                // The scan stops at the first achievement that is complete but unrewarded. An
                // empty progress collection leaves the flag false and hides the badge.
                foreach (var item in achievementManager.achievementProgress)
                {
                    if (achievementManager.IsCompleteAndUnrewarded(item.Key))
                    {
                        achievementAvailable = true;
                        break;
                    }
                }
                achievementAlert.SetActive(achievementAvailable);
            }
        }

        if (goalAlert != null)
        {
            GoalManager goalManager = GoalManager.Instance;
            if (goalManager != null)
            {
                //check to see if there are any goals available
                bool goalAvailable = goalManager.AreAnyCompleteAndUnrewarded();
                goalAlert.SetActive(goalAvailable);
            }
        }
    }
        
    private void FinaliseEvents ()
    {
        // This removes exactly the handlers InitialiseEvents added. Removing a delegate that was
        // never added does nothing, so the order of these blocks does not matter.
        if ( btnAchievments != null )
        {
            tk2dUIItem buttonInfo = btnAchievments.GetComponent <tk2dUIItem>();
            buttonInfo.OnUpUIItem -= Item_OnUpUIItem;
            buttonInfo.OnDownUIItem -= Item_OnDownUIItem;
            buttonInfo.OnClick -= btnAchievements_onClick;
        }

        if (btnExit != null)
        {
            tk2dUIItem buttonInfo = btnExit.GetComponent<tk2dUIItem>();
            buttonInfo.OnUpUIItem -= Item_OnUpUIItem;
            buttonInfo.OnDownUIItem -= Item_OnDownUIItem;
            buttonInfo.OnClick -= btnExit_OnClick;
        }

        if ( btnBattleLog != null )
        {
            tk2dUIItem buttonInfo = btnBattleLog.GetComponent <tk2dUIItem>();
            buttonInfo.OnUpUIItem -= Item_OnUpUIItem;
            buttonInfo.OnDownUIItem -= Item_OnDownUIItem;
            buttonInfo.OnClick -= btnBattleLog_onClick;
        }

        if ( btnGoals != null )
        {
            tk2dUIItem buttonInfo = btnGoals.GetComponent <tk2dUIItem>();
            buttonInfo.OnUpUIItem -= Item_OnUpUIItem;
            buttonInfo.OnDownUIItem -= Item_OnDownUIItem;
            buttonInfo.OnClick -= btnGoals_onClick;
        }

        if ( btnActiveBoosts != null )
        {
            tk2dUIItem buttonInfo = btnActiveBoosts.GetComponent <tk2dUIItem>();
            buttonInfo.OnUpUIItem -= Item_OnUpUIItem;
            buttonInfo.OnDownUIItem -= Item_OnDownUIItem;
            buttonInfo.OnClick -= btnActiveBoosts_onClick;
        }

        if ( btnSettings != null )
        {
            tk2dUIItem buttonInfo = btnSettings.GetComponent <tk2dUIItem>();
            buttonInfo.OnUpUIItem -= Item_OnUpUIItem;
            buttonInfo.OnDownUIItem -= Item_OnDownUIItem;
            buttonInfo.OnClick -= btnSettings_onClick;
    
        }
    }

    /// Overridden Screen Controller functions
    public override void Enable ()
    {
        InitialiseEvents();
        
        // The new building is cleared before the first sub-screen is pushed.
        BuildingManager.Instance.DestroyNewBuilding();

        //default to battle log
        selectedOption = logOptions.BattleLog;
        // selectedOption is set just before this, so EnableSelectedButton(false) greys the battle
        // log tab. The pushed sub-screen is the one the first tab click or Exit will pop.
        StructureController.Instance.PushScreen("ScreenBattleLog");
        EnableSelectedButton(false);
    }

    public override void Disable ()
    {
        FinaliseEvents();
        // Without this, the tab would stay greyed with its collider off. Enable resets
        // selectedOption to BattleLog, so a different tab left disabled would never be restored.
        EnableSelectedButton(true);
    }

    #region Animate Buttons

    private void Item_OnDownUIItem(tk2dUIItem uiItem)
    {

        // A greyed tab gets the brightened monochrome shader so it stays grey while pressed; any
        // other button is plainly brightened.
        if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/Monochrome"))
        {
            UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
        }
        else
        {
            UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
        }
    }

    private void Item_OnUpUIItem(tk2dUIItem uiItem)
    {

        // This undoes Item_OnDownUIItem: a greyed button returns to Monochrome, and other buttons
        // drop the Brighten shader.
        if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/BrightenMonochrome"))
        {
            UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
        }
        else
        {
            UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
        }
    }
    #endregion

    public void btnExit_OnClick()
    {
        // The sub-screen is popped first and the logbook itself second, since both were pushed and
        // sit on the controller's stacks.
        AudioManager.Instance.PlayOnceOff (AudioManager.Sounds.Click);
        StructureController.Instance.PopScreen();
        StructureController.Instance.PopFullScreen();
    }

    /// <summary>
    /// Passing false greys the selected tab with Monochrome and disables its BoxCollider so it
    /// can't be clicked again; passing true reverses this. The IsActiveShader checks keep repeated
    /// calls from stacking shaders, and an unassigned button is left alone.
    /// </summary>
    private void EnableSelectedButton(bool enable)
    {
        GameObject currentButton = null;
        switch (selectedOption)
        {
            case logOptions.BattleLog:
                if ( btnBattleLog != null )
                {
                    currentButton = btnBattleLog;
                }
                break;
            case logOptions.Achievements:
                if ( btnAchievments != null )
                {
                    currentButton = btnAchievments;
                }
                break;
            case logOptions.Goals:
                if ( btnGoals != null )
                {
                    currentButton = btnGoals;
                }
                break;
            case logOptions.ActiveBoosts:
                if ( btnActiveBoosts != null )
                {
                    currentButton = btnActiveBoosts;
                }
                break;
            case logOptions.Settings:
                if ( btnSettings != null )
                {
                    currentButton = btnSettings;
                }
                break;
        }

        // The implicit Unity bool conversion also treats a destroyed button as absent.
        if (currentButton)
        {
            if (enable && UIShader.IsActiveShader(currentButton, "Torus/Monochrome"))
            {
                UIShader.Disable(currentButton, "Torus/Monochrome");
            }
            if (!enable && !UIShader.IsActiveShader(currentButton, "Torus/Monochrome"))
            {
                UIShader.Enable(currentButton, "Torus/Monochrome");
            }

            BoxCollider buttonCollider = currentButton.GetComponent<BoxCollider>();

            if (buttonCollider)
            {
                buttonCollider.enabled = enable;
            }
        }
    }


    public void btnBattleLog_onClick() 
    {
        // The order matters here. The old sub-screen is popped and the old tab is restored while
        // selectedOption still names it, and only then does the selection move. For example, going
        // from Goals to BattleLog re-enables btnGoals, then greys btnBattleLog and pushes
        // ScreenBattleLog.
        StructureController.Instance.PopScreen();
        AudioManager.Instance.PlayOnceOff (AudioManager.Sounds.Click);
        EnableSelectedButton(true);
        selectedOption = logOptions.BattleLog;
        EnableSelectedButton(false);
        StructureController.Instance.PushScreen("ScreenBattleLog");
    }

    public void btnAchievements_onClick() 
    {
        // This follows the same pop, restore, select, grey and push order as btnBattleLog_onClick,
        // targeting ScreenAchievements.
        StructureController.Instance.PopScreen();
        AudioManager.Instance.PlayOnceOff (AudioManager.Sounds.Click);
        EnableSelectedButton(true);
        selectedOption = logOptions.Achievements;
        EnableSelectedButton(false);
        StructureController.Instance.PushScreen("ScreenAchievements");
    }

    public void btnGoals_onClick() 
    {
        // This uses the same sequence, with the goals tab and ScreenGoals.
        StructureController.Instance.PopScreen();
        AudioManager.Instance.PlayOnceOff (AudioManager.Sounds.Click);
        EnableSelectedButton(true);
        selectedOption = logOptions.Goals;
        EnableSelectedButton(false);
        StructureController.Instance.PushScreen("ScreenGoals");
    }

    public void btnActiveBoosts_onClick() 
    {
        // This uses the same sequence, with the boosts tab and ScreenActiveBoosts.
        StructureController.Instance.PopScreen();
        AudioManager.Instance.PlayOnceOff (AudioManager.Sounds.Click);
        EnableSelectedButton(true);
        selectedOption = logOptions.ActiveBoosts;
        EnableSelectedButton(false);
        StructureController.Instance.PushScreen("ScreenActiveBoosts");
    }

    public void btnSettings_onClick()
    {
        // This uses the same sequence, with the settings tab and ScreenSettings, which is reached
        // from here as a sub-screen of the logbook.
        StructureController.Instance.PopScreen();
        AudioManager.Instance.PlayOnceOff (AudioManager.Sounds.Click);
        EnableSelectedButton(true);
        selectedOption = logOptions.Settings;
        EnableSelectedButton(false);
        StructureController.Instance.PushScreen("ScreenSettings");
    }
}

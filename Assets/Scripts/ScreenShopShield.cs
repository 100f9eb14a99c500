/*
 * Runs the shield shop screen: Enable fills in each shield's cost label and subscribes to the
 * button events, and Disable removes those subscriptions again. A press records the pointer
 * position, and Update marks the press as a drag once the pointer moves away. A release that is
 * not a drag either hides an open info panel or opens the ore confirmation screen for the chosen
 * shield. When the purchase is confirmed, the callback checks the ore again, sends the purchase to
 * the server, extends the player's shield time, takes the ore, and updates the HUD, achievements,
 * goals and analytics.
 */
using UnityEngine;
using System;

public class ScreenShopShield : StructureScreen
{
    public static string screenName = "ScreenShopShield";

    // Buttons
    public GameObject btnExit;
    public GameObject btnBack;
    /// <summary>
    /// The array index picks both the cost, gameData.shieldCosts[i], and the shield length: 0 gives
    /// 12 hours, 1 gives 24, 2 gives 48 and 3 gives 168, so the order here must match the cost
    /// table.
    /// </summary>
    public GameObject[] shields;

    /// <summary>
    /// Together with movedCursor, this lets a press that turns into a drag be told apart from a
    /// tap.
    /// </summary>
    Vector3 onDownPosition = Vector3.zero;
    bool movedCursor = false;

    /// <summary>
    /// Update is called every frame, if the MonoBehaviour is enabled.
    /// </summary>
	public void Update ()
    {
        // Once the pointer is more than 5 pixels from where it was pressed, the flag stays set
        // until the next press, so a drag is not taken as a purchase tap.
        if (!movedCursor && Vector3.Distance(Input.mousePosition, onDownPosition) > 5f)
        {
            movedCursor = true;
        }
    }

    /// <summary>
    /// Exit and Back react to OnClick, while the shield items react to OnReleaseUIItem so that the
    /// drag check can run first.
    /// </summary>
    void InitialiseEvents()
    {
        // Subscribe to button events
        btnExit.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnClick += new System.Action(BtnExit_OnClick);

        btnBack.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnBack.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnBack.GetComponent<tk2dUIItem>().OnClick += new System.Action(BtnBack_OnClick);

        for(int i = 0; i < shields.Length; i++)
        {
            shields[i].GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
            shields[i].GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
            shields[i].GetComponent<tk2dUIItem>().OnReleaseUIItem += new System.Action<tk2dUIItem>(Item_OnReleaseUIItem);

            // Find the shop button component
            UIShopButton uiShopButton = shields[i].GetComponent<UIShopButton>();
            if(uiShopButton)
            {
                uiShopButton.Enable();
            }
        }
    }

    /// <summary>
    /// Removing a new delegate works because C# compares delegates by target and method, so each of
    /// these lines cancels the matching line in InitialiseEvents.
    /// </summary>
    void FinaliseEvents()
    {
        // Unsubscribe from button events
        btnExit.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnClick -= new System.Action(BtnExit_OnClick);

        btnBack.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnBack.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnBack.GetComponent<tk2dUIItem>().OnClick -= new System.Action(BtnBack_OnClick);

        for (int i = 0; i < shields.Length; i++)
        {
            // Find the shop button component
            UIShopButton uiShopButton = shields[i].GetComponent<UIShopButton>();
            if (uiShopButton)
            {
                uiShopButton.Disable();
            }

            shields[i].GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
            shields[i].GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
            shields[i].GetComponent<tk2dUIItem>().OnReleaseUIItem -= new System.Action<tk2dUIItem>(Item_OnReleaseUIItem);
        }
    }

    /// <summary>
    /// Labels are refreshed before events are subscribed, so the costs and their colours match the
    /// player's ore before any input is handled.
    /// </summary>
    public override void Enable()
    {
        // Setup any gui element data that may have changed from the last time the screen was popped
        InitialiseElements();
        // Setup our event subscriptions
        InitialiseEvents();
    }

    public override void Disable()
    {
        // End our event subscription
        FinaliseEvents();
    }
    
    /// <summary>
    /// For each shield, this looks through the children of its "PurchasePanel" and handles only the
    /// one named "Cost"; a shield with no such panel would make trans null.
    /// </summary>
    void InitialiseElements()
    {
        GameData gameData = GameSystems.Instance.gameData;

        for(int i = 0; i < shields.Length; i++)
        {
            if (shields[i] != null)
            {
                PlayerData playerData = GameSystems.Instance.playerData;

                Transform trans = shields[i].transform.FindChild("PurchasePanel");
                for (int j = 0; j < trans.childCount; j++)
                {
                    GameObject child = trans.GetChild(j).gameObject;
                    switch (child.name)
                    {
                        case "Cost":
                            tk2dTextMesh tm = child.GetComponent<tk2dTextMesh>();

                            // Format the cost value
                            tm.text = string.Format("{0:#,0}", gameData.shieldCosts[i]);
                            // For example, with 900 ore and a cost of 1,000 the label turns red;
                            // an exact match stays white.
                            if (playerData.ore < gameData.shieldCosts[i])
                            {
                                tm.color = Color.red;
                            }
                            else
                            {
                                tm.color = Color.white;
                            }

                            tm.Commit();
                            break;
                    }
                }
            }
        }
    }

    void BtnExit_OnClick()
    {
        // This closes the whole screen stack rather than only this screen, unlike Back.
        StructureController.Instance.PopToHUD();

        AudioManager audio = AudioManager.Instance;
        audio.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
    }

    void BtnBack_OnClick()
    {
        AudioManager audio = AudioManager.Instance;
        audio.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
        audio.PlayOnceOff(AudioManager.Sounds.Back, Vector3.zero);

        // Pop this screen
        StructureController.Instance.PopScreen();
    }

    /// <summary>
    /// Each new press clears the drag flag, and UIShader highlights the item until Item_OnUpUIItem
    /// removes the highlight.
    /// </summary>
    void Item_OnDownUIItem(tk2dUIItem uiItem)
    {
        onDownPosition = Input.mousePosition;
        movedCursor = false;

        UIShader.Enable(uiItem.gameObject);
    }

    void Item_OnUpUIItem(tk2dUIItem uiItem)
    {
        // Invoke the event
        UIShader.Disable(uiItem.gameObject);
    }

    /// <summary>
    /// A release after a drag is ignored without sound, so scrolling over an item neither opens the
    /// confirm screen nor hides the info panel.
    /// </summary>
    void Item_OnReleaseUIItem(tk2dUIItem uiItem)
    {
        // Did we move the cursor
        if (movedCursor)
        {
            return;
        }

        AudioManager audio = AudioManager.Instance;
        audio.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

        UIShopButton uiShopButton = uiItem.GetComponent<UIShopButton>();
        // When the item's info panel is open, the release only closes it, and no purchase starts.
        if(uiShopButton && uiShopButton.InfoPanelVisible)
        {
            // Hide the panel
            uiShopButton.HideInfoPanel();
        }
        else
        {
            for (int i = 0; i < shields.Length; i++)
            {
                GameObject shield = shields[i];
                // The released item is matched to the array by its object, and that index decides
                // the duration and the cost.
                if (shield != null && shield == uiItem.gameObject)
                {
                    // Attempt to purchase
                    GameSystems gameSystems = GameSystems.Instance;
                    GameData gameData = gameSystems.gameData;

                    int time = 0;
                    switch (i)
                    {
                        case 0:
                            time = 12;
                            break;
                        case 1:
                            time = 24;
                            break;
                        case 2:
                            time = 48;
                            break;
                        case 3:
                            time = 168; // 7 days
                            break;
                    }

                    // This is reached for any index of 4 or more, when the array has more entries
                    // than there are defined durations.
                    if (time == 0)
                    {
                        FSDebug.Log("Failed: Invalid shield time");
                        return;
                    }

                    // Push the confirm
                    StructureController.Instance.PushScreen(ScreenConfirmOre.screenName);

                    // Retrieve the screen object
                    GameObject go = StructureController.Instance.GetCurrentScreen();

                    // Retrrieve the script component
                    ScreenConfirmOre confirmScreen = go.GetComponent<ScreenConfirmOre>();
                    confirmScreen.InitialiseElements("PURCHASE SHIELD", "Are you sure you wish to purchase " + LocalisationManager.Instance.GetString(uiShopButton.shopButtonTitleStringID) + "?", gameData.shieldCosts[i], new ScreenConfirmOre.OnConfirmCallback(PurchaseShieldCallback));

                    // PurchaseShieldCallback reads this field, so it records which shield the
                    // confirm screen refers to.
                    purchaseShieldId = i;

                    // Exit
                    return;
                }
            }

            // This is reached when the released item matches no entry in the shields array.
            FSDebug.Log("Failed: Unknown shield item");
        }
    }

    int purchaseShieldId = 0;
    void PurchaseShieldCallback()
    {
        GameSystems gameSystems = GameSystems.Instance;
        GameData gameData = gameSystems.gameData;
        PlayerData playerData = gameSystems.playerData;
        StructureController structureController = StructureController.Instance;

        // Check if we can afford the purchase
        if (playerData.ore < gameData.shieldCosts[purchaseShieldId])
        {
            // Pop back to the hub screen
            structureController.PopToHUD();

            // Not enough ore.
            structureController.PushScreen(ScreenConfirmEnterShop.screenName);
        }
        else
        {
            // calculate the shield hours
            int time = 0;
            // This repeats the index-to-hours mapping in Item_OnReleaseUIItem, so the two must be
            // changed together.
            switch (purchaseShieldId)
            {
                case 0:
                    time = 12;
                    break;
                case 1:
                    time = 24;
                    break;
                case 2:
                    time = 48;
                    break;
                case 3:
                    time = 168; // 7 days
                    break;
            }
            
            // Let the server know we purchased a shield
            Web web = new Web();
            // The server request runs as a coroutine on GameSystems, and the local data below is
            // updated at once without waiting for it.
            gameSystems.StartCoroutine(web.BuyShield(time));

            // Update the local data
            if (playerData.shieldTime > gameSystems.GetCurrentTime())
            {
                // No updates, simply add the shield time
                playerData.shieldTime += Mathf.RoundToInt(time * 60 * 60);
            }
            else
            {
                // Shield is not active, use current time plus the added time
                playerData.shieldTime = gameSystems.GetCurrentTime() + Mathf.RoundToInt(time * 60 * 60);
            }

            // The ore is taken only after the affordability check above, so it cannot go below
            // zero here.
            playerData.ore -= gameData.shieldCosts[purchaseShieldId];
            gameSystems.uiHud.ActivateShieldUpdate();
            gameSystems.uiHud.Refresh();

            // Pop back to the hub screen
            StructureController.Instance.PopToHUD();

            // The whole remaining shield is counted, not only the part just bought: 30 hours left
            // plus 12 bought gives 151200 seconds, which is 42 hours, with integer division
            // dropping any part hour.
            int shieldRemain = playerData.shieldTime - gameSystems.GetCurrentTime();
            int hourRemain = shieldRemain / 60 / 60;
            AchievementManager.Instance.IncrementAchievementMax("ACH_MISC3", hourRemain);
            GoalManager.Instance.IncrementGoal("GOALD_ORE4", 1);
            
            FSDebug.Log("Success: Purchased " + time + " hours of shield");

            string itemN = "Protection " + time + "hr";
            int coin = gameData.shieldCosts[purchaseShieldId];
            // The event records the duration in hours, a label such as "Protection 12hr", the user
            // ID and the ore cost.
            BusinessAnalyticsManager.Instance.SendVirtualItemEvent("purchase", time, itemN, GameSystems.Instance.GetUserIdString() + " shield shop", 0, 0, coin);

        }
    }
}

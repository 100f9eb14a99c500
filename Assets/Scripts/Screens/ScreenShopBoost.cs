/*
 * Runs the permanent-boost shop screen. Enable greys out owned boosts, fills each cost label, and
 * subscribes the button handlers; Disable removes those same handlers, so the two calls should
 * come in pairs. Pressing an item records the cursor position and highlights the item. Update
 * flags any drag, so a release that follows a drag does not count as a tap. A tapped, unowned
 * boost opens a confirmation screen and stores its index in purchaseBoostId, and the confirm
 * callback later charges ore for that index and marks the boost owned.
 */
using UnityEngine;
using System;

public class ScreenShopBoost : StructureScreen
{
    public static string screenName = "ScreenShopBoost";

    public GameObject btnExit;
    public GameObject btnBack;

    /// <summary>
    /// Index i lines up with playerData.aBoosts[i] and gameData.permaBoostCosts[i], so the
    /// inspector order has to match the data order.
    /// </summary>
    public GameObject[] boosts;

    /// <summary>
    /// Cursor position captured on press and compared against the current position in Update.
    /// </summary>
    private Vector3 onDownPosition = Vector3.zero;
    /// <summary>
    /// Reset to false on each press and set once the cursor travels past 5 units;
    /// Item_OnReleaseUIItem then ignores the release.
    /// </summary>
    private bool movedCursor = false;
    /// <summary>
    /// Written when the confirmation opens and read back by PurchaseBoostCallback, which takes no
    /// arguments.
    /// </summary>
    private int purchaseBoostId = 0;

    public void Update()
    {
        // Once set, the flag stays set until the next press, so moving back to the start point
        // does not re-arm the tap. Example: a press at (100,100) followed by a move to (106,100)
        // gives distance 6 > 5, which sets the flag.
        if(movedCursor == false)
        {
            if(Vector3.Distance(Input.mousePosition, onDownPosition) > 5.0f)
            {
                movedCursor = true;
            }
        }
    }

    public override void Enable()
    {
        // Runs on every enable, so ownership and affordability reflect the current ore.
        InitialiseElements();
        InitialiseEvents();
    }

    public override void Disable()
    {
        FinaliseEvents();
    }

    private void InitialiseElements()
    {
        GameSystems gameSystems = GameSystems.Instance;
        GameData gameData = gameSystems.gameData;
        PlayerData playerData = gameSystems.playerData;

        // Needs aBoosts and permaBoostCosts to have at least boosts.Length entries.
        for(int i = 0; i < boosts.Length; ++i)
        {
            // Cache materials
            UIShader.CacheMaterials(boosts[i]);

            // Toggle based on playerdata value
            if(playerData.aBoosts[i])
            {
                // Owned boosts are drawn in monochrome.
                UIShader.Enable(boosts[i], "Torus/Monochrome");
            }
            else
            {
                UIShader.Disable(boosts[i], "Torus/Monochrome");
            }
             
            // Every boost needs a "PurchasePanel" child; a null result would throw on childCount.
            Transform purchasePanel = boosts[i].transform.FindChild("PurchasePanel");

            int children = purchasePanel.childCount;
            for(int u = 0; u < children; ++u)
            {
                GameObject childGo = purchasePanel.GetChild(u).gameObject;

                // Only the child named "Cost" is touched; other children keep their state.
                switch(childGo.name)
                {
                    case "Cost":
                        tk2dTextMesh textMesh = childGo.GetComponent<tk2dTextMesh>();

                        int cost = gameData.permaBoostCosts[i];
                        // "{0:#,0}" groups thousands, so 12500 becomes "12,500" and 0 stays "0".
                        textMesh.text = string.Format("{0:#,0}", cost);

                        // Red text if we can't afford it
                        if (playerData.aBoosts[i] == false && playerData.ore < cost)
                        {
                            textMesh.color = Color.red;
                        }
                        else
                        {
                            textMesh.color = Color.white;
                        }

                        // The tk2d text mesh needs Commit before the new text and colour are
                        // shown.
                        textMesh.Commit();
                    break;
                }
            }
        }
    }

    private void InitialiseEvents()
    {
        // Each += here is matched by a -= in FinaliseEvents. The delegates match there because
        // they wrap the same method on the same instance. Enabling twice without Disable in
        // between would make every handler fire twice.
        btnExit.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnClick += new System.Action(BtnExit_OnClick);

        btnBack.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnBack.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnBack.GetComponent<tk2dUIItem>().OnClick += new System.Action(BtnBack_OnClick);

        // Boosts listen to OnReleaseUIItem instead of OnClick, so a release can be rejected when
        // movedCursor is set.
        for(int i = 0; i < boosts.Length; ++i)
        {
            boosts[i].GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
            boosts[i].GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
            boosts[i].GetComponent<tk2dUIItem>().OnReleaseUIItem += new System.Action<tk2dUIItem>(Item_OnReleaseUIItem);

            // UIShopButton is optional here and is enabled only when present.
            UIShopButton uiShopButton = boosts[i].GetComponent<UIShopButton>();
            if (uiShopButton)
            {
                uiShopButton.Enable();
            }
        }
    }

    private void FinaliseEvents()
    {
        btnExit.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnClick -= new System.Action(BtnExit_OnClick);

        btnBack.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnBack.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnBack.GetComponent<tk2dUIItem>().OnClick -= new System.Action(BtnBack_OnClick);

        for (int i = 0; i < boosts.Length; ++i)
        {
            UIShopButton uiShopButton = boosts[i].GetComponent<UIShopButton>();
            if(uiShopButton)
            {
                uiShopButton.Disable();
            }

            boosts[i].GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
            boosts[i].GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
            boosts[i].GetComponent<tk2dUIItem>().OnReleaseUIItem -= new System.Action<tk2dUIItem>(Item_OnReleaseUIItem);
        }
    }

    private void BtnExit_OnClick()
    {
        // PopToHUD unwinds to the HUD, whereas the back button pops just this one screen.
        StructureController.Instance.PopToHUD();

        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
    }

    private void BtnBack_OnClick()
    {
        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Back, Vector3.zero);

        StructureController.Instance.PopScreen();
    }

    private void Item_OnDownUIItem(tk2dUIItem uiItem)
    {
        onDownPosition = Input.mousePosition;
        movedCursor = false;

        // Linear search for the pressed item. An i of boosts.Length means the exit or back button.
        int i = 0;
        while(i < boosts.Length)
        {
            if(uiItem.gameObject == boosts[i])
            {
                break;
            }

            ++i;
        }

        if(i < boosts.Length)
        {
            // Owned boosts get the monochrome brighten variant, so they stay grey while
            // highlighted.
            if (!GameSystems.Instance.playerData.aBoosts[i])
            {
                UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
            }
            else
            {
                UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
            }
        }
        else
        {
            UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
        }
            
    }

    private void Item_OnUpUIItem(tk2dUIItem uiItem)
    {
        int i = 0;
        while (i < boosts.Length)
        {
            if (uiItem.gameObject == boosts[i])
            {
                break;
            }

            ++i;
        }

        if (i < boosts.Length)
        {
            // Undoes whichever highlight Item_OnDownUIItem applied, using the same ownership
            // check.
            if (!GameSystems.Instance.playerData.aBoosts[i])
            {
                UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
            }
            else
            {
                // Swapping BrightenMonochrome back to plain Monochrome keeps an owned boost greyed
                // after release.
                UIShader.Disable(uiItem.gameObject, "Torus/BrightenMonochrome");
                UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
            }
        }
        else
        {
            UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
        }
    }

    private void Item_OnReleaseUIItem(tk2dUIItem uiItem)
    {
        // Abort if we moved the cursor
        if(movedCursor)
        {
            return;
        }

        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

        // If we clicked on the button to show more info, do that instead
        UIShopButton uiShopButton = uiItem.GetComponent<UIShopButton>();
        // When the item's info panel is open, this release only closes it and starts no purchase.
        if (uiShopButton && uiShopButton.InfoPanelVisible)
        {
            uiShopButton.HideInfoPanel();
            return;
        }

        for (int i = 0; i < boosts.Length; ++i)
        {
            GameObject item = boosts[i];

            if (item != null)
            {
                if (item == uiItem.gameObject)
                {
                    // Check we don't already have this boost
                    PlayerData playerData = GameSystems.Instance.playerData;
                    // Owned boosts show an error instead of the confirmation.
                    if (playerData.aBoosts[i])
                    {
                        StructureController.Instance.PushErrorMessage(LocalisationManager.Instance.GetString("AlreadyPurchasedBoost"), false);
                        return;
                    }

                    // Show the confirmation
                    StructureController.Instance.PushScreen(ScreenConfirmOre.screenName);
                    // The pushed confirmation becomes the current screen, which is why its
                    // component can be fetched right after the push.
                    GameObject goOreScreen = StructureController.Instance.GetCurrentScreen();
                    ScreenConfirmOre screenConfirmOre = goOreScreen.GetComponent<ScreenConfirmOre>();
                    // The title comes from the uiShopButton found above, so the released boost
                    // needs a UIShopButton. PurchaseBoostCallback runs only if the player
                    // confirms.
                    screenConfirmOre.InitialiseElements("PURCHASE BOOST", "Are you sure you wish to purchase " + LocalisationManager.Instance.GetString(uiShopButton.shopButtonTitleStringID) + "?", GameSystems.Instance.gameData.permaBoostCosts[i], new ScreenConfirmOre.OnConfirmCallback(PurchaseBoostCallback));

                    purchaseBoostId = i;

                    return;
                }
            }
        }

		// Reached only when the released item is not in boosts.
		FSDebug.Log("Failed: Unknown boost item");
    }

    private void PurchaseBoostCallback()
    {
        GameSystems gs = GameSystems.Instance;
        PlayerData playerData = gs.playerData;
        GameData gameData = gs.gameData;

        StructureController structureController = StructureController.Instance;

        // Cost is checked again at confirm time. Not enough ore returns to the HUD and opens
        // ScreenConfirmEnterShop.
        if(playerData.ore < gameData.permaBoostCosts[purchaseBoostId])
        {
            structureController.PopToHUD();
            structureController.PushScreen(ScreenConfirmEnterShop.screenName);
        }
        else
        {
            // Successful purchase !
            Web web = new Web();
            // The BuyBoost coroutine is hosted on GameSystems. The local state below changes
            // immediately, without waiting for the coroutine.
            GameSystems.Instance.StartCoroutine(web.BuyBoost(purchaseBoostId));

            playerData.aBoosts[purchaseBoostId] = true;
            // Example: 5000 ore with a cost of 1200 leaves 3800.
            playerData.ore -= gameData.permaBoostCosts[purchaseBoostId];          

            structureController.PopToHUD();

            // Refreshes the HUD so it shows the reduced ore.
            GameSystems.Instance.uiHud.Refresh();
            GoalManager.Instance.IncrementGoal("GOALD_ORE4", 1);

            FSDebug.Log("Success: Purchased boost #" + purchaseBoostId);

            //
            // Send analytics
            string itemName = string.Empty;
            int currencyAmount = gameData.permaBoostCosts[purchaseBoostId];
            // Needs the purchased boost to carry a UIShopButton for its localised title.
            UIShopButton uiShopButton = boosts[purchaseBoostId].GetComponent<UIShopButton>();
            itemName = LocalisationManager.Instance.GetString(uiShopButton.shopButtonTitleStringID);

            BusinessAnalyticsManager.Instance.SendVirtualItemEvent(
                "purchase",
                1,
                itemName,
                GameSystems.Instance.GetUserIdString() + " boost shop",
                0, 0,
                currencyAmount);
        }
    }

    /// <summary>
    /// Returns boosts.Length when the object is not a boost, so callers must compare against Length
    /// rather than -1.
    /// </summary>
    public int GetBoostItemIndex(GameObject goShopItem)
    {
        int i = 0;
        while (i < boosts.Length)
        {
            if (goShopItem == boosts[i])
            {
                break;
            }

            ++i;
        }

        return i;
    }

    public int GetBoostItemCost(GameObject goShopItem)
    {
        int i = GetBoostItemIndex(goShopItem);
        // Any index below Length is a real boost; anything else reports -1 as the cost.
        if (i < boosts.Length)
        {
            return GameSystems.Instance.gameData.permaBoostCosts[i];
        }

        return -1;
    }
}

/*
 * Runs the alien-ore shop screen: it shows a sale banner and a store price on each item, wires
 * press and release handlers to the buttons, and starts an in-app purchase when an item is tapped
 * without dragging. Enable subscribes to UI and store callbacks and Disable unsubscribes from
 * them. A tap records the press position, Update marks the gesture as a drag once the cursor moves
 * far enough, and release only buys if no drag happened. The purchasing flag blocks a second
 * request until the store's success or failure callback clears it. On success the product id picks
 * an ore amount from the game data, which is consumed, sent to the server and added to the player.
 */
using UnityEngine;
using System;
using System.Globalization;

public class ScreenShopAlienOre : StructureScreen
{
    public static string screenName = "ScreenShopAlienOre";

    public GameObject btnExit;
    public GameObject btnBack;

    /// <summary>
    /// The order of this array matters: item i reads its sale flag from shopOreData[1 + i] and its
    /// price from GetProductCost(i), and each item's GameObject name plus "m" forms the product id
    /// it buys.
    /// </summary>
    public GameObject[] items;

    /// <summary>
    /// Reset to zero on each success, so a product id that no case matches grants nothing.
    /// </summary>
    private int alienOreReward = 0;
    private Vector3 onDownPosition = Vector3.zero;
    /// <summary>
    /// Starts false but is set true after each handled release, so a release without a fresh press
    /// cannot buy again.
    /// </summary>
    private bool movedCursor = false;
    /// <summary>
    /// Set when a purchase request starts and cleared by either store callback.
    /// </summary>
    private bool purchasing = false;

    /// <summary>
    /// Marks the gesture as a drag once the cursor is more than 5 pixels from where the last press
    /// began, for example a press at (100,100) and a cursor now at (104,104), about 5.7 pixels
    /// away.
    /// </summary>
    public void Update()
    {
        if(movedCursor == false)
        {
            if(Vector3.Distance(Input.mousePosition, onDownPosition) > 5.0f)
            {
                movedCursor = true;
            }
        }
    }

    /// <summary>
    /// Events are wired before the elements are filled in, and the monochrome step is empty.
    /// </summary>
    public override void Enable()
    {
        InitialiseEvents();
        InitialiseElements();

        InitialiseMonochrome();
    }

    public override void Disable()
    {
        FinaliseEvents();
    }

    private void InitialiseMonochrome()
    {
    }

    private void InitialiseElements()
    {
        // Sale banners and prices
        GameData gameData = GameSystems.Instance.gameData;

        for (int i = 0; i < items.Length; ++i)
        {
            // The offset is 1 because the first items entry pairs with shopOreData[1], so
            // shopOreData[0] is not shown by this screen.
            Transform panel = items[i].transform.FindChild("PurchasePanel");

            // get sale from game system
            panel.FindChild("SaleBanner").gameObject.SetActive(gameData.shopOreData[1 + i].onSale);

            // get price from store
            IAPManager iapManager = IAPManager.Instance;

            // text mesh
            tk2dTextMesh textMesh = panel.FindChild("Text").gameObject.GetComponent<tk2dTextMesh>();
            // The price text is only set when the Text child has a tk2dTextMesh, and Commit is
            // needed for the new text to show.
            if (textMesh)
            {
                // use price for text
                textMesh.text = iapManager.GetProductCost(i);
                textMesh.Commit();
            }
        }
    }

    /// <summary>
    /// Each item gets press, lift and release handlers, and its UIShopButton, when present, is
    /// enabled as well.
    /// </summary>
    private void InitialiseEvents()
    {
        // Exit & Back
        btnExit.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnExit.GetComponent<tk2dUIItem>().OnClick += new System.Action(BtnExit_OnClick);

        btnBack.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
        btnBack.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
        btnBack.GetComponent<tk2dUIItem>().OnClick += new System.Action(BtnBack_OnClick);

        // Ore
        foreach (GameObject item in items)
        {
            item.GetComponent<tk2dUIItem>().OnDownUIItem += new System.Action<tk2dUIItem>(Item_OnDownUIItem);
            item.GetComponent<tk2dUIItem>().OnUpUIItem += new System.Action<tk2dUIItem>(Item_OnUpUIItem);
            item.GetComponent<tk2dUIItem>().OnReleaseUIItem += new System.Action<tk2dUIItem>(Item_OnReleaseUIItem);

            UIShopButton uiShopButton = item.GetComponent<UIShopButton>();
            if (uiShopButton)
            {
                uiShopButton.Enable();
            }
        }

        // Google Play
        IAPManager.Instance.AddPurchaseSucceededCallback(new System.Action<GooglePurchase>(PurchaseSucceededEvent));
        // These store callbacks are removed again in FinaliseEvents.
        IAPManager.Instance.AddPurchaseFailedCallback(new System.Action<string>(PurchaseFailedEvent));
    }

    /// <summary>
    /// Undoes the subscriptions made in InitialiseEvents and disables each item's UIShopButton.
    /// </summary>
    private void FinaliseEvents()
    {
        // Exit & Back

        btnExit.GetComponent<tk2dUIItem>().OnClick -= new System.Action(BtnExit_OnClick);

        btnBack.GetComponent<tk2dUIItem>().OnClick -= new System.Action(BtnBack_OnClick);

        // Ore
        foreach (GameObject item in items)
        {
            UIShopButton uiShopButton = item.GetComponent<UIShopButton>();
            if (uiShopButton)
            {
                uiShopButton.Disable();
            }

            item.GetComponent<tk2dUIItem>().OnDownUIItem -= new System.Action<tk2dUIItem>(Item_OnDownUIItem);
            item.GetComponent<tk2dUIItem>().OnUpUIItem -= new System.Action<tk2dUIItem>(Item_OnUpUIItem);
            item.GetComponent<tk2dUIItem>().OnReleaseUIItem -= new System.Action<tk2dUIItem>(Item_OnReleaseUIItem);
        }

        // Google Play
        IAPManager.Instance.RemovePurchaseSucceededCallback(new System.Action<GooglePurchase>(PurchaseSucceededEvent));
        IAPManager.Instance.RemovePurchaseFailedCallback(new System.Action<string>(PurchaseFailedEvent));
    }

    private void BtnExit_OnClick()
    {
        StructureController.Instance.PopToHUD();

        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
    }

    private void BtnBack_OnClick()
    {
        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Back, Vector3.zero);

        StructureController.Instance.PopScreen();
    }

    /// <summary>
    /// Stores the press position and clears the drag flag for Update, then brightens the pressed
    /// item.
    /// </summary>
    private void Item_OnDownUIItem(tk2dUIItem uiItem)
    {
        onDownPosition = Input.mousePosition;
        movedCursor = false;

        UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
    }

    private void Item_OnUpUIItem(tk2dUIItem uiItem)
    {
        UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
    }

    /// <summary>
    /// A release after a drag does nothing apart from removing the shader. While an item's info
    /// panel is open, a tap closes the panel and does not buy anything.
    /// </summary>
    private void Item_OnReleaseUIItem(tk2dUIItem uiItem)
    {
        if (movedCursor == false)
        {
            AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);

            // If we clicked on the button to show more info, do that instead
            UIShopButton uiShopButton = uiItem.GetComponent<UIShopButton>();
            if (uiShopButton && uiShopButton.InfoPanelVisible)
            {
                uiShopButton.HideInfoPanel();
            }
            else if (purchasing == false)
            {
                // Purchasing needs to occur only once per click
                purchasing = true;

                // Google is going to suspend our game when we make the purchase so don't allow reloading of the game when it resumes
                GameSystems.Instance.allowReload = false;

                // An item named "alienore_003" requests "alienore_003m", which the success handler
                // maps to BarrelOfOre.
                IAPManager.Instance.PurchaseProduct(uiItem.gameObject.name + "m");
            }

            movedCursor = true;
        }

        // Runs on every release, including drags, so the brighten effect never stays on.
        UIShader.Disable(uiItem.gameObject);
    }

    private void BusinessAnalyticsPurchaseOre(string purchaseId)
    {
        string userId = string.Empty;

        // Convert '£2.99' to 2.99
        string price = IAPManager.Instance.GetProductCost(purchaseId) ?? string.Empty;
        // Removes everything except digits, dots and commas, so "£2.99" becomes "2.99".
        string number = System.Text.RegularExpressions.Regex.Replace(price, @"[^0-9.,]", string.Empty);
        double parsed;
        // The number is parsed with the current culture, and if parsing fails the cost sent is 0.
        float cost = double.TryParse(number, NumberStyles.Number, CultureInfo.CurrentCulture, out parsed) ? (float)parsed : 0.0f;

        BusinessAnalyticsManager.Instance.SendRealCurrencyMonetizationEvent(
            1,
            purchaseId,
            GameSystems.Instance.GetUserIdString() + "ore shop",
            cost);
    }

    /// <summary>
    /// Handles a completed store purchase for any of the five ore products.
    /// </summary>
    private void PurchaseSucceededEvent(GooglePurchase purchase)
    {
        //
        // As per Google Play's instructions, we need to send a 
        // consumption request to Google Play so that they can enable 
        // all purchases (product Ids) to be available for purchase again
        //
        GameSystems gs = GameSystems.Instance;
        GameData gameData = gs.gameData;

        string productId = purchase.productId;
        // Clears the purchasing flag first so the shop accepts taps again.
        alienOreReward = 0;
        purchasing = false;

        // Maps each product id to the amount of the matching entry in shopOreData.
        switch (productId)
        {
            case "alienore_002m":
                alienOreReward = gameData.shopOreData[(int)GameData.OreAmounts.BucketOfOre].amount;
                break;

            case "alienore_003m":
                alienOreReward = gameData.shopOreData[(int)GameData.OreAmounts.BarrelOfOre].amount;
                break;

            case "alienore_004m":
                alienOreReward = gameData.shopOreData[(int)GameData.OreAmounts.CrateOfOre].amount;
                break;

            case "alienore_005m":
                alienOreReward = gameData.shopOreData[(int)GameData.OreAmounts.ContainerOfOre].amount;
                break;

            case "alienore_006m":
                alienOreReward = gameData.shopOreData[(int)GameData.OreAmounts.TruckloadOfOre].amount;
                break;
        }

        // The product is consumed so it can be bought again, and this happens even when no case
        // matched.
        GoogleIAB.consumeProduct(purchase.productId);
        FSDebug.Log(string.Format("Purchase Succeeded: Gained {0} alien ore!", alienOreReward));

        Web web = new Web();
        // The server is told about the order with its id and token, while the local ore total
        // below goes up right away without waiting for the coroutine to finish.
        gs.StartCoroutine(web.BuyOre(alienOreReward, purchase.productId, purchase.orderId, purchase.purchaseToken));

        gs.playerData.ore += alienOreReward;
        gs.uiHud.Refresh();

        StructureController.Instance.PopToHUD();

        // We've finished the purchase so allow reloading of the game
        gs.allowReload = true;

        // Analytics runs last and looks up the price again by product id.
        BusinessAnalyticsPurchaseOre(productId);
    }

    /// <summary>
    /// Clears the purchasing flag and allows reloads again so the player can retry. Only a log
    /// entry is written and no ore is granted.
    /// </summary>
    private void PurchaseFailedEvent(string error)
    {
        purchasing = false;
        GameSystems.Instance.allowReload = true;

        FSDebug.Log("Purchase Failed: " + error);
    }
}

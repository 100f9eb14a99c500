/*
 * Runs the shop full screen. Enable reads the tutorial state, adds a "no deals" text entry to the
 * scrollable content, hooks press handlers onto the exit button and each item, sets their shader
 * look, and shows the sale banner if any shop ore entry is on sale. Disable removes the hooks and
 * destroys the created entries, so each Enable needs a Disable before the next one or handlers are
 * added twice. A press records the cursor position, Update flags movement past 5 pixels, and a
 * release opens the item's screen only if the cursor stayed put, so scroll drags are not taps.
 */
using UnityEngine;
using System.Collections.Generic;

public class ScreenShop : StructureScreen
{
	/// <summary>
	/// Pairs a display price string with a numeric sortPrice; SaleItemCompare orders items by
	/// sortPrice alone.
	/// </summary>
	public struct SaleItem
	{
		public string title;
		public string price;
        public float sortPrice;
	}
	
	public static string screenName = "ScreenShop";
	/* START PRAGMARK: GameObjects */
	public GameObject btnExit;
    public GameObject[] items;
    public GameObject uiScrollableContent;
    public GameObject alienOreDealPrefab;
    public GameObject noDealsTextPrefab;
    public GameObject saleBanner;
	/* END PRAGMARK: GameObjects */

    /* START PRAGMARK: Variables */
	private List<SaleItem> saleItems;
	/// <summary>
	/// Holds every GameObject that InitialiseDeals creates so FinaliseDeals can destroy them; it is
	/// null between Disable and the next Enable.
	/// </summary>
	private List<GameObject> deals;
    /// <summary>
    /// Written by the down handler, compared against in Update, and the release handler checks
    /// movedCursor before acting.
    /// </summary>
    private Vector3 onDownPosition;
    private bool movedCursor = false;
    public bool bTutorialMode { get; set; }
    /* END PRAGMARK: Variables */

    /* START PRAGMARK: Unity Functions */
    /* END PRAGMARK: Unity Functions */

    /* START PRAGMARK: Public Functions */
    public override void Enable()
    {
        // Read once per Enable, so a tutorial change while the screen is open takes effect only on
        // the next Enable.
        bTutorialMode = Singleton<GameSystems>.Instance.IsInTutorialMode();

		// Check if the prefabs are null
		if(alienOreDealPrefab != null && noDealsTextPrefab != null)
		{
			InitialiseDeals();
		}
        InitialiseEvents();
        InitialiseUiItemShaderState();

		BuildingManager.Instance.DestroyNewBuilding();

		// Pop up new banner
        GameData gameData = Singleton<GameSystems>.Instance.gameData;
		bool saleActive = false;

		// Stops at the first entry on sale; an empty array leaves the banner hidden.
		for(int i = 0, iLength=gameData.shopOreData.Length; i < iLength; i++)
        {
			if(gameData.shopOreData[i].onSale)
            {
				saleActive = true;
				break;
			}
		}

		saleBanner.SetActive(saleActive);
    }

    public override void Disable()
    {
        FinaliseEvents();
        if (alienOreDealPrefab != null && noDealsTextPrefab != null)
        {
            FinaliseDeals();
        }
    }

    public void Update()
    {
        // Distances are in screen pixels. Pressing at (100,100) and moving to (103,104) gives
        // exactly 5, still a tap, but (104,104) gives about 5.66 and marks a move.
        if (!movedCursor && Vector3.Distance(Input.mousePosition, onDownPosition) > 5.0f)
        {
            movedCursor = true;
        }
    }
    /* END PRAGMARK: Public Functions */
    
    /* START PRAGMARK: Private Functions */
    private void InitialiseEvents()
    {
        // The exit button uses OnClick rather than release, so its action is not gated by
        // movedCursor.
        btnExit.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
        btnExit.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
        btnExit.GetComponent<tk2dUIItem>().OnClick += BtnExit_OnClick;

        foreach (GameObject item in items)
        {
            item.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
            item.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
            item.GetComponent<tk2dUIItem>().OnReleaseUIItem += Item_OnReleaseUIItem;
        }
    }

    /// <summary>
    /// Must mirror InitialiseEvents handler for handler so no subscription survives the screen
    /// closing.
    /// </summary>
    private void FinaliseEvents()
    {
        btnExit.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
        btnExit.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
        btnExit.GetComponent<tk2dUIItem>().OnClick -= BtnExit_OnClick;

        foreach (GameObject item in items)
        {
            item.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
            item.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
            item.GetComponent<tk2dUIItem>().OnReleaseUIItem -= Item_OnReleaseUIItem;
        }
    }

    private void InitialiseDeals()
    {
		deals = new List<GameObject>();

        GameObject noDeals = GameObject.Instantiate(noDealsTextPrefab) as GameObject;
        noDeals.transform.parent = uiScrollableContent.transform;
        // The later localPosition assignment replaces this, leaving the text at the prefab's own
        // offset within the content.
        noDeals.transform.position = uiScrollableContent.transform.position;
        noDeals.transform.localPosition = noDealsTextPrefab.transform.localPosition;

        deals.Add(noDeals);

        BoxCollider container = uiScrollableContent.GetComponent<BoxCollider>();
        BoxCollider perspective = uiScrollableContent.transform.parent.gameObject.GetComponent<BoxCollider>();

        // Sizes the content collider to the parent window's collider, then RefreshWindow runs so
        // the window picks up the new size.
        container.size = perspective.size;
        uiScrollableContent.transform.parent.gameObject.GetComponent<UIScrollableWindow>().RefreshWindow();
    }

    private void FinaliseDeals()
    {
		if( deals != null)
		{
			foreach(GameObject deal in deals)
			{
				GameObject.Destroy(deal);
			}
			
			deals.Clear();
			deals.TrimExcess();
			deals = null;
		}
    }

    private void InitialiseUiItemShaderState()
    {
        // In tutorial mode only "ScreenShopBuilding" keeps full colour; every other item and the
        // exit button go monochrome.
        if (bTutorialMode)
        {
            foreach (GameObject item in items)
            {
                if (item.name == "ScreenShopBuilding")
                {
                    UIShader.Disable(item);

                }
                else
                {
                    UIShader.Enable(item, "Torus/Monochrome");
                }
            }

            UIShader.Enable(btnExit, "Torus/Monochrome");
        }
        else
        {
            foreach (GameObject item in items)
            {
                UIShader.Disable(item);
            }

            UIShader.Disable(btnExit);
        }
    }

    private int SkuSort(GoogleSkuInfo x, GoogleSkuInfo y)
	{
		// Drops the first character before parsing, so "$0.99" compares as 0.99.
		float priceX = float.Parse(x.price.Substring(1));
		float priceY = float.Parse(y.price.Substring(1));
		
		return priceX.CompareTo(priceY);
	}
	
	private int SaleItemCompare(SaleItem x, SaleItem y)
	{
		return x.sortPrice.CompareTo(y.sortPrice);
	}
	
	private void BtnExit_OnClick()
    {
        // During the tutorial the click only plays the sound and the screen stays open.
        if(!bTutorialMode)
        {
		    StructureController.Instance.PopFullScreen();
        }

        AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
	}

    private void Item_OnDownUIItem(tk2dUIItem uiItem)
    {
        onDownPosition = Input.mousePosition;
        movedCursor = false;

        // Brightens the pressed item, keeping non-building items monochrome during the tutorial.
        if (bTutorialMode)
        {
            if (uiItem.gameObject.name == "ScreenShopBuilding")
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
        // Returns the item to the same look InitialiseUiItemShaderState gave it.
        if (bTutorialMode)
        {
            if (uiItem.gameObject.name == "ScreenShopBuilding")
            {
                UIShader.Disable(uiItem.gameObject);
            }
            else
            {
                UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
            }
        }
        else
        {
            UIShader.Disable(uiItem.gameObject);
        }
    }

    private void Item_OnReleaseUIItem(tk2dUIItem uiItem)
    {
        if (!movedCursor)
        {
            if (bTutorialMode)
            {
                if (uiItem.gameObject.name == "ScreenShopBuilding")
                {
                    // The item's GameObject name doubles as the name of the screen to push.
                    StructureController.Instance.PushFullScreen(uiItem.gameObject.name);
                }
            }
            else
            {
                StructureController.Instance.PushFullScreen(uiItem.gameObject.name);
            }
            
            AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
            AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Next, Vector3.zero);

            // Blocks a second push from the same press until the next down handler resets the
            // flag.
            movedCursor = true;
        }
    }
    /* END PRAGMARK: Private Functions */
}

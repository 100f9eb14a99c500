/*
 * Wraps the Google in-app billing plugin in one persistent object. Enabling it initialises
 * billing, queries inventory for a fixed list of product ids and subscribes to the inventory
 * results. A successful query stores the purchases and a price-sorted sku list, which the getters
 * read, and consumes each owned purchase. Callers subscribe to purchase outcomes through the add
 * and remove methods. Disabling the object unsubscribes and unbinds the service.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class IAPManager : MonoBehaviour
{
	public List<GooglePurchase> purchases;
	public List<GoogleSkuInfo> skus;

	public static IAPManager Instance { get; set; }

	public void PurchaseProduct (string sku)
	{
		GoogleIAB.purchaseProduct (sku);
	}

	public void GetProductData()
	{
		string[] productIds = new string[] {"alienore_002m", "alienore_003m", "alienore_004m", "alienore_005m", "alienore_006m"};
		GoogleIAB.queryInventory( productIds );
	}

	public void AddPurchaseSucceededCallback (Action<GooglePurchase> callback)
	{
		GoogleIABManager.purchaseSucceededEvent += callback;
	}

	public void RemovePurchaseSucceededCallback (Action<GooglePurchase> callback)
	{
		GoogleIABManager.purchaseSucceededEvent -= callback;
	}

	public void AddPurchaseFailedCallback (Action<string> callback)
	{
		GoogleIABManager.purchaseFailedEvent += callback;
	}

	public void RemovePurchaseFailedCallback (Action<string> callback)
	{
		GoogleIABManager.purchaseFailedEvent -= callback;
	}

	void Awake ()
	{
		DontDestroyOnLoad (this);
		// Instance points at the latest object to run Awake, and DontDestroyOnLoad keeps that
		// object across scene loads.
		Instance = this;
	}

	void OnEnable ()
	{
		string key = "YOUR_GOOGLE_PLAY_LICENSE_KEY";
		GoogleIAB.init( key );
		GetProductData ();
		InitialiseEvents ();
	}

	void OnDisable ()
	{
		FinaliseEvents ();
		GoogleIAB.unbindService ();
	}

	#region Events

	void InitialiseEvents ()
	{
		GoogleIABManager.queryInventorySucceededEvent += queryInventorySucceededEvent;
		GoogleIABManager.queryInventoryFailedEvent += queryInventoryFailedEvent;
	}

	void FinaliseEvents ()
	{
		GoogleIABManager.queryInventorySucceededEvent -= queryInventorySucceededEvent;
		GoogleIABManager.queryInventoryFailedEvent -= queryInventoryFailedEvent;
	}

	void queryInventorySucceededEvent(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus)
	{
		FSDebug.Log(string.Format("queryInventorySucceededEvent. total purchases: {0}, total skus: {1}", purchases.Count, skus.Count));
		this.purchases = purchases;
		this.skus = skus;
		// Sorts in ascending order of price, so index 0 is the cheapest sku.
		this.skus.Sort (SkuSort);

		foreach(var purchase in purchases)
		{
			// Consuming each owned product lets it be bought again.
			GoogleIAB.consumeProduct(purchase.productId);	
		}
	}


	void queryInventoryFailedEvent( string error )
	{
		FSDebug.Log("queryInventoryFailedEvent: " + error);
	}

	private int SkuSort( GoogleSkuInfo x, GoogleSkuInfo y )
	{
		// Drops the first character and parses the rest, so "$1.99" becomes 1.99.
		float valX = float.Parse(x.price.Substring(1));
		float valY = float.Parse(y.price.Substring(1));

		return valX.CompareTo (valY);
	}
	#endregion

	public string GetProductName(int i)
	{
		// Indexes follow the price-sorted list, which stays null until an inventory query
		// succeeds.
		return skus [i].title;
	}

	public string GetProductCost(int i)
	{
		return skus [i].price;
	}

	public string GetProductCost(string productId)
	{
		// Returns an empty string when no skus are loaded or when no title equals the argument.
		if (skus != null && skus.Count > 0) 
		{
			foreach(GoogleSkuInfo sku in skus)
			{
				if(sku.title == productId)
					return sku.price;
			}
		}

		return string.Empty;
	}
}

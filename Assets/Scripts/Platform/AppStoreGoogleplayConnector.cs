/*
 * Connects the game's app-store layer to Google Play for in-app billing, push notifications and
 * Play Games achievements. Initialise reads its options, attaches the billing event handlers and
 * starts billing. The billing-supported event calls LoadProducts, and the inventory result fills
 * mProducts sorted by price, consumes purchases still owned and sets Initialized. A purchase made
 * through PurchaseProduct arrives in PurchaseSucceededCallback, which matches it to shop ore data
 * and builds an AppStorePurchase from the product at that index. It then consumes the product and
 * forwards the purchase to AppStoreManager, while push registration runs once from FixedUpdate
 * after the manager is initialized.
 */
using UnityEngine;
using System.Collections.Generic;

using GooglePlayGames;
using GooglePlayGames.BasicApi;


using UnityEngine.SocialPlatforms;
using GooglePlayGames.BasicApi.SavedGame;

public class AppStoreGoogleplayConnector : AppStoreSocialConnector
{
	/// <summary>
	/// SKU details from the last inventory query, sorted ascending by price; every index-based
	/// getter reads from it, so an index stays valid only until the next query replaces the list.
	/// </summary>
	protected List<GoogleSkuInfo> mProducts = new List<GoogleSkuInfo>();
	protected string mIAPKey = string.Empty;
	protected string mProjectId = string.Empty;

	public AppStoreGoogleplayConnector () : base()
	{
	}

	public override string GetName()
	{
		return "googleplay";
	}

	public override int GetOrdinal()
	{
		return 2;
	}

	public override string GetPushToken()
	{
		FSDebug.Log ("AppStoreGoogleplayConnector::GetPushToken()");

		// Asks the plugin only while no token is cached and it reports registration; the
		// registered callback set up in FixedUpdate also fills mPushToken.
		if (mPushToken.Equals (string.Empty) && Googleplay.IsRegistered ())
		{
			mPushToken = Googleplay.GetRegistrationId ();
		}

		return mPushToken;
	}

	#region Public 
	public override void Initialise(params object[] options)
	{
		mNativeCurrencySymbol = string.Empty;
		mProducts = new List<GoogleSkuInfo> ();

		// Options are positional: the achievement dictionary, the billing key, then the push
		// project ids as a comma-separated string that FixedUpdate splits.
		mAchievementDictionary = (Dictionary<string, string>)options [0];
		mIAPKey = (string)options[1];
		mProjectId = (string)options[2];

		// Disable detaches this same set of handlers, so any handler added here must also be
		// removed there, or a second Initialise would attach it twice.
		GoogleIABManager.billingNotSupportedEvent += BillingNotSupportedCallback;
		GoogleIABManager.billingSupportedEvent += BillingSupportedCallback;
		GoogleIABManager.consumePurchaseFailedEvent += ConsumePurchaseFailedCallback;
		GoogleIABManager.consumePurchaseSucceededEvent += ConsumePurchaseSucceededCallback;
		GoogleIABManager.queryInventorySucceededEvent += QueryInventorySucceededCallback;
        GoogleIABManager.queryInventoryFailedEvent += QueryInventoryFailedCallback;
		GoogleIABManager.purchaseSucceededEvent += PurchaseSucceededCallback;
		GoogleIABManager.purchaseFailedEvent += PurchaseFailedCallback;
		GoogleIABManager.purchaseCompleteAwaitingVerificationEvent += PurchaseCompleteAwaitingVerificationCallback;

		GoogleIAB.init (mIAPKey);
		GoogleIAB.setAutoVerifySignatures (true);
		FSDebug.Log ("AppStoreGoogleplayConnector::Initialize " +
		             mIAPKey + " " + mProjectId);

		PlayGamesPlatform.Activate();
	}

	private void BillingNotSupportedCallback(string error)
	{
		FSDebug.Log ("AppStoreGoogleplayConnector::BillingNotSupportedCallback() error=" + error);
		// Initialized is still set so start-up does not wait on billing; with mBillingSupported
		// false, CanMakePayments returns false.
		mBillingSupported = false;
		Initialized = true;
	}

	private void BillingSupportedCallback()
	{
		FSDebug.Log ("AppStoreGoogleplayConnector::BillingSupportedCallback()");
		mBillingSupported = true;
		// Initialized is not set on this path; it becomes true only in the inventory success or
		// failure callback.
		LoadProducts ();
	}

	private void ConsumePurchaseFailedCallback(string error)
	{
		FSDebug.Log ("AppStoreGoogleplayConnector::ConsumePurchaseFailedCallback() error=" + error);
	}

	private void ConsumePurchaseSucceededCallback(GooglePurchase purchase)
	{
		FSDebug.Log ("AppStoreGoogleplayConnector::ConsumePurchaseSucceededCallback()");
	}
	#endregion

	#region System
	public override void Awake ()
	{
		// Initialized stays false from here until a billing-not-supported or inventory callback
		// sets it.
		Initialized = false;
		GoogleIAB.GoogleIAB_Start ();
	}

	public override void FixedUpdate ()
	{
       
        // mPushInitialized makes this setup run only once, on the first fixed update after
        // AppStoreManager reports itself initialized.
        if (AppStoreManager.Instance.Initialized && !mPushInitialized)
        {
            Googleplay.Initialize ();
			Googleplay.ClearAllNotifications ();
			Googleplay.SetErrorCallback ( (errorId) => {
				FSDebug.Log ("Googleplay Error:" + errorId);
			} );
			Googleplay.SetMessageCallback ( (Dictionary<string,object> table) => {
				string messageString = string.Empty;
				foreach( string key in table.Keys)
				{
					messageString = messageString + key + "=" + table[key] + System.Environment.NewLine;
				}
				FSDebug.Log ("Googleplay Message:" + System.Environment.NewLine + messageString);
				// The toast shows the message's title and alert values on two lines.
				Googleplay.ShowToast (table["title"] + System.Environment.NewLine + table["alert"]);
			} );
			Googleplay.SetRegisteredCallback ( (token) => {
				FSDebug.Log ("Googleplay Registered:" + token);
				mPushToken = token;
			} );
			Googleplay.SetUnregisteredCallback ( (token) => {
				FSDebug.Log ("Googleplay Unregistered:" + token);
				mPushToken = string.Empty;
			} );
			Googleplay.SetDeleteMessagesCallback ( (total) => {
				FSDebug.Log ("Googleplay Delete Messages " + total);
			} );

			// For example, "123,456," gives {"123","456"}, because empty entries from stray commas
			// are dropped.
			string[] ids = mProjectId.Split(new char[]{','}, System.StringSplitOptions.RemoveEmptyEntries);

			Googleplay.Register (ids);

			mPushInitialized = true;
        }
	}

	public override void Disable ()
	{
		FSDebug.Log ("AppStoreGoogleplayConnector::Disable()");

		GoogleIABManager.billingNotSupportedEvent -= BillingNotSupportedCallback;
		GoogleIABManager.billingSupportedEvent -= BillingSupportedCallback;
		GoogleIABManager.consumePurchaseFailedEvent -= ConsumePurchaseFailedCallback;
		GoogleIABManager.consumePurchaseSucceededEvent -= ConsumePurchaseSucceededCallback;
		GoogleIABManager.purchaseCompleteAwaitingVerificationEvent -= PurchaseCompleteAwaitingVerificationCallback;
		GoogleIABManager.queryInventorySucceededEvent -= QueryInventorySucceededCallback;
        GoogleIABManager.queryInventoryFailedEvent -= QueryInventoryFailedCallback;
		GoogleIABManager.purchaseSucceededEvent -= PurchaseSucceededCallback;
		GoogleIABManager.purchaseFailedEvent -= PurchaseFailedCallback;
		GoogleIAB.unbindService ();
	}
	#endregion 

	#region Purchase
	public override bool CanMakePayments()
	{
		FSDebug.Log ("AppStoreGoogleplayConnector::CanMakePayments()");
		// Both conditions are needed: billing must be supported and the inventory query must have
		// returned at least one SKU.
		return mProducts.Count > 0 && mBillingSupported;
	}

	public override void PurchaseProduct(string purchaseId)
	{
		FSDebug.Log("AppStoreGoogleplayConnector::PurchaseProduct()" + purchaseId);
		GoogleIAB.purchaseProduct(purchaseId);
	}

	void PurchaseCompleteAwaitingVerificationCallback( string arg1, string arg2 )
	{
		FSDebug.Log("AppStoreGoogleplayConnector::PurchaseCompleteAwaitingVerificationCallback()" + arg1 + ":" + arg2);
	}

	void PurchaseSucceededCallback(GooglePurchase transaction)
	{
		FSDebug.Log("AppStoreGoogleplayConnector::PurchaseSucceededCallback()");

		List<GameData.OreData> ores = GameSystems.Instance.gameData.shopOreData;

		foreach (GameData.OreData ore in ores) 
		{
			// The match ignores case; a purchase whose product is missing from the shop ore data
			// or from mProducts is neither consumed nor reported.
			if (ore.identifier.ToLower().Equals (transaction.productId.ToLower()))
			{
				int index = this.GetProductIndex (transaction.productId);

				if (index > -1) 
				{
					AppStorePurchase appPurchase = new AppStorePurchase();

					appPurchase.AppStoreIdentifier = transaction.productId;
					appPurchase.CurrencyAmount = ore.amount;
					// Cost and currency come from the stored SKU at the matched index, not from
					// the transaction.
					appPurchase.LocalCost = GetProductCost (index);
					appPurchase.LocalCurrencyCode = GetProductCurrency (index);
					appPurchase.ReceiptData = transaction.originalJson;
					appPurchase.Signature = transaction.signature;

					AppStoreManager.Instance.Purchasing = false;

					// Consuming lets the same product be bought again; the consume result is only
					// logged by its callbacks.
					GoogleIAB.consumeProduct (transaction.productId);

					if( AppStoreManager.Instance.PurchaseSucceededCallback != null )
					{
						AppStoreManager.Instance.PurchaseSucceededCallback(appPurchase);
					}
				}
			}
		}
	}
	
	void PurchaseFailedCallback(string error, int response)
	{
		FSDebug.Log("AppStoreGoogleplayConnector::PurchaseFailedCallback()" + error);
		
		if( AppStoreManager.Instance.PurchaseFailedCallback != null )
		{
			AppStoreManager.Instance.PurchaseFailedCallback(error);
		}
	}

	#endregion 

	#region Products

	// Queries the store for the shop's products so their details can be shown to the user
	public override void LoadProducts()
	{
		FSDebug.Log("AppStoreGoogleplayConnector::LoadProducts()");

		List<GameData.OreData> ores = GameSystems.Instance.gameData.shopOreData;

		List<string> purchaseIdentifiers = new List<string> ();

		foreach (GameData.OreData ore in ores) 
		{
			purchaseIdentifiers.Add(ore.identifier);
		}

		GoogleIAB.queryInventory (purchaseIdentifiers.ToArray());
	}

	private void QueryInventorySucceededCallback(List<GooglePurchase> purchases, List<GoogleSkuInfo> skus)
	{
		FSDebug.Log( string.Format("AppStoreGoogleplayConnector::queryInventorySucceededEvent() total purchases: {0}, total skus: {1}", purchases.Count, skus.Count));

		// The store's list replaces any earlier one and is sorted by price, so index 0 is the
		// cheapest product.
		mProducts = skus;
		mProducts.Sort (SkuSort);

		// Purchases still owned at query time are consumed without being passed to
		// AppStoreManager, so nothing is reported for them here.
		foreach( GooglePurchase purchase in purchases)
		{
			GoogleIAB.consumeProduct( purchase.productId);
		}

		Initialized = true;
	}

    private void QueryInventoryFailedCallback(string error)
	{
		// Emptying the list makes CanMakePayments false, and the connector still counts as
		// initialized.
		mProducts = new List<GoogleSkuInfo> ();
		FSDebug.Log("AppStoreGoogleplayConnector::queryInventoryFailedEvent() " + error);
		Initialized = true;
	}

	private int SkuSort(GoogleSkuInfo x, GoogleSkuInfo y)
	{
		// Ascending by micro-units, for example 990000 sorts before 4990000.
		return x.priceAmountMicros.CompareTo( y.priceAmountMicros);	
	}

	public override string GetProductName(int i)
	{
		return mProducts[i].title;
	}

	public override string GetProductDescription(int i)
	{
		return mProducts[i].description;
	}

	// What currency symbol is used for the actual in-app ore to actual currency exchange on this device
	public override string GetProductCurrencySymbol(int i)
	{
		// Computed once from whichever index is asked first and then cached for all products. It
		// keeps only characters that are not letters, digits, '.', ',' or space, so "£20.00" gives
		// "£" and "US$ 4.99" gives "$". Initialise clears the cache.
		if( mNativeCurrencySymbol.Equals(string.Empty))
		{
			mNativeCurrencySymbol = string.Empty;
			char [] priceChars = mProducts[i].price.ToCharArray();
			
			foreach( char c in priceChars )
			{	
				if( !char.IsLetterOrDigit(c) && !c.Equals('.') && !c.Equals(',') && !c.Equals(' '))
				{
					mNativeCurrencySymbol += c;
				}
			}
		}

		return mNativeCurrencySymbol;
	}

	// This is the actual cost to purchase this ore amount in the native currency
	public override float GetProductCost(int i)
	{
		// Converts micro-units to whole units, for example 4990000 becomes 4.99.
		return (float)mProducts[i].priceAmountMicros / 1000000.0f;
	}

	// The currency code of the product's price
	// eg GBP, USD or EUR
	public override string GetProductCurrency(int i)
	{
		return mProducts[i].priceCurrencyCode;
	}

	// The store's formatted price string with the native currency symbol
	// eg. £20.00 or $20.00
	public override string GetProductFormattedCost(int i)
	{
		return mProducts[i].price;
	}

	// Given a productId string what is its index in the products list
	public override int GetProductIndex(string productId)
	{

		// A linear search that ignores case; it returns -1 when the list is null or empty or when
		// no SKU matches.
		if (mProducts != null && mProducts.Count > 0) 
		{
			for ( int i=0; i<mProducts.Count; ++i)
			{
				if( mProducts[i].productId.ToLower().Equals( productId.ToLower()))
				{
					return i;
				}
			}
		}

		return -1;
	}
	#endregion 

	/// <summary>
	/// The cast expects Social.Active to be the PlayGamesPlatform activated in Initialise; any
	/// other active platform makes it throw InvalidCastException.
	/// </summary>
	public override void Logout()
	{
		((PlayGamesPlatform)Social.Active).SignOut();
	}

	protected override void LoadAchievements()
	{
		mAchievements = new List<IAchievement>();
		
		// Iterates the dictionary's values, which are the ids passed to GetAchievement; the keys
		// are not used here, and ids the platform returns null for are skipped.
		foreach( string key in mAchievementDictionary.Values)
		{
			Achievement a = ((PlayGamesPlatform)Social.Active).GetAchievement(key);

			if( a != null )
			{
				PlayGamesAchievement p = (PlayGamesAchievement)((PlayGamesPlatform)Social.Active).CreateAchievement();

				// Incremental achievements get a fraction from 0 to 1, so 3 of 10 steps gives 0.3.
				// Otherwise an unlocked one gets 1.0, and a locked one keeps the new achievement's
				// default.
				if (a.TotalSteps > 0)
				{
					p.percentCompleted = (double)a.CurrentSteps / a.TotalSteps;
				}
				else if( a.IsUnlocked)
				{
					p.percentCompleted = 1.0;
				}

				p.id = a.Id;

				mAchievements.Add(p);
			}
		}

		// Once the list is rebuilt, a pending update request is turned into a sync in progress.
		if( mNeedToUpdateAchievements)
		{
			mIsSyncingAchievements = true;
			mNeedToUpdateAchievements = false;
		}
	}
}

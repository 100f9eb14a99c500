using System;
using UnityEngine;
using UnityEngine.SocialPlatforms;

/// <summary>
/// Forwards every call to the static Connector, which is only set between Awake and OnDestroy.
/// Calling any member outside that window, including the Initialized check in Update and
/// FixedUpdate, throws NullReferenceException.
/// </summary>
public class AppStoreManager : MonoBehaviour
{
	// Available auth statuses
	public enum AuthenticationStatus
	{
		NotYetAuthenticated,
		Failed,
		Succeeded,
	};

	// Callback methods to implement
	public delegate void SuccessCallback(AppStorePurchase purchase);
	public delegate void ErrorCallback(string error);
	public SuccessCallback PurchaseSucceededCallback; // Callback to handle successful purchases
	public SuccessCallback PurchaseRestoredCallback; // Callback to handle restored transactions
	public ErrorCallback PurchaseFailedCallback; // Callback to handle failed purchases

	// Core properties
	public static AppStoreManager Instance { get; set; }
	public static IAppStoreConnector Connector { get; set; }

	//Facebook
	public static AppStoreFacebookConnector Facebook { get; set; }

	// Purchase state
	public bool Purchasing { get; set; }

	// Initialise
	public void Initialise(params object[] options)
	{
		// Location is started before the connector initialises, so GetUser can fill the user's
		// locale once the service reports Running.
		Input.location.Start();
		Connector.Initialise(options);
	}

	// Awake
	public void Awake()
	{
		// Make this object persist
		DontDestroyOnLoad(this);

		// Only one instance is kept: a later Awake overwrites Instance and replaces the static
		// Connector and Facebook.
		Instance = this;

		// Set initial client-side purchase state
		Purchasing = false;

		// This is always the Google Play connector, whatever the platform.
		Connector = new AppStoreGoogleplayConnector();

		Facebook = new AppStoreFacebookConnector();
		Facebook.Awake();

		//init achievement
		Connector.Awake();
	}

	// FixedUpdate
	public void FixedUpdate()
	{
		if (Initialized)
			Connector.FixedUpdate();
	}

	// Update
	public void Update()
	{
		if (Initialized)
			Connector.Update();
	}

	// Destroy
	public void OnDestroy()
	{
		Connector = null;
		Instance = null;
	}

    public void OnDisable()
    {
        // Unity calls OnDisable before OnDestroy, so Connector is still set here.
        Connector.Disable();
    }

	// Get Name
	public string GetName()
	{
		return Connector.GetName();
	}

	// Get Ordinal
	public int GetOrdinal()
	{
		return Connector.GetOrdinal();
	}

	// Get Device Unique ID
	public string GetDeviceUniqueId()
	{
		return Connector.GetDeviceUniqueId();
	}

	// Get Unique ID
	public string GetUniqueId()
	{
		return Connector.GetUniqueId();
	}

	// Get User
	public AppStoreUser GetUser()
	{
		return Connector.GetUser();
	}

	// Get Push Token
	public string GetPushToken()
	{
		return Connector.GetPushToken();
	}

	// Can Make payments
	public bool CanMakePayments()
	{
		return Connector.CanMakePayments();
	}

	// Load store
	public void LoadProducts()
	{
		Connector.LoadProducts();
	}

	// Purchase a product
	public void PurchaseProduct(string productId)
	{
		// Purchasing stays true until one of the HandleTransaction callbacks clears it.
		Purchasing = true;
		Connector.PurchaseProduct(productId);
	}

	// Get Product Name
	public string GetProductName(int i)
	{
		return Connector.GetProductName(i);
	}

	// Get Product Description
	public string GetProductDescription(int i)
	{
		return Connector.GetProductDescription(i);
	}

	// Get Product Cost
	public float GetProductCost(int i)
	{
		return Connector.GetProductCost(i);
	}

	// Get Product Formatted Cost
	public string GetProductFormattedCost(int i)
	{
		return Connector.GetProductFormattedCost(i);
	}

	// Get Product Currency Symbol
	public string GetProductCurrencySymbol(int i)
	{
		return Connector.GetProductCurrencySymbol(i);
	}

	// Get Product Currency
	public string GetProductCurrency(int i)
	{
		return Connector.GetProductCurrency(i);
	}

	// Get Product Index
	public int GetProductIndex(string productId)
	{
		return Connector.GetProductIndex(productId);
	}

	// Initialised
	public bool Initialized
	{
		get { return Connector.Initialized; }
	}

	// Clean up transaction data (when transaction validted and items credited)
	public void ClearTransactionData()
	{
		// These are the same three keys DoesTransactionDataExist requires, so it returns false
		// afterwards. The other transaction_ keys written by SaveToPrefs are left in place.
		PlayerPrefs.DeleteKey("transaction_amount");
		PlayerPrefs.DeleteKey("transaction_receiptData");
		PlayerPrefs.DeleteKey("transaction_signature");
	}

	// Does unvalidated transaction data exist
	public bool DoesTransactionDataExist()
	{
		// All three keys must be present; a partial save counts as no data.
		if (PlayerPrefs.HasKey("transaction_amount") && PlayerPrefs.HasKey("transaction_receiptData") && PlayerPrefs.HasKey("transaction_signature"))
		{
			return true;
		}
		return false;
	}

    // Get current authenticationstatus
    public AuthenticationStatus GetAuthenticationStatus()
    {
		return Connector.GetAuthenticationStatus();
    }

	// Login
	// 
	public void Authenticate()
	{
		Connector.Authenticate();
	}

	// Achievements
	// 
	public bool IsAchievementComplete(string achievementID)
	{
		return Connector.IsAchievementComplete(achievementID);
	}

	public void SyncAllAchievements()
	{
		Connector.SyncAllAchievements();
	}

	public void IncrementAchievement(string key)
	{
		Connector.IncrementAchievement(key);
	}

	public void ShowAchievementUI()
	{
		Connector.ShowAchievementUI();
	}

	// Handle callbacks

	public void HandleRequestSuccess(string message)
	{
		// Do nothing, presently
	}

	public void HandleRequestFailed(string error)
	{
		// Do nothing, presently
	}

	/// <summary>
	/// These handlers only reset Purchasing. None of them invokes the Purchase callbacks.
	/// </summary>
	public void HandleTransactionSuccess(string message)
	{
		Purchasing = false;
	}

	public void HandleTransactionRestored(string message)
	{
		Purchasing = false;
	}

	public void HandleTransactionFailed(string error)
	{
		Purchasing = false;
	}
}

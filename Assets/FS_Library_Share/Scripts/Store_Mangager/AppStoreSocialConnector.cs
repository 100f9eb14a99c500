using System;
using System.Globalization;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.SocialPlatforms; 

/// <summary>
/// Holds the store-independent social and achievement logic on top of Social.Active. Store, push
/// and product handling are left to subclasses.
/// </summary>
public abstract class AppStoreSocialConnector : IAppStoreConnector
{
    protected bool mPushInitialized = false;
    protected bool mBillingSupported = false;

    // Local copy of achievement data from store
    protected List<IAchievement> mAchievements;

    // Authentication Status
    //
    protected AppStoreManager.AuthenticationStatus mAuthenticationStatus;

    protected string mPushToken = string.Empty;
    protected string mNativeCurrencySymbol = string.Empty;
    
    // Key is the achievement id created locally while it's value is the appStore's Id
    protected Dictionary<string, string> mAchievementDictionary; 
    
    // Some achievement operation ( like Sync All Achievements ) requires authentication and achievement data from the server , and will be handled indirectly
    // Boolean that indicates whether if the operation is being held off  ... 
    protected bool mIsSyncingAchievements = false;
    //Boolean that indicates whether if we need to update the achievement after authentication is finished
    protected bool mNeedToUpdateAchievements = false;

    // Device Unique Id
	public string GetDeviceUniqueId()
	{
		return SystemInfo.deviceUniqueIdentifier;
	}
	
    // Get Unique ID
    //
    public virtual string GetUniqueId()
    {
        // Returns empty rather than null before a user id is available.
        if (Social.Active.localUser.id!=null)
            return Social.Active.localUser.id;
        return string.Empty;
    }

    // Get Name
    // 
    public abstract string GetName();
    
    // Get Ordinals value
    // 
    public abstract int GetOrdinal();

    // Get User
    // 
    public virtual AppStoreUser GetUser()
    {
		// Null unless authentication has succeeded, even if Social.Active has a local user.
		if (GetAuthenticationStatus() == AppStoreManager.AuthenticationStatus.Succeeded)
		{
			AppStoreUser user = new AppStoreUser(GetOrdinal(), Social.Active.localUser);

			// Get location (if location services enabled and user has allowed it)
			// 
			if (Input.location.status == LocationServiceStatus.Running)
				user.locale = Input.location.lastData;

			return user;
		}

		return null;
	}

	// Get Push Token
	// 
	public abstract string GetPushToken();

	// Initialise
	// 
	public abstract void Initialise(params object[] options);

    // Awake
    public abstract void Awake();

	// Fixed Update
	// 
	public abstract void FixedUpdate();

    // 
    public abstract void Disable();

	// Initialised
	// 
	public bool Initialized
	{
		get;
		// Only subclasses set this; AppStoreManager skips Update and FixedUpdate until it is true.
		protected set;
	}

	// Update
	public virtual void Update()
	{
		// Needs AchievementManager.Instance to exist on every frame.
		AchievementManager manager = AchievementManager.Instance;

        // A deferred sync waits until both achievement data and progress have arrived. The flag is
        // then cleared even if SyncAllAchievements returned early because authentication had not
        // succeeded.
        if (mIsSyncingAchievements && manager.receivedAchievementDataFromServer && manager.receivedAchievementProgressDataFromServer)
        {
            SyncAllAchievements();
            mIsSyncingAchievements = false;
        }

        
	}
    #region Currency Methods
    /// <summary>
    /// Get curency symbol ( from the available currency in the phone's system ) from the currency ISO 4217 code ( obtained from identifying the store product )
    /// </summary>
    /// <param name="currencyCode"></param>
    /// <returns></returns>
    public static string GetCurrencySymbolFromCode(string currencyCode)
    {
        FSDebug.Log("GetCurrencySymbolFromCode(" + currencyCode + ")");

        CultureInfo[] cinfo = CultureInfo.GetCultures(CultureTypes.AllCultures);

        // Scans every culture and returns the first match. Where several regions share a currency,
        // the symbol comes from whichever culture is enumerated first.
        foreach (CultureInfo culture in cinfo)
        {
            try
            {
                var r = new RegionInfo(culture.LCID);
                // Comparison is case-insensitive. A null code throws here, is caught for every
                // culture, and so ends with an empty result.
                if (r.ISOCurrencySymbol.ToUpper().Equals(currencyCode.ToUpper()))
                {
                    FSDebug.Log("GetCurrencySymbolFromCode(" + currencyCode + ") = " + culture.NumberFormat.CurrencySymbol);
                    return culture.NumberFormat.CurrencySymbol;
                }
            }
            catch (Exception)
            {
                // some cultureinfo cannot be converted into regioninfo
            }
        }

        FSDebug.Log("GetCurrencySymbolFromCode(" + currencyCode + ") = NOTHING");

        return string.Empty;
    }

    /// <summary>
    /// Reduces a store price string to digits and a decimal point. "1,234.56" gives "1234.56",
    /// "12,99 €" gives "12.99", and "1,234,567" gives "1234567". Empty input, or input without
    /// digits, gives "". Null throws.
    /// </summary>
    public static string CleanUpPrice(string price)
    {
        string result = string.Empty;
        string delimiter = ".";

        bool decFlag = false;
        bool brackFlag = false;

        // First pass decides what a comma becomes. Any '.' drops all commas; one comma with no '.'
        // becomes '.'; two or more commas before any '.' are dropped.
        foreach (var c in price.ToCharArray())
        {
            if (c.Equals('.'))
            {
                delimiter = string.Empty;
                break;
            }

            if (c.Equals(','))
            {
                if (decFlag)
                {
                    delimiter = string.Empty;
                    break;
                }

                decFlag = true;
                delimiter = ".";
            }
        }

        foreach (var c in price.ToCharArray())
        {
            // Char.IsDigit also accepts non-Latin Unicode digits. Currency symbols, spaces and
            // other characters are discarded.
            if (Char.IsDigit(c) || (c.Equals('.')))
                result += c;
            else if (c.Equals(','))
                result += delimiter;
        }

        return result;
    }
    #endregion Currency Methods

    #region Social&Achievement Methods
    //Login Methods
    //
    // Get current authenticationstatus
    public AppStoreManager.AuthenticationStatus GetAuthenticationStatus()
    {
        return mAuthenticationStatus;
    }

    // Login
    // 
    public virtual void Authenticate()
    {
        // Retries after Failed and skips only once Succeeded. Calls made while a request is
        // pending each start another request, because the status does not change until the
        // callback.
        if (GetAuthenticationStatus() != AppStoreManager.AuthenticationStatus.Succeeded)
        {
            Social.Active.localUser.Authenticate((bool success) =>
            {
                if (success)
                {
                    mNeedToUpdateAchievements = true;
                    // LoadAchievements runs before the status becomes Succeeded. Anything it calls
                    // synchronously that checks the status, such as SyncAllAchievements or
                    // IncrementAchievement, returns without reporting.
                    LoadAchievements();
                    mAuthenticationStatus = AppStoreManager.AuthenticationStatus.Succeeded; ;
                }
                else
                {
                    mAuthenticationStatus = AppStoreManager.AuthenticationStatus.Failed; ;
                }

            });
        }
    }
  
    /// Look up for app store's achievment id which is identified by the achievement id created locally
    /// 
    /// <returns>The app store achievement identifier or empty if local achievement id isn't recognised</returns>
    /// <param name="achievementID">Achievement ID which is used in this project</param>
    protected string LookUpAppStoreAchievementId(string achievementID)
    {
        // Empty when the dictionary is not built yet or the id is unknown. Callers treat empty as
        // "no achievement".
        if (mAchievementDictionary != null && mAchievementDictionary.ContainsKey(achievementID))
            return mAchievementDictionary[achievementID];
        else
            return string.Empty;
    }

    /// 
    /// Returns the achievement with the key suffix which is associated with the given achievement id (The method will look up the app store id based on the local id if the account is already logged in )
    /// 
    /// <returns>The achievement or null if the achievement isn't retrieved from the server yet</returns>
    /// <param name="achievementID">Achievement ID which is used in this project</param> 
    protected IAchievement GetAchievement(string achievementID)
    {
        achievementID = LookUpAppStoreAchievementId(achievementID); //This will covert achievement id Used in this project into the app store id
        // Null until LoadAchievements has filled mAchievements.
        if (mAchievements != null && !achievementID.Equals(string.Empty))
        {
            //The SocialPlatform.Achievement doesn't contain any hint about achievement's true identifier.Need to look for the logged in key ( which the id will be appended to )
            foreach (IAchievement achievement in mAchievements)
            {
                if (achievement.id == achievementID)
                    return achievement;
            }
        }

        return null;
    }

    /// <summary>
    /// Inquire the achievement progress ( out of 100 )
    /// </summary>
    /// <returns>Progress (positive float value)</returns>
    /// <param name="achievementID">Achievement ID which is used in this project</param> 
    public float GetProgress(string achievementID)
    {
        IAchievement achievement = GetAchievement(achievementID);

        // An achievement that has not loaded reads as 0, the same as real zero progress.
        if (achievement != null)
            return (float)achievement.percentCompleted;
        else
            return 0f;
    }

    /// 
    ///Returns true if specified achievement is complete ( via the current user profile )
    /// 
    /// <returns><c>true</c> if this instance is achievement complete the specified achievement_id; otherwise, <c>false</c>.</returns>
    /// <param name="achievementID">Achievement ID which is used in this project</param> 
    public bool IsAchievementComplete(string achievementID)
    {
        IAchievement achievement = GetAchievement(achievementID);

        if (achievement != null && achievement.completed)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Sync all achievements with respect to what is stored in this achievement manager.Always use this method before ShowAchievementUI so that the users will be the latest data on in-game achievements
    /// </summary>
    public void SyncAllAchievements()
    {
        // Does nothing until authenticated. Each local achievement reports only if its progress
        // has risen.
        if (mAuthenticationStatus != AppStoreManager.AuthenticationStatus.Succeeded)
            return; 

        foreach (KeyValuePair<string, AchievementManager.Achievement> item in AchievementManager.Instance.achievements)
        {
            IncrementAchievement(item.Key);
        }
    }

    // Display Achievement UI
    // 
    public void ShowAchievementUI()
    {
        // Checks Social.Active directly rather than mAuthenticationStatus.
        if (Social.Active.localUser.authenticated)
        {
            Social.Active.ShowAchievementsUI();
        }
    }

    // Increment achievement ( key == ( achievement id + depth ) )
    // 
    public void IncrementAchievement(string key)
    {
        if (mAuthenticationStatus != AppStoreManager.AuthenticationStatus.Succeeded)
        {
            return;
        }

        Dictionary<string, AchievementManager.AchievementProgress> progressDic = AchievementManager.Instance.achievementProgress;
        Dictionary<string, AchievementManager.Achievement> achievementDic = AchievementManager.Instance.achievements;


        // The key must exist in both the achievement and progress tables, or nothing is reported.
        if (!(achievementDic.ContainsKey(key) && progressDic.ContainsKey(key)))
            return;

        AchievementManager.Achievement achievement = achievementDic[key];
        // Double division avoids integer truncation. Progress 3 of total[2] 12 gives 25.0. A total
        // of 0 gives infinity, which is clamped to 100, or NaN for 0/0, which is never reported.
        double progress = (double)progressDic[key].progress / (double)achievement.total[2] * 100.0;

        // Looked up with the local key, which GetAchievement maps to the store id.
        IAchievement achievementRef = GetAchievement(key);
        
        if (progress > 100)
            progress = 100; //Clamp progress 

        // Only increases are reported, so re-syncing sends nothing for unchanged achievements and
        // never lowers store progress.
        if (achievementRef != null && progress > achievementRef.percentCompleted)
            Social.Active.ReportProgress(achievementRef.id, progress, ReportAchievementProgressCallback);
    }


	// Callback when achievement progress has been reported  (must be there apparently) 
	protected static void ReportAchievementProgressCallback (bool result)
	{
	}
    #endregion Social&Achievement Methods

	#region IAppStoreConnector implementation

	public abstract bool CanMakePayments ();

	public abstract void PurchaseProduct (string purchaseId);

	public abstract void LoadProducts ();

	public abstract string GetProductName (int i);

	public abstract string GetProductDescription (int i);

	public abstract string GetProductCurrencySymbol (int i);

	public abstract float GetProductCost (int i);

	public abstract string GetProductCurrency (int i);

	public abstract string GetProductFormattedCost (int i);

	public abstract int GetProductIndex (string productId);

	#region IConnector implementation



	public abstract void Logout ();


	#endregion

	#endregion

    // Load achievements from store (if required)
    // 
    protected abstract void LoadAchievements();
}

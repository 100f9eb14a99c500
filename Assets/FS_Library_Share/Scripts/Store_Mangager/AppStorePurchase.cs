/*
 * Holds one purchase transaction and stores it in PlayerPrefs under fixed "transaction_" keys:
 * SaveToPrefs writes all seven values and LoadFromPrefs reads the same keys back. AppStoreManager
 * checks for and deletes only the amount, receipt and signature keys.
 */
using UnityEngine;

public class AppStorePurchase
{
    public AppStorePurchase()
    {
        // Defaults give an empty purchase, with "USD" as the currency code.
        AppStoreItemId = 0;
        AppStoreIdentifier = string.Empty;
        CurrencyAmount = 0;
        LocalCost = 0.0f;
        LocalCurrencyCode = "USD";
        ReceiptData = string.Empty;
        Signature = string.Empty;
    }

    // Apple App Store item ID
    public int AppStoreItemId { get; set; }

    // Apple App Store product identifier
    public string AppStoreIdentifier { get; set; }

    // Currency amount
    public int CurrencyAmount { get; set; }

    // Local cost
    public float LocalCost { get; set; }

    // Local currency code
    public string LocalCurrencyCode { get; set; }

    // Receipt data
    public string ReceiptData { get; set; }

    // Signature
    public string Signature { get; set; }

	// Load from prefs
	// 
	public void LoadFromPrefs()
	{
		// Keys missing from PlayerPrefs read back as 0, 0f or an empty string, so loading with
		// nothing saved gives an empty LocalCurrencyCode instead of "USD".
		AppStoreItemId = PlayerPrefs.GetInt("transaction_appStoreItemId");
		AppStoreIdentifier = PlayerPrefs.GetString("transaction_appStoreIdentifier");
		CurrencyAmount = PlayerPrefs.GetInt("transaction_amount");
		LocalCost = PlayerPrefs.GetFloat("transaction_localCost");
		LocalCurrencyCode = PlayerPrefs.GetString("transaction_localCurrencyCode");
		ReceiptData = PlayerPrefs.GetString("transaction_receiptData");
		Signature = PlayerPrefs.GetString("transaction_signature");
	}

	// Save to prefs
	// 
	public void SaveToPrefs()
	{
		// Key names must match LoadFromPrefs and AppStoreManager exactly, or saved data can't be
		// found or cleared.
		PlayerPrefs.SetInt("transaction_appStoreItemId", AppStoreItemId);
		PlayerPrefs.SetString("transaction_appStoreIdentifier", AppStoreIdentifier);
		PlayerPrefs.SetInt("transaction_amount", CurrencyAmount);
		PlayerPrefs.SetFloat("transaction_localCost", LocalCost);
		PlayerPrefs.SetString("transaction_localCurrencyCode", LocalCurrencyCode);
		PlayerPrefs.SetString("transaction_receiptData", ReceiptData);
		PlayerPrefs.SetString("transaction_signature", Signature);
	}
}

/// <summary>
/// Plain data record for one store product listing; the price is kept as text, not a number.
/// </summary>
public class AppStoreProduct
{
	public string productIdentifier; // id
	public string title;
	public string description;
	public string price;
	public string currencySymbol;
	public string currencyCode;
	public string formattedPrice;
	public string countryCode;
	public string downloadContentVersion;
	public bool downloadable;
}

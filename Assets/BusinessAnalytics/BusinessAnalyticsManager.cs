using System;
using UnityEngine;

using Ionic.Zip;

public class BusinessAnalyticsManager : MonoBehaviour
{
	#region Singleton
	
	/** Singleton instance. */
	private static BusinessAnalyticsManager _instance;

	/** Get singleton instance. */
	public static BusinessAnalyticsManager Instance {
		get { return _instance; }
		set { _instance = value; }
	}
	
	/** Private constructor, guaranteeing singleton. */
	private BusinessAnalyticsManager() {
	}

	public Apmetrix apmetrixObj { get; set; }
	
	#endregion Singleton

	private int m_appDataset = 0;
	private string m_appVersion = string.Empty;
	private string m_appUnifier = string.Empty;

	void Awake() 
	{
		Instance = this;
		DontDestroyOnLoad(this);
	}

	void OnDestroy()
	{
		Instance = null;
	}
	
	/**
	 *	Intialize analytic setting.
	 *	@param apmetrixObj	Desired Apmetrix object.
	 *	@param appDataSet	App dataset for this application.
	 *	@param appVersion	App version for this application build.
	 *	@param appUnifier	User account ID.
	 *	@return	Always true.
	 */
	public bool Initialize(Apmetrix apmetrixObj, int appDataset, string appVersion, string appUnifier) 
	{
		this.apmetrixObj = apmetrixObj;

		this.m_appDataset = appDataset;
		this.m_appVersion = appVersion;
		this.m_appUnifier = appUnifier;
		
		return true;
	}
	
	/** Create session. */
	public int CreateSession()
	{
		int  _ret = 0;
		
		if(apmetrixObj != null)
		{
			_ret = apmetrixObj.init(m_appDataset, m_appVersion , m_appUnifier);
			FSDebug.Log("Apmetrix CreateSession Status: " + _ret);
		}
		
		if(_ret > 0 && null != apmetrixObj)
			_ret = apmetrixObj.restartSession();
		
		return _ret;
	}

	public int RestartSession()
	{
		int  _ret = 0;
		
		if(apmetrixObj != null)
		{
			_ret = apmetrixObj.restartSession();
		}
		
		FSDebug.Log("Apmetrix RestartSession Status: " + _ret);
		
		return _ret;
	}

	/** Process analytics at end of session. */
	public int EndSession()
	{
		int _ret = 0;
		if(apmetrixObj != null)
		{
			_ret = apmetrixObj.endSession();
		}
		
		FSDebug.Log("Apmetrix EndSession Status: " + _ret);
		
		return _ret;
	}
	
	/**
	 *	Send uncourped event.
	 *	@param verb				Event verb = value = core value.
	 *	@param objectname	 	Object name = key.
	 *	@param location			Event location = core value.
	 *	@param valuestring		Desired string value of uncroupped event.
	 *	@return	Current session ID. Zero if not set.
	 */
	public int SendCustomUngroupedEvent(string verb, string objectname, string location, string valuestring )
	{
		int _ret = 0;

		_ret = apmetrixObj.logEvent(1, new string[] { verb, objectname, location , valuestring });

		return _ret;
	}

	/**
	 *	Send uncourpped event.
	 *	@param verb				Event verb = value = core value.
	 *	@param objectname	 	Object name = key.
	 *	@param location			Event location = core value.
	 *	@param valueint			Desired int value of uncroupped event.
	 *	@return	Current session ID. Zero if not set.
	 */
	public int SendCustomUngroupedEvent(string verb, string objectname, string location, int valueint )
	{
		int _ret = 0;
		
		_ret = apmetrixObj.logEvent(1, new string[] { verb, objectname, location , "#" + valueint.ToString(), valueint.ToString() });
		
		return _ret;
	}
	
	/**
	 *	Send app event.
	 *	@param verb				Event verb = value = core value.
	 *	@param objectname	 	Object name = key.
	 *	@param location			Event location = core value.
	 *	@param valueint			Desired int value of app event.
	 *	@return	Current session ID. Zero if not set.
	 */
	public int SendCustomAppEvent(string verb, string objectname, string location, int valueint )
	{
		int _ret = 0;
		
		_ret = apmetrixObj.logEvent(3, new string[] { verb, objectname, location ,  valueint.ToString(), "#" + valueint.ToString() });
		
		return _ret;
	}

	/**
	 *	Send app event.
	 *	@param verb				Event verb = value = core value.
	 *	@param objectname	 	Object name = key.
	 *	@param location			Event location = core value.
	 *	@param valuestring		Desired string value of app event.
	 *	@return	Current session ID. Zero if not set.
	 */
	public int SendCustomAppEvent(string verb, string objectname, string location, string valuestring )
	{
		int _ret = 0;
		
		_ret = apmetrixObj.logEvent(3, new string[] { verb, objectname, location ,  valuestring });
		
		return _ret;
	}
	

	/**
	 *	Send group event.
	 *	@param verb				Event verb = value = core value.
	 *	@param username			Group user name. (key)
	 *	@param sessionid		Group session id. (key)
	 *	@param objectname		Object name (key)
	 *	@param location			Event location = core value.
	 *	@param valuestring		Desired string value.
	 *	@return	Current session ID. Zero if not set.
	 */
	public int SendCustomUserEvent(string verb, string username, string sessionid , string objectname, string location , string valuestring )
	{
		int _ret = 0;
		
		_ret = SendCustomUserEvent(verb, username, sessionid , objectname, location , string.Empty , valuestring);
		
		return _ret;
	}
	
	/**
	 *	Send group event.
	 *	@param verb				Event verb = value = core value.
	 *	@param username			Group user name. (key)
	 *	@param sessionid		Group session id. (key)
	 *	@param objectname		Object name (key)
	 *	@param location			Event location = core value.
	 *	@param valueint			Desired int value.
	 *	@return	Current session ID. Zero if not set.
	 */
	public int SendCustomUserEvent(string verb, string username, string sessionid , string objectname, string location , int valueint )
	{
		int _ret = 0;
		
		_ret = SendCustomUserEvent(verb, username, sessionid , objectname, location , string.Empty , valueint);
		
		return _ret;
	}

	/**
	 *	Send group event.
	 *	@param verb						Event verb = value = core value.
	 *	@param username					Group user name. (key)
	 *	@param sessionid				Group session id. (key)
	 *	@param objectname				Object name (key)
	 *	@param location					Event location = core value.
	 *	@param targetobjectname			Target object (key)
	 *	@param valueint					Desired int value.
	 *	@return	Current session ID. Zero if not set.
	 */
	public int SendCustomUserEvent(string verb, string username, string sessionid , string objectname, string location , string targetobjectname , int valueint )
	{
		int _ret = 0;
		
		_ret = apmetrixObj.logEvent(2, new string[] { verb, objectname, location ,  "#" + valueint.ToString(), valueint.ToString(), username, sessionid, targetobjectname });
		
		return _ret;
	}

	/**
	 *	Send group event.
	 *	@param verb						Event verb = value = core value.
	 *	@param username					Group user name. (key)
	 *	@param sessionid				Group session id. (key)
	 *	@param objectname				Object name (key)
	 *	@param location					Event location = core value.
	 *	@param targetobjectname			Target object (key)
	 *	@param valuestring				Desired string value.
	 *	@return	Current session ID. Zero if not set.
	 */
	public int SendCustomUserEvent(string verb, string username, string sessionid , string objectname, string location , string targetobjectname , string valuestring )
	{
		int _ret = 0;
		
		_ret = apmetrixObj.logEvent(2, new string[] { verb, objectname, location ,  valuestring, username, sessionid, targetobjectname });
		
		return _ret;
	}
	
	/**
	 *	Process real-currency monetization event for gateway.
	 *	@param quantity		Monetization quantity.
	 *	@param itemname		Monetiztion item name.
	 *	@param location		Monetization location.
	 *	@param cost			Monetization cost.
	 *	@return Session ID for this monetization. Zero if not valid event parameters.
	 */
	public int SendRealCurrencyMonetizationEvent(int quantity, string itemname, string location, float cost)
	{
		int _ret = 0;
		
		_ret = apmetrixObj.inApPurchase(quantity , itemname, location , cost , "0", ApmetrixStatic.USD);
		
		return _ret;
	}
	
	
	/**
	 *	Process virtual-currency monetization event for gateway.
	 *	@param quantity		Monetization quantity.
	 *	@param itemname		Monetiztion item name.
	 *	@param location		Monetization location.
	 *	@param cost			Monetization cost.
	 *	@return Session ID for this monetization. Zero if not valid event parameters.
	 */
	public int SendVirtualCurrencyMonetizationEvent(int quantity, string itemname, string location, float cost)
	{
		int _ret = 0;
		
		_ret = apmetrixObj.inApPurchase(quantity , itemname, location , cost , "0", "0");
		
		return _ret;
	}

	
	/** 
	 *	Process virtual item event.
	 *	@param verb				Virtual item verb. (Used when adding custom value)
	 *	@param quantity			Virtual item quantity.
	 *	@param itemname			Virtual item name.
	 *	@param location			Virtual item location.
	 *	@param foodcost		 	Cost for food.
	 *	@param metalcost		Cost for metal.
	 *	@param alienore			Cost for alien ore.
	 *	@return	Session id for current virtual item. Zero if not valid event parameters.
	 */
	public int SendVirtualItemEvent( string verb, int quantity, string itemname, string location, int foodcost, int metalcost = 0, int alienore = 0)
	{
		int _ret = 0;
		
		_ret = apmetrixObj.virtualItem(verb, quantity, itemname, location, foodcost, metalcost, alienore );
		
		return _ret;
	}
	
	/**
	 *	Send user initiated screen click event
	 *	@param verb				Event verb (usually "move" or "place" or "remove" or "ups" or "click" or "dump" or "pickup")
	 *	@param location			Event location.
	 *	@param x				x position or test parameter
	 *	@param y				y position or test parameter
	 *	@return	Session id for current click. Zero if not valid event parameters.
	 */
	public int SendScreenClickEvent( string verb, string location, string x, string y )
	{
		int _ret = 0;
		
		_ret = apmetrixObj.ApTrak ( verb, location, new String[2] { x,  y });
		
		return _ret;
	}

}

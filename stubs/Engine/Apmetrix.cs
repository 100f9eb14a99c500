// Stand-in for the Apmetrix analytics SDK (Apmetrix, ApmetrixStatic, ApmetrixConstants, ApmetrixMasterSession): not the
// vendor's code; only the members the scripts call. Each event is handed, by message, to the ApmetrixTaskMaster on the
// object named "ApmetrixInterface" (first commit), which GETs ApmetrixConstants.GATEWAY: the setting FS_ANALYTICS_URL,
// default http://127.0.0.1:8777/apmetrix. Calls return the session id, or 0 when no session runs or the event is invalid.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class ApmetrixStatic
{
	public const string USD = "USD";
}

public static class ApmetrixConstants
{
	static readonly string url = string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FS_ANALYTICS_URL"))
		? "http://127.0.0.1:8777/apmetrix" : Environment.GetEnvironmentVariable("FS_ANALYTICS_URL");
	public static readonly bool LOG_DEBUG = false;
	public static readonly string GATEWAY = url + (url.Contains("?") ? "&" : "?");
	public static readonly string IP_ADDRESS = new Uri(url).Host;

	public static long GetCurrentMilli() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

	public static class ApmetrixKey
	{
		public const string TRANSACTION = "t", END_SESSION = "s.e", GAME_TIME = "g.t", GAME_DATASET = "g.d",
			GAME_UNIFIER = "g.u", GAME_RETURN = "g.r", GAME_LIBRARY_VERSION = "g.lv", GAME_VERSION = "g.v",
			GAME_IP_ADDRESS = "g.ip", VISITOR_ID = "v.id", INITIAL_SESSION_TIME = "v.fs", LAST_SESSION_LAST_TIME = "v.ll",
			LAST_REQUEST_TIME = "v.cl", SESSION_REQUEST_COUNT = "s.rc", START_SESSION_TIME = "s.s", CHILD_SAFE = "g.cs",
			EVENT_TYPE = "e.t", EVENT_VALUE = "e.v", VERB = "e.vb", LOCATION = "e.l", ITEM = "i.n", QUANTITY = "i.q",
			COST = "i.c", RECEIPT = "i.r", CURRENCY = "i.cur", FOOD = "i.f", METAL = "i.m", ORE = "i.o";
	}

	public static class ApmetrixValue
	{
		public const string LIBRARY_VERSION = "fs-standin-1", START_SESSION = "ss", END_SESSION = "es", EVENT = "ev",
			PURCHASE = "iap", VIRTUAL_ITEM = "vi", TRACK = "trk";
	}
}

public static class ApmetrixMasterSession
{
	public static int session, prevSession, sessionRequestCount, currentPerm, isActive, datasetId;
	public static long initialSessionTimestamp, startSessionTimestamp, lastSessionLastTimestamp, lastRequestTimestamp;
	public static string gameUnifier = "", visitorId = "";
	public static bool validGameDataset, validGameUnifier;
}

public class Apmetrix : MonoBehaviour
{
	string appVersion = "";

	public int init(int dataset, string version, string unifier)
	{
		ApmetrixMasterSession.datasetId = dataset;
		ApmetrixMasterSession.gameUnifier = unifier ?? "";
		ApmetrixMasterSession.validGameDataset = dataset >= 0;
		ApmetrixMasterSession.validGameUnifier = ApmetrixMasterSession.gameUnifier.Length > 0;
		appVersion = version ?? "";
		if (!PlayerPrefs.HasKey("Apmetrix_Visitor")) PlayerPrefs.SetString("Apmetrix_Visitor", Guid.NewGuid().ToString("N"));
		ApmetrixMasterSession.visitorId = PlayerPrefs.GetString("Apmetrix_Visitor");
		ApmetrixMasterSession.initialSessionTimestamp = PlayerPrefs.HasKey("Apmetrix_Session1")
			? Convert.ToInt64(PlayerPrefs.GetString("Apmetrix_Session1")) : ApmetrixConstants.GetCurrentMilli();
		PlayerPrefs.Save();
		return ApmetrixMasterSession.validGameDataset && ApmetrixMasterSession.validGameUnifier ? 1 : 0;
	}

	// starts the next session; sessions are numbered across runs (PlayerPrefs)
	public int restartSession()
	{
		if (!ApmetrixMasterSession.validGameDataset || !ApmetrixMasterSession.validGameUnifier) return 0;
		long now = ApmetrixConstants.GetCurrentMilli();
		ApmetrixMasterSession.prevSession = PlayerPrefs.GetInt("Apmetrix_SessionCount", 0);
		ApmetrixMasterSession.session = ApmetrixMasterSession.prevSession + 1;
		ApmetrixMasterSession.startSessionTimestamp = now;
		ApmetrixMasterSession.sessionRequestCount = 1;
		ApmetrixMasterSession.isActive = 1;
		PlayerPrefs.SetInt("Apmetrix_SessionCount", ApmetrixMasterSession.session);
		PlayerPrefs.SetString("Apmetrix_LastSession" + ApmetrixMasterSession.session, now.ToString());
		PlayerPrefs.DeleteKey("Apmetrix_EndSession");
		PlayerPrefs.Save();
		return Send(ApmetrixConstants.ApmetrixValue.START_SESSION, ApmetrixConstants.ApmetrixKey.GAME_VERSION, appVersion);
	}

	public int endSession()
	{
		int ret = Send(ApmetrixConstants.ApmetrixValue.END_SESSION, ApmetrixConstants.ApmetrixKey.END_SESSION, "1");
		ApmetrixMasterSession.isActive = 0;
		return ret;
	}

	public int logEvent(int eventType, string[] values)
	{
		if (values == null || values.Length == 0) return 0;
		return Send(ApmetrixConstants.ApmetrixValue.EVENT, WithValues(values, ApmetrixConstants.ApmetrixKey.EVENT_TYPE, eventType.ToString()));
	}

	public int inApPurchase(int quantity, string itemName, string location, float cost, string receipt, string currency)
	{
		if (quantity <= 0 || string.IsNullOrEmpty(itemName)) return 0;
		return Send(ApmetrixConstants.ApmetrixValue.PURCHASE, ApmetrixConstants.ApmetrixKey.QUANTITY, quantity.ToString(),
			ApmetrixConstants.ApmetrixKey.ITEM, itemName, ApmetrixConstants.ApmetrixKey.LOCATION, location,
			ApmetrixConstants.ApmetrixKey.COST, cost.ToString(System.Globalization.CultureInfo.InvariantCulture),
			ApmetrixConstants.ApmetrixKey.RECEIPT, receipt, ApmetrixConstants.ApmetrixKey.CURRENCY, currency);
	}

	public int virtualItem(string verb, int quantity, string itemName, string location, int foodCost, int metalCost, int oreCost)
	{
		if (quantity <= 0 || string.IsNullOrEmpty(itemName)) return 0;
		return Send(ApmetrixConstants.ApmetrixValue.VIRTUAL_ITEM, ApmetrixConstants.ApmetrixKey.VERB, verb,
			ApmetrixConstants.ApmetrixKey.QUANTITY, quantity.ToString(), ApmetrixConstants.ApmetrixKey.ITEM, itemName,
			ApmetrixConstants.ApmetrixKey.LOCATION, location, ApmetrixConstants.ApmetrixKey.FOOD, foodCost.ToString(),
			ApmetrixConstants.ApmetrixKey.METAL, metalCost.ToString(), ApmetrixConstants.ApmetrixKey.ORE, oreCost.ToString());
	}

	public int ApTrak(string verb, string location, string[] values)
	{
		return Send(ApmetrixConstants.ApmetrixValue.TRACK, WithValues(values, ApmetrixConstants.ApmetrixKey.VERB, verb, ApmetrixConstants.ApmetrixKey.LOCATION, location));
	}

	// the key/value pairs followed by each value under EVENT_VALUE + its index
	static string[] WithValues(string[] values, params string[] pairs)
	{
		List<string> all = new List<string>(pairs);
		for (int i = 0; values != null && i < values.Length; i++)
		{
			all.Add(ApmetrixConstants.ApmetrixKey.EVENT_VALUE + i);
			all.Add(values[i]);
		}
		return all.ToArray();
	}

	// keyValues: key, value, key, value...
	int Send(string transaction, params string[] keyValues)
	{
		if (ApmetrixMasterSession.isActive != 1) return 0;
		GameObject taskMaster = GameObject.Find("ApmetrixInterface");
		if (taskMaster == null)
		{
			Debug.LogWarning("Apmetrix: no ApmetrixInterface object");
			return 0;
		}
		Dictionary<string, string> apmetrixEvent = new Dictionary<string, string> { { ApmetrixConstants.ApmetrixKey.TRANSACTION, transaction } };
		for (int i = 0; i + 1 < keyValues.Length; i += 2) apmetrixEvent[keyValues[i]] = keyValues[i + 1] ?? "";
		taskMaster.SendMessage("addTasks", apmetrixEvent);
		taskMaster.SendMessage("executeTasks");
		return ApmetrixMasterSession.session;
	}
}

// Stand-in for the Prime31 Google IAB (in-app billing) and Play Game Services plug-ins: not the vendor's code; only the
// members the scripts call. Replies come through the managers' static events on a later frame, as the device's do.
// Billing answers unpaid: products are listed, but every purchase ends in purchaseFailedEvent. The only way to make one
// purchase succeed is GoogleIAB.TestCompleteNextPurchase(), which is for tests only.
// Play Game Services: sign-in always succeeds with a player id derived from SystemInfo.deviceUniqueIdentifier;
// achievement progress is kept in memory per player. The app's achievements, as set up in the Play console, are the ids
// listed in PlayGamesAchievements.txt beside this assembly (the metadata lists them all, as the service does).
using System;
using System.Collections.Generic;
using UnityEngine;

// the object a plug-in's replies arrive on; created when first needed, kept across levels
public abstract class Prime31Manager<T> : MonoBehaviour where T : Prime31Manager<T>
{
	static T instance;
	static readonly Queue<Action> replies = new Queue<Action>();

	protected static void Reply(Action reply)
	{
		if (instance == null)
		{
			GameObject go = new GameObject(typeof(T).Name);
			DontDestroyOnLoad(go);
			instance = go.AddComponent<T>();
		}
		replies.Enqueue(reply);
	}

	protected void Update()
	{
		for (int n = replies.Count; n > 0 && replies.Count > 0; n--) replies.Dequeue()();
	}

	protected void OnDestroy()
	{
		if (instance != this) return;
		instance = null;
		replies.Clear();
	}
}

public class GooglePurchase
{
	public string productId, orderId, purchaseToken;
}

public class GoogleSkuInfo
{
	public string title, price;
}

public class GoogleIABManager : Prime31Manager<GoogleIABManager>
{
	public static Action<List<GooglePurchase>, List<GoogleSkuInfo>> queryInventorySucceededEvent;
	public static Action<string> queryInventoryFailedEvent;
	public static Action<GooglePurchase> purchaseSucceededEvent;
	public static Action<string> purchaseFailedEvent;
	public static Action<GooglePurchase> consumePurchaseSucceededEvent;

	internal static void Send(Action reply) => Reply(reply);
}

public static class GoogleIAB
{
	// US prices of the ore packs by the pack number in the product id (alienore_00Nm); other ids cost the lowest tier
	static readonly Dictionary<char, string> packPrices = new Dictionary<char, string>
		{ { '2', "$4.99" }, { '3', "$9.99" }, { '4', "$19.99" }, { '5', "$49.99" }, { '6', "$99.99" } };
	static readonly Dictionary<string, GooglePurchase> owned = new Dictionary<string, GooglePurchase>();
	static bool bound;
	static int paidPurchases, orders;

	public static void init(string publicKey) { bound = true; }

	public static void unbindService() { bound = false; }

	public static void queryInventory(string[] skus)
	{
		if (!bound)
		{
			GoogleIABManager.Send(() => GoogleIABManager.queryInventoryFailedEvent?.Invoke("Billing service is not set up"));
			return;
		}
		List<GooglePurchase> purchases = new List<GooglePurchase>(owned.Values);
		List<GoogleSkuInfo> infos = new List<GoogleSkuInfo>();
		foreach (string sku in skus)
		{
			char pack = sku.Length >= 2 ? sku[sku.Length - 2] : ' ';
			// the shop matches products by title (IAPManager.GetProductCost), so the title is the product id
			infos.Add(new GoogleSkuInfo { title = sku, price = packPrices.TryGetValue(pack, out string price) ? price : "$0.99" });
		}
		GoogleIABManager.Send(() => GoogleIABManager.queryInventorySucceededEvent?.Invoke(purchases, infos));
	}

	public static void purchaseProduct(string sku, string developerPayload = "")
	{
		string error = null;
		if (!bound) error = "Billing service is not set up";
		else if (owned.ContainsKey(sku)) error = "Item already owned: " + sku;
		else if (paidPurchases == 0) error = "Purchase not completed: no payment was made for " + sku;
		if (error != null)
		{
			GoogleIABManager.Send(() => GoogleIABManager.purchaseFailedEvent?.Invoke(error));
			return;
		}
		paidPurchases--;
		orders++;
		GooglePurchase purchase = new GooglePurchase { productId = sku, orderId = "GPA.TEST-" + orders.ToString("D4"),
			purchaseToken = "test-token-" + orders + "-" + sku };
		owned[sku] = purchase;
		GoogleIABManager.Send(() => GoogleIABManager.purchaseSucceededEvent?.Invoke(purchase));
	}

	public static void consumeProduct(string sku)
	{
		if (owned.Remove(sku, out GooglePurchase purchase))
			GoogleIABManager.Send(() => GoogleIABManager.consumePurchaseSucceededEvent?.Invoke(purchase));
	}

	// TEST ONLY: the next purchaseProduct call is paid and succeeds
	public static void TestCompleteNextPurchase() { paidPurchases++; }
}

public class GPGPlayerInfo
{
	public string playerId;
}

public class GPGAchievementMetadata
{
	public string achievementId;
	public double progress;
	public int completedSteps, numberOfSteps;
	public string formattedCompletedSteps, formattedNumberOfSteps;
}

public class GPGManager : Prime31Manager<GPGManager>
{
	public static Action<string> authenticationSucceededEvent;
	public static Action<string> authenticationFailedEvent;
	public static Action<string, bool> unlockAchievementSucceededEvent;
	public static Action<string, bool> incrementAchievementSucceededEvent;
	public static Action<string> reloadDataForKeySucceededEvent;

	internal static void Send(Action reply) => Reply(reply);
}

public static class PlayGameServices
{
	class Achievement
	{
		public int steps;
		public bool unlocked;
	}

	static readonly Dictionary<string, Dictionary<string, Achievement>> players = new Dictionary<string, Dictionary<string, Achievement>>();
	static readonly string[] achievementIds = System.IO.File.ReadAllLines(System.IO.Path.Combine(AppContext.BaseDirectory, "PlayGamesAchievements.txt"));
	static string playerId;

	public static void authenticate()
	{
		ulong hash = 14695981039346656037UL;
		foreach (char c in SystemInfo.deviceUniqueIdentifier) hash = (hash ^ c) * 1099511628211UL;
		playerId = "g" + hash.ToString("D20");
		if (!players.ContainsKey(playerId)) players[playerId] = new Dictionary<string, Achievement>();
		string id = playerId;
		GPGManager.Send(() => GPGManager.authenticationSucceededEvent?.Invoke(id));
	}

	public static void signOut() { playerId = null; }

	public static GPGPlayerInfo getLocalPlayerInfo() => playerId == null ? null : new GPGPlayerInfo { playerId = playerId };

	static Achievement Find(string achievementId)
	{
		if (playerId == null)
		{
			Debug.LogWarning("PlayGameServices: not signed in");
			return null;
		}
		Dictionary<string, Achievement> achievements = players[playerId];
		if (!achievements.TryGetValue(achievementId, out Achievement a)) achievements[achievementId] = a = new Achievement();
		return a;
	}

	public static void unlockAchievement(string achievementId, bool showsCompletionNotification)
	{
		Achievement a = Find(achievementId);
		if (a == null) return;
		bool newly = !a.unlocked;
		a.unlocked = true;
		GPGManager.Send(() => GPGManager.unlockAchievementSucceededEvent?.Invoke(achievementId, newly));
	}

	// the stand-in knows no achievement's step count (numberOfSteps 0): steps add up, the unlock comes from unlockAchievement
	public static void incrementAchievement(string achievementId, int numSteps)
	{
		Achievement a = Find(achievementId);
		if (a == null) return;
		a.steps += numSteps;
		GPGManager.Send(() => GPGManager.incrementAchievementSucceededEvent?.Invoke(achievementId, false));
	}

	public static void reloadAchievementAndLeaderboardData()
	{
		if (playerId == null) return;
		GPGManager.Send(() => GPGManager.reloadDataForKeySucceededEvent?.Invoke("achievements"));
	}

	public static List<GPGAchievementMetadata> getAllAchievementMetadata()
	{
		List<GPGAchievementMetadata> list = new List<GPGAchievementMetadata>();
		if (playerId == null) return list;
		foreach (string id in achievementIds) Find(id);
		foreach (KeyValuePair<string, Achievement> pair in players[playerId])
		{
			Achievement a = pair.Value;
			list.Add(new GPGAchievementMetadata
			{
				achievementId = pair.Key,
				completedSteps = a.steps,
				progress = a.unlocked ? 1.0 : 0.0,
				formattedCompletedSteps = a.steps.ToString(),
				formattedNumberOfSteps = "0",
			});
		}
		return list;
	}

	public static void showAchievements()
	{
		foreach (GPGAchievementMetadata a in getAllAchievementMetadata())
			Debug.Log("Play Games achievement " + a.achievementId + ": " + (a.progress >= 1.0 ? "unlocked" : a.formattedCompletedSteps + " steps"));
	}
}

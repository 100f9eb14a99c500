/*
 * Acts as the game's client for a server API. Each request coroutine puts an action name under "a"
 * and its arguments into a NetworkMessage, then hands the message to SendRequest. SendRequest
 * keeps every message in one static queue, so only the message at the head is sent. It adds a
 * sequence number and the session id, waits on a connector, and on success runs ParseResponse,
 * which pushes achievement, goal and resource values into the shared managers and the HUD. The
 * ParseJSON helpers turn positional JSON arrays into game data, many of them writing into arrays
 * or lists the caller owns. Awake must run before any request, since requests start coroutines on
 * Instance and use the connector Awake creates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using FallingSkies.Constants;
using FallingSkies.Menus;
using MxPlate;
using UnityEngine;
using UnityEngine.SocialPlatforms;

/// <summary>
/// Almost all state here is static, so every caller shares one queue, one counter and one pair of
/// connectors, whichever instance or static entry point it goes through.
/// </summary>
public class NetworkManager : MonoBehaviour {


	// Use this for initialization
	private void Awake ()
	{
		// Keeps one live instance. A second copy destroys its own GameObject and returns before
		// touching the static fields, so the first instance's connectors stay in place. The
		// default connector becomes the HTTP one, and a caller can still pass an override to
		// SendRequest for a single message.
		if (Instance != null)
		{
			Destroy(gameObject);
			return;
		}
		mInstance = this;
		mHttpConnector = new NetworkHttpConnector();
		mDefaultConnector = HttpConnector;
		// The object survives scene loads, so coroutines started on it keep running when the scene
		// changes instead of being stopped with a destroyed GameObject.
		DontDestroyOnLoad(gameObject);
	}



	// Use this for initialization
	private void Start ()
	{	
		// Resets the session start time, replacing the value set at static initialization, then
		// starts the HTTP connector created in Awake.
		mSessionStartTime = DateTime.Now;
		HttpConnector.Start();
	}


	/// <summary>
	/// First-in, first-out list of messages. The head is the message currently being sent, and it
	/// is removed only when its own SendRequest finishes. RequestCount reports this queue's length,
	/// so it includes the message in flight as well as the ones waiting.
	/// </summary>
	protected static Queue<NetworkMessage> mRequestQueue = new Queue<NetworkMessage>();

	/// <summary>
	/// Incremented once per message as it reaches the queue head, so the first message sent carries
	/// sequence 1, the next 2, and so on for the process lifetime.
	/// </summary>
	protected static int mMessageCount = 0;

	protected static DateTime mSessionStartTime = DateTime.Now;


	/// <summary>
	/// Set by the first Awake and null before that. Every request builder dereferences it to start
	/// coroutines.
	/// </summary>
	protected static NetworkManager mInstance = null;
	public static NetworkManager Instance { get { return mInstance; } }


	/// <summary>
	/// Used by SendRequest whenever no override connector is given. Awake points it at the HTTP
	/// connector.
	/// </summary>
	protected static INetworkConnector mDefaultConnector = null;
	public static INetworkConnector DefaultConnector { get { return mDefaultConnector; } }


	protected static INetworkConnector mHttpConnector = null;
	public static INetworkConnector HttpConnector { get { return mHttpConnector; } }

	public static int RequestCount { get { return mRequestQueue.Count; } }
	public static int MessageCount { get { return mMessageCount; } }

	/// <summary>
	/// Coroutine that puts all requests in order. Callers yield on it and, when it ends, read
	/// QueryFailed, QueryReady and the parsed response from the same message object they passed in.
	/// overrideConnector replaces DefaultConnector for this one message only.
	/// </summary>
	public static System.Collections.IEnumerator SendRequest(NetworkMessage message, INetworkConnector overrideConnector = null)
	{
		// Each call appends its message and then polls once per frame until that message is at the
		// head. Example: if A is in flight and B then C are queued, C waits while A and then B
		// complete, because each message leaves the queue only in its own finally block.
		mRequestQueue.Enqueue(message);
		while (mRequestQueue.Peek() != message)
		{
			yield return null;
		}
	
		var conn = DefaultConnector;
		if (overrideConnector != null) { conn = overrideConnector; }

		// The counter is bumped here, at the queue head, so sequence numbers follow the order in
		// which requests are actually sent rather than the order in which callers started them.
		mMessageCount++;

		message.AddParameter("sequence", mMessageCount.ToString());
		// The session parameter is attached only when a non-empty session id exists, so requests
		// made before login go out without "s".
		if ((GameSystems.Instance.phpSessionID != null) && !GameSystems.Instance.phpSessionID.Equals(string.Empty))
		{
			message.AddParameter("s", GameSystems.Instance.phpSessionID);
			
			// Clear session if logged out
			if (message.Parameters["a"].ToString().ToLower().Equals("userlogout")) 
			{
				// The id is cleared before the request goes out, but "s" was already added above.
				// The logout request therefore still carries the session, while every later
				// request is sent without it. The action comparison is lower-cased, so
				// "userLogout" matches.
				GameSystems.Instance.phpSessionID = string.Empty;
			}
		}
		
		// QueryReady is forced to false so a reused message does not look finished. It becomes
		// true again only after a successful parse below.
		message.QueryReady = false;
		message.StartTime = DateTime.Now;
		LogRequest(message);

		// The finally block removes this message whether the connector finishes normally or an
		// exception escapes, such as one thrown by ParseResponse, so later messages waiting on
		// Peek are released.
		try
		{
			// Runs the connector's own coroutine on the shared instance and waits for it to end
			// before looking at the outcome on the message.
			yield return Instance.StartCoroutine(conn.SendRequest(message));

			// EndTime is stamped for failed queries too, so timing is available either way.
			message.EndTime = DateTime.Now;

			// On failure nothing is parsed or logged and QueryReady stays false. Callers must test
			// QueryFailed rather than wait for QueryReady, which would never turn true.
			if (!message.QueryFailed)
			{
				ParseResponse(message);
				LogResponse(message);
				message.QueryReady = true;
			}
		
		}
		finally
		{
			// Only the head message ever gets past the wait loop, so this Dequeue removes the
			// message this call enqueued.
			mRequestQueue.Dequeue();
		}
	}

	/// <summary>
	/// Formats the start time and each form parameter as JSON-style text, then records a breadcrumb
	/// of the form "&lt;start time&gt; - &lt;action&gt;" with the crash-reporting library.
	/// </summary>
	public static void LogRequest(NetworkMessage message)
	{
		var outLog = "{\n";
		outLog += "\t\"time\":\"" + message.StartTime.ToString() + "\",\n";
		outLog += "\t\"form\":{\n";
		var sep = string.Empty;
		foreach (var param in message.Parameters)
		{
			outLog += sep + "\"" + param.Key + "\":\"" + param.Value + "\"";
			// sep starts empty and becomes a comma after the first parameter, so commas go only
			// between entries.
			sep = ",";
		}
		outLog += "\t}\n";
		outLog += "}\n";


		//Logs to crittercism
		CrittercismAndroid.LeaveBreadcrumb(message.StartTime.ToString() + " - " + message.Action);
	}
	public static void LogResponse(NetworkMessage message)
	{
		
	}




	/// <summary>
	/// Applies the parts common to every successful response: achievement progress, goals and the
	/// player's resource block. A false "result" field counts as a server sync failure. The raw
	/// response is reported, an error dialog is shown, and nothing else in the response is applied.
	/// </summary>
	public static void ParseResponse(NetworkMessage message)
	{
		bool result = message.ResponseJson["result"].AsBool;
		if (result == false)
		{	
			GameSystems.Instance.DebugLogSyncError(message.Response);
			GameSystems.Instance.DisplayErrorDialog(EErrorType.ServerSync);
			return;
		}

		AchievementManager achievementManager = AchievementManager.Instance;
		// Progress is first parsed into a fresh dictionary and then copied key by key.
		// Achievements missing from this response keep their previous progress in the manager.
		Dictionary<string, AchievementManager.AchievementProgress> achievementProgress = new Dictionary<string, AchievementManager.AchievementProgress>();

		if (achievementManager != null)
		{
			ParseJSONAchievementProgress(achievementProgress, message.ResponseJson["AchievementStatus"]);
			foreach (KeyValuePair<string, AchievementManager.AchievementProgress> kvp in achievementProgress)
			{
				// The stored progress is overwritten before the completion check, so the check
				// sees the values that just arrived.
				achievementManager.achievementProgress[kvp.Key] = kvp.Value;

				if (achievementManager.IsCompleteAndUnrewarded(kvp.Key))
				{
					// The alert is only switched on here. This method never turns it off when
					// nothing qualifies, so an alert raised earlier stays visible.
					GameSystems.Instance.uiHud.achievementAlert.SetActive(true);
				}

				// Incremental achievement update for the app store
				AppStoreManager.Instance.IncrementAchievement(kvp.Key);
			}
		}




		GoalManager goalManager = GoalManager.Instance;
		if (goalManager != null)
		{
			// Goal rows are written into the manager's existing activeGoals array in place, so
			// that array must hold at least as many slots as the response lists goals.
			SimpleJSON.JSONNode goalProgress = message.ResponseJson["Goals"];
			ParseJSONGoalProgress(goalManager.activeGoals, goalProgress);
			
			if (goalManager.AreAnyCompleteAndUnrewarded())
			{
				GameSystems.Instance.uiHud.achievementAlert.SetActive(true);
			}
		}


		GameSystems gameSystems = GameSystems.Instance;
		if (gameSystems != null)
		{
			PlayerData playerData = gameSystems.playerData;
			if (playerData != null)
			{
				// UserData is a positional array whose slots are addressed by EUserData values.
				// When the node is null, the player's values and the HUD are left unchanged.
				var userDataNode = message.ResponseJson["UserData"];
				if (userDataNode != null)
				{
					playerData.metal = userDataNode[(int)PlayerData.EUserData.Metal].AsInt;
					playerData.food = userDataNode[(int)PlayerData.EUserData.Food].AsInt;
					playerData.ore = userDataNode[(int)PlayerData.EUserData.Ore].AsInt;
					playerData.prestige = userDataNode[(int)PlayerData.EUserData.Prestige].AsInt;
					playerData.shieldTime = userDataNode[(int)PlayerData.EUserData.ShieldTime].AsInt;
					playerData.attackTime = userDataNode[(int)PlayerData.EUserData.AttackTime].AsInt;
					playerData.scoutTime = userDataNode[(int)PlayerData.EUserData.OreMineTime].AsInt;
					playerData.engineers = userDataNode[(int)PlayerData.EUserData.Engineers].AsInt;

					// The HUD is refreshed once, after all eight values are written, so it shows
					// the whole new set together.
					gameSystems.uiHud.Refresh();
				}
			}
		}
	}


	/// <summary>
	/// Replaces the contents of the shared device list with the devices in node. An existing list
	/// is cleared rather than reallocated, so any other holder of the same list sees the new
	/// contents. Each entry is a positional array of store id, store unique id and device unique
	/// id. A null node leaves the list empty.
	/// </summary>
	public static void ParseJSONPlayerDevices(SimpleJSON.JSONNode node)
	{
		GameSystems gameSystems = GameSystems.Instance;

		if (gameSystems.playerDevices == null)
		{
			gameSystems.playerDevices = new List<PlayerDevice>();
		}
		else
		{
			gameSystems.playerDevices.Clear();
		}
		
		if (node != (object)null)
		{
			var size = node.Count;
			for (var ii = 0; ii < size; ++ii)
			{

				var playerDevice = new PlayerDevice();
				playerDevice.appStoreId = node[ii][0].AsInt;
				playerDevice.appStoreUniqueId = node[ii][1].Value;
				playerDevice.deviceUniqueId = node[ii][2].Value;
				gameSystems.playerDevices.Add(playerDevice);
			}
		}
	}

	/// <summary>
	/// Rebuilds the shared list of selectable games the same way, clearing rather than replacing an
	/// existing list. Each entry is positional: user id, name, allegiance, metal, food, ore,
	/// prestige, last login time, then an array of store ids. A null node leaves the list empty.
	/// </summary>
	public static void ParseJSONSelectGames(SimpleJSON.JSONNode node)
	{
		GameSystems gameSystems = GameSystems.Instance;
		
		if (gameSystems.selectGamesData == null)
		{
			gameSystems.selectGamesData = new List<SelectGameData>();
		}
		else
		{
			gameSystems.selectGamesData.Clear();
		}
		
		if (node != (object)null)
		{
			var size = node.Count;
			for (var ii = 0; ii < size; ++ii)
			{
				
				var data = new SelectGameData();
				data.userId = node[ii][0].AsInt;
				data.userName = node[ii][1].Value;
				// GetHashCode on an enum value yields its underlying integer, so the allegiance is
				// Human only when slot 2 equals Human's numeric value. Every other number becomes
				// Alien.
				if (node[ii][2].AsInt == Allegiance.Human.GetHashCode()) { data.allegiance = Allegiance.Human; } else { data.allegiance = Allegiance.Alien; }
				data.metal = node[ii][3].AsInt;
				data.food = node[ii][4].AsInt;
				data.ore = node[ii][5].AsInt;
				data.prestige = node[ii][6].AsInt;
				data.lastLoginTime = node[ii][7].AsInt;
				// The store id array is sized from the element count of slot 8, so an empty JSON
				// array gives a zero-length array rather than null.
				data.appStores = new int[node[ii][8].AsArray.Count];
				for (int i = 0; i < node[ii][8].AsArray.Count; ++i)
				{
					data.appStores[i] = node[ii][8][i].AsInt;
				}
				gameSystems.selectGamesData.Add(data);
			}
		}
	}


	/// <summary>
	/// Fills every cell of an array the caller has already sized, from a JSON array of arrays. The
	/// dimensions come from outArray, not from node. Example: a 2x3 array reads node[0][0..2] and
	/// then node[1][0..2], and any extra JSON rows or columns are ignored. The lock on SyncRoot
	/// excludes other code that locks the same array while the copy runs.
	/// </summary>
	public static void ParseJSONArray2DAsFloat(float[,] outArray, SimpleJSON.JSONNode node)
	{
		lock(outArray.SyncRoot)
		{
			for (int i = 0; i < outArray.GetLength(0); ++i)
			{
				for (int j = 0; j < outArray.GetLength(1); ++j)
				{
					outArray[i, j] = node.AsArray[i].AsArray[j].AsFloat;
				}
			}
		}
	}

	/// <summary>
	/// Integer counterpart of ParseJSONArray2DAsFloat, with the same rule that the output array
	/// sets the dimensions and the same lock.
	/// </summary>
	public static void ParseJSONArray2D(int[,] outArray, SimpleJSON.JSONNode node)
	{
		lock(outArray.SyncRoot)
		{
			for (int i = 0; i < outArray.GetLength(0); ++i)
			{
				for (int j = 0; j < outArray.GetLength(1); ++j)
				{
					outArray[i, j] = node.AsArray[i].AsArray[j].AsInt;
				}
			}
		}
	}
	
	/// <summary>
	/// Copies node[i] into each slot in order. The output array's length sets how many elements are
	/// read, since GetLength(0) of a one-dimensional array is its length.
	/// </summary>
	public static void ParseJSONArray1D(int[] outArray, SimpleJSON.JSONNode node)
	{
		lock(outArray.SyncRoot)
		{
			for (int i = 0; i < outArray.GetLength(0); ++i)
			{
				outArray[i]     = node.AsArray[i].AsInt;
			}
		}
	}

	/// <summary>
	/// Float counterpart of ParseJSONArray1D, with the same sizing rule and lock.
	/// </summary>
	public static void ParseJSONArray1DAsFloat(float[] outArray, SimpleJSON.JSONNode node)
	{
		lock(outArray.SyncRoot)
		{
			for (int i = 0; i < outArray.GetLength(0); ++i)
			{
				outArray[i]     = node.AsArray[i].AsFloat;
			}
		}
	}


	/*
	 * Data is in the form:
	 * entry[id, total_level_1, total_level_2, total_level_3, reward_level_1, reward_level_2, reward_level_3, points_level_1, points_level_2, points_level_3]
	 */
	public static void ParseJSONAchievementList(Dictionary<string, AchievementManager.Achievement> outArray, SimpleJSON.JSONNode node)
	{
		// Each row adds or replaces one entry keyed by its id. The dictionary is not cleared
		// first, so ids absent from node keep their old definitions, and a repeated id keeps its
		// last row. The three levels of total, reward and points land at indices 0, 1 and 2.
		var nSize = node.Count;
		var id = string.Empty;

		for (var ii = 0; ii < nSize; ++ii)
		{
			// Fresh arrays are made for each row, so each Achievement owns its own arrays instead
			// of sharing one buffer with the other rows.
			var total = new int[3];
			var reward = new int[3];
			var points = new int[3];

			// The id node is converted implicitly to its string value when assigned to the string
			// variable.
			id = node.AsArray[ii].AsArray[(int)AchievementManager.EASindex.Id];


			total[0] = node.AsArray[ii].AsArray[(int)AchievementManager.EASindex.Total_1].AsInt;
			total[1] = node.AsArray[ii].AsArray[(int)AchievementManager.EASindex.Total_2].AsInt;
			total[2] = node.AsArray[ii].AsArray[(int)AchievementManager.EASindex.Total_3].AsInt;

			reward[0] = node.AsArray[ii].AsArray[(int)AchievementManager.EASindex.Reward_1].AsInt;
			reward[1] = node.AsArray[ii].AsArray[(int)AchievementManager.EASindex.Reward_2].AsInt;
			reward[2] = node.AsArray[ii].AsArray[(int)AchievementManager.EASindex.Reward_3].AsInt;


			points[0] = node.AsArray[ii].AsArray[(int)AchievementManager.EASindex.Points_1].AsInt;
			points[1] = node.AsArray[ii].AsArray[(int)AchievementManager.EASindex.Points_2].AsInt;
			points[2] = node.AsArray[ii].AsArray[(int)AchievementManager.EASindex.Points_3].AsInt;


			// Send to the hash map
			outArray[id] =
				new AchievementManager.Achievement {
					total = total,
					reward = reward,
					points = points
				};
		}
	}


	/*
	 * Data is in the form:
	 * entry[id, progress-value, rewarded-level]
	 */
	public static void ParseJSONAchievementProgress(Dictionary<string, AchievementManager.AchievementProgress> outArray, SimpleJSON.JSONNode node)
	{
		// Adds or replaces progress entries by id without clearing, as ParseJSONAchievementList
		// does. Given the fresh dictionary from ParseResponse, the result holds exactly the ids in
		// this response, and a repeated id keeps its last row.
		var nSize = node.Count;
		var id = string.Empty;

		for (var ii = 0; ii < nSize; ++ii)
		{	
			id = node.AsArray[ii].AsArray[(int)AchievementManager.EAPindex.Id];

			var progress = node.AsArray[ii].AsArray[(int)AchievementManager.EAPindex.Progress].AsInt;
			var rewarded = node.AsArray[ii].AsArray[(int)AchievementManager.EAPindex.Rewarded].AsInt;


			// Send to the hash map
			outArray[id] =
				new AchievementManager.AchievementProgress {
					progress = progress,
					rewarded = rewarded,
			};
		}
	}


	public static void ParseJSONGoalProgress(GoalManager.GoalProgress[] goalProgress, SimpleJSON.JSONNode node)
	{


		// Writes each goal row into the array slot at the same position. The array must have at
		// least node.Count slots, and slots past the last row keep their old values. The lock
		// serializes these writes with other code that locks the same array.
		lock (goalProgress.SyncRoot)
		{
			for (int ii = 0 ; ii < node.Count; ii++)
			{
				goalProgress[ii].id = node[ii][ (int)GoalManager.EASindex.Id ].AsInt;
				goalProgress[ii].typeid = node[ii][ (int)GoalManager.EASindex.TypeId ].AsInt;
				goalProgress[ii].timeEnd = node[ii][ (int)GoalManager.EASindex.TimeEnd ].AsInt;
				goalProgress[ii].type = node[ii][ (int)GoalManager.EASindex.Type ].AsInt;
				goalProgress[ii].prestigeReward = node[ii][ (int)GoalManager.EASindex.PrestigeReward ].AsInt;
				goalProgress[ii].oreReward = node[ii][ (int)GoalManager.EASindex.OreReward ].AsInt;
				// The node's text form is wrapped in quote characters, so quotes are stripped to
				// leave the bare name. Any quote characters inside the name are removed as well.
				goalProgress[ii].name = node[ii][ (int)GoalManager.EASindex.Name ].ToString().Replace("\"", string.Empty);
				goalProgress[ii].progress = node[ii][ (int)GoalManager.EASindex.Progress ].AsInt;
				goalProgress[ii].rewarded = node[ii][ (int)GoalManager.EASindex.Rewarded ].AsInt;
				goalProgress[ii].target = node[ii][ (int)GoalManager.EASindex.Target ].AsInt;
			}
		}

		// The flag is set on every call, even when node is empty, so an empty goal list still
		// marks the goals as set.
		GoalManager.Instance.InitialGoalsSet = true;
		return;
	}


	/*
	 * missionId, complete, foodTaken, metalTaken at indices 1 to 4
	 */
	public static void ParseJSONCampaignData(PlayerData.CampaignData[] campaignData, SimpleJSON.JSONNode node)
	{
		// Copies one row per campaign into the caller's array by position. Element 0 of each row
		// is not read, and the array needs at least node.Count slots.
		lock(campaignData.SyncRoot)
		{	
			int nCampaignCount = node.Count;

			for (int i = 0; i < nCampaignCount; ++i)
			{
				SimpleJSON.JSONNode currNode = node[i];
				campaignData[i].missionId = currNode[1].AsInt;
				campaignData[i].complete = currNode[2].AsInt;
				campaignData[i].foodTaken	= currNode[3].AsInt;
				campaignData[i].metalTaken	= currNode[4].AsInt;
			}
		}
	}


	public static void ParseJSONConflictStateData(out PlayerData.ConflictState conflictState, SimpleJSON.JSONNode node)
	{
		// Because conflictState is an out parameter, every field must be assigned here before the
		// method returns. The ten values are read from fixed positions 0 to 9.
		conflictState.state				= node[ 0 ].AsInt;
		conflictState.humanWins			= node[ 1 ].AsInt;
		conflictState.alienWins			= node[ 2 ].AsInt;
		conflictState.humanFood			= node[ 3 ].AsInt;
		conflictState.humanMetal		= node[ 4 ].AsInt;
		conflictState.humanOre			= node[ 5 ].AsInt;
		conflictState.alienFood			= node[ 6 ].AsInt;
		conflictState.alienMetal		= node[ 7 ].AsInt;
		conflictState.alienOre			= node[ 8 ].AsInt;
		conflictState.endTime			= node[ 9 ].AsInt;

		// Cheap attempt to prevent 50/50 tie
		if (conflictState.humanFood == conflictState.alienFood) {conflictState.humanFood += 1000;}
		// Equal metal totals get the same 1000 nudge for humans as food does. For example, 500 and
		// 500 become 1500 against 500, while 400 and 500 are left as they are. Ore ties are not
		// adjusted.
		if (conflictState.humanMetal == conflictState.alienMetal) {conflictState.humanMetal += 1000;}
	}

	public static void ParseJSONConflictPreviousStateData(out Allegiance previousConflictVictor, SimpleJSON.JSONNode node)
	{
		// Only the win counts in slots 1 and 2 are read. A tie such as 3 to 3 is reported as an
		// Alien victory, because the test is strictly greater than.
		int humanWins = node[ 1 ].AsInt;
		int alienWins = node[ 2 ].AsInt;
		previousConflictVictor = (humanWins > alienWins) ? Allegiance.Human : Allegiance.Alien;
	}
	
	
	public static void ParseJSONUnitData(PlayerData.UnitData[] unitData, SimpleJSON.JSONNode node)
	{
		// Updates each unit type's count, upgrading flag and remaining upgrade time from rows read
		// by position, skipping element 0. Rows map to array slots by index, so the array needs at
		// least node.Count entries.
		lock(unitData.SyncRoot)
		{	
			int unitTypeCount = node.Count;
			for (int i = 0; i < unitTypeCount; ++i)
			{
				unitData[i].unitCount = node.AsArray[i].AsArray[1].AsInt;
				// Convert.ToBoolean turns any nonzero integer into true and 0 into false.
				unitData[i].isUpgrading = Convert.ToBoolean(node.AsArray[i].AsArray[2].AsInt);
				unitData[i].timeToUpgrade = node.AsArray[i].AsArray[3].AsInt;
			}
		}
	}
	
	
	public static void ParseJSONUnitTrainingQueue(PlayerData.TrainingQueue trainingQueue, SimpleJSON.JSONNode node)
	{
		// Scans every row and keeps only those whose barracks index (element 3) matches this
		// queue's cell. One response listing several barracks can therefore be applied to each
		// queue in turn.
		int barracksCellIndex = trainingQueue.barracksCellIndex;

		int trainingQueueCount = node.Count;
		for (int i = 0; i < trainingQueueCount; ++i)
		{
			int barracksIndex = node.AsArray[i].AsArray[3].AsInt;
			// Rows are appended, never replaced, so a caller that wants only fresh data has to
			// clear unitTrainingDataList first. Example: with barracksCellIndex 2, the row [4, 3,
			// 60, 2] adds three units of archetype 4 with time value 60, while [4, 0, 0, 2] adds
			// nothing.
			if (barracksCellIndex == barracksIndex) // Make sure that the building has units training before attempting to fetch training data.
			{
				int unitArchetype	= node.AsArray[i].AsArray[0].AsInt;
				int unitCount		= node.AsArray[i].AsArray[1].AsInt;
				int timeToComplete	= node.AsArray[i].AsArray[2].AsInt;

				if (unitCount > 0) // only create training data for real units
				{
					trainingQueue.unitTrainingDataList.Add(new PlayerData.TrainingQueue.TrainingData((ActorManager.Archetype)unitArchetype, unitCount, timeToComplete));
				}
			}
		}
	}


	public static void ParseJSONOreData(List<GameData.OreData> outList, SimpleJSON.JSONNode node)
	{
		// Rebuilds the ore offer list from rows whose columns are located by the EOreData enum.
		// The list is cleared first, so it holds exactly the offers in node.
		outList.Clear();

		var size = node.Count;
		for (var ii = 0; ii < size; ++ii)
		{
			var data = new GameData.OreData();
			data = new GameData.OreData();
			data.identifier = node.AsArray[ii][(int)GameData.EOreData.Identifier].Value;
			data.name = node.AsArray[ii][(int)GameData.EOreData.Name].Value;
			data.amount = node.AsArray[ii][(int)GameData.EOreData.Amount].AsInt;
			data.cost = node.AsArray[ii][(int)GameData.EOreData.Cost].AsFloat;
			// Any nonzero OnSale value counts as on sale.
			data.onSale = Convert.ToBoolean(node.AsArray[ii][(int)GameData.EOreData.OnSale].AsInt);

			outList.Add(data);
		}

		// Request the actual costs from store
		AppStoreManager.Instance.LoadProducts();
	}




	public static void ParseJSONDebrisCollectData(GameData.DebrisCollectData[] outArray, SimpleJSON.JSONNode node)
	{


		// Replaces each slot with a new DebrisCollectData built from the row's resource type, cost
		// and time columns, which are located by the EADSsort enum. Slots beyond node.Count keep
		// whatever they held before.
		lock(outArray.SyncRoot)
		{	
			int nDebrisCount = node.Count;
			for (int i = 0; i < nDebrisCount; ++i)
			{
				int resourceSpendType = node.AsArray[i].AsArray[(int)DebrisManager.EADSsort.Resource].AsInt;
				int cost = node.AsArray[i].AsArray[(int)DebrisManager.EADSsort.Cost].AsInt;
				int time = node.AsArray[i].AsArray[(int)DebrisManager.EADSsort.Time].AsInt;

				outArray[i] = new GameData.DebrisCollectData();
				outArray[i].resourceSpendType = resourceSpendType;
				outArray[i].cost = cost;
				outArray[i].time = time;
			}
		}
	}



	public static System.Collections.IEnumerator DebugSyncError(NetworkMessage message, string post)
	{
		// Reports a sync error as an ordinary queued request, so the report waits behind any
		// request already in flight.
		message.AddParameter("a", "syncError");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		message.AddParameter("error", post);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator Version(NetworkMessage message)
	{
		// Each request builder from here on follows one pattern: put the action name under "a" and
		// the arguments into the message, then start SendRequest on the shared instance and wait
		// for it. The caller reads the outcome from the same message afterwards.
		message.AddParameter("a", "version");
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator StartingData(NetworkMessage message, string userUniqId, string forceUserId = "0")
	{
		// Get list of values

		message.AddParameter("a", "startingData");
		// Sends the identifiers the server needs to find or begin this player's session: store
		// ordinal, device and store ids, push token, the requested user id and serialized device
		// data. forceUserId defaults to "0".
		message.AddParameter("appStoreId", AppStoreManager.Instance.GetOrdinal());		//Session_App_Type.AppStore
		message.AddParameter("deviceUniqueId", userUniqId);
		message.AddParameter("appStoreUniqueId", AppStoreManager.Instance.GetUniqueId());//Session_Device_User_Id
		message.AddParameter("appStorePushToken", AppStoreManager.Instance.GetPushToken()); //SessionPushToken

		//Facebook info
		var facebookId = string.Empty;
		if (AppStoreManager.Facebook.GetAuthenticationStatus() == AppStoreManager.AuthenticationStatus.Succeeded)
		{
			facebookId = AppStoreManager.Facebook.GetUniqueId();
			var loggedInUser = AppStoreManager.Facebook.GetUser();
			if (loggedInUser != null)
			{
				message.AddParameter("facebookUserData", loggedInUser.Serialize());
			}
		}
		message.AddParameter("facebookId", facebookId);

		
		message.AddParameter("forceUserId", forceUserId);
		
		var deviceData = new AppStoreDevice();
		message.AddParameter("deviceData", deviceData.Serialize());

		// Append the game center info if player is authenticated
		if (AppStoreManager.Instance.GetAuthenticationStatus() == AppStoreManager.AuthenticationStatus.Succeeded)
		{
			var deviceUserData = AppStoreManager.Instance.GetUser();
			message.AddParameter("deviceUserData", deviceUserData.Serialize());
		}
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator StaticData(NetworkMessage message)
	{
		message.AddParameter("a", "staticData");
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}


	public static System.Collections.IEnumerator UserCheckIDExists(NetworkMessage message, string userUniqId, string facebookId = "")
	{
		// Unlike StartingData, this request takes the Facebook id from the caller, with an empty
		// string as the default.
		message.AddParameter("a", "userCheckIDExists");
		message.AddParameter("appStoreId", AppStoreManager.Instance.GetOrdinal());
		message.AddParameter("appStoreUniqueId", AppStoreManager.Instance.GetUniqueId());
		message.AddParameter("deviceUniqueId", userUniqId);
		message.AddParameter("facebookId", facebookId);
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator UserCreateAccount(NetworkMessage message, int race, string userUniqId)
	{
		// The Facebook id is looked up as in StartingData, and stays empty when that sign-in has
		// not succeeded.
		var facebookId = string.Empty;
		if (AppStoreManager.Facebook.GetAuthenticationStatus() == AppStoreManager.AuthenticationStatus.Succeeded)
		{
			facebookId = AppStoreManager.Facebook.GetUniqueId();
		}


		// get list of values to post
		message.AddParameter("a", "userCreateAccount");
		message.AddParameter("appStoreId", AppStoreManager.Instance.GetOrdinal());
		message.AddParameter("appStoreUniqueId", AppStoreManager.Instance.GetUniqueId());
		message.AddParameter("appStorePushToken", AppStoreManager.Instance.GetPushToken());
		message.AddParameter("deviceUniqueId", userUniqId);
		message.AddParameter("facebookId", facebookId);
		message.AddParameter("race", race);
		// race is compared with Alien's underlying enum value. A match sends the alien ore bonus,
		// and any other value sends the human bonus.
		if (race == Allegiance.Alien.GetHashCode())
		{
			message.AddParameter("oreBonus", GameSystems.Instance.alienOreBonus);
		}
		else
		{
			message.AddParameter("oreBonus", GameSystems.Instance.humanOreBonus);
		}
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}


	//
	//	==========================
	//	USER
	//	==========================
	//	

	public static System.Collections.IEnumerator UserLogout(NetworkMessage message)
	{
		// SendRequest recognises this action name and clears the stored session id as it sends the
		// request.
		message.AddParameter("a", "userLogout");
		yield return Instance.StartCoroutine(SendRequest(message));
	}


	public static System.Collections.IEnumerator UserKeepConnectionAlive(NetworkMessage message)
	{
		// No userid is sent; only the session id that SendRequest attaches, when one exists, goes
		// with it.
		message.AddParameter("a", "userKeepConnectionAlive");
		yield return Instance.StartCoroutine(SendRequest(message));
	}


	public static System.Collections.IEnumerator UserAppStoreUniqueIDCheckExists(NetworkMessage message, int appstoreid, string appstoreuniqueid, string deviceuniqueid)
	{
		// The three identifiers come from the caller rather than from AppStoreManager, unlike
		// StartingData, and are sent next to the current user id.
		message.AddParameter("a", "userAppStoreUniqueIDCheckExists");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);

		// The user for this overridden phone data is ignored, so need to pass these values as parameters
		message.AddParameter("appstoreid", appstoreid);
		message.AddParameter("appstoreuniqueid", appstoreuniqueid);
		message.AddParameter("deviceuniqueid", deviceuniqueid);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	public static System.Collections.IEnumerator UserAppStoreUniqueIDAdd(NetworkMessage message, int appstoreid, string appstoreuniqueid, string deviceuniqueid)
	{
		// Same parameter set as the check request, sent under the add action.
		message.AddParameter("a", "userAppStoreUniqueIDAdd");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);

		// The user for this overridden phone data is ignored, so need to pass these values as parameters
		message.AddParameter("appstoreid", appstoreid);
		message.AddParameter("appstoreuniqueid", appstoreuniqueid);
		message.AddParameter("deviceuniqueid", deviceuniqueid);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	public static System.Collections.IEnumerator UserAppStoreUniqueIDRemove(NetworkMessage message, int appstoreid, string appstoreuniqueid, string deviceuniqueid)
	{
		// Same parameter set as the check request, sent under the remove action.
		message.AddParameter("a", "userAppStoreUniqueIDRemove");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);

		// The user for this overridden phone data is ignored, so need to pass these values as parameters
		message.AddParameter("appstoreid", appstoreid);
		message.AddParameter("appstoreuniqueid", appstoreuniqueid);
		message.AddParameter("deviceuniqueid", deviceuniqueid);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	//
	//	==========================
	//	CAMPAIGN
	//	==========================
	//	
	public static System.Collections.IEnumerator CampaignCompleteMission(NetworkMessage message, int missionId, int level, int foodTaken, int metalTaken, int campaignId)
	{
		// All five mission values are sent exactly as given, with no range checks here.
		message.AddParameter("a", "campaignCompleteMission");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("missionid", missionId);
		message.AddParameter("level", level);
		message.AddParameter("foodTaken", foodTaken);
		message.AddParameter("metalTaken", metalTaken);
		message.AddParameter("campaignId", campaignId);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	//
	//	==========================
	//	USER STUFF
	//	==========================
	//	
	public static System.Collections.IEnumerator UserSetName(NetworkMessage message, string name)
	{
		// No userid is sent with the name.
		message.AddParameter("a", "userSetName");
		message.AddParameter("name", name);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	//
	//	==========================
	//	BASE STUFF
	//	==========================
	//	
	public static System.Collections.IEnumerator BaseLayout(NetworkMessage message)
	{
		// Asks for the current user's base under the short action name "base".
		message.AddParameter("a", "base");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator BuildingAdd(NetworkMessage message, int nType, int nLoc, int nOre = 0)
	{
		// New buildings are always sent with level 0, and nOre is 0 when the caller gives no ore
		// amount.
		message.AddParameter("a", "add");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("loc", nLoc);
		message.AddParameter("level", 0);
		message.AddParameter("ore", nOre);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator BuildingStartUpgrade(NetworkMessage message, int nType, int nLoc, int nOre)
	{
		// Unlike BuildingAdd, the ore amount is required here.
		message.AddParameter("a", "lvl");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("loc", nLoc);
		message.AddParameter("ore", nOre);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator BuildingCancelUpgrade(NetworkMessage message, int nType, int nLoc)
	{
		// This action sends the location under "location", while the add, upgrade and collect
		// requests use "loc".
		message.AddParameter("a", "buildingCancelUpgrade");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("location", nLoc);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator BuildingMove(NetworkMessage message, int nType, int nLocFrom, int nLocTo)
	{
		// Sends both the source and the target location for a building of the given type.
		message.AddParameter("a", "move");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("locFrom", nLocFrom);
		message.AddParameter("locTo", nLocTo);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator BuildingCollection(NetworkMessage message, int nType, int nLoc)
	{
		// Identifies the building by type and location, as the speed-up request does.
		message.AddParameter("a", "collect");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("loc", nLoc);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator BuildingSpeedUp(NetworkMessage message, int nType, int nLoc)
	{
		message.AddParameter("a", "speedup");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("loc", nLoc);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator BuildingCheckUpgrades(NetworkMessage message)
	{
		message.AddParameter("a", "checkUpgrades");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator BuildingRepairAll(NetworkMessage message)
	{
		// Sends only the action and the user id, with no building named.
		message.AddParameter("a", "buildingRepairAll");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}


	public static System.Collections.IEnumerator BuildingSetDestroyed(NetworkMessage message, int nType, int nLoc, int nDestroyed)
	{
		message.AddParameter("a", "buildingSetDestroyed");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("loc", nLoc);
		message.AddParameter("bDestroyed", nDestroyed);	// 0/1
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator BuildingLeadersCampSetHealth(NetworkMessage message, float health)
	{
		// The health value goes to AddParameter as a float, without the invariant formatting used
		// for attack positions.
		message.AddParameter("a", "leadersCampSetHealth");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("health", health);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}	
	
	public static System.Collections.IEnumerator BuildingLeaderHeal(NetworkMessage message)
	{
		message.AddParameter("a", "leaderHeal");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	

	//
	//	==========================
	//	UNIT STUFF
	//	==========================
	//	
	public static System.Collections.IEnumerator UnitStartTraining(NetworkMessage message, int nType, int nLoc, int nAmount, int nOre = 0)
	{
		// nOre defaults to 0, as in BuildingAdd.
		message.AddParameter("a", "unitTrain");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("loc", nLoc);
		message.AddParameter("amount", nAmount);
		message.AddParameter("ore", nOre);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator UnitProcessTrainingQueue(NetworkMessage message)
	{
		message.AddParameter("a", "unitProcessTrainingQueue");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator UnitCancelTraining(NetworkMessage message, int nType, int nLoc, int nAmount)
	{
		message.AddParameter("a", "unitCancelTrain");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("loc", nLoc);
		message.AddParameter("amount", nAmount);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
		
	/// <summary>
	/// Only the barracks location is sent, with no unit type or amount.
	/// </summary>
	public static System.Collections.IEnumerator UnitSpeedUpTraining(NetworkMessage message, int nLoc)
	{
		message.AddParameter("a", "unitTrainingSpeedup");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("loc", nLoc);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator UnitStartUpgrade(NetworkMessage message, int nType, int nOre = 0)
	{	
		// Unit upgrades are keyed by unit type only, with no location, and nOre defaults to 0.
		message.AddParameter("a", "unitStartUpgrade");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("ore", nOre);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator UnitCheckUpgrades(NetworkMessage message)
	{
		message.AddParameter("a", "unitCheckUpgrades");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator UnitUpgradeSpeedup(NetworkMessage message, int nType)
	{
		message.AddParameter("a", "unitUpgradeSpeedup");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	//
	//	==========================
	//	ATTACK STUFF
	//	==========================
	//

	public static System.Collections.IEnumerator AttackStart(NetworkMessage message, 
	                                                         int nDefenderId = 0, 
	                                                         int nOre = 0)
	{
		// Both the defender id and the ore amount default to 0 when the caller leaves them out.
		message.AddParameter("a", "attackStart");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		message.AddParameter("defenderid", nDefenderId);
		message.AddParameter("ore", nOre);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator AttackCommit(NetworkMessage message, 
	                                                         int attackId,
	                                                         int defenderId)
	{
		// No userid is sent; the attack and defender ids are the only identifiers.
		message.AddParameter("a", "attackCommit");
		message.AddParameter("attackid", attackId);
		message.AddParameter("defenderid", defenderId);		
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator AttackCancel(NetworkMessage message, int defenderId)
	{
		message.AddParameter("a", "attackCancel");
		// The current user id goes under "attackerid" here rather than "userid".
		message.AddParameter("attackerid", GameSystems.Instance.playerData.userId);
		message.AddParameter("defenderid", defenderId);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}


	public static System.Collections.IEnumerator AttackEnd(NetworkMessage message, int nAttackId, int nDefenderId)
	{
		message.AddParameter("a", "attackEnd");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("attackid", nAttackId);
		message.AddParameter("defenderid", nDefenderId);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator AttackAddUnit(NetworkMessage message, int nAttackID, int nType, int nLevel, int nCount, float fLocX, float fLocY, int nTime)
	{
		message.AddParameter("a", "attackAddUnit");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("attackid", nAttackID);
		message.AddParameter("type", nType);
		message.AddParameter("level", nLevel);
		message.AddParameter("count", nCount);
		// Positions are formatted with the invariant culture, so the decimal separator is a period
		// on any device locale; 1.5 is sent as "1.5", never "1,5".
		message.AddParameter("locX", fLocX.ToString(CultureInfo.InvariantCulture));
		message.AddParameter("locY", fLocY.ToString(CultureInfo.InvariantCulture));
		message.AddParameter("time", nTime);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator AttackAddUnits(NetworkMessage message, int nAttackID, string attackDataString)
	{
		// Sends a batch of deployments as one string built by the caller, under "depData".
		message.AddParameter("a", "AttackAddUnits");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("attackid", nAttackID);
		message.AddParameter("depData", attackDataString);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator AttackLog(NetworkMessage message)
	{
		message.AddParameter("a", "attackLog");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	

	public static System.Collections.IEnumerator AttackData(NetworkMessage message, int nAttackId)
	{
		message.AddParameter("a", "attackData");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("attackid", nAttackId);

		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator AttackPostBattle(NetworkMessage message,
	 															  int nAttackId,
	                                                              int metalTaken,
	                                                              int foodTaken,
	                                                              int success,
	                                                              int prestige,
	                                                              int duration,
	                                                              string buildingsHealth,
	                                                              int unitsKilled,
	                                                              int medicsKilled,
	                                                              float leaderHealth)
	{
		// Reports the battle outcome. buildingsHealth is a string built by the caller and sent as
		// it is. The attack id goes under "attackId" with a capital I, unlike the "attackid" used
		// by the other attack requests.
		message.AddParameter("a", "attackPostBattle");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("attackId", nAttackId);
		message.AddParameter("metalTaken", metalTaken);
		message.AddParameter("foodTaken", foodTaken);
		message.AddParameter("success", success);
		message.AddParameter("prestige", prestige);
		message.AddParameter("duration", duration);
		message.AddParameter("buildingsHealth", buildingsHealth);
		message.AddParameter("unitsKilled", unitsKilled);
		message.AddParameter("medicsKilled", medicsKilled);
		message.AddParameter("leaderHealth", leaderHealth);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	
	//
	//	==========================
	//	BUY SHIELD
	//	==========================
	//	
	public static System.Collections.IEnumerator BuyShield(NetworkMessage message, int nHours)
	{
		// The number of hours is sent as given.
		message.AddParameter("a", "buyShield");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		message.AddParameter("hours", nHours);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator BuyBoost(NetworkMessage message, int nBoost)
	{
		message.AddParameter("a", "buyBoost");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		message.AddParameter("boost", nBoost);

		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator BuyBuildingBoost(NetworkMessage message, int type, int level, int location)
	{
		// The building is identified by type, level and location, sent under "location".
		message.AddParameter("a", "buyBuildingBoost");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		message.AddParameter("type", type);
		message.AddParameter("level", level);
		message.AddParameter("location", location);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator BuySwitchTeams(NetworkMessage message, int ore)
	{
		// The action is named "switchTeams" and carries the ore amount chosen by the caller.
		message.AddParameter("a", "switchTeams");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		message.AddParameter("ore", ore);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}	
	
	public static System.Collections.IEnumerator BuyResource(NetworkMessage message, int nResource, int nPercent)
	{
		// Sends which resource to buy and the percentage wanted, as given by the caller.
		message.AddParameter("a", "buyResource");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("resource", nResource);
		message.AddParameter("percent", nPercent);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}


	public static System.Collections.IEnumerator BuyOre(NetworkMessage message, AppStorePurchase purchase)
	{
		// Reports a completed store purchase to the server, with the receipt and signature as
		// proof of payment.
		FSDebug.Log("NetworkManager::BuyOre");
		
		message.AddParameter("a", "buyOre");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		//These values should match what was sent to the store 
		message.AddParameter("amount", purchase.CurrencyAmount);
		message.AddParameter("appStoreId", AppStoreManager.Instance.GetOrdinal());
		message.AddParameter("appStoreItemId", purchase.AppStoreItemId);
		message.AddParameter("appStoreIdentifier", purchase.AppStoreIdentifier);
		
		//These values will be used if the server cannot obtain them from the store.
		message.AddParameter("localCost", purchase.LocalCost);
		message.AddParameter("localCurrencyCode", purchase.LocalCurrencyCode);
		
		//Store proof of payment
		message.AddParameter("receiptData", purchase.ReceiptData);
		message.AddParameter("signature", purchase.Signature);

		// Save this purchase incase we do not receive the reward from the server
		// Start poll at beginning of next session.
		purchase.SaveToPrefs();

		// The purchase was saved before this request was queued, so the saved record exists even
		// while the request is still waiting behind others.
		yield return Instance.StartCoroutine(SendRequest(message));

		// Finish this transaction if the server was able to validate it.
		if (!message.QueryFailed)
		{
			// This runs only after SendRequest has also parsed the response. On a failed query the
			// transaction data is not cleared and the saved purchase remains.
			AppStoreManager.Instance.ClearTransactionData();
		}
	}
	     
	//
	//	===========================
	//	BUY ENGINEER
	//	===========================
	//   
	public static System.Collections.IEnumerator BuyEngineer(NetworkMessage message)
	{
		// Sends only the action and the user id.
		message.AddParameter("a", "buyEngineer");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	

	//
	//	===========================
	//	DEBRIS
	//	===========================
	//			
	public static System.Collections.IEnumerator DebrisStartCollecting(NetworkMessage message, int nType, int nLoc, int nOre)
	{
		// The ore amount is required here, unlike the optional ore of BuildingAdd.
		message.AddParameter("a", "debrisStartCollect");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("loc", nLoc);
		message.AddParameter("ore", nOre);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator DebrisCancelCollecting(NetworkMessage message, int nType, int nLoc)
	{
		// Identifies the debris by type and location, as the complete and speed-up requests do.
		message.AddParameter("a", "debrisCancelCollect");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("loc", nLoc);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator DebrisCompleteCollecting(NetworkMessage message, int nType, int nLoc)
	{
		message.AddParameter("a", "debrisCompleteCollect");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("loc", nLoc);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator DebrisSpeedUp(NetworkMessage message, int nType, int nLoc)
	{
		message.AddParameter("a", "debrisSpeedUp");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("loc", nLoc);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}


	//
	//	===========================
	//	GOAL/ACHIEVEMENT
	//	===========================
	//			
	public static System.Collections.IEnumerator GoalsUpdate(NetworkMessage message, int nType, int nLoc)
	{
		// Sends a type and a location with the goal update.
		message.AddParameter("a", "goalsUpdate");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("type", nType);
		message.AddParameter("loc", nLoc);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator GoalClaimDaily(NetworkMessage message, string goalString)
	{
		// The goal is identified by a string built by the caller, not by the numeric id read in
		// ParseJSONGoalProgress.
		message.AddParameter("a", "goalClaimDaily");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("goalString", goalString);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator GoalClaimWeekly(NetworkMessage message, string goalString)
	{
		// Same shape as the daily claim, under the weekly action.
		message.AddParameter("a", "goalClaimWeekly");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);

		message.AddParameter("goalString", goalString);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator AchievementClaim(NetworkMessage message, string achievementString, int nLevel = 1)
	{
		// nLevel defaults to 1 when no level is given.
		message.AddParameter("a", "claimAchievement");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("achievementString", achievementString);
		message.AddParameter("level", nLevel);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	//	
	//	==========================
	//	TUTORIAL
	//	==========================
	//			
	public static System.Collections.IEnumerator TutorialSetStage(NetworkMessage message, int nStage)
	{
		message.AddParameter("a", "tutorialSetStage");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		// The stage number is sent as given.
		message.AddParameter("stage", nStage);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}


	//	
	//	==========================
	//	CONFLICT / WAR
	//	==========================
	//	
	public static System.Collections.IEnumerator ConflictUpdateContribution(NetworkMessage message, 
		int foodLevel, 
		int metalLevel, 
		int oreLevel,
		int nUseOre = 0)
	{
		// The three resource levels are sent as given, and nUseOre defaults to 0.
		message.AddParameter("a", "conflictUpdateContribution");
		message.AddParameter("userid", GameSystems.Instance.playerData.userId);
		
		message.AddParameter("foodLevel", foodLevel);
		message.AddParameter("metalLevel", metalLevel);
		message.AddParameter("oreLevel", oreLevel);
		message.AddParameter("useOre", nUseOre);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}
	
	public static System.Collections.IEnumerator ConflictGetCurrentState(NetworkMessage message)
	{
		// Sends only the action name, with no userid, as do the previous-state, user-info and goal
		// queries below.
		message.AddParameter("a", "conflictGetCurrentState");
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}	
	
	public static System.Collections.IEnumerator ConflictGetPreviousState(NetworkMessage message)
	{
		message.AddParameter("a", "conflictGetPreviousState");
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	public static System.Collections.IEnumerator ConflictGetUserInfo(NetworkMessage message)
	{
		message.AddParameter("a", "conflictGetUserInfo");
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	
	//	==========================
	//	GOALS
	//	==========================	
	public static System.Collections.IEnumerator GoalGetCurrent(NetworkMessage message)
	{
		message.AddParameter("a", "goalGetCurrent");
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}


	//
	//	==========================
	//	DEBUG
	//	==========================
	//	
	public static System.Collections.IEnumerator DebugBaseCopy(NetworkMessage message, int nFromId, int nToId)
	{
		// Sends the source and target user ids for the copy, and no userid of its own.
		message.AddParameter("a", "copybase");
		
		message.AddParameter("fromId", nFromId);
		message.AddParameter("toId", nToId);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}

	
	public static System.Collections.IEnumerator DebugServerTest(NetworkMessage message)
	{
		message.AddParameter("a", "servertest");
		
		yield return Instance.StartCoroutine(SendRequest(message));			
	}

	public static System.Collections.IEnumerator UpdateUnitTraining(NetworkMessage message,
	                                                       string jsonUnitData,
	                                                       int location)
	{
		// Sends the unit training data as a JSON string built by the caller, together with a
		// location, and no userid.
		message.AddParameter("a", "updateUnitTraining");
		message.AddParameter("data", jsonUnitData);
		message.AddParameter("location", location);
		
		yield return Instance.StartCoroutine(SendRequest(message));
	}


}

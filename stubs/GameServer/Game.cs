// Stand-in for the game's PHP server: not the real server; it keeps each account in memory, answers every action
// the game sends (Web.cs) with the fields the client reads, and applies each action to the stored state (checking costs again).
// Static tables come from data.json ("Server" holds this stand-in's own settings). Time = unix seconds. Building rows and
// rules follow the client's reader (BuildingManager.CreateBuildings): level is 1-based (0 = new, under construction; table column = level - 1).
using System.Text.Json.Nodes;

sealed class Bld
{
	public int type, loc, level, timeToUpgrade, timeLastCollection, destroyed, boostEnd, kept;   // kept: a farm's or mine's hold at timeLastCollection
	public Bld Clone() => (Bld)MemberwiseClone();
}

sealed class TrainQueue { public int start; public List<int[]> items = new(); }   // items: [archetype, count]

sealed class Account
{
	public int id, race, metal, food, ore, prestige, shield, attackTime, scoutTime, tutorial, engineers, researchUnit = -1, researchEnd, lastTarget, conflictCycle = -1;
	public string name, uniq, google;
	public bool[] boosts = new bool[6];
	public List<Bld> bases = new();
	public int[] units = new int[8], unitLevels = new int[8], contrib = new int[5], goalPeriod = { -1, -1 }, goalProgress = new int[2], goalRewarded = new int[2];
	public Dictionary<int, TrainQueue> queues = new();
	public Dictionary<string, int[]> ach = new();                 // name -> [progress, rewarded]
	public int[,] campaign = new int[31, 3];                      // mission -> [stars, food taken, metal taken]
}

sealed class Attack
{
	public int id, attacker, defender, time, metal, food, ready, edge, xFactor, prestige, metalTaken, foodTaken, success, duration, mission;
	public bool committed, posted;
	public string attackerName, defenderName;
	public List<Bld> bases;
	public List<JsonArray> units = new();
}

sealed class Game
{
	readonly JsonObject D, S;
	readonly Dictionary<int, Account> accounts = new();
	readonly Dictionary<string, int[]> sessions = new();           // sid -> [account id, last seen]
	readonly List<Attack> attacks = new();
	readonly Dictionary<int, int[]> conflicts = new();             // cycle -> [humanWins, alienWins, hFood, hMetal, hOre, aFood, aMetal, aOre]
	readonly HashSet<string> transactions = new();
	public readonly List<string> analytics = new();               // query strings of the Apmetrix GETs received
	int offset, nextAttack = 1;
	string version, nextReply;

	public Game(string dataPath)
	{
		D = JsonNode.Parse(File.ReadAllText(dataPath)).AsObject();
		S = D["Server"].AsObject();
		version = (string)D["Version"];
	}

	readonly int frozen = int.TryParse(Environment.GetEnvironmentVariable("FS_SERVER_TIME"), out int t) ? t : 0;
	int Now => (frozen > 0 ? frozen : (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds()) + offset;
	int T(string typeName) => (int)D["Types"][typeName];
	int Tab(string key, int row, int col) => (int)D[key][row][col];
	int Val(string key, int i) => (int)D[key][i];
	int Sv(string key) => (int)S[key];
	static int I(Dictionary<string, string> f, string k) => int.TryParse(f.GetValueOrDefault(k), out int v) ? v : 0;
	static float F(Dictionary<string, string> f, string k) =>
		float.TryParse(f.GetValueOrDefault(k, "0").Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v) ? v : 0f;
	static string Fail(string error = null) => error == null ? "{\"result\":false}" : $"{{\"result\":false,\"error\":\"{error}\"}}";

	public void Test(string key, string value)
	{
		if (key == "next") nextReply = value;
		else if (key == "advance") offset += int.Parse(value);
		else if (key == "version") version = value;
		else if (key is "food" or "ore") foreach (Account acc in accounts.Values) { if (key == "food") acc.food = int.Parse(value); else acc.ore = int.Parse(value); }
		else if (key == "tutorial") foreach (Account acc in accounts.Values) acc.tutorial = int.Parse(value);
	}

	public string Handle(Dictionary<string, string> f, string sid)
	{
		string a = f.GetValueOrDefault("a", "");
		if (nextReply != null)
		{
			string r = nextReply;
			nextReply = null;
			return Fail(r == "false" ? null : r);
		}
		int now = Now;
		var o = new JsonObject { ["result"] = true };
		switch (a)
		{
			case "version": o["Version"] = version; return o.ToJsonString();
			case "conflictGetUserInfo": return o.ToJsonString();
			case "syncError": Console.Error.WriteLine("syncError: " + f.GetValueOrDefault("error")); return o.ToJsonString();
			case "staticData":
				foreach (var kv in D) if (kv.Key is not ("_about" or "Server" or "Types" or "GridWidth")) o[kv.Key] = kv.Value.DeepClone();
				o["Version"] = version;
				o["ServerTime"] = now;
				return o.ToJsonString();
			case "userCheckIDExists":
				o["value"] = ByDevice(f.GetValueOrDefault("uniqid"), f.GetValueOrDefault("googleId")) != null ? "TRUE" : "FALSE";
				return o.ToJsonString();
			case "userCreateAccount":
				if (ByDevice(f.GetValueOrDefault("uniqId"), f.GetValueOrDefault("googleId")) == null) NewAccount(I(f, "race") == 1 ? 1 : 0, f.GetValueOrDefault("uniqId", ""), f.GetValueOrDefault("googleId", ""), now);
				return o.ToJsonString();
			case "startingData":
			{
				Account acc = ByDevice(f.GetValueOrDefault("userUniqId"), f.GetValueOrDefault("googleId"));
				if (acc == null) return Fail();
				sid = Guid.NewGuid().ToString("N");
				sessions[sid] = new[] { acc.id, now };
				Settle(acc, now, 0);
				Starting(acc, now, o);
				o["PHPSessionID"] = sid;
				return o.ToJsonString();
			}
			case "conflictGetCurrentState": o["value"] = ConflictState(now); return o.ToJsonString();
			case "conflictGetPreviousState": o["value"] = ConflictPrevious(now); return o.ToJsonString();
			case "userLogout": if (!string.IsNullOrEmpty(sid)) sessions.Remove(sid); return o.ToJsonString();
		}
		Account acct = null;
		if (!string.IsNullOrEmpty(sid))
		{
			if (!sessions.TryGetValue(sid, out int[] s) || now - s[1] > Sv("SessionSeconds"))
			{
				sessions.Remove(sid);
				return Fail("timeout");
			}
			s[1] = now;
			acct = accounts[s[0]];
		}
		else accounts.TryGetValue(I(f, "userid") != 0 ? I(f, "userid") : I(f, "attackerid"), out acct);
		if (acct == null) return Fail();
		int ore0 = acct.ore, prestige0 = acct.prestige;
		Settle(acct, now, 0);
		if (!Act(a, f, acct, now, o)) return Fail();
		if (acct.ore != ore0) Ev(acct, acct.ore > ore0 ? "oreGained" : "oreSpent", Math.Abs(acct.ore - ore0));
		if (acct.prestige > prestige0) Ev(acct, "prestigeGained", acct.prestige - prestige0);
		Ev(acct, "maxOre", acct.ore, true);
		Ev(acct, "maxPrestige", acct.prestige, true);
		return o.ToJsonString();
	}

	bool Act(string a, Dictionary<string, string> f, Account acc, int now, JsonObject o)
	{
		int slack = Sv("CompleteSlack");
		Bld b = At(acc, f, "loc");
		switch (a)
		{
			case "userKeepConnectionAlive": case "checkUpgrades": case "unitCheckUpgrades": case "unitProcessTrainingQueue": case "debrisCompleteCollect":
				Settle(acc, now, slack);
				return true;
			case "tutorialSetStage":
				if (acc.tutorial == 9 && I(f, "stage") == 10)   // the last stage's end: TutorialManager tops up food and metal and gives a 12 h shield
				{
					acc.food = Capacity(acc, true);
					acc.metal = Capacity(acc, false);
					acc.shield = now + 43200;
				}
				acc.tutorial = Math.Clamp(I(f, "stage"), 0, 10);
				return true;

			// buildings
			case "add":
			{
				int type = I(f, "type"), time = BuildTime(acc, type, 0);
				if (type < 0 || type >= T("DebrisA") || acc.bases.Count(x => x.type == type) >= Tab("Limits", type, BaseCampLevel(acc))
					|| acc.bases.Any(x => x.loc == I(f, "loc")) || (time > 0 && Busy(acc, now) >= acc.engineers)
					|| !Pay(acc, Val("BuildingUpgradeResourceType", type), Tab("Costs", type, 0), I(f, "ore"))) return false;
				var nb = new Bld { type = type, loc = I(f, "loc"), timeToUpgrade = now + time, timeLastCollection = now };
				acc.bases.Add(nb);
				if (time == 0) Complete(acc, nb, now);
				return true;
			}
			case "lvl":
			{
				if (b == null || b.level < 1 || b.level > 9 || b.timeToUpgrade > 0 || IsDebris(b.type)
					|| (b.type != T("BaseCamp") && b.level > BaseCampLevel(acc))) return false;
				int time = BuildTime(acc, b.type, b.level);
				if ((time > 0 && Busy(acc, now) >= acc.engineers) || !Pay(acc, Val("BuildingUpgradeResourceType", b.type), Tab("Costs", b.type, b.level), I(f, "ore"))) return false;
				Fold(acc, b, now);
				b.timeToUpgrade = now + time;
				if (time == 0) Complete(acc, b, now);
				return true;
			}
			case "buildingCancelUpgrade":
			{
				b = At(acc, f, "location");
				if (b == null || b.timeToUpgrade <= now || IsDebris(b.type)) return false;
				Refund(acc, Val("BuildingUpgradeResourceType", b.type), Tab("Costs", b.type, b.level));
				b.timeToUpgrade = 0;
				b.timeLastCollection = now;
				if (b.level == 0) acc.bases.Remove(b);
				return true;
			}
			case "move":
			{
				b = At(acc, f, "locFrom");
				int to = I(f, "locTo");
				if (b == null || acc.bases.Any(x => x != b && x.loc == to)) return false;
				if (acc.queues.Remove(b.loc, out TrainQueue q)) acc.queues[to] = q;
				b.loc = to;
				return true;
			}
			case "collect": if (b == null) return false; Collect(acc, b, now); return true;
			case "speedup": case "debrisSpeedUp":
				if (b == null || b.timeToUpgrade <= now || !Spend(acc, OreFor(b.timeToUpgrade - now))) return false;
				Complete(acc, b, now);
				return true;
			case "buildingRepairAll": foreach (Bld x in acc.bases) x.destroyed = 0; return true;
			case "buyBuildingBoost":
			{
				b = At(acc, f, "location");
				if (b == null || b.level < 1 || !Spend(acc, Tab("BuildingBoostCosts", b.type, b.level - 1))) return false;
				Fold(acc, b, now);
				b.boostEnd = Math.Max(b.boostEnd, now) + Sv(b.type == T("Barracks") ? "TrainBoostSeconds" : "ResourceBoostSeconds");
				Ev(acc, "buildingBoosted", 1);
				return true;
			}

			// debris
			case "debrisStartCollect":
			{
				if (b == null || !IsDebris(b.type) || b.timeToUpgrade > 0) return false;
				JsonNode row = D["DebrisArray"][b.type - T("DebrisA")];
				int time = (int)row[5];
				if ((time > 0 && Busy(acc, now) >= acc.engineers) || !Pay(acc, (int)row[2], (int)row[3], I(f, "ore"))) return false;
				b.timeToUpgrade = now + time;
				if (time == 0) Complete(acc, b, now);
				return true;
			}
			case "debrisCancelCollect":
			{
				if (b == null || !IsDebris(b.type) || b.timeToUpgrade <= now) return false;
				JsonNode row = D["DebrisArray"][b.type - T("DebrisA")];
				Refund(acc, (int)row[2], (int)row[3]);
				b.timeToUpgrade = 0;
				return true;
			}

			// units
			case "unitTrain":
			{
				int type = I(f, "type"), n = I(f, "amount");
				b = acc.bases.Find(x => x.type == T("Barracks") && x.loc == I(f, "loc"));
				if (b == null || b.level < 1 || type < 0 || type > 7 || n < 1 || acc.unitLevels[type] < 1
					|| UnitsHoused(acc) + n * Val("UnitSizes", type) > UnitCapacity(acc)
					|| !Pay(acc, 0, n * Tab("UnitCosts", type, Math.Max(acc.unitLevels[type] - 1, 0)), I(f, "ore"))) return false;
				if (!acc.queues.TryGetValue(b.loc, out TrainQueue q)) acc.queues[b.loc] = q = new TrainQueue();
				if (q.items.Count == 0) q.start = now;
				int[] item = q.items.Find(x => x[0] == type);
				if (item != null) item[1] += n;
				else q.items.Add(new[] { type, n });
				return true;
			}
			case "unitCancelTrain":
			{
				int type = I(f, "type");
				if (!acc.queues.TryGetValue(I(f, "loc"), out TrainQueue q)) return false;
				int[] item = q.items.Find(x => x[0] == type);
				if (item == null) return false;
				int n = Math.Min(I(f, "amount"), item[1]);
				item[1] -= n;
				Refund(acc, 0, n * Tab("UnitCosts", type, Math.Max(acc.unitLevels[type] - 1, 0)));
				if (item[1] <= 0)
				{
					if (q.items.IndexOf(item) == 0) q.start = now;
					q.items.Remove(item);
				}
				o["value"] = UnitRows(acc);
				return true;
			}
			case "unitTrainingSpeedup":
			{
				if (!acc.queues.TryGetValue(I(f, "loc"), out TrainQueue q) || q.items.Count == 0) return false;
				Bld bar = acc.bases.Find(x => x.type == T("Barracks") && x.loc == I(f, "loc"));
				int left = q.start - now;
				foreach (int[] item in q.items) left += item[1] * UnitTime(acc, item[0], bar, now);
				if (!Spend(acc, OreFor(left * Mult(acc, bar, now)))) return false;
				foreach (int[] item in q.items)
				{
					acc.units[item[0]] += item[1];
					Ev(acc, "unitTrained", item[1]);
				}
				q.items.Clear();
				return true;
			}
			case "unitStartUpgrade":
			{
				int type = I(f, "type");
				if (acc.researchUnit >= 0 || type < 0 || type > 7 || acc.unitLevels[type] >= 5) return false;
				int lvl = acc.unitLevels[type], time = Tab("UnitUpgradeTimes", type, lvl);
				if (AcademyLevel(acc) < Tab("UnitUpgradeAcademyLevel", type, lvl) - 1 || !Pay(acc, 0, Tab("UnitUpgradeCosts", type, lvl), I(f, "ore"))) return false;
				acc.researchUnit = type;
				acc.researchEnd = now + time;
				Settle(acc, now, 0);
				return true;
			}
			case "unitUpgradeSpeedup":
				if (acc.researchUnit != I(f, "type") || !Spend(acc, OreFor(acc.researchEnd - now))) return false;
				acc.researchEnd = now;
				Settle(acc, now, 0);
				return true;

			// store
			case "buyShield":
			{
				int i = S["ShieldHours"].AsArray().Select(x => (int)x).ToList().IndexOf(I(f, "hours"));
				if (i < 0 || !Spend(acc, Val("ShieldCosts", i))) return false;
				acc.shield = Math.Max(acc.shield, now) + I(f, "hours") * 3600;
				Ev(acc, "oreItem", 1);
				return true;
			}
			case "buyBoost":
			{
				int i = I(f, "boost");
				if (i < 0 || i > 5 || acc.boosts[i] || !Spend(acc, Val("PermaBoostCosts", i))) return false;
				acc.boosts[i] = true;
				Ev(acc, "oreItem", 1);
				return true;
			}
			case "buyEngineer":
				if (acc.engineers >= (int)D["MaxEngineers"] || !Spend(acc, Val("EngineerCosts", acc.engineers))) return false;
				acc.engineers++;
				Ev(acc, "engineerBought", 1);
				Ev(acc, "oreItem", 1);
				return true;
			case "buyResource":
			{
				bool food = I(f, "resource") == 2;
				int have = food ? acc.food : acc.metal, target = (int)(I(f, "percent") / 100f * Capacity(acc, food));
				float perMin = 0;
				foreach (Bld x in acc.bases)
					if (x.level >= 1 && x.type == T(food ? "Farm" : "MetalMine"))
						perMin += 60f * Val(food ? "FarmRates" : "MineRates", x.level - 1) * ((x.boostEnd > now ? Sv("ResourceBoostFactor") : 1) + (acc.boosts[food ? 3 : 2] ? 0.1f : 0f));
				if (I(f, "percent") is < 1 or > 100 || target <= have || perMin <= 0 || !Spend(acc, (int)MathF.Ceiling((target - have) / perMin * (float)D["OrePerMinCost"]))) return false;
				if (food) acc.food = target; else acc.metal = target;
				Ev(acc, "oreItem", 1);
				return true;
			}
			case "buyOre":
			{
				string id = f.GetValueOrDefault("transactionId", "");
				JsonNode pack = S["Products"][f.GetValueOrDefault("productId", "")];
				if (pack == null || id.Length == 0 || !transactions.Add(id)) return false;
				acc.ore += Tab("ShopOreAmounts", (int)pack, 1);
				return true;
			}
			case "switchTeams":
				if (!Spend(acc, Sv("SwitchTeamsCost"))) return false;
				acc.race = 1 - acc.race;
				Ev(acc, "teamSwitched", 1);
				return true;

			// goals and achievements
			case "claimAchievement":
			{
				string key = f.GetValueOrDefault("achievementString", "");
				int level = I(f, "level");
				JsonNode row = D["AchievementList"].AsArray().FirstOrDefault(x => (string)x[0] == key);
				if (row == null || !acc.ach.TryGetValue(key, out int[] p) || level < 1 || level > 3 || p[1] != level - 1) return false;
				p[0] = Math.Max(p[0], (int)row[level]);
				p[1] = level;
				acc.ore += (int)row[3 + level];
				Ev(acc, "achievementOre", (int)row[3 + level]);
				return true;
			}
			case "goalClaimDaily": case "goalClaimWeekly":
			{
				int k = a == "goalClaimDaily" ? 0 : 1;
				JsonArray row = GoalRow(acc, k);
				if ((string)row[7] != f.GetValueOrDefault("goalString") || acc.goalRewarded[k] != 0 || now >= (int)row[2]) return false;
				acc.goalProgress[k] = Math.Max(acc.goalProgress[k], (int)row[10]);
				acc.goalRewarded[k] = 1;
				acc.ore += (int)row[6];
				acc.prestige += (int)row[5];
				return true;
			}

			// conflict
			case "conflictUpdateContribution":
			{
				int k = Cycle(now), foodLevel = I(f, "foodLevel"), metalLevel = I(f, "metalLevel"), oreLevel = I(f, "oreLevel"), useOre = I(f, "useOre");
				if (ConflictEnd(now) - now < (int)S["ConflictTimes"][1] || foodLevel is < 0 or > 3 || metalLevel is < 0 or > 3 || oreLevel is < 0 or > 3) return false;
				int foodCost = (int)S["GCfoodMetalTierCost"][foodLevel], metalCost = (int)S["GCfoodMetalTierCost"][metalLevel], oreCost = (int)S["GCOreDonationTierCost"][oreLevel];
				if (useOre < 0 || useOre + oreCost > acc.ore || ((acc.food < foodCost || acc.metal < metalCost) && useOre == 0)) return false;
				int[] c = Conflict(k), team = acc.race == 0 ? new[] { 2, 3, 4 } : new[] { 5, 6, 7 };
				int foodGiven = Math.Min(foodCost, acc.food), metalGiven = Math.Min(metalCost, acc.metal);
				acc.food -= foodGiven; acc.metal -= metalGiven; acc.ore -= useOre + oreCost;
				c[team[0]] += foodGiven; c[team[1]] += metalGiven; c[team[2]] += oreCost;
				if (foodLevel > 0) acc.contrib[0] = foodLevel;
				if (metalLevel > 0) acc.contrib[1] = metalLevel;
				if (oreLevel > 0) acc.contrib[2] = oreLevel;
				Ev(acc, "oreDonated", oreCost);
				return true;
			}

			// battles
			case "attackStart": return AttackStart(acc, I(f, "defenderid"), I(f, "ore"), now, o);
			case "attackCommit":
			{
				Attack at = Own(acc, I(f, "attackid"));
				if (at == null) return false;
				at.committed = true;
				if (accounts.TryGetValue(at.defender, out Account d)) { d.attackTime = now; d.scoutTime = 0; }
				return true;
			}
			case "attackCancel":
			{
				Attack at = attacks.FindLast(x => x.attacker == acc.id && x.defender == I(f, "defenderid") && !x.committed);
				if (at != null) attacks.Remove(at);
				if (accounts.TryGetValue(I(f, "defenderid"), out Account d) && d != acc) d.scoutTime = 0;
				return true;
			}
			case "attackEnd":
			{
				Attack at = Own(acc, I(f, "attackid"));
				if (at == null) return false;
				if (accounts.TryGetValue(at.defender, out Account d)) { d.attackTime = 0; d.scoutTime = 0; }
				return true;
			}
			case "attackAddUnit":
			{
				Attack at = Own(acc, I(f, "attackid"));
				int type = I(f, "type"), n = I(f, "count");
				if (at == null || type < 0 || type > 7 || n < 1 || acc.units[type] < n) return false;
				acc.units[type] -= n;
				for (int i = 0; i < n; i++) at.units.Add(new JsonArray(type, I(f, "level"), F(f, "locX"), F(f, "locY"), I(f, "time")));
				Ev(acc, "unitDeployed", n);
				return true;
			}
			case "attackPostBattle": return PostBattle(acc, f, now);
			case "campaignCompleteMission":
			{
				int m = I(f, "missionid");
				if (m < 1 || m > Sv("Missions")) return false;
				acc.campaign[m, 0] = Math.Max(acc.campaign[m, 0], Math.Clamp(I(f, "level"), 0, 3));
				acc.campaign[m, 1] += Math.Max(I(f, "foodTaken"), 0);
				acc.campaign[m, 2] += Math.Max(I(f, "metalTaken"), 0);
				return true;
			}
			case "attackLog":
			{
				var mine = new JsonArray();
				var against = new JsonArray();
				foreach (Attack at in Enumerable.Reverse(attacks))
				{
					if (!at.posted) continue;
					if (at.attacker == acc.id) mine.Add(LogRow(at, at.defenderName));
					if (at.defender == acc.id) against.Add(LogRow(at, at.attackerName));
				}
				o["value"] = new JsonArray(mine, against);
				return true;
			}
			case "attackData":
			{
				Attack at = attacks.Find(x => x.id == I(f, "attackid") && (x.attacker == acc.id || x.defender == acc.id));
				if (at == null) return false;
				var bases = new JsonArray();
				foreach (Bld x in at.bases) bases.Add(ReplayRow(x));
				o["value"] = new JsonArray(Row(at), bases, new JsonArray(at.units.Select(u => (JsonNode)u.DeepClone()).ToArray()), at.defenderName);
				return true;
			}
		}
		return false;
	}

	// ---------------------------------------------------------------- accounts and the starting data

	Account ByDevice(string uniq, string google) =>
		accounts.Values.FirstOrDefault(x => (!string.IsNullOrEmpty(uniq) && x.uniq == uniq) || (!string.IsNullOrEmpty(google) && x.google == google));

	void NewAccount(int race, string uniq, string google, int now)
	{
		JsonNode st = S["Start"];
		var acc = new Account { id = accounts.Count + 1, race = race, uniq = uniq, google = google, metal = (int)st["metal"], food = (int)st["food"], ore = (int)st["ore"], engineers = (int)st["engineers"] };
		acc.name = "Commander " + acc.id;
		for (int i = 0; i < 8; i++) acc.unitLevels[i] = (int)st["unitLevels"][i];
		acc.bases = Layout(race, 0, now);
		foreach (JsonNode row in D["AchievementList"].AsArray()) acc.ach[(string)row[0]] = new int[2];
		accounts[acc.id] = acc;
	}

	List<Bld> Layout(int race, int level, int now) =>
		S["Start"]["base"][race.ToString()].AsArray().Select(r => new Bld
		{
			type = (int)r[0], loc = (int)r[2] * (int)D["GridWidth"] + (int)r[1], timeLastCollection = now,
			level = IsDebris((int)r[0]) ? (int)r[3] : Math.Max((int)r[3], level),
		}).ToList();

	static Bld At(Account a, Dictionary<string, string> f, string loc) => a.bases.Find(x => x.type == I(f, "type") && x.loc == I(f, loc));
	Attack Own(Account a, int id) => attacks.Find(x => x.id == id && x.attacker == a.id);

	static List<Bld> Copy(List<Bld> bases) => bases.Select(x => x.Clone()).ToList();

	void Starting(Account acc, int now, JsonObject o)
	{
		o["ServerTime"] = now;
		o["UserData"] = UserData(acc);
		o["BaseData"] = BaseRows(acc, acc.bases, now);
		o["UnitCounts"] = UnitRows(acc);
		o["UnitLevels"] = new JsonArray(acc.unitLevels.Select(x => (JsonNode)x).ToArray());
		var queue = new JsonArray();
		foreach (var kv in acc.queues)
			foreach (int[] item in kv.Value.items) queue.Add(new JsonArray(item[0], item[1], kv.Value.start, kv.Key));
		o["UnitTrainingQueue"] = queue;
		var campaign = new JsonArray();
		for (int m = 1; m <= Sv("Missions"); m++)
			if (acc.campaign[m, 0] + acc.campaign[m, 1] + acc.campaign[m, 2] > 0) campaign.Add(new JsonArray(m - 1, m, acc.campaign[m, 0], acc.campaign[m, 1], acc.campaign[m, 2]));
		o["CampaignData"] = campaign;
		o["ConflictContribution"] = new JsonArray(acc.contrib.Select(x => (JsonNode)x).ToArray());
		o["ConflictTimes"] = S["ConflictTimes"].DeepClone();
		o["ConflictState"] = ConflictState(now);
		o["ConflictPreviousState"] = ConflictPrevious(now);
		o["AchievementStatus"] = new JsonArray(acc.ach.Select(kv => (JsonNode)new JsonArray(kv.Key, kv.Value[0], kv.Value[1])).ToArray());
		o["Goals"] = new JsonArray(GoalRow(acc, 0), GoalRow(acc, 1));
	}

	static JsonArray UserData(Account a)
	{
		var u = new JsonArray(a.id, a.name, a.race, a.metal, a.food, a.ore, a.prestige, a.shield, a.attackTime);
		foreach (bool x in a.boosts) u.Add(x ? 1 : 0);
		u.Add(a.uniq); u.Add(a.tutorial); u.Add(a.engineers);
		for (int i = 18; i < 23; i++) u.Add(0);
		u.Add(a.scoutTime);
		return u;
	}

	JsonArray BaseRows(Account a, List<Bld> bases, int now) => new JsonArray(bases.Select(x => (JsonNode)new JsonObject
	{
		["type"] = x.type, ["loc"] = x.loc, ["level"] = x.level, ["timeToUpgrade"] = x.timeToUpgrade, ["timeLastCollection"] = x.timeLastCollection,
		["stored"] = a == null ? 0 : Stored(a, x, now), ["destroyed"] = x.destroyed, ["health"] = 0, ["boostEnd"] = x.boostEnd,   // a building is wrecked at 0 hit points
	}).ToArray());

	static JsonArray ReplayRow(Bld x) => new JsonArray(x.type, x.loc, x.level, x.timeToUpgrade, x.destroyed);

	static JsonArray UnitRows(Account a) =>
		new JsonArray(Enumerable.Range(0, 8).Select(i => (JsonNode)new JsonArray(i, a.units[i], a.researchUnit == i ? 1 : 0, a.researchUnit == i ? a.researchEnd : 0)).ToArray());

	JsonArray GoalRow(Account a, int k)
	{
		int len = k == 0 ? 86400 : 604800, p = a.goalPeriod[k];
		JsonArray list = S[k == 0 ? "DailyGoals" : "WeeklyGoals"].AsArray();
		JsonNode g = list[p % list.Count];
		return new JsonArray(p % list.Count + 1, k, (p + 1) * len, 0, (int)g[1], (int)g[2], (int)g[3], (string)g[0], a.goalProgress[k], a.goalRewarded[k], (int)g[4]);
	}

	void Ev(Account a, string ev, int n, bool max = false)
	{
		foreach (JsonNode key in S["Events"][ev].AsArray())
		{
			if (a.ach.TryGetValue((string)key, out int[] p) && p[1] < 3) p[0] = max ? Math.Max(p[0], n) : p[0] + n;
			for (int k = 0; k < 2; k++)
				if (a.goalRewarded[k] == 0 && (string)GoalRow(a, k)[7] == (string)key) a.goalProgress[k] = Math.Max(0, a.goalProgress[k] + n);
		}
	}

	// ---------------------------------------------------------------- time-driven state

	void Settle(Account a, int now, int slack)
	{
		for (int k = 0; k < 2; k++)
		{
			int p = now / (k == 0 ? 86400 : 604800);
			if (a.goalPeriod[k] != p) { a.goalPeriod[k] = p; a.goalProgress[k] = 0; a.goalRewarded[k] = 0; }
		}
		foreach (Bld b in a.bases.ToList())
			if (b.timeToUpgrade > 0 && b.timeToUpgrade <= now + slack) Complete(a, b, now);
		if (a.researchUnit >= 0 && a.researchEnd <= now + slack)
		{
			a.unitLevels[a.researchUnit]++;
			a.researchUnit = -1;
			Ev(a, "unitResearched", 1);
		}
		foreach (var kv in a.queues) Train(a, kv.Key, kv.Value, now + slack);
		int academy = AcademyLevel(a);
		for (int i = 0; i < 8; i++)
			if (a.unitLevels[i] == 0 && academy >= 0 && Tab("UnitUpgradeTimes", i, 0) == 0 && academy >= Tab("UnitUpgradeAcademyLevel", i, 0) - 1) a.unitLevels[i] = 1;
		int cycle = Cycle(now);
		if (a.conflictCycle != cycle)
		{
			if (a.conflictCycle >= 0) a.contrib = new[] { 0, 0, 0, a.contrib[2], 0 };
			a.conflictCycle = cycle;
		}
	}

	void Complete(Account a, Bld b, int now)
	{
		b.timeLastCollection = Math.Min(b.timeToUpgrade, now);
		b.timeToUpgrade = 0;
		if (IsDebris(b.type)) a.bases.Remove(b);
		else b.level++;
	}

	void Train(Account a, int loc, TrainQueue q, int until)
	{
		Bld bar = a.bases.Find(x => x.type == T("Barracks") && x.loc == loc);
		while (q.items.Count > 0)
		{
			int arch = q.items[0][0], t = UnitTime(a, arch, bar, q.start);
			if (q.start + t > until) break;
			q.start += t;
			a.units[arch]++;
			Ev(a, "unitTrained", 1);
			if (--q.items[0][1] <= 0) q.items.RemoveAt(0);
		}
	}

	static float Mult(Account a, Bld barracks, int at) => (barracks != null && barracks.boostEnd > at ? 4f : 1f) + (a.boosts[0] ? 0.1f : 0f);

	int UnitTime(Account a, int arch, Bld barracks, int at) =>
		(int)MathF.Ceiling(Tab("UnitTimes", arch, Math.Max(a.unitLevels[arch] - 1, 0)) / Mult(a, barracks, at));

	// what a farm or mine holds: kept + rate per second x ((boost ? 2 : 1) + affinity 0.1) since timeLastCollection, up to its
	// own capacity; nothing is made while it is built or upgraded
	int Stored(Account a, Bld b, int now)
	{
		bool food = b.type == T("Farm");
		if (b.level < 1 || (!food && b.type != T("MetalMine"))) return 0;
		int elapsed = b.timeToUpgrade > 0 ? 0 : Math.Max(now - b.timeLastCollection, 0);
		int boosted = Math.Clamp(b.boostEnd - b.timeLastCollection, 0, elapsed);
		float made = b.kept + Val(food ? "FarmRates" : "MineRates", b.level - 1) * ((a.boosts[food ? 3 : 2] ? 1.1f : 1f) * elapsed + (Sv("ResourceBoostFactor") - 1f) * boosted);
		return (int)Math.Min(made, Tab("BuildingCapacities", b.type, b.level - 1));
	}

	void Fold(Account a, Bld b, int now)
	{
		b.kept = Stored(a, b, now);
		b.timeLastCollection = now;
	}

	void Collect(Account a, Bld b, int now)
	{
		Fold(a, b, now);
		b.kept -= Gain(a, b.type == T("Farm"), b.kept);
	}

	// adds up to the stores' room; returns what was added
	int Gain(Account a, bool food, int amount)
	{
		int add = Math.Clamp(Capacity(a, food) - (food ? a.food : a.metal), 0, amount);
		if (food) a.food += add; else a.metal += add;
		return add;
	}

	// ---------------------------------------------------------------- rules

	bool IsDebris(int type) => type >= T("DebrisA");
	// level indexes (table columns) of the base camp and of the best finished academy (-1: none)
	int BaseCampLevel(Account a) => a.bases.Where(x => x.type == T("BaseCamp")).Select(x => Math.Max(x.level - 1, 0)).DefaultIfEmpty(0).Max();
	int AcademyLevel(Account a) => a.bases.Where(x => x.type == T("Academy") && x.level >= 1).Select(x => x.level - 1).DefaultIfEmpty(-1).Max();

	// seconds to reach level index `column`, sped up by the best finished workshop
	int BuildTime(Account a, int type, int column)
	{
		float speed = a.bases.Where(x => x.type == T("Workshop") && x.level >= 1).Select(x => (float)D["BuildingWorkshopBoost"][x.level - 1]).DefaultIfEmpty(1f).Max();
		return IsDebris(type) ? 0 : (int)MathF.Ceiling(Tab("Times", type, column) / Math.Max(speed, 1f));
	}
	int Busy(Account a, int now) => a.bases.Count(x => x.timeToUpgrade > now);
	int UnitCapacity(Account a) => a.bases.Where(x => x.type == T("Barracks") && x.level >= 1).Sum(x => Val("UnitBarracksLimits", x.level - 1));
	int UnitsHoused(Account a) =>
		Enumerable.Range(0, 8).Sum(i => a.units[i] * Val("UnitSizes", i)) + a.queues.Values.SelectMany(q => q.items).Sum(x => x[1] * Val("UnitSizes", x[0]));
	int Capacity(Account a, bool food) =>
		a.bases.Where(x => x.level >= 1 && S[food ? "FoodStores" : "MetalStores"].AsArray().Any(n => T((string)n) == x.type)).Sum(x => Tab("BuildingCapacities", x.type, x.level - 1));
	int OreFor(float seconds) => (int)MathF.Ceiling(Math.Max(seconds, 0) / 60f * (float)D["OrePerMinCost"]);

	// resourceType 0 food, 1 metal; ore pays for a shortfall
	bool Pay(Account a, int resourceType, int cost, int ore)
	{
		int have = resourceType == 0 ? a.food : a.metal, take = Math.Min(have, cost);
		if (cost < 0 || ore < 0 || ore > a.ore || (have < cost && ore == 0)) return false;
		if (resourceType == 0) a.food -= take; else a.metal -= take;
		a.ore -= ore;
		Ev(a, resourceType == 0 ? "foodSpent" : "metalSpent", take);
		return true;
	}

	static bool Spend(Account a, int ore)
	{
		if (ore < 0 || ore > a.ore) return false;
		a.ore -= ore;
		return true;
	}

	void Refund(Account a, int resourceType, int amount)
	{
		if (resourceType == 0) a.food = Math.Min(a.food + amount, Capacity(a, true));
		else a.metal = Math.Min(a.metal + amount, Capacity(a, false));
	}

	// ---------------------------------------------------------------- global conflict

	int Period => (int)S["ConflictTimes"][0] + (int)S["ConflictTimes"][1];
	int Cycle(int now) => (int)Math.Floor((now - (double)Sv("ConflictEpoch")) / Period);
	int ConflictEnd(int now) => Sv("ConflictEpoch") + (Cycle(now) + 1) * Period;
	int[] Conflict(int cycle) => conflicts.TryGetValue(cycle, out int[] c) ? c : conflicts[cycle] = new int[8];

	int StateIndex(int cycle) => (cycle % Sv("ConflictStates") + Sv("ConflictStates")) % Sv("ConflictStates");

	JsonArray ConflictState(int now)
	{
		int[] c = Conflict(Cycle(now));
		return new JsonArray(StateIndex(Cycle(now)), c[0], c[1], c[2], c[3], c[4], c[5], c[6], c[7], ConflictEnd(now));
	}

	JsonArray ConflictPrevious(int now)
	{
		int[] c = Conflict(Cycle(now) - 1);
		return new JsonArray(StateIndex(Cycle(now) - 1), c[0], c[1]);
	}

	// ---------------------------------------------------------------- battles

	bool AttackStart(Account acc, int defender, int ore, int now, JsonObject o)
	{
		if (acc.units.Sum() == 0) { o["0"] = 0; return true; }
		var at = new Attack { attacker = acc.id, attackerName = acc.name, time = now, edge = acc.boosts[4] ? 1 : 0, xFactor = acc.boosts[5] ? 1 : 0 };
		int[] loot = { (int)S["BotLoot"][0], (int)S["BotLoot"][1] };
		Account target = null;
		if (defender < 0 && acc.tutorial < 10) at.defender = -1;
		else if (defender < 0)
		{
			int m = at.mission = -defender;
			if (m > Sv("Missions") || (m > 1 && acc.campaign[m - 1, 0] == 0)) return false;
			at.defender = defender;
			loot = new[] { Math.Max(loot[0] * m - acc.campaign[m, 1], 0), Math.Max(loot[1] * m - acc.campaign[m, 2], 0) };
		}
		else
		{
			if (defender == 0 && !Pay(acc, 0, Val("AttackFindTargetCosts", BaseCampLevel(acc)), ore)) return false;
			acc.shield = 0;   // attacking another player drops one's own shield (the client's ShieldActive prompt)
			target = defender > 0 ? accounts.GetValueOrDefault(defender) : PickTarget(acc, now);
			if (target == acc || (target != null && target.race == acc.race)) target = null;
		}
		if (target != null)
		{
			at.defender = target.id;
			at.defenderName = target.name;
			at.bases = Copy(target.bases);
			at.food = (int)(target.food * (float)S["LootShare"]);
			at.metal = (int)(target.metal * (float)S["LootShare"]);
			at.ready = target.boosts[1] ? 1 : 0;
			target.scoutTime = now;
		}
		else
		{
			at.defenderName = at.mission > 0 ? "Mission " + at.mission : (string)S["BotNames"][1 - acc.race];
			at.bases = Layout(1 - acc.race, at.mission > 0 ? Math.Min(9, 1 + (at.mission - 1) / 3) : 1, now);
			at.food = loot[0];
			at.metal = loot[1];
		}
		at.id = nextAttack++;
		attacks.Add(at);
		acc.lastTarget = at.defender;
		o["0"] = at.id;
		o["1"] = at.metal;
		o["2"] = at.food;
		o["4"] = BaseRows(target, at.bases, now);
		o["5"] = at.defender;
		o["6"] = at.defenderName;
		o["7"] = UnitRows(acc);
		o["8"] = UserData(acc);
		o["9"] = at.ready;
		return true;
	}

	// opponents of the other race, not shielded, not being scouted or attacked; the next one after the last target
	Account PickTarget(Account acc, int now)
	{
		var free = accounts.Values.Where(x => x.id != acc.id && x.race != acc.race && x.tutorial >= 10 && x.shield <= now
			&& x.attackTime <= now - 180 && x.scoutTime <= now - 30).OrderBy(x => x.id).ToList();
		return free.FirstOrDefault(x => x.id > acc.lastTarget) ?? free.FirstOrDefault();
	}

	bool PostBattle(Account acc, Dictionary<string, string> f, int now)
	{
		Attack at = Own(acc, I(f, "attackId"));
		if (at == null || at.posted) return false;
		at.posted = true;
		at.metalTaken = Math.Clamp(I(f, "metalTaken"), 0, at.metal);
		at.foodTaken = Math.Clamp(I(f, "foodTaken"), 0, at.food);
		at.success = Math.Clamp(I(f, "success"), 0, 3);
		at.prestige = I(f, "prestige");
		at.duration = I(f, "duration");
		Gain(acc, true, at.foodTaken);
		Gain(acc, false, at.metalTaken);
		acc.prestige = Math.Max(0, acc.prestige + at.prestige);
		if (accounts.TryGetValue(at.defender, out Account d))
		{
			d.food = Math.Max(0, d.food - at.foodTaken);
			d.metal = Math.Max(0, d.metal - at.metalTaken);
			d.prestige = Math.Max(0, d.prestige - Math.Max(at.prestige, 0));
			string[] h = f.GetValueOrDefault("buildingsHealth", "").Split(',', StringSplitOptions.RemoveEmptyEntries);
			for (int i = 0; i + 2 < h.Length; i += 3)
			{
				Bld b = d.bases.Find(x => x.type.ToString() == h[i] && x.loc.ToString() == h[i + 1]);
				if (b != null && int.TryParse(h[i + 2], out int hp) && hp <= 0) b.destroyed = 1;
			}
			if (at.success > 0 && ConflictEnd(now) - now < (int)S["ConflictTimes"][1]) Conflict(Cycle(now))[acc.race]++;
			if (at.success > 0) Ev(acc, "playerAttackWon", 1);
		}
		if (at.success > 0) Ev(acc, "attackWon", 1);
		if (at.success == 3) Ev(acc, "attackObliterated", 1);
		return true;
	}

	static JsonArray Row(Attack at) => new JsonArray(at.id, at.attacker, at.defender, at.prestige, at.time, at.metal, at.food,
		at.metalTaken, at.foodTaken, at.success, at.duration, at.ready, at.edge, at.xFactor, 0);

	static JsonArray LogRow(Attack at, string opponent)
	{
		JsonArray r = Row(at);
		r.Add(opponent);
		return r;
	}
}

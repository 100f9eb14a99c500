// Achievements, goals, the log book and its battle log, active boosts, settings.
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

public class LogbookTests
{
	static T Screen<T>(string name) where T : Component => StructureController.Instance.GetScreen(name).GetComponent<T>();

	// a child of a screen, active or not
	static GameObject Child(string screen, string path) => StructureController.Instance.GetScreen(screen).transform.FindChild(path).gameObject;

	static string Text(string screen, string path) => Child(screen, path).GetComponent<tk2dTextMesh>().text;

	static bool MusicPlaying() => AudioManager.Instance.GetComponentsInChildren<AudioSource>().Any(m => m.isPlaying && m.clip.name.StartsWith("Music"));

	static ScreenLogbook OpenLogbook(Play play)
	{
		play.Tap("UIHud/btnLog");
		play.UntilScreen("ScreenBattleLog");
		return Screen<ScreenLogbook>(ScreenLogbook.screenName);
	}

	static void OpenTab(Play play, string tab, string screen)
	{
		OpenLogbook(play);
		play.Tap(tab);
		play.UntilScreen(screen);
	}

	// buys the 12 hour shield in the shield shop (ore item: goal GOALD_ORE4, achievement ACH_MISC3)
	static void BuyShield(Play play)
	{
		play.Tap("UIHud/btnShopProtect");
		play.Tap("ScreenShopShield/shields0");
		play.Tap("ScreenConfirmOre/btnConfirm");
		play.UntilScreen("UIHud");
	}

	// a veteran logged in (again) when the daily goal is GOALD_ORE4 ("Make 1 purchases with alien ore"), that many seconds before it ends
	static Play DailyOrePurchaseGoal(int secondsLeft)
	{
		var first = Play.Veteran();
		JsonArray daily = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))["Server"]["DailyGoals"].AsArray();
		int index = daily.Select(g => (string)g[0]).ToList().IndexOf("GOALD_ORE4"), now = Play.Game.GetCurrentTime(), day = now / 86400 + 1;
		while (day % daily.Count != index) day++;
		Server.Test("advance", ((day + 1) * 86400 - secondsLeft - now).ToString());
		var play = first.Again();
		Assert.Equal("GOALD_ORE4", GoalManager.Instance.activeGoals[0].name);
		return play;
	}

	[Fact]
	public void AchievementWaitingShowsOnTheHudAndLogbookAndIsClaimedOnceForItsOre()
	{
		var play = Play.Veteran();
		UIHUD hud = Play.Game.uiHud;
		play.Runner.Wait(2f);
		Assert.True(hud.achievementAlert.activeSelf);   // 500 ore held: HOARDER (ACH_ORE5) tier 1 waits
		ScreenLogbook logbook = OpenLogbook(play);
		Assert.True(logbook.achievementAlert.activeSelf);

		play.Tap("btnAchievments");
		play.UntilScreen("ScreenAchievements");
		string shown = play.Show();
		Assert.Contains("text HeaderText: ATTACKING", shown);
		Assert.Contains("text AchievementName: HOARDER", shown);
		Assert.Contains("text AchievementDesc: Hold 100 alien ore at once.", shown);
		Assert.Contains("text AchievementProgress: 0 / 5", shown);
		int ore = Play.Game.playerData.ore, reward = AchievementManager.Instance.achievements["ACH_ORE5"].reward[0];

		play.Tap("ACH_ORE5");
		play.Runner.Wait(1f);
		Assert.Equal(ore + reward, Play.Game.playerData.ore);
		Assert.False(logbook.achievementAlert.activeSelf);
		shown = play.Show();
		Assert.DoesNotContain("ACH_ORE5", shown);
		Assert.Contains("text AchievementDesc: Hold 1000 alien ore at once.", shown);
		Assert.Contains("text AchievementProgress: " + reward + " / 50", shown);   // ORE HUNTER: ore earned from achievements

		play.Tap("ScreenLogBook/btnExit");
		play.UntilScreen("UIHud");
		Assert.False(hud.achievementAlert.activeSelf);

		play.Again();
		Assert.Equal(ore + reward, Play.Game.playerData.ore);
		Assert.Equal(1, AchievementManager.Instance.achievementProgress["ACH_ORE5"].rewarded);
		Assert.False(AchievementManager.Instance.IsCompleteAndUnrewarded("ACH_ORE5"));
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void AchievementTiersCountClaimInOrderFeedTheFinalOneAndUnlockOnPlayGamesWhenAllAreDone()
	{
		var play = Play.Veteran();
		AchievementManager achievements = AchievementManager.Instance;
		play.Runner.Wait(6f);   // signed in to Play Games; its achievement list arrives 5 s later

		achievements.IncrementAchievement("ACH_MISC2", 1);
		achievements.IncrementAchievement("ACH_MISC2", 1);
		Assert.Equal(2, achievements.achievementProgress["ACH_MISC2"].progress);
		achievements.IncrementAchievementMax("ACH_MISC5", 2);
		achievements.IncrementAchievementMax("ACH_MISC5", 1);
		Assert.Equal(2, achievements.achievementProgress["ACH_MISC5"].progress);   // a max never lowers
		string misc5 = "YOUR_GPG_ACHIEVEMENT_ID_MISC5";
		Func<double> onPlayGames = () => PlayGameServices.getAllAchievementMetadata().Single(a => a.achievementId == misc5).progress;
		play.Runner.Wait(6f);
		Assert.Equal(0.0, onPlayGames());   // tier 3 (3 stars) not reached

		int ore = Play.Game.playerData.ore, rewards = 0;
		achievements.IncrementAchievementMax("ACH_MISC5", 3);
		for (int tier = 0; tier < 3; tier++)
		{
			Assert.True(achievements.IsCompleteAndUnrewarded("ACH_MISC5"));
			rewards += achievements.achievements["ACH_MISC5"].reward[tier];
			achievements.ClaimReward("ACH_MISC5");
			Assert.Equal(tier + 1, achievements.achievementProgress["ACH_MISC5"].rewarded);
		}
		Assert.False(achievements.IsCompleteAndUnrewarded("ACH_MISC5"));
		achievements.IncrementAchievement("ACH_MISC5", 5);
		Assert.Equal(3, achievements.achievementProgress["ACH_MISC5"].progress);   // fully claimed: no more counting
		Assert.Equal(1, achievements.achievementProgress["ACH_MISC6"].progress);   // LEGEND counts the tier-1 claim
		Assert.Equal(ore + rewards, Play.Game.playerData.ore);
		play.Runner.Wait(6f);
		Assert.Equal(1.0, onPlayGames());

		var output = new StringWriter();
		TextWriter error = Console.Error;
		Console.SetError(output);
		try
		{
			OpenLogbook(play);
			play.Tap("btnAchievments");
			play.Tap("ScreenAchievements/btnGooglePlay");
		}
		finally { Console.SetError(error); }
		Assert.Contains("Play Games achievement " + misc5 + ": unlocked", output.ToString());

		play.Again();
		Assert.Equal(ore + rewards, Play.Game.playerData.ore);
		Assert.Equal(3, AchievementManager.Instance.achievementProgress["ACH_MISC5"].rewarded);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void DailyGoalCompletedByAnOrePurchaseIsClaimedOnceForOreAndPrestige()
	{
		var play = DailyOrePurchaseGoal(80000);
		GoalManager.GoalProgress goal = GoalManager.Instance.activeGoals[0];
		BuyShield(play);
		ScreenLogbook logbook = OpenLogbook(play);
		Assert.True(logbook.goalAlert.activeSelf);
		play.Tap("btnGoals");
		play.UntilScreen("ScreenGoals");
		Assert.Equal("Make 1 purchases with alien ore.", Text("ScreenGoals", "Goals0/GoalDesc"));
		Assert.Equal("Daily goal", Text("ScreenGoals", "Goals0/CategoryText"));
		Assert.Equal("Weekly goal", Text("ScreenGoals", "Goals1/CategoryText"));
		Assert.Equal(goal.oreReward + "x", Text("ScreenGoals", "Goals0/GoalOreReward"));
		Assert.Equal(goal.prestigeReward + "x", Text("ScreenGoals", "Goals0/GoalPrestigeReward"));
		GoalManager.GoalProgress weekly = GoalManager.Instance.activeGoals[1];
		Assert.Equal(string.Format("{0:#,0} / {1:#,0}", weekly.progress, weekly.target), Text("ScreenGoals", "Goals1/GoalProgress"));
		Assert.False(Child("ScreenGoals", "Goals0/GoalProgress").activeSelf);
		int ore = Play.Game.playerData.ore, prestige = Play.Game.playerData.prestige;

		play.Tap("Goals0/ClaimRewardButton");
		play.Runner.Wait(1f);
		Assert.Equal(ore + goal.oreReward, Play.Game.playerData.ore);
		Assert.Equal(prestige + goal.prestigeReward, Play.Game.playerData.prestige);
		Assert.False(Child("ScreenGoals", "Goals0/ClaimRewardButton").activeSelf);
		Assert.False(Child("ScreenGoals", "Goals0/GoalReward").activeSelf);
		Assert.False(logbook.goalAlert.activeSelf);
		GoalManager.Instance.ClaimReward(0);
		Assert.Equal(ore + goal.oreReward, Play.Game.playerData.ore);

		play.Again();
		Assert.Equal(1, GoalManager.Instance.activeGoals[0].rewarded);
		Assert.Equal(ore + goal.oreReward, Play.Game.playerData.ore);
		Assert.Equal(prestige + goal.prestigeReward, Play.Game.playerData.prestige);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void GoalCountsOnlyItsOwnKindAndAnExpiredGoalCannotBeClaimed()
	{
		var play = DailyOrePurchaseGoal(40);
		GoalManager goals = GoalManager.Instance;
		goals.IncrementGoal("GOALD_ORE2", 5);
		goals.IncrementGoalType("GOALD_ORE4", 1, 3);   // a typed count only reaches a goal asking for that type
		Assert.Equal(0, goals.activeGoals[0].progress);
		BuyShield(play);
		Assert.Equal(1, goals.activeGoals[0].progress);
		OpenTab(play, "btnGoals", "ScreenGoals");
		Assert.True(Child("ScreenGoals", "Goals0/ClaimRewardButton").activeSelf);
		int ore = Play.Game.playerData.ore, end = goals.activeGoals[0].timeEnd;

		play.Until(() => Play.Game.GetCurrentTime() >= end);
		play.Tap("Goals0/ClaimRewardButton");   // the moment it ran out
		Assert.Contains("message: This goal has expired.", play.Show());
		play.Runner.Frame();
		Assert.False(Child("ScreenGoals", "Goals0/ClaimRewardButton").activeSelf);
		Assert.False(goals.AreAnyCompleteAndUnrewarded());
		goals.ClaimReward(0);
		Assert.Equal(ore, Play.Game.playerData.ore);
		Assert.Equal(0, goals.activeGoals[0].rewarded);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void LogbookOpensOnTheBattleLogOfAttacksOnThePlayerAndSwitchesTabs()
	{
		var defender = Play.Veteran("human");
		int defenderId = Play.Game.playerData.userId;
		var attacker = Play.Army(2, "alien");
		int[] attacks = new int[5];
		for (int i = 0; i < attacks.Length; i++)
		{
			int attackId = attacks[i] = attacker.Send(w => w.AttackStart(defenderId, 0)).json["0"].AsInt;
			Assert.True(attackId > 0);
			attacker.Send(w => w.AttackPostBattle(attackId, 30, 50, 1, 9, 60, "", 0, 0));
			attacker.Send(w => w.AttackEnd(attackId, defenderId));
		}

		var play = defender.Again();
		ScreenLogbook logbook = OpenLogbook(play);
		string row = "ScrollableWindow/Content/" + attacks[4];   // the newest first
		play.Until(() => GameObject.Find("ScreenBattleLog/" + row) != null, 5f);
		Assert.Equal("50", Text("ScreenBattleLog", row + "/FoodStolenText"));
		Assert.Equal("30", Text("ScreenBattleLog", row + "/MetalStolenText"));
		Assert.Equal("-9", Text("ScreenBattleLog", row + "/Prestige"));
		Assert.EndsWith(" ago", Text("ScreenBattleLog", row + "/Time"));
		Assert.True(Child("ScreenBattleLog", row + "/ReplayButton").activeSelf);
		Assert.False(Child("ScreenBattleLog", "ScrollableWindow/Content/" + attacks[0] + "/ReplayButton").activeSelf);   // replays: the last 4 only
		Assert.False(logbook.btnBattleLog.GetComponent<BoxCollider>().enabled);   // the open tab is greyed out

		foreach (var (tab, screen) in new[] { ("btnAchievments", "ScreenAchievements"), ("btnGoals", "ScreenGoals"),
			("btnActiveBoosts", "ScreenActiveBoosts"), ("btnSettings", "ScreenSettings"), ("btnBattleLog", "ScreenBattleLog") })
		{
			play.Tap("ScreenLogBook/" + tab);
			play.UntilScreen(screen);
			Assert.False(GameObject.Find("ScreenLogBook/" + tab).GetComponent<BoxCollider>().enabled);
			Assert.True(UIShader.IsActiveShader(GameObject.Find("ScreenLogBook/" + tab), "Torus/Monochrome"));
		}
		Assert.True(logbook.btnSettings.GetComponent<BoxCollider>().enabled);
		play.Until(() => GameObject.Find("ScreenBattleLog/" + row) != null, 5f);
		play.Tap("ScreenLogBook/btnExit");
		play.UntilScreen("UIHud");
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void ActiveBoostsListThePermanentBoostsInForceAndLinkToTheBoostShopAndTheConflict()
	{
		var play = Play.Veteran();
		OpenTab(play, "btnActiveBoosts", "ScreenActiveBoosts");
		string shown = play.Show();
		Assert.Contains("text HeaderText: PERMANENT BOOSTS", shown);
		Assert.Contains("text BoostName: DRILL SERGEANT", shown);
		Assert.Contains("text HeaderText: GLOBAL CONFLICT BOOSTS", shown);
		Assert.Equal(6, shown.Split('\n').Count(l => l.EndsWith("/PermanentBoostBuy")));

		play.Tap("PermanentBoostBuy");
		play.UntilScreen("ScreenShopBoost");
		play.Tap("ScreenShopBoost/boosts0");
		play.Tap("ScreenConfirmOre/btnConfirm");
		play.UntilScreen("UIHud");
		Assert.True(Play.Game.playerData.aBoosts[(int)PlayerData.PermaBoost.TimerReduce]);

		OpenTab(play, "btnActiveBoosts", "ScreenActiveBoosts");
		GameObject drill = StructureController.Instance.GetScreen("ScreenActiveBoosts").GetComponentsInChildren<tk2dTextMesh>().First(t => t.text == "DRILL SERGEANT").transform.parent.gameObject;
		Assert.False(drill.transform.FindChild("PermanentBoostBuy").gameObject.activeSelf);
		Assert.False(UIShader.IsActiveShader(drill.transform.FindChild("IconBackground").gameObject, "Torus/Monochrome"));
		Assert.Equal(5, play.Show().Split('\n').Count(l => l.EndsWith("/PermanentBoostBuy")));

		play.Tap("GlobalConflictBoostDonate");
		play.UntilScreen("ScreenGlobalConflict");
		Assert.Equal(!Play.Game.isPreparationPhase, play.Show().Contains("message: " + LocalisationManager.Instance.GetString("GC_Donate_Error_Msg")));
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void SettingsShowUserAndVersionKeepMusicAndSoundInPlayerPrefsAndRollTheCredits()
	{
		var play = Play.Veteran();
		OpenTab(play, "btnSettings", "ScreenSettings");
		Assert.Equal(Play.Game.playerData.userId.ToString(), Text("ScreenSettings", "settingsUserID"));
		Assert.Equal(Play.Game.version, Text("ScreenSettings", "settingsVersion"));
		Assert.True(MusicPlaying());

		play.Tap("btnMusicOn");
		play.Tap("btnSfxOn");
		Assert.Equal(0, PlayerPrefs.GetInt("Music", 1));
		Assert.Equal(0, PlayerPrefs.GetInt("Sfx", 1));
		Assert.False(AudioManager.Instance.SoundEnabled);
		play.Runner.Wait(2f);
		Assert.False(MusicPlaying());   // faded out

		play.Tap("btnCreditsPlay");
		play.Runner.Wait(0.5f);
		Assert.Equal("Credits", Text("ScreenSettings", "settingsTitle"));
		Assert.Contains("text creditObjectPrefabs0(Clone): FALLING SKIES", play.Show());
		play.Do("touch 10 10");   // a touch ends the roll
		Assert.Equal("Adjust game settings", Text("ScreenSettings", "settingsTitle"));
		Assert.DoesNotContain(StructureController.Instance.GetScreen("ScreenSettings").GetComponentsInChildren<tk2dTextMesh>(), t => t.name.StartsWith("creditObjectPrefabs"));

		play.Runner.Quit();   // the app closed (Unity writes PlayerPrefs out), then opened again
		var again = play.Again();
		Assert.False(AudioManager.Instance.MusicEnabled);
		Assert.False(AudioManager.Instance.SoundEnabled);
		OpenTab(again, "btnSettings", "ScreenSettings");
		again.Tap("btnMusicOff");
		Assert.True(AudioManager.Instance.MusicEnabled);
		Assert.True(MusicPlaying());
		Assert.Equal(1, PlayerPrefs.GetInt("Music", 0));
		Assert.Empty(EngineHost.Exceptions);
	}
}

// Jobs 23, 24, 25 and the replay half of 20: multiplayer attack, campaign, under attack, replay.
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using Xunit;

public class BattleTests
{
	static void Send(Play play, Func<Web, IEnumerator> action)
	{
		var web = new Web();
		Play.Game.StartCoroutine(action(web));
		play.Until(() => web.queryReady);
	}

	// a veteran with a barracks and trained units, made through the server's own actions, logged in again
	static Play Army(string race = "human", int units = 10)
	{
		var first = Play.Veteran(race);
		int loc = 12 * 44 + 30;
		Send(first, w => w.BuildingAdd((int)BuildingManager.BuildingType.Barracks, loc));
		Server.Test("advance", "30");
		Send(first, w => w.BuildingCheckUpgrades());
		Send(first, w => w.UnitStartTraining(0, loc, units));
		Server.Test("advance", (units * 30).ToString());
		Send(first, w => w.UnitProcessTrainingQueue());
		var play = new Play(first.Device);
		play.Until(() => Play.InBuildMode);
		return play;
	}

	// a defender of the other race past the tutorial, with a straight-shooter tower beside its base camp
	static Play Defender(string race = "alien")
	{
		var d = Play.Veteran(race);
		Send(d, w => w.BuildingAdd((int)BuildingManager.BuildingType.Tower_Straight, 26 * 44 + 18));
		Server.Test("advance", "30");
		Send(d, w => w.BuildingCheckUpgrades());
		return d;
	}

	[Fact]
	public void ExploreUnderAttack()
	{
		var def = Defender();
		int defId = Play.Game.playerData.userId;
		var a = Army("human", 5);
		Web start = new Web();
		Play.Game.StartCoroutine(start.AttackStart(defId));
		a.Until(() => start.queryReady);
		int attackId = start.json["0"].AsInt;
		Send(a, w => w.AttackCommit(attackId, defId));
		Send(a, w => w.AttackPostBattle(attackId, 10, 10, 0, -5, 5000, "0,1032,0,", 5, 0));
		var d = new Play(def.Device);
		d.UntilScreen("ScreenUnderAttack", 30);
		Console.WriteLine(d.Show());
		d.Runner.Wait(12);
		Console.WriteLine(d.Show());
		Server.Test("advance", "170");
		d.Runner.Wait(12);
		Console.WriteLine(d.Show());
		Console.WriteLine("destroyed " + BuildingManager.Instance.GetPlayerBuildingRepairingListCount() + " count " + BuildingManager.Instance.GetPlayerBuildingCount());
		d.Tap("btnConfirm");
		d.Runner.Wait(12);
		Console.WriteLine("destroyed " + BuildingManager.Instance.GetPlayerBuildingRepairingListCount() + " count " + BuildingManager.Instance.GetPlayerBuildingCount());
		Console.WriteLine(string.Join("\n", EngineHost.Exceptions));
	}

	[Fact]
	public void ExploreCampaign()
	{
		var play = Army("human", 20);
		play.Tap("btnAttack");
		play.Tap("SinglePlayerMissions0/btnAttack");
		Console.WriteLine(play.Show());
		play.Tap("playButton");
		play.Until(() => Play.Game.eState == GameSystems.GameState.Battle, 20);
		Console.WriteLine(play.Show());
		play.Do("touch 100 100 3");
		for (int k = 0; k < 30 && Display.TopScreenName() != "ScreenPostBattle"; k++) { play.Runner.Wait(5); }
		Console.WriteLine(play.Show());
		play.Tap("btnReturnHome");
		play.Until(() => Play.InBuildMode);
		play.Tap("btnAttack");
		Console.WriteLine(play.Show());
		Console.WriteLine(string.Join("\n", EngineHost.Exceptions));
	}

	[Fact]
	public void Explore()
	{
		var def = Defender();
		var play = Army();
		Console.WriteLine("units " + Play.Game.playerData.aUnitData[0].unitCount);
		play.Tap("btnAttack");
		play.Tap("ScreenSinglePlayerMap/btnAttack");
		play.Until(() => Play.Game.eState == GameSystems.GameState.Battle, 20);
		Console.WriteLine(play.Show());
		play.Do("touch 100 100");
		play.Do("touch 120 100");
		play.Do("touch 100 120 1.5");
		for (int k = 0; k < 12 && Display.TopScreenName() != "ScreenPostBattle"; k++) { play.Runner.Wait(5); Console.WriteLine(play.Show()); }
		Console.WriteLine(play.Show());
		play.Tap("btnReturnHome");
		play.Until(() => Play.InBuildMode);
		Console.WriteLine(play.Show());
		Console.WriteLine(string.Join("\n", EngineHost.Exceptions));
		Console.WriteLine("=== DEFENDER");
		var d = new Play(def.Device);
		d.Until(() => Display.TopScreenName() != null && Display.TopScreenName() != "ScreenInAppPurchasesMsg" && Play.Game.eState == GameSystems.GameState.Build, 30);
		d.Runner.Wait(2);
		Console.WriteLine(d.Show());
		Console.WriteLine("destroyed " + BuildingManager.Instance.GetPlayerBuildingRepairingListCount());
		d.Tap("btnConfirm");
		d.Runner.Wait(15);
		Console.WriteLine("destroyed " + BuildingManager.Instance.GetPlayerBuildingRepairingListCount());
		d.Tap("btnLog");
		d.Until(() => GameObject.Find("1") != null, 5);
		Console.WriteLine(d.Show());
		d.Tap("1/ReplayButton");
		d.Until(() => Play.Game.eState == GameSystems.GameState.Battle, 20);
		for (int k = 0; k < 14 && Display.TopScreenName() != "ScreenPostBattle"; k++) { d.Runner.Wait(5); Console.WriteLine(d.Show()); }
		d.Runner.Wait(5); 
		Console.WriteLine(d.Show());
		Console.WriteLine(string.Join("\n", EngineHost.Exceptions));
	}
}

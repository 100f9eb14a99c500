// Multiplayer attack, replay from the battle log, campaign mission, under attack;
// then the battle rules they rest on. Armies and defences are made through the server's own actions.
using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class BattleTests
{
	// an alien account with a straight-shooter tower above its base camp; returns its user id
	static int Defender(out string device)
	{
		var d = Play.Veteran("alien");
		d.Send(w => w.BuildingAdd((int)BuildingManager.BuildingType.Tower_Straight, 26 * 44 + 18));
		Server.Test("advance", "20");
		d.Send(w => w.BuildingCheckUpgrades());
		device = d.Device;
		return Play.Game.playerData.userId;
	}

	static BattleManager Battle => BattleManager.Instance;

	static void UntilScouting(Play play)
	{
		play.Until(() => Play.Game.eState == GameSystems.GameState.Battle && Battle != null && Battle.IsScouting(), 30);
	}

	// from Build mode straight at one opponent (>0) or campaign mission (<0), as the game's own transition does
	static void AttackDirectly(Play play, int target)
	{
		if (target < 0) Play.Game.playerData.singlePlayerMissionIndex = -target;   // as the map does
		Play.Game.TransitionToAttackMode(target, false, 0, target < 0);
		UntilScouting(play);
	}

	static Building TargetBuilding(BuildingManager.BuildingType type) => BuildingManager.Instance.GetPlayerBuildingList(type)[0];

	[Fact]
	public void AnAttackFromTheHudScoutsDeploysFightsTheTowerAndBringsTheLootHome()
	{
		int defender = Defender(out string defenderDevice);
		var play = Play.Army(10);
		play.Send(w => w.BuyShield(12));
		Play.Game.playerData.shieldTime = Play.Game.GetCurrentTime() + 12 * 3600;   // as ScreenShopShield sets it
		int food = Play.Game.playerData.food, metal = Play.Game.playerData.metal, prestige = Play.Game.playerData.prestige;
		play.Tap("btnAttack");
		play.Tap("ScreenSinglePlayerMap/btnAttack");
		play.UntilScreen(ScreenPromptOkCancel.screenName);   // attacking drops the shield
		play.Tap("ScreenPromptOkCancel/btnConfirm");
		UntilScouting(play);
		int skips = 0;
		for (; Battle.targetUserId != defender && skips < 40; skips++)
		{
			play.Tap("goNextTargetButton");
			play.Until(() => Battle == null || !Battle.IsScouting(), 10);
			UntilScouting(play);
		}
		Assert.Equal(defender, Battle.targetUserId);
		Assert.Contains("targetNameText: Commander", play.Show());

		play.TouchCell(18, 33);
		Assert.True(Battle.IsBattleInProgress());
		play.TouchCell(12, 20, 1.2f);
		play.Runner.Wait(10f);
		string hud = play.Show();
		int left = (int)Math.Ceiling(Battle.battleTimer / 1000f);
		Assert.Contains($"goBattleTimer: {left / 60}m {left % 60}s", hud);
		Assert.Contains("availableLootBattleMetalText: " + Battle.targetMetal.ToString("#,0"), hud);
		Assert.Contains("damagePercentageText: " + Battle.GetDamagePercentage() + "%", hud);
		play.UntilScreen("ScreenPostBattle", 200);
		BattleManager battle = Battle;
		Assert.Contains(ActorManager.Instance.actorInstanceList, a => a.actorDead);   // the tower fired back
		Assert.True(battle.metalTaken > 0 && battle.foodTaken > 0);
		string shown = play.Show();
		Assert.Contains("DamageAmount: " + battle.GetDamagePercentage() + "%", shown);
		Assert.Contains(battle.isVictory > 0 ? "VICTORY!" : "DEFEAT!", shown);

		play.Tap("btnReturnHome");
		play.Until(() => Play.InBuildMode);
		PlayerData me = Play.Game.playerData;
		Assert.Equal(food - (skips + 1) * 50 + battle.foodWon, me.food);
		Assert.Equal(metal + battle.metalWon, me.metal);
		Assert.Equal(Math.Max(0, prestige + battle.prestigeWon), me.prestige);
		Assert.True(me.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount < 10);
		Assert.True(me.shieldTime <= Play.Game.GetCurrentTime());

		var defence = new Play(defenderDevice);
		defence.Until(() => Play.Game != null && Play.Game.eState == GameSystems.GameState.Build, 30);
		if (BuildingManager.Instance.GetPlayerBuildingRepairingListCount() > 0) defence.Tap("btnConfirm");
		defence.Tap("btnLog");
		defence.Until(() => GameObject.Find(battle.battleId.ToString()) != null, 5);
		Assert.Contains("MetalStolenText: " + battle.metalTaken.ToString("#,0"), defence.Show());
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void TheDefenderReplaysTheAttackFromTheBattleLogWithItsRecordedUnits()
	{
		int defender = Defender(out string defenderDevice);
		var play = Play.Army(8);
		AttackDirectly(play, defender);
		play.TouchCell(18, 33);
		play.TouchCell(12, 20, 1f);
		play.Runner.Wait(20f);
		play.Tap("goEndBattleButton");
		play.UntilScreen("ScreenPostBattle", 10);
		int id = Battle.battleId, food = Battle.foodTaken, metal = Battle.metalTaken, stars = Battle.isVictory, placed = Battle.aUnitsPlaced[(int)ActorManager.Archetype.CloseRange];
		int damage = Battle.GetDamagePercentage();

		var defence = new Play(defenderDevice);
		defence.Until(() => Play.Game != null && Play.Game.eState == GameSystems.GameState.Build, 30);
		var results = new System.Collections.Generic.List<string>();
		for (int run = 0; run < 2; run++)
		{
			if (Display.TopScreenName() == "ScreenHaveBeenAttacked") defence.Tap("btnConfirm");
			defence.Tap("btnLog");
			defence.Until(() => GameObject.Find(id.ToString()) != null, 5);
			defence.Tap(id + "/ReplayButton");
			defence.Until(() => Play.Game.eState == GameSystems.GameState.Battle && Battle != null && Battle.IsBattleInProgress(), 30);
			Assert.True(Battle.bIsReplay);
			Assert.Equal(placed, Battle.aUnitCounts[(int)ActorManager.Archetype.CloseRange]);
			defence.Until(() => ActorManager.Instance.actorInstanceList.Count > 0, 5);
			Assert.InRange(Battle.battleTimer, 180000 - 40, 180000);
			defence.UntilScreen("ScreenPostBattle", 200);
			Assert.Equal(0, Battle.aUnitCounts[(int)ActorManager.Archetype.CloseRange]);
			results.Add($"{Battle.foodTaken} {Battle.metalTaken} {Battle.isVictory} {Battle.GetDamagePercentage()}");
			Assert.Contains(stars > 0 ? "DEFEAT!" : "VICTORY!", defence.Show());
			defence.Tap("btnReturnHome");
			defence.Until(() => Play.Game.eState == GameSystems.GameState.Build, 30);
		}
		Assert.Equal($"{food} {metal} {stars} {damage}", results[0]);
		Assert.Equal(results[0], results[1]);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void ACampaignMissionFromTheMapBriefingIsWonAndTheMapShowsItDone()
	{
		var play = Play.Army(20);
		int food = Play.Game.playerData.food;
		play.Tap("btnAttack");
		Assert.Null(Display.FindItem("SinglePlayerMissions1/btnAttack"));   // mission 2 is locked
		play.Tap("SinglePlayerMissions0/btnAttack");
		play.UntilScreen(ScreenMissionBriefing.screenName);
		Assert.Contains("Mission 1", play.Show());
		play.Tap("playButton");
		UntilScouting(play);
		Assert.True(Battle.bIsSinglePlayerCampaign);
		Assert.Equal(1, Battle.singlePlayerLevel);
		Assert.False(GameSystems.Instance.uiBattleHud.goNextTargetButton.activeSelf);
		play.TouchCell(12, 20, 3f);
		play.UntilScreen("ScreenPostBattle", 200);
		Assert.Equal(3, Battle.isVictory);
		int foodWon = Battle.foodWon;
		Assert.True(foodWon > 0);

		play.Tap("btnReturnHome");
		play.Until(() => Play.InBuildMode);
		Assert.Equal(3, Play.Game.playerData.aCampaignData[0].complete);
		Assert.Equal(food + foodWon, Play.Game.playerData.food);
		play.Tap("btnAttack");
		Assert.Contains("textSinglePlayerScore: x3", play.Show());
		Assert.NotNull(Display.FindItem("SinglePlayerMissions1/btnAttack"));
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void ALoginDuringAnAttackWaitsThenShowsTheAttackAndTheBaseRepairs()
	{
		var target = Play.Veteran("alien");
		int defender = Play.Game.playerData.userId;
		var attacker = Play.Army(1);
		int attack = attacker.Send(w => w.AttackStart(defender)).json["0"].AsInt, attackerId = Play.Game.playerData.userId;
		attacker.Send(w => w.AttackCommit(attack, defender));
		string attackerSession = Play.Game.phpSessionID;

		var play = new Play(target.Device);
		play.UntilScreen(ScreenUnderAttack.screenName, 30);
		Assert.Contains("Estimated time remaining: 2m", play.Show());
		play.Runner.Wait(12f);   // it asks the server again and goes on waiting
		Assert.Equal(GameSystems.GameState.UnderAttack, Play.Game.eState);

		// meanwhile, on the attacker's device, the battle ends with the defender's base camp wrecked
		string ownSession = Play.Game.phpSessionID;
		int ownId = Play.Game.playerData.userId;
		Play.Game.phpSessionID = attackerSession;
		Play.Game.playerData.userId = attackerId;
		play.Send(w => w.AttackPostBattle(attack, 10, 10, 1, 4, 60000, "0,1032,0,", 1, 0));
		play.Send(w => w.AttackEnd(attack, defender));
		Play.Game.phpSessionID = ownSession;
		Play.Game.playerData.userId = ownId;

		play.UntilScreen("ScreenHaveBeenAttacked", 15);
		Assert.Equal(GameSystems.GameState.Build, Play.Game.eState);
		Assert.True(TargetBuilding(BuildingManager.BuildingType.BaseCamp).isDestroyed);
		play.Tap("btnConfirm");
		play.Until(() => BuildingManager.Instance.GetPlayerBuildingRepairingListCount() == 0, 30);

		target.Again();
		Assert.False(TargetBuilding(BuildingManager.BuildingType.BaseCamp).isDestroyed);
		Assert.Empty(EngineHost.Exceptions);
	}

	// ---- the rules the battles rest on ----

	static float SafeZoneAlpha => SafeZoneManager.Instance.GetComponentsInChildren<tk2dSprite>().Max(t => t.color.a);

	[Fact]
	public void ATouchDeploysOnlyOnAFreeCellAwayFromBuildingsWhileUnitsAreLeft()
	{
		var play = Play.Army(1);
		AttackDirectly(play, -1);
		play.TouchCell(21, 21);   // on the base camp (cells 20..23)
		play.TouchCell(19, 21);   // beside it
		Assert.Equal(1, Battle.aUnitCounts[(int)ActorManager.Archetype.CloseRange]);
		Assert.True(Battle.IsScouting());
		play.TouchCell(17, 21);
		Assert.Equal(0, Battle.aUnitCounts[(int)ActorManager.Archetype.CloseRange]);
		Assert.True(Battle.IsBattleInProgress());
		Assert.Single(ActorManager.Instance.actorInstanceList);
		play.Until(() => SafeZoneAlpha < 0.05f, 5);   // the red ring fades once a unit is down
		play.TouchCell(17, 17);   // a free cell, but no unit left
		play.Runner.Wait(0.5f);
		Assert.True(SafeZoneAlpha > 0.1f);
		Assert.Single(ActorManager.Instance.actorInstanceList);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void UnitsGoForTheNearestBuildingUnlessTheyHaveAPriorityAndTowersShootThoseInRangeAtTheirRate()
	{
		int defender = Defender(out _);
		var play = Play.Army(2);
		AttackDirectly(play, defender);
		Building farm = TargetBuilding(BuildingManager.BuildingType.Farm), tower = TargetBuilding(BuildingManager.BuildingType.Tower_Straight);
		play.TouchCell(33, 12);   // next to the farm (28..30, 14..16), out of the tower's reach (18..19, 25..26, range 7)
		Actor far = ActorManager.Instance.actorInstanceList[0];
		play.Until(() => far.aiController.targetList.Count > 0, 5);
		Assert.Same(farm, far.aiController.targetList[0]);

		foreach (AIController pooled in ActorManager.Instance.GetComponentsInChildren<AIController>(true).Where(c => !c.gameObject.activeSelf))
			pooled.priorityTargetArchetype = BuildingManager.Archetype.Defensive;
		play.TouchCell(33, 11);
		Actor near = ActorManager.Instance.actorInstanceList.First(a => a != far);
		play.Until(() => near.aiController.targetList.Count > 0, 5);
		Assert.Same(tower, near.aiController.targetList[0]);

		var hits = new System.Collections.Generic.List<(int timer, int health)>();
		play.Until(() =>
		{
			if (hits.Count == 0 || hits[hits.Count - 1].health != near.HealthCurr) hits.Add((Battle.battleTimer, near.HealthCurr));
			return near.actorDead || Battle.IsBattleComplete();
		}, 120);
		Assert.True(near.actorDead);
		Assert.Equal(Enumerable.Range(0, 6).Select(i => 100 - 20 * i), hits.Select(h => h.health));
		for (int i = 2; i < hits.Count; i++) Assert.InRange(hits[i - 1].timer - hits[i].timer, 980, 1040);
		Assert.Equal(far.HealthMax, far.HealthCurr);
		play.Until(() => Battle.IsBattleComplete(), 200);   // the last unit falls once it comes near the tower
		Assert.True(far.actorDead);
		Assert.True(Battle.duration < 180000);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void LootFollowsEachHoldersDamageAndWhatIsWonStopsAtTheStoresRoom()
	{
		var army = Play.Army(6);
		Server.Test("food", "1990");   // 10 short of the base camp's 2000
		var play = army.Again();
		AttackDirectly(play, -1);   // mission 1: 500 food and 500 metal
		var holders = BuildingManager.Instance.GetPlayerBuildingTargetableList().Where(b => b.food + b.metal > 0).ToList();
		var share = holders.ToDictionary(b => b, b => (food: b.food, metal: b.metal));
		Assert.Equal(500, holders.Sum(b => b.food));
		Assert.Equal(500, holders.Sum(b => b.metal));
		play.TouchCell(26, 12, 1f);
		play.Until(() => holders.Any(b => b.HealthCurr < b.HealthMax && !b.IsDead), 60);
		foreach (Building b in holders.Where(b => !b.IsDead))
		{
			float dealt = b.HealthMax - b.HealthCurr;
			Assert.InRange(share[b].food - b.food, dealt * share[b].food / b.HealthMax - 1f, dealt * share[b].food / b.HealthMax);
			Assert.InRange(share[b].metal - b.metal, dealt * share[b].metal / b.HealthMax - 1f, dealt * share[b].metal / b.HealthMax);
		}
		Assert.Equal(500 - Battle.foodTaken, Battle.targetFood);
		play.Until(() => holders.Any(b => b.IsDead), 120);
		Assert.All(holders.Where(b => b.IsDead), b => Assert.Equal(0, b.food + b.metal));
		play.UntilScreen("ScreenPostBattle", 200);
		Assert.True(Battle.foodTaken > 10);
		Assert.Equal(10, Battle.foodWon);
		Assert.Equal(2000, Battle.playerFood);
		play.Tap("btnReturnHome");
		play.Until(() => Play.InBuildMode);
		Assert.Equal(2000, Play.Game.playerData.food);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void StarsComeFromTheBaseCampHalfAndAllOfTheBaseAndPrestigeFollowsThem()
	{
		var target = Play.Veteran("alien");
		int defender = Play.Game.playerData.userId;
		var play = Play.Army(20);
		AttackDirectly(play, defender);
		var stars = new System.Collections.Generic.List<(int stars, int damage, bool baseCamp)>();
		play.TouchCell(26, 12, 1.5f);
		play.Until(() =>
		{
			if (Battle.isVictory > stars.Count) stars.Add((Battle.isVictory, Battle.GetDamagePercentage(), Battle.killedBaseCamp));
			return Display.TopScreenName() == "ScreenPostBattle";
		}, 200);
		Assert.Equal(3, Battle.isVictory);
		Assert.All(GameSystems.Instance.uiBattleHud.victoryStars, star => Assert.Equal("UI_AchiveRibbon_01", star.GetComponent<tk2dSprite>().CurrentSprite.name));
		Assert.Equal(100, stars[2].damage);
		Assert.Contains(stars, s => s.baseCamp && (stars.IndexOf(s) == 0 || !stars[stars.IndexOf(s) - 1].baseCamp));
		Assert.Contains(stars, s => s.damage >= 50 && s.damage < 100);
		int won = Battle.prestigeWon;
		Assert.InRange(won, 12, 16);   // 3 or 4 for each of base camp, 50 %, 75 %, 100 %
		play.Tap("btnReturnHome");
		play.Until(() => Play.InBuildMode);
		Assert.Equal(won, Play.Game.playerData.prestige);

		AttackDirectly(play, defender);
		play.TouchCell(26, 12);
		play.Tap("goEndBattleButton");
		play.UntilScreen("ScreenPostBattle", 10);
		Assert.Equal(0, Battle.isVictory);
		int lost = Battle.prestigeWon;
		Assert.InRange(lost, -16, -12);   // under 50, 40, 30 and 20 %
		play.Tap("btnReturnHome");
		play.Until(() => Play.InBuildMode);
		Assert.Equal(Math.Max(0, won + lost), Play.Game.playerData.prestige);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void TheBattleBeginsAfterThirtySecondsOfScoutingAndEndsWhenTheTimerRunsOutOrOnSurrender()
	{
		var play = Play.Army(2);
		AttackDirectly(play, -1);
		play.Runner.Wait(29f);
		Assert.True(Battle.IsScouting());
		play.Until(() => Battle.IsBattleInProgress(), 2);
		play.TouchCell(26, 12);   // one soldier cannot bring 3,000 hit points down in three minutes
		play.Runner.Wait(170f);
		Assert.False(Battle.IsBattleComplete());
		play.Until(() => Battle.IsBattleComplete(), 15);
		Assert.Equal(180000, Battle.duration);
		play.UntilScreen("ScreenPostBattle", 5);
		play.Tap("btnReturnHome");
		play.Until(() => Play.InBuildMode);

		AttackDirectly(play, -1);
		play.TouchCell(26, 12);
		play.Runner.Wait(5f);
		play.Tap("goEndBattleButton");
		play.Until(() => Battle.IsBattleComplete(), 1);
		Assert.InRange(Battle.duration, 4000, 6000);
		play.UntilScreen("ScreenPostBattle", 5);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void EndingTheScoutCancelsTheAttackAndATargetWithoutTheFoodIsPaidInOre()
	{
		var play = Play.Army(2);
		AttackDirectly(play, -1);
		play.Tap("goEndBattleButton");
		play.Until(() => Play.InBuildMode, 10);
		Assert.Equal(2, Play.Game.playerData.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount);

		Server.Test("food", "20");
		var poor = play.Again();
		int ore = Play.Game.playerData.ore;
		poor.Tap("btnAttack");
		poor.Tap("ScreenSinglePlayerMap/btnAttack");
		poor.UntilScreen(ScreenConfirmOre.screenName);   // 30 food short at 60 a minute: ceil(0.5 min * 0.2) = 1 ore
		poor.Tap("ScreenConfirmOre/btnConfirm");
		UntilScouting(poor);
		Assert.Equal(ore - 1, Battle.playerOre);
		int first = Battle.battleId;
		poor.Tap("goNextTargetButton");
		poor.UntilScreen(ScreenConfirmOre.screenName);
		poor.Tap("ScreenConfirmOre/btnConfirm");
		poor.Until(() => Battle != null && Battle.IsScouting() && Battle.battleId != first, 10);
		Assert.Equal(ore - 2, Battle.playerOre);
		Assert.Equal(0, Battle.playerFood);

		Server.Test("food", "70");
		Server.Test("ore", "0");
		var broke = play.Again();
		broke.Tap("btnAttack");
		broke.Tap("ScreenSinglePlayerMap/btnAttack");
		UntilScouting(broke);
		Assert.Equal(20, Battle.playerFood);
		broke.Tap("goNextTargetButton");
		broke.UntilScreen(ScreenConfirmOre.screenName);
		broke.Tap("ScreenConfirmOre/btnConfirm");
		broke.UntilScreen(ScreenConfirmEnterShop.screenName);   // no ore for the shortfall: the food stays
		Assert.Equal(20, Battle.playerFood);
		Assert.Empty(EngineHost.Exceptions);
	}
}

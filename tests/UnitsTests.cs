// Train units in the barracks (queue, remove, ore for a food shortfall, finish with ore, boost, capacity) and
// research them in the academy (start, countdown, complete, finish with ore, academy level). The server keeps it all.
using System.Linq;
using UnityEngine;
using Xunit;
using Type = BuildingManager.BuildingType;

public class UnitsTests
{
	static PlayerData Player => Play.Game.playerData;
	static Building First(Type type) => BuildingManager.Instance.GetPlayerBuildingList(type).FirstOrDefault();
	static BuildingBarracks Barracks => (BuildingBarracks)First(Type.Barracks);
	static string Text(string path) => GameObject.Find(path).GetComponent<tk2dTextMesh>().text;

	// a veteran with the buildings bought in the shop and built
	static Play With(params string[] shopButtons)
	{
		var play = Play.Veteran();
		foreach (string button in shopButtons) play.Build(button);
		return play;
	}

	static Play Relogin(Play play)
	{
		var again = play.Again();
		again.Do("wait 0.1");
		return again;
	}

	// touches the building, then the selected-building panel's button that opens its screen
	static void Open(Play play, Type type, string button, string screen)
	{
		play.TouchBuilding(First(type));
		play.Tap(button);
		play.UntilScreen(screen, 1);
	}

	[Fact]
	public void UnitsQueuedInTheBarracksAreTrainedInTimeAndJoinTheArmy()
	{
		var play = With("BtnBarracks");
		int food = Player.food;
		Open(play, Type.Barracks, "trainButton", "ScreenUnitTraining");
		Assert.Equal("25", Text("trainUnitButtons0/Cost"));
		Assert.Equal("(0/20)", Text("unitCapacityText"));

		play.Tap("trainUnitButtons0");
		play.Tap("trainUnitButtons0");
		Assert.Equal(food - 50, Player.food);
		Assert.Equal("x2", Text("untrainUnitButtons0/unitTrainingCountText"));
		play.Tap("untrainUnitButtons0/minusButton");
		Assert.Equal(food - 25, Player.food);
		Assert.Equal(1, Barracks.GetUnitToTrainCount(ActorManager.Archetype.CloseRange));

		play.Do("wait 5");
		var bar = Barracks.GetComponentInChildren<UIUnitTrainingProgressBar>().progressBar.GetComponent<tk2dUIProgressBar>();
		Assert.InRange(bar.Value, 0.4f, 0.6f);
		play.Until(() => Player.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount == 1, 6);
		Assert.Equal("x1", Text("unitTrainedCountLabels0"));
		Assert.Equal(0, Barracks.GetTrainingQueueCount());
		Assert.Contains("no tappable item", play.Do("tap btnFinishNow"));   // hidden with the empty queue

		play.Tap("trainUnitButtons0/InfoButton");
		Assert.True(GameObject.Find("ScreenUnitTraining/unitInfoPanel").activeSelf);
		Assert.Equal(1, GameObject.Find("unitInfoPanel/UnitLevelStars").GetComponentsInChildren<Transform>().Length - 1);   // one star: level 1
		Assert.Equal(new[] { "10", "100", "25", "1" }, play.Show().Split('\n').Where(l => l.Contains("text ValueText")).Select(l => l.Split(": ")[1].Trim()));
		play.Tap("btnExit");
		Assert.Equal("UIBuildingSelectedHUD", Display.TopScreenName());
		Play.NoErrors();

		Relogin(play);
		Assert.Equal(1, Player.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount);
		Assert.Equal(food - 25, Player.food);
		Play.NoErrors();
	}

	[Fact]
	public void HoldingQueuesUnitsUntilTheBarracksIsFullAndTheQueueOutlastsALogin()
	{
		var play = With("BtnBarracks");
		int food = Player.food;
		Open(play, Type.Barracks, "trainButton", "ScreenUnitTraining");
		play.Hold("trainUnitButtons0", 3f);
		Assert.Equal(20, Barracks.GetUnitToTrainCount(ActorManager.Archetype.CloseRange));
		Assert.Equal(food - 20 * 25, Player.food);
		Assert.Equal("Free slots: 0", Text("slotsFreeText"));
		play.Tap("trainUnitButtons0");
		Assert.Contains("Barracks full!", play.Show());
		Assert.Equal(20, Barracks.GetUnitToTrainCount(ActorManager.Archetype.CloseRange));

		play.Hold("untrainUnitButtons0/minusButton", 1f);
		int left = Barracks.GetUnitToTrainCount(ActorManager.Archetype.CloseRange);
		Assert.InRange(left, 10, 16);
		Assert.Equal(food - left * 25, Player.food);
		Play.NoErrors();

		play = Relogin(play);
		Assert.Equal(left, Barracks.GetUnitToTrainCount(ActorManager.Archetype.CloseRange));
		Assert.Equal(food - left * 25, Player.food);
		Assert.InRange(Barracks.GetCurrentUnitTrainingTimeRemaining(), 1f, 9f);
		play.Until(() => Player.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount == 1, 10);
		Play.NoErrors();
	}

	[Fact]
	public void AFoodShortfallIsPaidWithOre()
	{
		var play = With("BtnBarracks");
		Server.Test("food", "10");
		play = Relogin(play);
		Open(play, Type.Barracks, "trainButton", "ScreenUnitTraining");
		play.Tap("trainUnitButtons0");
		Assert.Equal("ScreenConfirmOre", Display.TopScreenName());
		Assert.Equal("1", Text("ScreenConfirmOre/Button/Text"));
		play.Tap("ScreenConfirmOre/btnConfirm");
		Assert.Equal("ScreenUnitTraining", Display.TopScreenName());
		Assert.Equal((0, 499), (Player.food, Player.ore));
		Assert.Equal(1, Barracks.GetUnitToTrainCount(ActorManager.Archetype.CloseRange));
		Play.NoErrors();

		Relogin(play);
		Assert.Equal((0, 499), (Player.food, Player.ore));
		Assert.Equal(1, Barracks.GetUnitToTrainCount(ActorManager.Archetype.CloseRange));
	}

	[Fact]
	public void TheQueueIsFinishedWithOreOrSendsThePlayerToTheShop()
	{
		var play = With("BtnBarracks");
		Open(play, Type.Barracks, "trainButton", "ScreenUnitTraining");
		for (int i = 0; i < 7; i++) play.Tap("trainUnitButtons0");
		play.Tap("btnFinishNow");
		play.UntilScreen("ScreenConfirmOre", 1);
		Assert.Equal("1", Text("ScreenConfirmOre/Button/Text"));   // 70 s at 0.2 ore a minute, rounded up
		play.Tap("ScreenConfirmOre/btnConfirm");
		Assert.Equal((7, 499), (Player.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount, Player.ore));
		Assert.Equal(0, Barracks.GetTrainingQueueCount());
		Assert.Equal("x7", Text("unitTrainedCountLabels0"));
		Play.NoErrors();

		Server.Test("ore", "0");
		play = Relogin(play);
		Assert.Equal(7, Player.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount);
		Open(play, Type.Barracks, "trainButton", "ScreenUnitTraining");
		play.Tap("trainUnitButtons0");
		play.Tap("btnFinishNow");
		play.UntilScreen("ScreenConfirmOre", 1);
		play.Tap("ScreenConfirmOre/btnConfirm");
		Assert.Equal("ScreenConfirmEnterShop", Display.TopScreenName());
		Assert.Equal(1, Barracks.GetTrainingQueueCount());
		Play.NoErrors();
	}

	[Fact]
	public void ABoostedBarracksTrainsFourTimesFaster()
	{
		var play = With("BtnBarracks");
		Open(play, Type.Barracks, "boostButton", "ScreenConfirmOre");
		play.Tap("ScreenConfirmOre/btnConfirm");
		Assert.Equal(495, Player.ore);
		play.Tap("trainButton");
		play.UntilScreen("ScreenUnitTraining", 1);
		play.Tap("trainUnitButtons0");
		Assert.InRange(Barracks.GetCurrentUnitTrainingTimeRemaining(), 2.9f, 3f);   // 10 s / 4, rounded up
		play.Until(() => Player.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount == 1, 3.5f);
		Play.NoErrors();

		play.Do("wait 2");
		var again = Relogin(play);
		Assert.Equal(1, Player.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount);

		Open(again, Type.Barracks, "trainButton", "ScreenUnitTraining");
		again.Tap("trainUnitButtons0");
		Barracks.boostTimeRemaining = 0.5f;   // the boost's last half second
		again.Do("wait 1");
		Assert.InRange(Barracks.GetCurrentUnitTrainingTimeRemaining(), 9f, 10f);   // back to 10 s a unit
	}

	// the academy's research of a unit (its button, then the upgrade panel's research button; both answer after their tween)
	internal static void Research(Play play, int unit)
	{
		play.Tap("unitResearchButtons" + unit);
		play.Do("wait 0.3");
		play.Tap("researchUnitButton");
		play.Do("wait 0.3");
	}

	[Fact]
	public void ResearchInTheAcademyRaisesTheUnitLevelWhenItsTimeIsUp()
	{
		var play = With("BtnAcademy");
		int food = Player.food;
		Open(play, Type.Academy, "researchButton", "ScreenAcademy");
		play.Tap("unitResearchButtons0/InfoButton");
		play.Do("wait 0.3");
		Assert.True(GameObject.Find("ScreenAcademy/unitResearchPanelInfo").activeSelf);
		Assert.Equal(new[] { "10", "100", "25", "1" }, play.Show().Split('\n').Where(l => l.Contains("text ValueText")).Select(l => l.Split(": ")[1].Trim()));
		Assert.Equal(0, Player.aUnitLevels[(int)ActorManager.Archetype.LongRange]);
		play.Tap("unitResearchButtons1");
		play.Do("wait 0.3");
		Assert.Equal("300", Text("unitResearchPanelUpgrade/researchCostText"));
		Assert.Equal("Unlock", Text("unitResearchPanelUpgrade/unitActionText"));
		play.Tap("researchUnitButton");
		play.Do("wait 0.3");
		Assert.Equal(food - 300, Player.food);
		Assert.True(GameObject.Find("ScreenAcademy/unitResearchPanelActive").activeSelf);
		Assert.NotNull(First(Type.Academy).GetComponentInChildren<UIUnitUpgradeProgressBar>());
		play.Do("wait 60");
		Assert.Equal("Research time: 4m 0s", Text("unitResearchPanelActive/researchTimeText"));
		Play.NoErrors();

		play = Relogin(play);
		Assert.InRange(Player.unitArchetypeTimeToUpgrade, 230f, 240f);
		var bar = First(Type.Academy).GetComponentInChildren<UIUnitUpgradeProgressBar>().progressBar.GetComponent<tk2dUIProgressBar>();
		Assert.InRange(bar.Value, 0.19f, 0.24f);
		play.Until(() => Player.aUnitLevels[(int)ActorManager.Archetype.LongRange] == 1, 245);
		play.Do("wait 0.1");
		Assert.Null(First(Type.Academy).GetComponentInChildren<UIUnitUpgradeProgressBar>());
		Play.NoErrors();

		Relogin(play);
		Assert.Equal(1, Player.aUnitLevels[(int)ActorManager.Archetype.LongRange]);
		Assert.Equal(-1, Player.unitArchetypeUpgradingIndex);
	}

	[Fact]
	public void ResearchIsFinishedWithOreOrSendsThePlayerToTheShop()
	{
		var play = With("BtnAcademy");
		Open(play, Type.Academy, "researchButton", "ScreenAcademy");
		Research(play, 1);
		Server.Test("ore", "0");
		play = Relogin(play);
		Open(play, Type.Academy, "researchButton", "ScreenAcademy");
		play.Tap("researchFinishNowButton");
		play.UntilScreen("ScreenConfirmOre", 1);
		play.Tap("ScreenConfirmOre/btnConfirm");
		Assert.Equal("ScreenConfirmEnterShop", Display.TopScreenName());
		Assert.Equal(1, Player.unitArchetypeUpgradingIndex);
		Play.NoErrors();

		Server.Test("ore", "500");
		play = Relogin(play);
		Open(play, Type.Academy, "researchButton", "ScreenAcademy");
		play.Tap("researchFinishNowButton");
		play.UntilScreen("ScreenConfirmOre", 1);
		Assert.Equal("1", Text("ScreenConfirmOre/Button/Text"));
		play.Tap("ScreenConfirmOre/btnConfirm");
		play.Do("wait 0.1");
		Assert.Equal((1, 499), (Player.aUnitLevels[(int)ActorManager.Archetype.LongRange], Player.ore));
		Assert.True(GameObject.Find("ScreenAcademy/unitResearchPanelUpgrade").activeSelf);
		Play.NoErrors();

		Relogin(play);
		Assert.Equal((1, 499, -1), (Player.aUnitLevels[(int)ActorManager.Archetype.LongRange], Player.ore, Player.unitArchetypeUpgradingIndex));
	}

	[Fact]
	public void AUnitNeedsTheAcademyLevelAndOneResearchRunsAtATime()
	{
		var play = With("BtnAcademy");
		int food = Player.food;
		Open(play, Type.Academy, "researchButton", "ScreenAcademy");
		Assert.False(GameObject.Find("ScreenAcademy/unitResearchButtons2").GetComponent<BoxCollider>().enabled);
		Research(play, 0);
		Assert.Contains("message: Upgrade your Academy to Level 2", play.Show());
		Assert.Equal(-1, Player.unitArchetypeUpgradingIndex);
		Research(play, 1);
		Research(play, 0);
		Assert.Contains("message: Units are being researched", play.Show());
		Assert.Equal((1, food - 300), (Player.unitArchetypeUpgradingIndex, Player.food));
		Play.NoErrors();
	}

	[Fact]
	public void AResearchFoodShortfallIsPaidWithOre()
	{
		var play = With("BtnAcademy");
		Server.Test("food", "10");
		play = Relogin(play);
		Open(play, Type.Academy, "researchButton", "ScreenAcademy");
		Research(play, 1);
		Assert.Equal("ScreenConfirmOre", Display.TopScreenName());
		Assert.Equal("1", Text("ScreenConfirmOre/Button/Text"));
		play.Tap("ScreenConfirmOre/btnConfirm");
		Assert.Equal((1, 0, 499), (Player.unitArchetypeUpgradingIndex, Player.food, Player.ore));
		Play.NoErrors();

		Relogin(play);
		Assert.Equal((1, 0, 499), (Player.unitArchetypeUpgradingIndex, Player.food, Player.ore));
	}

	[Fact]
	public void AnInstantResearchIsSettledAndTheUnitTrainsWithItsNewLevelsCostAndTime()
	{
		var play = With("BtnAcademy", "BtnBarracks");
		foreach (Type type in new[] { Type.BaseCamp, Type.Academy })   // research level 2 needs academy level 2, which needs the base camp's
		{
			Open(play, type, "upgradeButton", "ScreenBuildingUpgrade");
			play.Tap("btnUpgrade");
			play.Do("wait 61");
			Assert.Equal(1, First(type).Level);
		}
		int food = Player.food, researched = AchievementManager.Instance.achievementProgress["ACH_UNITS2"].progress;
		Open(play, Type.Academy, "researchButton", "ScreenAcademy");
		Research(play, 0);   // instant: no countdown; a second later the server is asked to settle it and it counts
		Assert.Equal((2, -1, food - 500), (Player.aUnitLevels[(int)ActorManager.Archetype.CloseRange], Player.unitArchetypeUpgradingIndex, Player.food));
		Assert.True(GameObject.Find("ScreenAcademy/unitResearchPanelUpgrade").activeSelf);
		Assert.Null(First(Type.Academy).GetComponentInChildren<UIUnitUpgradeProgressBar>());
		play.Do("wait 1");
		Assert.Equal(researched + 1, AchievementManager.Instance.achievementProgress["ACH_UNITS2"].progress);
		play.Tap("btnExit");
		play = Relogin(play);
		Assert.Equal(2, Player.aUnitLevels[(int)ActorManager.Archetype.CloseRange]);

		food = Player.food;

		Open(play, Type.Barracks, "trainButton", "ScreenUnitTraining");
		Assert.Equal("40", Text("trainUnitButtons0/Cost"));
		play.Tap("trainUnitButtons0");
		Assert.Equal(food - 40, Player.food);
		Assert.InRange(Barracks.GetCurrentUnitTrainingTimeRemaining(), 11.9f, 12f);
		play.Until(() => Player.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount == 1, 12.5f);
		Play.NoErrors();
	}

	[Fact]
	public void TheQueueTrainsEachUnitTypeInTurnInTheOrderItWasFirstQueued()
	{
		var play = With("BtnAcademy", "BtnBarracks");
		Open(play, Type.Academy, "researchButton", "ScreenAcademy");
		Research(play, 1);
		play.Tap("researchFinishNowButton");
		play.UntilScreen("ScreenConfirmOre", 1);
		play.Tap("ScreenConfirmOre/btnConfirm");
		play.Tap("btnExit");
		Open(play, Type.Barracks, "trainButton", "ScreenUnitTraining");
		foreach (int unit in new[] { 1, 0, 0, 1 }) play.Tap("trainUnitButtons" + unit);
		Assert.Equal(new[] { ActorManager.Archetype.LongRange, ActorManager.Archetype.CloseRange }, Barracks.GetUnitTrainingArchetypeQueue());
		Assert.Equal("x2", Text("untrainUnitButtons0/unitTrainingCountText"));
		play.Do("wait 16");
		Assert.Equal((1, 0), (Player.aUnitData[(int)ActorManager.Archetype.LongRange].unitCount, Player.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount));
		Play.NoErrors();

		play = Relogin(play);
		Assert.Equal(new[] { ActorManager.Archetype.LongRange, ActorManager.Archetype.CloseRange }, Barracks.GetUnitTrainingArchetypeQueue());
		play.Until(() => Player.aUnitData[(int)ActorManager.Archetype.LongRange].unitCount == 2, 15);
		Assert.Equal(0, Player.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount);
		play.Until(() => Player.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount == 2, 21);
		Play.NoErrors();
	}
}

// The global conflict screen: phase and timer, donations, the battle phase, switching sides; the rules under it.
using FallingSkies.Constants;
using UnityEngine;
using Xunit;

public class GlobalConflictTests
{
	static PlayerData Me => Play.Game.playerData;

	static GameObject Part(string path) => StructureController.Instance.GetScreen("ScreenGlobalConflict").transform.FindChild(path).gameObject;

	static string Text(string path) => Part(path).GetComponent<tk2dTextMesh>().text;

	[Fact]
	public void DonationsInPreparationShowInTheBattlePhaseAndSwitchingSidesCostsOreAndReloads()
	{
		var play = Play.Veteran("human").BeforeNextBattle(60);
		play.Tap("btnGlobalConflict");
		string shown = play.Show();
		Assert.Matches(@"BattleTimerText: Battle starts in [1-5]?\ds\n", shown);
		Assert.Contains("BattleForStateText: BATTLE FOR " + LocalisationManager.Instance.GetString("GC_State_" + Me.conflictData.state).ToUpper(), shown);
		Assert.Contains("LastWinnerText: PREVIOUS WINNER - ", shown);
		Assert.True(Part("PreparationPhasePanel").activeSelf && !Part("BattlePhasePanel").activeSelf);

		play.Tap("DonateFood/btnDonate");
		Assert.Equal(500, Me.food);
		Assert.Equal(1, Me.aGlobalContributionLevel[(int)ResourceType.Food]);
		Assert.Equal("1 / 3", Text("PreparationPhasePanel/DonateFood/textHighestDonatedAmount"));
		Assert.Equal("10,000", Text("PreparationPhasePanel/DonateFood/textDonationTierAmount"));
		play.Tap("DonateOre/btnDonate");
		play.UntilScreen("ScreenConfirmOre");
		play.Tap("btnConfirm");
		Assert.Equal(499, Me.ore);
		Assert.Equal(1, Me.aGlobalContributionLevel[(int)ResourceType.Ore]);

		play.Until(() => Part("BattlePhasePanel").activeSelf, 70f);   // GameSystems' watcher re-queries as the phase ends
		Assert.False(Play.Game.isPreparationPhase);
		Assert.Contains("BattleTimerText: Battle ends in 1d 23h", play.Show());
		Assert.Equal("1,000", Text("BattlePhasePanel/FoodDonations/HumanDonationText"));
		Assert.Equal("0", Text("BattlePhasePanel/FoodDonations/AlienDonationText"));
		Assert.Equal("You gave: 1,000", Text("BattlePhasePanel/FoodDonations/PlayerDonationText"));
		Assert.Equal("1", Text("BattlePhasePanel/OreDonations/HumanDonationText"));
		play.Tap("OreDonations/btnInfo");
		Assert.True(Part("DonationInfoPanel").activeSelf && !Part("BattlePhasePanel").activeSelf);
		Assert.Equal(LocalisationManager.Instance.GetString("GC_Info_Ore_1"), Text("DonationInfoPanel/TopText"));
		Assert.Contains("RequiredDonationText: [10 Ore]", play.Show());
		play.Tap("btnBack");
		Assert.True(Part("BattlePhasePanel").activeSelf);

		play.Tap("switchTeamButton");
		play.UntilScreen("ScreenConfirmOre");
		play.Tap("btnConfirm");
		play.Until(() => Play.InBuildMode && Me.allegiance == Allegiance.Alien);
		Assert.Equal(399, Me.ore);
		play.Again();
		Assert.Equal(Allegiance.Alien, Me.allegiance);
		Assert.Equal(399, Me.ore);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void AFoodShortfallCostsOreButATierBeyondTheStoragesIsRefused()
	{
		var play = Play.Veteran("alien").BeforeNextBattle(600);
		play.Tap("btnGlobalConflict");
		play.Tap("DonateFood/btnDonate");
		play.Tap("DonateFood/btnDonate");   // tier 2 needs 9,000 more food: the shortfall is offered for ore
		play.UntilScreen("ScreenConfirmOre");
		int oreCost = Mathf.CeilToInt((9000 - 500) / BuildingManager.Instance.GetTotalFoodPerMinute() * Play.Game.orePerMinCost);
		Assert.Contains("text Text: " + oreCost, play.Show());
		play.Tap("btnConfirm");
		Assert.Contains("message: " + string.Format(LocalisationManager.Instance.GetString("error_storagesfull"), LocalisationManager.Instance.GetString("building_type_FoodStore")), play.Show());
		Assert.Equal(500, Me.food);
		Assert.Equal(500, Me.ore);
		Assert.Equal(1, Me.aGlobalContributionLevel[(int)ResourceType.Food]);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void TheBoostWorksInTheBattlePhaseOnlyAndTheNextPreparationKeepsJustTheOreTier()
	{
		var play = Play.Veteran("human").BeforeNextBattle(20);
		play.Send(web => web.ConflictUpdateContribution(1, 0, 1));
		play = play.Again();
		Assert.Equal(new[] { 1, 0, 1, 0, 0 }, Me.aGlobalContributionLevel);
		Assert.Equal(1f, Play.Game.GetResourceGlobalConflictBoostModifier(ResourceType.Food));
		play.Until(() => !Play.Game.isPreparationPhase, 30f);
		Assert.Equal(1.05f, Play.Game.GetResourceGlobalConflictBoostModifier(ResourceType.Food), 3);
		Assert.Equal(1f, Play.Game.GetResourceGlobalConflictBoostModifier(ResourceType.Metal));
		Me.allegiance = Allegiance.Alien;   // an alien side ahead on food gets the same 5% a tier
		Me.conflictData.humanFood = 0;
		Assert.Equal(1.05f, Play.Game.GetResourceGlobalConflictBoostModifier(ResourceType.Food), 3);

		Server.Test("advance", (Me.conflictData.endTime - 10 - Play.Game.GetCurrentTime()).ToString());
		play = play.Again();
		Assert.False(Play.Game.isPreparationPhase);
		int state = Me.conflictData.state;
		play.Until(() => Play.Game.isPreparationPhase, 30f);
		Assert.NotEqual(state, Me.conflictData.state);
		Assert.Equal(new[] { 0, 0, 0, 1, 0 }, Me.aGlobalContributionLevel);
		Assert.Empty(EngineHost.Exceptions);
	}
}

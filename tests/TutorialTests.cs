// The tutorial's ten stages, from a new account to the normal game.
using UnityEngine;
using Xunit;
using static TutorialManager;

public class TutorialTests
{
	static ETutorialStage Stage => (ETutorialStage)Play.Game.playerData.tutorialStage;

	static void TouchBuilding(Play play, BuildingManager.BuildingType type) => play.TouchBuilding(BuildingManager.Instance.GetPlayerBuildingList(type)[0]);

	static void Dialog(Play play, string text)
	{
		play.UntilScreen("ScreenDialogBox", 120f);
		Assert.Contains(LocalisationManager.Instance.GetString(text), play.Show());
		play.Tap("btnOkay");
	}

	[Fact]
	public void NewAccountWalksTheTenStagesThenPlaysTheNormalGame()
	{
		var play = Play.NewPlayer("human");
		Assert.NotNull(Play.Game.tutorialManager);

		Dialog(play, "Tutorial_SentryTower01");
		play.PlaceBuilding("BtnStraightShooter");
		Dialog(play, "Tutorial_EnemyAttack01");
		TouchBuilding(play, BuildingManager.BuildingType.BaseCamp);
		Assert.Null(BuildingManager.Instance.BuildingSelected);   // the selection lock holds while the enemies come
		play.Until(() => Stage == ETutorialStage.BuildBarracks, 120f);

		Dialog(play, "Tutorial_BuildBarracks01");
		play.PlaceBuilding("BtnBarracks");
		play.Until(() => Stage == ETutorialStage.TrainTroops);
		play.Until(() => BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.Barracks)[0].UpgradeLevel > 0);
		Assert.Contains("UITutorialHUD text TutorialText: " + LocalisationManager.Instance.GetString("Tutorial_TrainTroops01"), play.Show());
		TouchBuilding(play, BuildingManager.BuildingType.Barracks);
		play.Until(() => BuildingManager.Instance.tutorialBuildingDeselectionDisabled);
		play.TouchCell(6, 6, 0.1f);
		Building barracks = BuildingManager.Instance.BuildingSelected;
		Assert.Equal(BuildingManager.BuildingType.Barracks, barracks.type);   // the deselection lock
		GridManager.GridCoord at = barracks.Location;
		play.TouchCell(at.gx + 1, at.gy + 1, 0.5f, 150f);
		Assert.True(at == barracks.Location);   // the drag lock
		play.Tap("trainButton");
		for (int i = 0; i < 10; i++) play.Tap("trainUnitButtons0");
		play.Tap("btnFinishNow");
		play.UntilScreen("ScreenConfirmOre");
		play.Tap("btnConfirm");
		play.Tap("ScreenUnitTraining/btnExit");
		play.Until(() => Stage == ETutorialStage.StrikeBack);

		Dialog(play, "Tutorial_StrikeBack01");
		play.Tap("btnAttack");
		play.Until(() => Play.Game.eState == GameSystems.GameState.Battle);
		play.Until(() => Stage == ETutorialStage.FoodStorage);
		play.Tap("unitButtons0");
		play.TouchCell(12, 20, 1.2f);
		play.UntilScreen("ScreenPostBattle", 200f);
		Assert.Contains("VICTORY!", play.Show());
		GameSystems game = Play.Game;
		play.Tap("btnReturnHome");
		play.Until(() => Play.InBuildMode);
		Assert.Same(game, Play.Game);   // the tutorial manager goes, not the game systems it sits on

		Dialog(play, "Tutorial_FoodStorage01");
		play.PlaceBuilding("BtnFoodStorage");
		play.Until(() => Stage == ETutorialStage.SecondEngineer);
		Dialog(play, "Tutorial_SecondEngineer01");
		play.Tap("btnShopMain");
		play.Tap("ScreenShopBuilding");
		play.Tap("BtnEngineer");
		play.Tap("btnConfirm");
		play.Until(() => Stage == ETutorialStage.MetalStorage);
		Assert.Equal(2, Play.Game.playerData.engineers);
		play.PlaceBuilding("BtnMetalStorage");
		play.Until(() => Stage == ETutorialStage.BaseCampUpgrade);

		Dialog(play, "Tutorial_BaseCampUpgrade01");
		TouchBuilding(play, BuildingManager.BuildingType.BaseCamp);
		play.Tap("upgradeButton");
		play.Tap("ScreenBuildingUpgrade/btnUpgrade");
		Dialog(play, "Tutorial_Finished");
		play.Until(() => Stage == ETutorialStage.Count);
		play.Do("wait 0.1");
		Assert.True(Play.Game.uiHud.btnGlobalConflict.activeSelf);
		Assert.Equal(BuildingManager.Instance.GetTotalFoodCapacity(), Play.Game.playerData.food);   // topped up at the end
		Assert.Empty(EngineHost.Exceptions);

		play.Again();
		Assert.Equal(ETutorialStage.Count, Stage);
		Assert.Null(Play.Game.tutorialManager);
		Assert.Equal(BuildingManager.Instance.GetTotalFoodCapacity(), Play.Game.playerData.food);   // the server kept the top-up
		Assert.InRange(Play.Game.playerData.shieldTime - Play.Game.GetCurrentTime(), 43000, 43200);
	}

	[Fact]
	public void TheShopSellsOnlyTheStagesBuildingAndARelogResumesAtTheStoredStage()
	{
		var play = Play.NewPlayer("alien");
		Dialog(play, "Tutorial_SentryTower01");
		play.Tap("btnShopMain");
		play.Tap("ScreenShopBuilding");
		play.Tap("BtnBarracks");
		Assert.Equal("ScreenShopBuilding", Display.TopScreenName());
		play.Tap("BtnStraightShooter");
		play.Tap("UIBuildingCreate/btnConfirm");
		play.Until(() => Stage == ETutorialStage.EnemyAttack);

		var again = play.Again();
		Assert.Equal(ETutorialStage.EnemyAttack, Stage);
		Dialog(again, "Tutorial_EnemyAttack01");
		again.Until(() => Stage == ETutorialStage.BuildBarracks, 120f);
		Assert.Empty(EngineHost.Exceptions);
	}
}

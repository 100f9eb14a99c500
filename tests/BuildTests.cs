// Build mode: camera and input mode, place, move, upgrade, info and unlock panels, collect, boost, debris.
// The world is touched at screen points (`touch`), the UI is tapped (`tap`), as a player would.
using System;
using System.Globalization;
using UnityEngine;
using Xunit;
using Type = BuildingManager.BuildingType;

public class BuildTests
{
	static BuildingManager BM => BuildingManager.Instance;
	static PlayerData Player => Play.Game.playerData;
	static Building First(Type type) => BM.GetPlayerBuildingList(type)[0];
	static string Xy(Vector2 p) => p.x.ToString(CultureInfo.InvariantCulture) + " " + p.y.ToString(CultureInfo.InvariantCulture);
	static Vector2 ScreenOf(Building b) => Camera.main.WorldToScreenPoint(b.transform.position);

	// screen offset of a move by (dx, dy) cells
	static Vector2 Cells(int dx, int dy) => Display.ScreenOf(dx, dy) - Display.ScreenOf(0, 0);

	static GameObject Under(Vector2 screen)
	{
		GridManager grid = GridManager.Instance;
		GridManager.GridCoord cell;
		grid.CartesianToGridCoord(grid.IsometricToCartesian(Camera.main.ScreenToWorldPoint(screen)), out cell);
		return grid.GetGridObject(cell);
	}

	// drags the world (a camera pan) until the building is well on screen; the drag does not start on the selected
	// building, which it would move
	static void OnScreen(Play play, Building b)
	{
		Vector2[] starts = { new Vector2(512, 384), new Vector2(362, 284), new Vector2(662, 284), new Vector2(362, 484), new Vector2(662, 484) };
		for (int i = 0; i < 20; i++)
		{
			Vector2 p = ScreenOf(b);
			if (p.x > 150 && p.x < 874 && p.y > 150 && p.y < 618) return;
			Vector2 step = starts[0] - p;
			step = new Vector2(Mathf.Clamp(step.x, -300, 300), Mathf.Clamp(step.y, -250, 250));
			Vector2 from = Array.Find(starts, c => !BM.BuildingSelected || Under(c - step * 0.5f) != BM.BuildingSelected.gameObject) - step * 0.5f;
			play.Do("touch " + Xy(from) + " 0.3 " + Xy(from + step));
		}
		Assert.Fail("building not brought on screen: " + ScreenOf(b));
	}

	static void Select(Play play, Building b)
	{
		OnScreen(play, b);
		play.Do("touch " + Xy(ScreenOf(b)) + " 0.1");
		Assert.Same(b, BM.BuildingSelected);
		Assert.Equal("UIBuildingSelectedHUD", Display.TopScreenName());
	}

	static void Drag(Play play, Building b, int dx, int dy)
	{
		OnScreen(play, b);
		Vector2 from = ScreenOf(b);
		play.Do("touch " + Xy(from) + " 0.5 " + Xy(from + Cells(dx, dy)));
	}

	static void Buy(Play play, string button)
	{
		play.Tap("btnShopMain");
		play.Tap("ScreenShopBuilding");
		play.Tap(button);
	}

	// upgrades the selected building through the upgrade screen, paying any shortfall with ore, then finishes it with ore
	static void UpgradeNow(Play play, Building b)
	{
		int level = b.Level;
		Select(play, b);
		play.Tap("upgradeButton");
		play.UntilScreen("ScreenBuildingUpgrade");
		play.Tap("btnUpgrade");
		play.Until(() => b.isUpgrading || Display.TopScreenName() == "ScreenConfirmOre", 2);
		if (!b.isUpgrading)
		{
			play.Tap("ScreenConfirmOre/btnConfirm");
			play.Until(() => b.isUpgrading, 2);
		}
		Select(play, b);
		play.Tap("finishButton");
		play.Tap("ScreenConfirmOre/btnConfirm");
		play.Until(() => b.Level == level + 1 && !b.isUpgrading, 2);
		Play.NoErrors();
	}

	[Fact]
	public void DraggingTheWorldPansAPinchZoomsAndHudTouchesTakeTheInput()
	{
		var play = Play.Veteran();
		Vector3 camera = Camera.main.transform.position;
		play.Do("touch 512 384 0.5 412 434");
		Vector3 moved = Camera.main.transform.position - camera;
		Assert.True(moved.x > 0.5f && moved.y < -0.2f, "camera moved " + moved);
		Assert.Null(BM.BuildingSelected);
		Assert.Equal(FallingSkies.Constants.InputMode.Default, Play.Game.inputMode);
		Select(play, First(Type.BaseCamp));
		Vector2 ground = new Vector2(512, 700);
		Assert.Null(Under(ground));
		play.Do("touch " + Xy(ground) + " 0.1");
		Assert.Null(BM.BuildingSelected);
		Assert.Equal("UIHud", Display.TopScreenName());

		float size = Camera.main.orthographicSize;
		var button = (UIScreenButton)UnityEngine.Object.FindObjectOfType(typeof(UIScreenButton));
		button.Press(new tk2dUITouch(new Touch()));
		for (int i = 0; i < 5; i++)
		{
			EngineHost.SetTouches(new Touch { fingerId = 0, phase = TouchPhase.Moved, position = new Vector2(412 - i * 20, 384) },
				new Touch { fingerId = 1, phase = TouchPhase.Moved, position = new Vector2(612 + i * 20, 384) });
			play.Runner.Frame();
		}
		button.Release();
		EngineHost.SetTouches();
		play.Runner.Frame();
		Assert.True(Camera.main.orthographicSize < size, "pinch out zooms in");
		Assert.Equal(size / Camera.main.orthographicSize, Camera.main.GetComponent<tk2dCamera>().ZoomFactor, 3);

		var hudButton = Display.FindItem("btnShopMain");
		hudButton.Press(new tk2dUITouch(new Touch()));
		Assert.Equal(FallingSkies.Constants.InputMode.UserInterface, Play.Game.inputMode);
		hudButton.Release();
		Assert.Equal(FallingSkies.Constants.InputMode.Default, Play.Game.inputMode);
		play.Tap("btnShopMain");
		Assert.Equal("ScreenShop", Display.TopScreenName());
		Assert.Equal(FallingSkies.Constants.InputMode.UserInterface, Play.Game.inputMode);
		camera = Camera.main.transform.position;
		play.Do("touch 512 384 0.5 412 434");
		Assert.Equal(camera, Camera.main.transform.position);
		Play.NoErrors();
	}

	[Fact]
	public void ATouchAfterAMinuteIdleKeepsTheConnectionAlive()
	{
		var play = Play.Veteran();
		play.Do("touch 512 384 0.1");
		play.Do("wait 30");
		Server.Test("next", "timeout");   // the next game request is refused: only a keep-alive is sent here
		play.Do("touch 512 384 0.1");
		play.Do("wait 1");
		Assert.NotEqual("ScreenError", Display.TopScreenName());
		play.Do("wait 61");
		play.Do("touch 512 384 0.1");
		play.UntilScreen("ScreenError", 5);
	}

	[Fact]
	public void PlaceABuildingFromTheShop()
	{
		var play = Play.Veteran();
		Buy(play, "BtnBarracks");
		Building barracks = Play.Game.uiBuildingCreate.selectedBuilding;
		Assert.Equal(Type.Barracks, barracks.type);
		Assert.True(Play.Game.uiBuildingCreate.gameObject.activeSelf);
		GridManager.GridCoord spawned = barracks.Location;
		Vector3 overlay = Play.Game.uiBuildingCreate.transform.position;
		Drag(play, barracks, 0, 4);
		Assert.Equal(new GridManager.GridCoord(spawned.gx, spawned.gy + 4), barracks.Location);
		Assert.NotEqual(overlay, Play.Game.uiBuildingCreate.transform.position);
		int food = Player.food;
		play.Tap("UIBuildingCreate/btnConfirm");
		Assert.False(Play.Game.uiBuildingCreate.gameObject.activeSelf);
		Assert.Equal(food - 100, Player.food);
		Assert.True(barracks.isUpgrading);
		Assert.Equal(0, BM.GetAvailableEngineers());
		play.Until(() => !barracks.isUpgrading, 15);
		Play.NoErrors();

		play.Again();
		Assert.Equal(barracks.Location, First(Type.Barracks).Location);
		Assert.False(First(Type.Barracks).isUpgrading);
		Assert.Equal(food - 100, Player.food);
	}

	[Fact]
	public void ANewBuildingMustFitIsCancelledFreeAndIsLimitedByTheBaseCampLevel()
	{
		var play = Play.Veteran();
		Buy(play, "BtnFarm");
		Building farm = Play.Game.uiBuildingCreate.selectedBuilding;
		Building baseCamp = First(Type.BaseCamp);
		Drag(play, farm, baseCamp.Location.gx - farm.Location.gx, baseCamp.Location.gy - farm.Location.gy);
		Assert.Contains("placing Farm", play.Show());
		Assert.Contains("(does not fit)", play.Show());
		play.Tap("UIBuildingCreate/btnConfirm");
		Assert.Same(farm, Play.Game.uiBuildingCreate.selectedBuilding);
		Assert.Single(BM.GetPlayerBuildingList(Type.Farm));
		int metal = Player.metal;
		play.Tap("UIBuildingCreate/btnCancel");
		play.Runner.Frame();
		Assert.False(farm);
		Assert.False(Play.Game.uiBuildingCreate.gameObject.activeSelf);
		Assert.Equal(metal, Player.metal);

		play.Build("BtnFarm");
		Buy(play, "BtnFarm");
		Assert.Contains("BASE CAMP TO LEVEL 2", play.Show().ToUpperInvariant());
		Assert.Null(Play.Game.uiBuildingCreate.selectedBuilding);
		Assert.Equal(2, BM.GetPlayerBuildingListCount(Type.Farm));
		Play.NoErrors();
	}

	[Fact]
	public void ShortfallsAndBusyEngineersArePaidWithOre()
	{
		var play = Play.Veteran();
		UpgradeNow(play, First(Type.BaseCamp));
		Assert.Equal(500, Player.metal);
		int ore = Player.ore;
		Select(play, First(Type.Farm));
		play.Tap("upgradeButton");
		play.Tap("btnUpgrade");
		play.Until(() => First(Type.Farm).isUpgrading, 2);
		play.Do("wait 0.1");
		Assert.Equal(0, Player.metal);

		Buy(play, "BtnStraightShooter");
		play.Tap("UIBuildingCreate/btnConfirm");
		Assert.Equal("ScreenConfirmOre", Display.TopScreenName());
		Assert.Contains("ENGINEERS", play.Show().ToUpperInvariant());
		play.Tap("ScreenConfirmOre/btnConfirm");
		Assert.Equal(1, First(Type.Farm).Level);
		Assert.Equal(ore - 1, Player.ore);
		play.Until(() => Display.TopScreenName() == "ScreenConfirmOre", 2);
		Assert.Contains("METAL", play.Show().ToUpperInvariant());
		int oreCost = Mathf.CeilToInt(250 / BM.GetTotalMetalPerMinute() * Play.Game.orePerMinCost);
		play.Tap("ScreenConfirmOre/btnConfirm");
		Assert.Equal(ore - 1 - oreCost, Player.ore);
		Assert.True(First(Type.Tower_Straight).isUpgrading);
		play.Until(() => !First(Type.Tower_Straight).isUpgrading, 15);
		Play.NoErrors();

		play.Again();
		Assert.Equal(ore - 1 - oreCost, Player.ore);
		Assert.Equal(1, First(Type.Farm).Level);
		Assert.Single(BM.GetPlayerBuildingList(Type.Tower_Straight));
	}

	[Fact]
	public void WithTooLittleOreAShortfallLeadsToTheShop()
	{
		var first = Play.Veteran();
		Server.Test("food", "50");
		Server.Test("ore", "0");
		var play = first.Again();
		Buy(play, "BtnBarracks");
		play.Tap("UIBuildingCreate/btnConfirm");
		play.Tap("ScreenConfirmOre/btnConfirm");
		Assert.Equal("ScreenConfirmEnterShop", Display.TopScreenName());
		Assert.Contains("text Text: " + LocalisationManager.Instance.GetString("ScreenConfirmEnterShop_NotEnoughOre_Body"), play.Show());
		Assert.Empty(BM.GetPlayerBuildingList(Type.Barracks));
		Assert.Equal(50, Player.food);
		Play.NoErrors();
	}

	[Fact]
	public void MoveABuilding()
	{
		var play = Play.Veteran();
		Building farm = First(Type.Farm);
		GridManager.GridCoord from = farm.Location;
		Select(play, farm);
		Drag(play, farm, 0, -3);
		Assert.Equal(new GridManager.GridCoord(from.gx, from.gy - 3), farm.Location);
		Assert.Same(farm.gameObject, GridManager.Instance.GetGridObject(new GridManager.GridCoord(from.gx, from.gy - 3)));
		Assert.Null(GridManager.Instance.GetGridObject(new GridManager.GridCoord(from.gx + 2, from.gy + 2)));
		play.Do("wait 1");
		Play.NoErrors();

		play.Again();
		Assert.Equal(new GridManager.GridCoord(from.gx, from.gy - 3), First(Type.Farm).Location);
	}

	[Fact]
	public void ABuildingDroppedWhereItDoesNotFitGoesBack()
	{
		var play = Play.Veteran();
		Building mine = First(Type.MetalMine), baseCamp = First(Type.BaseCamp);
		GridManager.GridCoord from = mine.Location;
		Select(play, mine);
		Drag(play, mine, baseCamp.Location.gx + 1 - from.gx, baseCamp.Location.gy - from.gy);
		Assert.Equal(from, mine.Location);
		Assert.Same(mine.gameObject, GridManager.Instance.GetGridObject(from));
		Assert.Same(baseCamp.gameObject, GridManager.Instance.GetGridObject(baseCamp.Location));
		play.Do("wait 1");
		Play.NoErrors();
		play.Again();
		Assert.Equal(from, First(Type.MetalMine).Location);
	}

	[Fact]
	public void UpgradeABuildingEngineersWorkOnItAndItCompletesInTime()
	{
		var play = Play.Veteran();
		Building baseCamp = First(Type.BaseCamp);
		AIController engineer = ActorManager.Instance.GetComponentInChildren<AIControllerEngineer>();
		int upgraded = 0;
		BM.BuildingUpgradedCallback += () => upgraded++;
		Select(play, baseCamp);
		play.Tap("upgradeButton");
		play.UntilScreen("ScreenBuildingUpgrade");
		play.Tap("btnUpgrade");
		play.Until(() => baseCamp.isUpgrading, 2);
		play.Do("wait 0.1");   // the server's answer
		Assert.Equal(500, Player.metal);
		Assert.Equal("UIBuildingSelectedHUD", Display.TopScreenName());
		Assert.Contains("finishButton", play.Show());
		float distance = (engineer.transform.position - baseCamp.transform.position).magnitude;
		play.Until(() => (engineer.transform.position - baseCamp.transform.position).magnitude < distance - 1f, 20);
		play.Until(() => !baseCamp.isUpgrading, 60);
		Assert.Equal(1, baseCamp.Level);
		Assert.Equal(1, upgraded);
		Assert.Equal(4000, BM.GetTotalMetalCapacity());
		Play.NoErrors();

		play.Again();
		Assert.Equal(1, First(Type.BaseCamp).Level);
		Assert.Equal(500, Player.metal);
	}

	[Fact]
	public void UpgradesWaitForTheBaseCampAreFinishedWithOreOrCancelledForARefund()
	{
		var play = Play.Veteran();
		Building farm = First(Type.Farm);
		Select(play, farm);
		play.Tap("upgradeButton");
		play.Tap("btnUpgrade");
		play.Do("wait 0.5");
		Assert.Contains("BASE CAMP", play.Show().ToUpperInvariant());
		Assert.False(farm.isUpgrading);
		play.Tap("ScreenBuildingUpgrade/btnExit");

		UpgradeNow(play, First(Type.BaseCamp));
		int ore = Player.ore;
		Select(play, farm);
		play.Tap("upgradeButton");
		play.Tap("btnUpgrade");
		play.Until(() => farm.isUpgrading, 2);
		play.Do("wait 0.1");
		Assert.Equal(0, Player.metal);
		play.Tap("cancelButton");
		play.Tap("ScreenPromptOkCancel/btnConfirm");
		Assert.False(farm.isUpgrading);
		Assert.Equal(500, Player.metal);
		Assert.Equal(0, farm.Level);
		Play.NoErrors();

		play.Again();
		Assert.Equal(0, First(Type.Farm).Level);
		Assert.False(First(Type.Farm).isUpgrading);
		Assert.Equal(500, Player.metal);
		Assert.Equal(ore, Player.ore);
	}

	[Fact]
	public void TheInfoScreenShowsTheBuildingAndTheUpgradeScreenWhatItUnlocks()
	{
		var play = Play.Veteran();
		Select(play, First(Type.Farm));
		play.Tap("infoButton");
		play.UntilScreen("ScreenBuildingInfo");
		string info = play.Show();
		Assert.Contains("textBuildingName: FARM", info);
		Assert.Contains("ValueText: 500", info);
		play.Tap("ScreenBuildingInfo/btnExit");
		Assert.Equal("UIBuildingSelectedHUD", Display.TopScreenName());

		Select(play, First(Type.BaseCamp));
		play.Tap("upgradeButton");
		Assert.Contains("Text: 20x", play.Show());   // base camp level 2 allows 20 walls
		play.Tap("ScreenBuildingUpgrade/btnExit");
		UpgradeNow(play, First(Type.BaseCamp));
		Building workshop = play.Build("BtnWorkshop");
		Select(play, workshop);
		play.Tap("upgradeButton");
		play.UntilScreen("ScreenBuildingUpgrade");
		string shown = play.Show();
		Assert.Contains("5%", shown);
		Assert.DoesNotMatch(@"text Text: \d+x", shown);   // the base camp's unlock items are gone
		Play.NoErrors();
	}

	[Fact]
	public void CollectFoodFromAFarm()
	{
		var play = Play.Veteran();
		Building farm = First(Type.Farm);
		play.Do("wait 30");
		Select(play, farm);
		int food = Player.food, stored = (int)((BuildingResource)farm).ResourceStored;
		Assert.True(stored >= 30);
		play.Tap("collectButton");
		Assert.Equal(food + stored, Player.food);
		var popup = (UIResourceCollected)UnityEngine.Object.FindObjectOfType(typeof(UIResourceCollected));
		Assert.Equal(stored.ToString("#,0"), popup.GetComponent<tk2dTextMesh>().text);
		Assert.False(((BuildingResource)farm).CanCollect);
		play.Do("wait 2");
		Play.NoErrors();
		int collected = Player.food;

		play.Again();
		Assert.InRange(Player.food, collected - 1, collected + 1);
	}

	[Fact]
	public void CollectionIsCappedByStorageAndTheFarmIconShowsWhenItIsFull()
	{
		var first = Play.Veteran();
		Server.Test("advance", "1000");
		var play = first.Again();
		play.Do("wait 0.1");
		var farm = (BuildingResource)First(Type.Farm);
		var icon = farm.GetComponentsInChildren<BuildingCollectResourceIcon>(true)[0];
		Assert.Equal(1000f, farm.ResourceStored);
		Assert.True(icon.gameObject.activeSelf);
		Assert.False(icon.collectResourceIconBackgroundFull.activeSelf);
		Select(play, farm);
		play.Tap("collectButton");
		Assert.Equal(2000, Player.food);
		Assert.InRange(farm.ResourceStored, 500f, 501f);
		play.Do("wait 0.1");
		Assert.True(icon.collectResourceIconBackgroundFull.activeSelf);
		play.Tap("collectButton");
		Assert.Contains("FOOD STORAGE", play.Show().ToUpperInvariant());
		play.Do("wait 1");
		Play.NoErrors();

		play.Again();
		Assert.Equal(2000, Player.food);
		Assert.InRange(((BuildingResource)First(Type.Farm)).ResourceStored, 500, 510);
	}

	[Fact]
	public void BoostABarracksForAnHour()
	{
		var play = Play.Veteran();
		var barracks = (BuildingBarracks)play.Build("BtnBarracks");
		Select(play, barracks);
		int ore = Player.ore;
		play.Tap("boostButton");
		play.Tap("ScreenConfirmOre/btnConfirm");
		Assert.Equal(ore - 5, Player.ore);
		Assert.InRange(barracks.boostTimeRemaining, 3590, 3600);
		play.Do("wait 1");
		Assert.Contains("uiBuildingSelectedTypeTrain/", play.Show());
		Play.NoErrors();

		play.Again();
		Assert.InRange(((BuildingBarracks)First(Type.Barracks)).boostTimeRemaining, 3580, 3600);
		Assert.Equal(ore - 5, Player.ore);
	}

	[Fact]
	public void AResourceBoostDoublesAFarmsRateForADay()
	{
		var play = Play.Veteran();
		UpgradeNow(play, First(Type.BaseCamp));
		UpgradeNow(play, First(Type.BaseCamp));
		play.Build("BtnMetalStorage");
		UpgradeNow(play, First(Type.BaseCamp));
		var farm = (BuildingResource)First(Type.Farm);
		for (int i = 0; i < 3; i++) UpgradeNow(play, farm);
		float rate = farm.ProductionRate;
		Select(play, farm);
		int ore = Player.ore;
		play.Tap("boostButton");
		play.Tap("ScreenConfirmOre/btnConfirm");
		Assert.Equal(ore - 20, Player.ore);
		Assert.Equal(86400f, farm.boostTimeRemaining, 0);
		Assert.Equal(2 * rate, farm.ProductionRate);
		play.Do("wait 1");
		Assert.Contains("uiBuildingSelectedTypeResource/collectButton", play.Show());
		Play.NoErrors();

		play.Again();
		Assert.InRange(((BuildingResource)First(Type.Farm)).boostTimeRemaining, 86390, 86400);
		Assert.Equal(2 * rate, ((BuildingResource)First(Type.Farm)).ProductionRate);
	}

	[Fact]
	public void ClearDebris()
	{
		var play = Play.Veteran();
		Building debris = First(Type.DebrisA);
		Select(play, debris);
		int food = Player.food;
		play.Tap("removeButton");
		Assert.Equal(food - 200, Player.food);
		Assert.True(debris.isUpgrading);
		play.Do("wait 0.1");
		Assert.Contains("uiBuildingSelectedTypeRemoving/cancelButton", play.Show());
		play.Until(() => !debris, 35);
		Assert.Empty(BM.GetPlayerBuildingList(Type.DebrisA));
		Assert.Null(BM.BuildingSelected);
		Play.NoErrors();

		play.Again();
		Assert.Empty(BM.GetPlayerBuildingList(Type.DebrisA));
		Assert.Equal(food - 200, Player.food);
	}

	[Fact]
	public void DebrisClearingIsCancelledForARefundOrFinishedWithOre()
	{
		var play = Play.Veteran();
		Building debris = First(Type.DebrisB);
		Select(play, debris);
		int metal = Player.metal, ore = Player.ore;
		play.Tap("removeButton");
		Assert.Equal(metal - 300, Player.metal);
		play.Do("wait 0.1");
		play.Tap("cancelButton");
		play.Tap("ScreenPromptOkCancel/btnConfirm");
		Assert.False(debris.isUpgrading);
		Assert.Equal(metal, Player.metal);

		Select(play, debris);
		play.Tap("removeButton");
		Buy(play, "BtnAcademy");
		play.Tap("UIBuildingCreate/btnConfirm");
		play.Tap("ScreenConfirmOre/btnConfirm");
		Assert.False(debris);
		Assert.Equal(ore - 1, Player.ore);
		play.Until(() => BM.GetPlayerBuildingListCount(Type.Academy) == 1, 2);
		play.Do("wait 1");
		Play.NoErrors();

		play.Again();
		Assert.Empty(BM.GetPlayerBuildingList(Type.DebrisB));
		Assert.Equal(metal - 300, Player.metal);
		Assert.Equal(ore - 1, Player.ore);
		Assert.Single(BM.GetPlayerBuildingList(Type.Academy));
	}
}

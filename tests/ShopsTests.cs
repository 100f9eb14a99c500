// Ore packs through the billing stand-in (unpaid unless a test pays), and the ore-priced shop items.
using System;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class ShopsTests
{
	static PlayerData Player => Play.Game.playerData;
	static string Top => Display.TopScreenName();
	static string ShieldText => Play.Game.uiHud.gaugeProtection.GetComponentsInChildren<tk2dTextMesh>()[0].text;

	static void Confirm(Play play)
	{
		Assert.Equal("ScreenConfirmOre", Top);
		play.Tap("btnConfirm");
		play.UntilScreen("UIHud");
	}

	[Fact]
	public void OrePacksShowTheirPricesATapEndsUnpaidAndOnlyATestPaidPurchaseIsCreditedAndKept()
	{
		var play = Play.Veteran();
		int ore = Player.ore;
		play.Tap("btnShopOre");
		play.UntilScreen("ScreenShopAlienOre");
		string shown = play.Show();
		Assert.Contains("text Text: $9.99", shown);
		Assert.Contains("shopButtonTitle: Barrel of ore", shown);

		var failed = new List<string>();
		var consumed = new List<string>();
		Action<string> onFailed = failed.Add;
		Action<GooglePurchase> onConsumed = p => consumed.Add(p.productId);
		GoogleIABManager.purchaseFailedEvent += onFailed;
		GoogleIABManager.consumePurchaseSucceededEvent += onConsumed;
		try
		{
			play.Tap("alienore_003");
			play.Until(() => failed.Count == 1, 2);
			Assert.True(Play.Game.allowReload);
			Assert.Equal(ore, Player.ore);
			Assert.Equal("ScreenShopAlienOre", Top);

			GoogleIAB.TestCompleteNextPurchase();
			play.Tap("alienore_003");
			play.UntilScreen("UIHud", 2);
			Assert.Equal(ore + 1200, Player.ore);
			Assert.True(Play.Game.allowReload);
			play.Until(() => consumed.Contains("alienore_003m"), 2);
			Assert.Single(failed);
		}
		finally
		{
			GoogleIABManager.purchaseFailedEvent -= onFailed;
			GoogleIABManager.consumePurchaseSucceededEvent -= onConsumed;
		}
		play.Again();
		Assert.Equal(ore + 1200, Player.ore);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void ADoubleTapOnAnOrePackStartsOnePurchaseAndItsInfoSideIsClosedByATapWithoutBuying()
	{
		var play = Play.Veteran();
		play.Tap("btnShopOre");
		play.UntilScreen("ScreenShopAlienOre");
		play.Tap("alienore_004/infoButton");
		Assert.Contains("infoText: 2,500 alien ore", play.Show());

		int failed = 0;
		Action<string> onFailed = e => failed++;
		GoogleIABManager.purchaseFailedEvent += onFailed;
		try
		{
			play.Tap("alienore_004");
			Assert.DoesNotContain("2,500 alien ore", play.Show());
			play.Runner.Frame();
			Assert.Equal(0, failed);

			// two taps before the store answers: the second starts nothing
			Display.FindItem("alienore_004").Tap();
			Display.FindItem("alienore_005").Tap();
			Assert.False(Play.Game.allowReload);
			play.Until(() => Play.Game.allowReload, 2);
			play.Runner.Frame();
			Assert.Equal(1, failed);
		}
		finally
		{
			GoogleIABManager.purchaseFailedEvent -= onFailed;
		}
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void AShieldIsConfirmedPaidInOreAndItsHudTimerRunsAndStacks()
	{
		var play = Play.Veteran();
		play.Tap("btnShopProtect");
		play.UntilScreen("ScreenShopShield");
		play.Tap("shields0");
		Assert.Contains("Are you sure you wish to purchase 12 hours shield?", play.Show());
		play.Tap("btnExit");
		Assert.Equal("ScreenShopShield", Top);
		Assert.Equal(500, Player.ore);

		play.Tap("shields0");
		Confirm(play);
		Assert.Equal(400, Player.ore);
		Assert.Equal("12h", ShieldText);
		play.Until(() => ShieldText == "11h 59m", 3);

		play.Tap("btnShopProtect");
		play.Tap("shields1");
		Confirm(play);
		Assert.Equal(250, Player.ore);
		Assert.Equal("1d 11h", ShieldText);

		int left = Player.shieldTime - Play.Game.GetCurrentTime();
		play.Again();
		Assert.Equal(250, Player.ore);
		Assert.InRange(Player.shieldTime - Play.Game.GetCurrentTime(), left - 3, left);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void AnOwnedBoostIsRefusedAndTooLittleOreLeadsThroughTheEnterShopDialogToTheOreShop()
	{
		var play = Play.Veteran();
		play.Tap("btnShopMain");
		play.Tap("ScreenShopBoost");
		play.Tap("boosts0/infoButton");
		Assert.Contains("infoText: Units train 10% faster.", play.Show());
		play.Tap("boosts0");
		Assert.Equal("ScreenShopBoost", Top);
		Assert.DoesNotContain("Units train 10% faster.", play.Show());

		play.Tap("boosts0");
		Confirm(play);
		Assert.True(Player.aBoosts[(int)PlayerData.PermaBoost.TimerReduce]);
		Assert.Equal(0, Player.ore);

		play.Tap("btnShopMain");
		play.Tap("ScreenShopBoost");
		play.Tap("boosts0");
		Assert.Equal("ScreenShopBoost", Top);
		Assert.Contains("message: You already own this boost.", play.Show());

		play.Tap("boosts2");
		play.Tap("btnConfirm");
		Assert.Equal("ScreenConfirmEnterShop", Top);
		Assert.False(Player.aBoosts[(int)PlayerData.PermaBoost.MetalAffinity]);
		play.Tap("btnConfirm");
		Assert.StartsWith("screens: ScreenShopAlienOre < ScreenShop < UIHud", play.Show());

		play.Again();
		Assert.True(Player.aBoosts[(int)PlayerData.PermaBoost.TimerReduce]);
		Assert.False(Player.aBoosts[(int)PlayerData.PermaBoost.MetalAffinity]);
		Assert.Equal(0, Player.ore);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void StorageFillsCostWhatTheServerChargesAndFullTiersAreRefused()
	{
		var play = Play.Veteran();
		int foodCap = BuildingManager.Instance.GetTotalFoodCapacity(), metalCap = BuildingManager.Instance.GetTotalMetalCapacity();
		Assert.InRange(Player.food * 100 / foodCap, 75, 99);
		play.Tap("btnShopMain");
		play.Tap("ScreenShopFood");
		play.Tap("foods2");
		Assert.Equal("ScreenShopFood", Top);
		Assert.Contains("message: Your storages are already full.", play.Show());

		play.Tap("foods3");
		Assert.Contains("Are you sure you wish to purchase 100% food?", play.Show());
		Confirm(play);
		Assert.Equal(foodCap, Player.food);

		play.Tap("btnShopMain");
		play.Tap("ScreenShopMetal");
		play.Tap("metals1");
		Assert.Equal("ScreenShopMetal", Top);
		play.Tap("metals3");
		Confirm(play);
		Assert.Equal(metalCap, Player.metal);
		int ore = Player.ore;
		Assert.True(ore < 500);

		play.Again();
		Assert.Equal(ore, Player.ore);
		Assert.Equal(foodCap, Player.food);
		Assert.Equal(metalCap, Player.metal);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void EngineersAreHiredUpToTheMaximumFromTilesShowingTheRacesIcons()
	{
		var play = Play.Veteran("alien");
		GoogleIAB.TestCompleteNextPurchase();
		play.Tap("btnShopOre");
		play.Tap("alienore_006");
		play.UntilScreen("UIHud", 2);

		play.Tap("btnShopEngineer");
		play.UntilScreen("ScreenShopBuilding");
		Func<string, string> icon = tile => Display.FindItem(tile).transform.FindChild("panelMain/Icon").GetComponent<tk2dSprite>().CurrentSprite.name;
		Assert.Equal("Alien_Tower_Straight_01", icon("BtnStraightShooter"));
		Assert.Equal("UI_IconShopEngineer_02", icon("BtnEngineer"));

		int max = Play.Game.gameData.maxEngineers;
		while (Player.engineers < max)
		{
			int engineers = Player.engineers, ore = Player.ore;
			play.Tap("BtnEngineer");
			Confirm(play);
			Assert.Equal(engineers + 1, Player.engineers);
			Assert.Equal(ore - Play.Game.gameData.engineerCosts[engineers], Player.ore);
			play.Tap("btnShopEngineer");
		}
		play.Tap("BtnEngineer");
		Assert.Equal("ScreenShopBuilding", Top);
		Assert.Contains("message: You already have the maximum number of engineers.", play.Show());

		int left = Player.ore;
		play.Again();
		Assert.Equal(max, Player.engineers);
		Assert.Equal(left, Player.ore);
		Assert.Empty(EngineHost.Exceptions);
	}
}

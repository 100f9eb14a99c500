// Business analytics (BusinessAnalyticsManager, the first commit's Apmetrix helpers) as GETs to the loopback
// gateway the server stand-in answers; the ad SDK (MillennialMedia) starts and, off Android, sends nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class AnalyticsTests
{
	// the analytics GETs received since `from`, each as its query's key -> value
	static List<Dictionary<string, string>> Received(int from) =>
		Server.Analytics().Skip(from).Select(q => q.TrimStart('?').Split('&').Select(kv => kv.Split('=', 2))
			.ToDictionary(kv => kv[0], kv => System.Net.WebUtility.UrlDecode(kv[1]))).ToList();

	[Fact]
	public void ASessionSendsItsStartScreensPurchasesAndEndToTheGateway()
	{
		int from = Server.Analytics().Length;
		var play = Play.NewPlayer("human");
		play.UntilScreen("ScreenDialogBox");
		Assert.NotNull(BusinessAnalyticsManager.Instance.apmetrixObj);
		Assert.NotNull(MillennialMedia.Instance);
		var first = Received(from);
		Assert.Equal("ss", first[0]["t"]);
		Assert.Equal(Play.Game.version, first[0]["g.v"]);
		Assert.Equal("127.0.0.1", first[0]["g.ip"]);
		var entered = first.Where(e => e["t"] == "ev" && e["e.v0"] == "enter").Select(e => e["e.v1"]).ToList();
		Assert.Equal("ScreenDialogBox", entered.First());   // none before the account exists (race select)
		Assert.True(first.All(e => e["t"] != "ev" || e["e.v2"] == Play.Game.GetUserIdString()));

		from = Server.Analytics().Length;
		play.Send(web => web.TutorialSetStage((int)TutorialManager.ETutorialStage.Count));
		play = play.Again();
		play.Tap("btnShopMain");
		play.Tap("ScreenShopBoost");
		play.Tap("boosts0");
		play.Tap("boosts0");
		play.Tap("btnConfirm");
		Assert.True(Play.Game.playerData.aBoosts[(int)PlayerData.PermaBoost.TimerReduce]);
		GoogleIAB.TestCompleteNextPurchase();
		play.Tap("btnShopOre");
		play.Tap("alienore_003");
		play.UntilScreen("UIHud", 2);
		play.Runner.Quit();
		play.Do("wait 3");   // the task master sends one event each half second
		var second = Received(from);
		Assert.Equal("ss", second[0]["t"]);
		Assert.Equal(first[0]["v.id"], second[0]["v.id"]);   // the same visitor, a later session
		Assert.Equal(first.Last()["g.t"], second[0]["v.ll"]);
		Assert.Contains(second, e => e["t"] == "ev" && e["e.v0"] == "enter" && e["e.v1"] == "ScreenShop");
		var boost = second.Single(e => e["t"] == "vi");
		Assert.Equal(("purchase", "500", Play.Game.GetUserIdString() + " boost shop"), (boost["e.vb"], boost["i.o"], boost["e.l"]));
		var ore = second.Single(e => e["t"] == "iap");
		Assert.Equal(("alienore_003m", "USD"), (ore["i.n"], ore["i.cur"]));
		Assert.Equal(("es", "1"), (second.Last()["t"], second.Last()["s.e"]));
		Assert.Empty(EngineHost.Exceptions);
	}
}

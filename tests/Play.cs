// Test helpers: the server stand-in (started once, as a process, on a free port) and one game run from the start
// through the host's own Runner, as a player would drive it with typed commands.
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // one engine, one scene

public static class Server
{
	static Process process;
	public static int Port;

	public static void Ensure()
	{
		if (process != null) return;
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		Port = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "GameServer.dll") + "\" --port " + Port)
			{ RedirectStandardOutput = true, UseShellExecute = false };
		start.Environment["FS_SERVER_TIME"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
		process = Process.Start(start);
		AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { process.Kill(); } catch (InvalidOperationException) { } };
		Assert.Contains("listening", process.StandardOutput.ReadLine());
		Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:" + Port);
		Environment.SetEnvironmentVariable("FS_ANALYTICS_URL", "http://127.0.0.1:" + Port + "/apmetrix");
	}

	/// <summary>The server's test-only switches (next=timeout|maintenance|false, advance=SECONDS, version=X).</summary>
	public static void Test(string field, string value)
	{
		using var client = new HttpClient();
		var reply = client.PostAsync("http://127.0.0.1:" + Port + "/fs-test",
			new FormUrlEncodedContent(new Dictionary<string, string> { { field, value } })).Result;
		Assert.True(reply.IsSuccessStatusCode);
	}

	/// <summary>The query strings of the analytics (Apmetrix) GETs the server has received so far.</summary>
	public static string[] Analytics()
	{
		Ensure();
		using var client = new HttpClient();
		return client.GetStringAsync("http://127.0.0.1:" + Port + "/fs-test/analytics").Result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
	}
}

public class Play
{
	public readonly Runner Runner = new Runner { RealTime = false };
	public readonly string Device;
	float unsentSeconds;

	public Play(string device = null)
	{
		Server.Ensure();
		EngineHost.Reset();
		// a new run is a new process: the billing plug-in's events keep no handlers of the last run's destroyed screens
		GoogleIABManager.purchaseSucceededEvent = null;
		GoogleIABManager.purchaseFailedEvent = null;
		Device = device ?? "test-" + Guid.NewGuid().ToString("N");
		Environment.SetEnvironmentVariable("FS_DEVICE_ID", Device);
		Environment.SetEnvironmentVariable("FS_PLAYERPREFS", Path.Combine(Path.GetTempPath(), Device + ".prefs.json"));
		// the server's clock is frozen and moves on with game time, a second at a time
		Runner.AfterFrame = () =>
		{
			unsentSeconds += Runner.FrameTime;
			if (unsentSeconds >= 1f) { unsentSeconds -= 1f; Server.Test("advance", "1"); }
		};
		Runner.Start();
	}

	/// <summary>The running GameSystems, or null (never creates one, as GameSystems.Instance would).</summary>
	public static GameSystems Game => (GameSystems)UnityEngine.Object.FindObjectOfType(typeof(GameSystems));

	public static bool InBuildMode => Game != null && Game.eState == GameSystems.GameState.Build && StructureController.Instance.GetScreen("UIHud").activeSelf;

	/// <summary>Runs frames until the condition holds (at most the given game seconds).</summary>
	public void Until(Func<bool> condition, float seconds = 60f)
	{
		for (float t = 0f; t < seconds; t += Runner.FrameTime)
		{
			if (condition()) return;
			Runner.Frame();
		}
		Assert.True(condition(), "condition not reached; " + Show() + string.Join("\n", EngineHost.Exceptions));
	}

	public void UntilScreen(string name, float seconds = 60f)
	{
		Until(() => Display.TopScreenName() == name, seconds);
	}

	public string Do(string command)
	{
		var output = new StringWriter();
		Runner.Command(command, output);
		return output.ToString();
	}

	public void Tap(string path)
	{
		Assert.DoesNotContain("no tappable item", Do("tap " + path));
	}

	/// <summary>A finger held on the item at that path for the given game seconds, then lifted.</summary>
	public void Hold(string path, float seconds)
	{
		Assert.DoesNotContain("no tappable item", Do("hold " + path + " " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)));
	}

	public string Show() => Do("show");

	/// <summary>A finger on the world over a grid cell, held that long; with dragX it moves that far right meanwhile.</summary>
	public void TouchCell(int gx, int gy, float seconds = 0f, float dragX = 0f)
	{
		Vector2 p = Display.ScreenOf(gx, gy);
		Runner.Touch(p, seconds, dragX != 0f ? p + new Vector2(dragX, 0f) : (Vector2?)null);
	}

	/// <summary>A short touch on a building (its middle cell), which selects it.</summary>
	public void TouchBuilding(Building b) => Runner.Touch(Display.TouchPoint(b), 0.1f);

	/// <summary>Buys a building in the building shop and confirms it where it spawns.</summary>
	public void PlaceBuilding(string button)
	{
		Tap("btnShopMain");
		Tap("ScreenShopBuilding");
		Tap(button);
		Tap("UIBuildingCreate/btnConfirm");
	}

	/// <summary>Places a building from the building shop and waits until it is built.</summary>
	public Building Build(string button)
	{
		BuildingManager buildings = BuildingManager.Instance;
		int count = buildings.GetPlayerBuildingCount();
		PlaceBuilding(button);
		Building Built() => buildings.GetPlayerBuildings().Last().GetComponent<Building>();
		Until(() => buildings.GetPlayerBuildingCount() > count && !Built().isUpgrading, 30);
		return Built();
	}

	/// <summary>Sends one Web action, as the game's own code does, and waits for its answer.</summary>
	public Web Send(Func<Web, IEnumerator> action)
	{
		var web = new Web();
		Game.StartCoroutine(action(web));
		Until(() => web.queryReady);
		return web;
	}

	public static void NoErrors()
	{
		Assert.NotEqual("ScreenError", Display.TopScreenName());
		Assert.Empty(EngineHost.Exceptions);
	}

	/// <summary>The same player starting the game again, back in Build mode.</summary>
	public Play Again()
	{
		var again = new Play(Device);
		again.Until(() => InBuildMode);
		return again;
	}

	/// <summary>A new account, from the start to Build mode: purchases notice, story, race select.</summary>
	public static Play NewPlayer(string race = "human")
	{
		var play = new Play();
		play.UntilScreen("ScreenInAppPurchasesMsg");
		play.Tap("ContinueButton");
		play.UntilScreen("ScreenStory");
		play.Tap("PlayButton");
		play.UntilScreen("ScreenRaceSelect");
		play.Tap(race + "Button");
		play.Tap("playButton");
		play.Until(() => InBuildMode);
		return play;
	}

	/// <summary>An account past the tutorial, logged in again (as a returning player) and in Build mode.</summary>
	public static Play Veteran(string race = "human")
	{
		var first = NewPlayer(race);
		first.Send(web => web.TutorialSetStage((int)TutorialManager.ETutorialStage.Count));
		return first.Again();
	}

	/// <summary>A veteran with a barracks and that many trained soldiers (made through the server's own actions), logged in again.</summary>
	public static Play Army(int units, string race = "human")
	{
		const int barracks = 12 * 44 + 30;
		var first = Veteran(race);
		first.Send(w => w.BuildingAdd((int)BuildingManager.BuildingType.Barracks, barracks));
		Server.Test("advance", "20");
		first.Send(w => w.BuildingCheckUpgrades());
		first.Send(w => w.UnitStartTraining((int)ActorManager.Archetype.CloseRange, barracks, units));
		Server.Test("advance", (units * 10 + 10).ToString());
		first.Send(w => w.UnitProcessTrainingQueue());
		var play = first.Again();
		Assert.Equal(units, Game.playerData.aUnitData[(int)ActorManager.Archetype.CloseRange].unitCount);
		return play;
	}

	/// <summary>Starts again with the server clock moved to the next global conflict, that many seconds before its battle phase.</summary>
	public Play BeforeNextBattle(int seconds)
	{
		Server.Test("advance", (Game.playerData.conflictData.endTime + Game.gameData.conflictTimes[0] - seconds - Game.GetCurrentTime()).ToString());
		return Again();
	}
}

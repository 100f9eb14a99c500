// Test helpers: the server stand-in (started once, as a process, on a free port) and one game run from the start
// through the host's own Runner, as a player would drive it with typed commands.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Collections.Generic;
using UnityEngine;
using Xunit;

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
		string said = Do("tap " + path);
		Assert.DoesNotContain("no tappable item", said);
	}

	/// <summary>A finger held on the item at that path for the given game seconds, then lifted.</summary>
	public void Hold(string path, float seconds)
	{
		Assert.DoesNotContain("no tappable item", Do("hold " + path + " " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)));
	}

	public string Show() => Do("show");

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
		var web = new Web();
		Game.StartCoroutine(web.TutorialSetStage(10));
		first.Until(() => web.queryReady);
		var play = new Play(first.Device);
		play.Until(() => InBuildMode);
		return play;
	}
}

// The start: does the Unity editor's part and no more. It builds the levels (Levels.cs), runs the frame loop and
// reads typed commands, one a line, from standard input: tap PATH, hold PATH SECONDS, touch X Y [SECONDS [X2 Y2]] (a drag
// to X2 Y2), wait SECONDS, pause SECONDS (the app in the background), show, quit.
using System;
using System.Globalization;
using UnityEngine;

public static class Program
{
	public static int Main(string[] args)
	{
		var runner = new Runner();
		runner.Start();
		string line;
		while ((line = Console.ReadLine()) != null)
		{
			if (!runner.Command(line, Console.Out)) break;
		}
		runner.Quit();
		return 0;
	}
}

/// <summary>Frame loop and typed commands; the tests drive the game through the same class.</summary>
public class Runner
{
	public const float FrameTime = 1f / 30f;
	string lastTop;

	public void Start()
	{
		EngineHost.BuildLevel = Levels.Build;
		Application.LoadLevel("Splash");
		Frame();
	}

	/// <summary>Called after each frame (tests move the server clock along with game time).</summary>
	public Action AfterFrame;

	public void Frame()
	{
		EngineHost.Step(FrameTime);
		AfterFrame?.Invoke();
		string top = Display.TopScreenName();
		if (top != lastTop)
		{
			lastTop = top;
			Console.WriteLine("screen: " + (top ?? "(none)"));
		}
	}

	/// <summary>Game time runs at wall-clock pace, as on a device: the server stand-in keeps wall-clock time and the game
	/// checks its timers (construction, training, keep-alive) against it. Tests that move the server clock themselves may turn it off.</summary>
	public bool RealTime = true;

	public void Wait(float seconds)
	{
		var clock = System.Diagnostics.Stopwatch.StartNew();
		int frames = 0;
		for (float t = 0f; t < seconds; t += FrameTime)
		{
			Frame();
			double ahead = ++frames * FrameTime - clock.Elapsed.TotalSeconds;
			if (RealTime && ahead > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(ahead));
		}
	}

	public void Quit()
	{
		EngineHost.Quit();
		Frame();
	}

	/// <summary>Runs one typed command; false on quit.</summary>
	public bool Command(string line, System.IO.TextWriter output)
	{
		string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
		if (words.Length == 0) return true;
		switch (words[0])
		{
			case "quit":
				return false;
			case "wait":
				Wait(Number(words, 1, 1f));
				break;
			case "tap" when words.Length > 1:
				string path = line.Trim().Substring(4).Trim();
				tk2dUIItem item = Display.FindItem(path);
				if (item == null) output.WriteLine("no tappable item: " + path);
				else
				{
					EngineHost.SetTouches(new Touch { fingerId = 0, phase = TouchPhase.Stationary });   // a tap is a finger on the device
					Logged(item.Tap);
					Frame();
					EngineHost.SetTouches();
				}
				break;
			case "hold":   // a finger held on an item that long (the hold-to-repeat buttons), then lifted
				tk2dUIItem held = Display.FindItem(words.Length > 1 ? words[1] : "");
				if (held == null) output.WriteLine("no tappable item: " + (words.Length > 1 ? words[1] : ""));
				else
				{
					Logged(() => { held.Press(new tk2dUITouch(new Touch())); Wait(Number(words, 2, 1f)); held.Release(); });
					Frame();
				}
				break;
			case "pause":   // the app in the background that long (no frames run), then back, as a phone does
				EngineHost.Pause(true);
				if (RealTime) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(Number(words, 1, 1f)));
				EngineHost.Pause(false);
				Frame();
				break;
			case "touch":
				Touch(new Vector2(Number(words, 1, 0f), Number(words, 2, 0f)), Number(words, 3, 0f),
					words.Length > 5 ? new Vector2(Number(words, 4, 0f), Number(words, 5, 0f)) : (Vector2?)null);
				break;
			case "show":
				Display.Show(output);
				break;
			default:
				output.WriteLine("commands: tap PATH | hold PATH SECONDS | touch X Y [SECONDS [X2 Y2]] | wait SECONDS | pause SECONDS | show | quit");
				break;
		}
		return true;
	}

	/// <summary>A finger on the world at a screen position, held that long; with an end point it drags there meanwhile.
	/// The full-screen UIScreenButton takes the touch, as tk2dUIManager hands it a touch no other item is under.</summary>
	public void Touch(Vector2 position, float seconds, Vector2? to = null)
	{
		Vector2 end = to ?? position;
		var button = UnityEngine.Object.FindObjectOfType(typeof(UIScreenButton)) as UIScreenButton;
		EngineHost.SetTouches(new Touch { fingerId = 0, phase = TouchPhase.Began, position = position });
		if (button != null) button.Press(new tk2dUITouch(new Touch()));
		Frame();
		int steps = Mathf.CeilToInt(seconds / FrameTime);
		for (int i = 1; i <= steps; i++)
		{
			Vector2 at = position + (end - position) * ((float)i / steps);
			EngineHost.SetTouches(new Touch { fingerId = 0, phase = to == null ? TouchPhase.Stationary : TouchPhase.Moved, position = at });
			Frame();
		}
		EngineHost.SetTouches(new Touch { fingerId = 0, phase = TouchPhase.Ended, position = end });
		if (button != null && button.gameObject.activeInHierarchy) button.Release();
		Frame();
		EngineHost.SetTouches();
		Frame();
	}

	// Unity logs an exception a handler throws and goes on
	static void Logged(Action action)
	{
		try { action(); }
		catch (Exception ex) { Console.Error.WriteLine("Exception: " + ex); EngineHost.Exceptions.Add(ex); }
	}

	static float Number(string[] words, int index, float fallback)
	{
		return words.Length > index ? float.Parse(words[index], CultureInfo.InvariantCulture) : fallback;
	}
}

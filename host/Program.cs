// The start: does the Unity editor's part and no more. It builds the levels (Levels.cs), runs the frame loop and
// reads typed commands, one a line, from standard input: tap PATH, touch X Y [SECONDS], wait SECONDS, show, quit.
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
			case "tap":
				string path = line.Trim().Substring(4).Trim();
				tk2dUIItem item = Display.FindItem(path);
				if (item == null) output.WriteLine("no tappable item: " + path);
				else
				{
					try { item.Tap(); }
					catch (Exception ex) { Console.Error.WriteLine("Exception: " + ex); EngineHost.Exceptions.Add(ex); }   // Unity logs and goes on
					Frame();
				}
				break;
			case "touch":
				Touch(new Vector2(Number(words, 1, 0f), Number(words, 2, 0f)), Number(words, 3, 0f));
				break;
			case "show":
				Display.Show(output);
				break;
			default:
				output.WriteLine("commands: tap PATH | touch X Y [SECONDS] | wait SECONDS | show | quit");
				break;
		}
		return true;
	}

	public void Touch(Vector2 position, float seconds)
	{
		EngineHost.SetTouches(new Touch { fingerId = 0, phase = TouchPhase.Began, position = position });
		Frame();
		for (float t = 0f; t < seconds; t += FrameTime)
		{
			EngineHost.SetTouches(new Touch { fingerId = 0, phase = TouchPhase.Stationary, position = position });
			Frame();
		}
		EngineHost.SetTouches(new Touch { fingerId = 0, phase = TouchPhase.Ended, position = position });
		Frame();
		EngineHost.SetTouches();
		Frame();
	}

	static float Number(string[] words, int index, float fallback)
	{
		return words.Length > index ? float.Parse(words[index], CultureInfo.InvariantCulture) : fallback;
	}
}

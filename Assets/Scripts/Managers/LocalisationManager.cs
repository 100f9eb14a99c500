using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

// Texts by key, from the strings file shipped with the game (Localisation.json, copied next to Game.dll). Keys match
// whatever their case (callers spell both "GC_State_" and "GC_state_"); an unknown key gives the key itself back,
// which callers such as ScreenMissionBriefing test for.
public class LocalisationManager : MonoBehaviour
{
	public static LocalisationManager Instance { get; private set; }

	private Dictionary<string, string> strings;

	void Awake()
	{
		Instance = this;
		DontDestroyOnLoad(this);
		string path = Path.Combine(Path.GetDirectoryName(typeof(LocalisationManager).Assembly.Location), "Localisation.json");
		strings = new Dictionary<string, string>(JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)), StringComparer.OrdinalIgnoreCase);
	}

	void OnDestroy()
	{
		if (Instance == this) Instance = null;
	}

	public string GetString(string key)
	{
		string text;
		if (key == null) return string.Empty;
		if (strings.TryGetValue(key, out text)) return text;
		FSDebug.LogWarning("LocalisationManager: no string for key " + key);
		return key;
	}
}

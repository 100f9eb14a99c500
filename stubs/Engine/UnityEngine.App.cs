// Stand-in for UnityEngine's application services (Application, Resources, Time, Input, Screen, SystemInfo,
// PlayerPrefs, Debug, WWW/WWWForm): not the vendor's code; only the members the scripts call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
	public enum RuntimePlatform { LinuxPlayer, Android }

	public static class Application
	{
		public static string loadedLevelName { get; internal set; } = "";
		public static bool isLoadingLevel => Scene.pendingLevel != null || Scene.loading;
		public static int targetFrameRate { get; set; } = -1;
		public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
		public static void LoadLevel(string name) => Scene.pendingLevel = name;
	}

	public static class Resources
	{
		internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
		public static void Register(string path, Object asset)
		{
			assets[path] = asset;
			if (asset is GameObject go) { go.prefab = true; Scene.Refresh(go); }
		}
		public static Object Load(string path) => assets.TryGetValue(path, out var asset) && asset ? asset : null;
	}

	public static class Time
	{
		public static float time => (float)(Scene.inFixed ? Scene.fixedNow : Scene.now);
		public static float deltaTime { get; internal set; }
		public static float fixedDeltaTime => Scene.FixedStep;
	}

	public enum TouchPhase { Began, Moved, Stationary, Ended, Canceled }

	public struct Touch
	{
		public int fingerId { get; set; }
		public Vector2 position { get; set; }
		public TouchPhase phase { get; set; }
	}

	public static class Input
	{
		internal static Touch[] list = new Touch[0];
		internal static Vector3 mouse;
		public static int touchCount => list.Length;
		public static Touch[] touches => (Touch[])list.Clone();
		public static Vector3 mousePosition => mouse;
	}

	public static class Screen
	{
		public static int width => 1024;
		public static int height => 768;
		public static int sleepTimeout { get; set; }
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
	}

	public static class SystemInfo
	{
		public static string deviceUniqueIdentifier => Environment.GetEnvironmentVariable("FS_DEVICE_ID") ?? "device-1";
	}

	public static class PlayerPrefs
	{
		internal sealed class Store
		{
			public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
			public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
		}
		internal static Store store;
		static string FilePath => Environment.GetEnvironmentVariable("FS_PLAYERPREFS") ?? "playerprefs.json";
		static Store S => store ??= File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : new Store();

		public static bool HasKey(string key) => S.ints.ContainsKey(key) || S.strings.ContainsKey(key);
		public static void DeleteKey(string key)
		{
			S.ints.Remove(key);
			S.strings.Remove(key);
		}
		public static void SetInt(string key, int value) { DeleteKey(key); S.ints[key] = value; }
		public static void SetString(string key, string value) { DeleteKey(key); S.strings[key] = value; }
		public static int GetInt(string key, int defaultValue = 0) => S.ints.TryGetValue(key, out var v) ? v : defaultValue;
		public static string GetString(string key, string defaultValue = "") => S.strings.TryGetValue(key, out var v) ? v : defaultValue;
		public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(S));
	}

	public static class Debug
	{
		public static void Log(object message, Object context = null) => Console.Error.WriteLine("Log: " + message);
		public static void LogWarning(object message, Object context = null) => Console.Error.WriteLine("Warning: " + message);
		public static void LogError(object message, Object context = null) => Console.Error.WriteLine("Error: " + message);
	}

	public sealed class WWWForm
	{
		internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
		public void AddField(string fieldName, string value) => fields.Add(new KeyValuePair<string, string>(fieldName, value));
	}

	// The request is made synchronously in the constructor (runs are deterministic); as on a device, the answer (isDone,
	// error) shows from the next frame on. HTTP_PROXY is read at each request; loopback addresses are reached directly.
	public sealed class WWW : IDisposable
	{
		sealed class EnvProxy : IWebProxy
		{
			static string Setting => Environment.GetEnvironmentVariable("HTTP_PROXY") ?? Environment.GetEnvironmentVariable("http_proxy");
			public ICredentials Credentials { get; set; }
			public Uri GetProxy(Uri destination) => new Uri(Setting);
			public bool IsBypassed(Uri host) => host.IsLoopback || string.IsNullOrEmpty(Setting);
		}
		static readonly HttpClient http = new HttpClient(new HttpClientHandler { Proxy = new EnvProxy(), UseProxy = true }) { Timeout = TimeSpan.FromSeconds(15) };

		readonly int frameMade = Scene.frame;
		readonly string failure;
		public string text { get; } = "";
		public string error => isDone ? failure : null;
		public bool isDone => Scene.frame > frameMade;

		public WWW(string url) : this(url, null) { }
		public WWW(string url, WWWForm form)
		{
			try
			{
				var request = new HttpRequestMessage(form == null ? HttpMethod.Get : HttpMethod.Post, url);
				if (form != null) request.Content = new FormUrlEncodedContent(form.fields);
				using var response = http.Send(request);
				using var body = new MemoryStream();
				response.Content.ReadAsStream().CopyTo(body);
				text = Encoding.UTF8.GetString(body.ToArray());
				if (!response.IsSuccessStatusCode) failure = (int)response.StatusCode + " " + response.ReasonPhrase;
			}
			catch (Exception ex)
			{
				failure = ex.Message;
			}
		}
		public void Dispose() { }
		public static string EscapeURL(string s) => WebUtility.UrlEncode(s);
	}
}

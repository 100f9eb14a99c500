using UnityEngine;

// The game's log wrapper: everything goes to UnityEngine.Debug.
public static class FSDebug
{
	public static void Log(object message) { Debug.Log(message); }
	public static void LogError(object message) { Debug.LogError(message); }
	public static void LogWarning(object message, Object context = null) { Debug.LogWarning(message, context); }
}

// Stand-in for UnityEngine.AndroidJavaClass/AndroidJavaObject and the Social API (UnityEngine.Social,
// UnityEngine.SocialPlatforms, GameCenter): not the vendor's code; only the members the scripts call.
// This host is not Android: Java calls do nothing and return default. There is no social service on this host:
// the local user is never authenticated and progress reports answer false.
using System;

namespace UnityEngine
{
	public class AndroidJavaObject : IDisposable
	{
		public T GetStatic<T>(string fieldName) => default;
		public void CallStatic(string methodName, params object[] args) { }
		public void Dispose() { }
	}

	public class AndroidJavaClass : AndroidJavaObject
	{
		public AndroidJavaClass(string className) { }
	}

	public static class Social
	{
		sealed class LocalUser : SocialPlatforms.ILocalUser { public bool authenticated => false; }
		static readonly LocalUser user = new LocalUser();
		public static SocialPlatforms.ILocalUser localUser => user;
		public static void ReportProgress(string achievementID, double progress, Action<bool> callback) => callback?.Invoke(user.authenticated);
	}
}

namespace UnityEngine.SocialPlatforms
{
	public interface ILocalUser
	{
		bool authenticated { get; }
	}
}

namespace UnityEngine.SocialPlatforms.GameCenter
{
	public class GameCenterPlatform
	{
		public static void ShowDefaultAchievementCompletionBanner(bool value) { }
	}
}

/*
 * Keeps one scene-persistent Unity object that, on Android only, fetches the current Java activity
 * and uses it to initialize the ad SDK and record a conversion goal.
 */
using UnityEngine;

public class MillennialMedia : MonoBehaviour
{
	public static MillennialMedia Instance { get; private set; }

	void Awake ()
	{
		Instance = this;
		// Keeps the object alive across scene loads, so Instance stays set until it is destroyed.
		DontDestroyOnLoad (this);
	}

	void OnDestroy() {
		Instance = null;
	}

	void Start ()
	{
		// Other platforms have no Java classes to call.
		if (Application.platform != RuntimePlatform.Android)
			return;

		using (var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer")) 
		{
			AndroidJavaObject activity = unityPlayer.GetStatic<AndroidJavaObject> ("currentActivity");
			using (AndroidJavaClass mmSdk = new AndroidJavaClass ("com.millennialmedia.android.MMSDK"))
			{
				mmSdk.CallStatic("initialize", activity);
				mmSdk.CallStatic("trackConversion", activity, "YOUR_MM_GOAL_ID");
			}
		}
	}
}

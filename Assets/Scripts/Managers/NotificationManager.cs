using System;
using System.Collections.Generic;
using UnityEngine;

// Local notifications as the device keeps them: texts with fire dates. One whose date has passed is delivered (leaves
// the list); scheduling a text again moves it to the new date; CancelLocalNotifications empties the list and tells
// listeners, who schedule theirs again.
public class NotificationManager : MonoBehaviour
{
	public struct LocalNotification
	{
		public string text;
		public DateTime fireDate;
	}

	public static NotificationManager Instance { get; private set; }

	public event Action LocalNotificationsCancelled;

	public List<LocalNotification> Scheduled { get { return scheduled; } }

	private List<LocalNotification> scheduled = new List<LocalNotification>();

	void Awake()
	{
		Instance = this;
		DontDestroyOnLoad(this);
	}

	void OnDestroy()
	{
		if (Instance == this) Instance = null;
	}

	public void AddLocalNotification(string text, DateTime fireDate)
	{
		scheduled.RemoveAll(n => n.text == text);
		scheduled.Add(new LocalNotification { text = text, fireDate = fireDate });
		scheduled.Sort((a, b) => a.fireDate.CompareTo(b.fireDate));
	}

	public void AddLocalNotification(string text, float secondsFromNow)
	{
		AddLocalNotification(text, DateTime.Now.AddSeconds(secondsFromNow));
	}

	public void CancelLocalNotifications()
	{
		scheduled.Clear();
		if (LocalNotificationsCancelled != null) LocalNotificationsCancelled();
	}

	void Update()
	{
		while (scheduled.Count > 0 && scheduled[0].fireDate <= DateTime.Now)
		{
			FSDebug.Log("Local notification delivered: " + scheduled[0].text);
			scheduled.RemoveAt(0);
		}
	}
}

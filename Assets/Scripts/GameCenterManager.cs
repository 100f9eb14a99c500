/*
 * Connects the game's own achievement tracking to Google Play Games through PlayGameServices calls
 * and GPGManager events, and translates internal ACH_ keys into service IDs through a lookup
 * table. The component survives scene loads and is reached through the static Instance property. A
 * successful sign-in calls LoadAchievements, which arms a five-second countdown; when Update
 * finishes the countdown it asks the service to reload achievement data. The reload event caches
 * the returned metadata in achievements, and after the first reload following sign-in it flags a
 * full sync. Update runs that sync once AchievementManager reports both its achievement and
 * progress data received, unlocking each achievement that is complete locally but not on the
 * service.
 */
using UnityEngine;
using UnityEngine.SocialPlatforms;
using System.Collections.Generic;

public class GameCenterManager : MonoBehaviour
{
	/// <summary>
	/// Assigned in Awake and cleared in OnDestroy, so it is null before this component wakes and
	/// after it is destroyed.
	/// </summary>
	public static GameCenterManager Instance { get; set; }
	public enum AuthenticationStatus
	{
		NotYetAuthenticated = 0,
		Failed,
		Succeeded,
	}
	/// <summary>
	/// Starts as NotYetAuthenticated (value 0) and changes only through the authentication
	/// handlers; both sync methods return early unless it is Succeeded.
	/// </summary>
	public AuthenticationStatus authenticationStatus { get; set; }
	bool gameCenterEnabled = false;
	/// <summary>
	/// Maps internal keys to service IDs; every lookup method passes a key that is not in the map
	/// through unchanged, so callers may supply either form.
	/// </summary>
	Dictionary<string, string> achievementDictionary;
	/// <summary>
	/// Set when authentication succeeds and cleared by the next reload event, so only the first
	/// reload after sign-in starts a full sync.
	/// </summary>
	bool isReloadAfterAuthentication = false;
	bool pendingSyncAllAchievements = false;
	/// <summary>
	/// Zero means no reload is pending; a positive value is the seconds left before Update requests
	/// one.
	/// </summary>
	float pendingLoadAchievementsTimer = 0.0f;
	/// <summary>
	/// Metadata from the most recent reload; null until the first reload event, and while null,
	/// completion checks return false and syncs unlock nothing.
	/// </summary>
	List<GPGAchievementMetadata> achievements;

	void Awake()
	{
		Instance = this;
		DontDestroyOnLoad(this);

		// Dictionary.Add throws on a repeated key, so each internal key may appear only once in
		// the entries below.
		achievementDictionary = new Dictionary<string, string>();
		//attack achievements
		achievementDictionary.Add("ACH_ATTACK1","YOUR_GPG_ACHIEVEMENT_ID_ATTACK1");
		achievementDictionary.Add("ACH_ATTACK2","YOUR_GPG_ACHIEVEMENT_ID_ATTACK2");
		achievementDictionary.Add("ACH_ATTACK3","YOUR_GPG_ACHIEVEMENT_ID_ATTACK3");
		achievementDictionary.Add("ACH_ATTACK4","YOUR_GPG_ACHIEVEMENT_ID_ATTACK4");
		achievementDictionary.Add("ACH_ATTACK5","YOUR_GPG_ACHIEVEMENT_ID_ATTACK5");
		achievementDictionary.Add("ACH_ATTACK6","YOUR_GPG_ACHIEVEMENT_ID_ATTACK6");
		//defend achievements
		achievementDictionary.Add("ACH_DEFEND1","YOUR_GPG_ACHIEVEMENT_ID_DEFEND1");
		achievementDictionary.Add("ACH_DEFEND2","YOUR_GPG_ACHIEVEMENT_ID_DEFEND2");
		achievementDictionary.Add("ACH_DEFEND3","YOUR_GPG_ACHIEVEMENT_ID_DEFEND3");
		achievementDictionary.Add("ACH_DEFEND4","YOUR_GPG_ACHIEVEMENT_ID_DEFEND4");
		achievementDictionary.Add("ACH_DEFEND5","YOUR_GPG_ACHIEVEMENT_ID_DEFEND5");
		achievementDictionary.Add("ACH_DEFEND6","YOUR_GPG_ACHIEVEMENT_ID_DEFEND6");
		//resource achievements
		achievementDictionary.Add("ACH_RESOURCE1","YOUR_GPG_ACHIEVEMENT_ID_RESOURCE1");
		achievementDictionary.Add("ACH_RESOURCE2","YOUR_GPG_ACHIEVEMENT_ID_RESOURCE2");
		achievementDictionary.Add("ACH_RESOURCE3","YOUR_GPG_ACHIEVEMENT_ID_RESOURCE3");
		achievementDictionary.Add("ACH_RESOURCE4","YOUR_GPG_ACHIEVEMENT_ID_RESOURCE4");
		achievementDictionary.Add("ACH_RESOURCE5","YOUR_GPG_ACHIEVEMENT_ID_RESOURCE5");
		achievementDictionary.Add("ACH_RESOURCE6","YOUR_GPG_ACHIEVEMENT_ID_RESOURCE6");
		//upgrade achievements
		achievementDictionary.Add("ACH_UPGRADE1","YOUR_GPG_ACHIEVEMENT_ID_UPGRADE1");
		achievementDictionary.Add("ACH_UPGRADE2","YOUR_GPG_ACHIEVEMENT_ID_UPGRADE2");
		achievementDictionary.Add("ACH_UPGRADE3","YOUR_GPG_ACHIEVEMENT_ID_UPGRADE3");
		achievementDictionary.Add("ACH_UPGRADE4","YOUR_GPG_ACHIEVEMENT_ID_UPGRADE4");
		achievementDictionary.Add("ACH_UPGRADE5","YOUR_GPG_ACHIEVEMENT_ID_UPGRADE5");
		achievementDictionary.Add("ACH_UPGRADE6","YOUR_GPG_ACHIEVEMENT_ID_UPGRADE6");
		//unit achievements
		achievementDictionary.Add("ACH_UNITS1","YOUR_GPG_ACHIEVEMENT_ID_UNITS1");
		achievementDictionary.Add("ACH_UNITS2","YOUR_GPG_ACHIEVEMENT_ID_UNITS2");
		achievementDictionary.Add("ACH_UNITS3","YOUR_GPG_ACHIEVEMENT_ID_UNITS3");
		achievementDictionary.Add("ACH_UNITS4","YOUR_GPG_ACHIEVEMENT_ID_UNITS4");
		achievementDictionary.Add("ACH_UNITS5","YOUR_GPG_ACHIEVEMENT_ID_UNITS5");
		achievementDictionary.Add("ACH_UNITS6","YOUR_GPG_ACHIEVEMENT_ID_UNITS6");
		//ore achievements
		achievementDictionary.Add("ACH_ORE1","YOUR_GPG_ACHIEVEMENT_ID_ORE1");
		achievementDictionary.Add("ACH_ORE2","YOUR_GPG_ACHIEVEMENT_ID_ORE2");
		achievementDictionary.Add("ACH_ORE3","YOUR_GPG_ACHIEVEMENT_ID_ORE3");
		achievementDictionary.Add("ACH_ORE4","YOUR_GPG_ACHIEVEMENT_ID_ORE4");
		achievementDictionary.Add("ACH_ORE5","YOUR_GPG_ACHIEVEMENT_ID_ORE5");
		achievementDictionary.Add("ACH_ORE6","YOUR_GPG_ACHIEVEMENT_ID_ORE6");
		//misc achievements
		achievementDictionary.Add("ACH_MISC1","YOUR_GPG_ACHIEVEMENT_ID_MISC1");
		achievementDictionary.Add("ACH_MISC2","YOUR_GPG_ACHIEVEMENT_ID_MISC2");
		achievementDictionary.Add("ACH_MISC3","YOUR_GPG_ACHIEVEMENT_ID_MISC3");
		achievementDictionary.Add("ACH_MISC4","YOUR_GPG_ACHIEVEMENT_ID_MISC4");
		achievementDictionary.Add("ACH_MISC5","YOUR_GPG_ACHIEVEMENT_ID_MISC5");
		achievementDictionary.Add("ACH_MISC6","YOUR_GPG_ACHIEVEMENT_ID_MISC6");

        // Ends any existing Play Games session at startup; authenticationStatus stays
        // NotYetAuthenticated until a GPGManager authentication event arrives.
        PlayGameServices.signOut();
    }

    void OnDestroy()
	{
		Instance = null;
	}

	void OnEnable()
	{
		// Each subscription is removed in OnDisable; the static events would otherwise keep
		// calling into a disabled or destroyed component.
		GPGManager.authenticationSucceededEvent += authenticationSucceededEvent;
		GPGManager.unlockAchievementSucceededEvent += unlockAchievementSucceededEvent;
		GPGManager.incrementAchievementSucceededEvent += incrementAchievementSucceededEvent;
		GPGManager.reloadDataForKeySucceededEvent += reloadDataForKeySucceededEvent;
		GPGManager.authenticationFailedEvent += authenticationFailedEvent;

	}

	void OnDisable()
	{
		GPGManager.authenticationFailedEvent -= authenticationFailedEvent;
		GPGManager.authenticationSucceededEvent -= authenticationSucceededEvent;
		GPGManager.unlockAchievementSucceededEvent -= unlockAchievementSucceededEvent;
		GPGManager.incrementAchievementSucceededEvent -= incrementAchievementSucceededEvent;
		GPGManager.reloadDataForKeySucceededEvent -= reloadDataForKeySucceededEvent;
	}

	public void Authenticate()
	{
			PlayGameServices.authenticate();
	}

	// Callback method for authentication
	void ProcessAuthentication (bool success)
	{
		if (success)
		{
			// Same steps as authenticationSucceededEvent, plus turning on the Game Center
			// completion banner.
			isReloadAfterAuthentication = true;
			LoadAchievements ();

			UnityEngine.SocialPlatforms.GameCenter.GameCenterPlatform.ShowDefaultAchievementCompletionBanner(true);
			authenticationStatus = AuthenticationStatus.Succeeded;
		}
		else
		{
			authenticationStatus = AuthenticationStatus.Failed;
		}
	}

	// Call this method to increment achievement
	public void IncrementAchievement (string achievementID, int progress)
	{
		//convert achievementID if it exists in dictionary
		if (achievementDictionary != null)
		{
			if (achievementDictionary.ContainsKey(achievementID) == true)
			{
				achievementID = achievementDictionary[achievementID];
			}
		}

		// The second argument is a step increment, not a total; the success event re-arms the
		// reload timer so the cache catches up.
		PlayGameServices.incrementAchievement(achievementID, progress);
	}
	
	bool ReportAchievementProgress (string achievementID, float progressPercentage)
	{
		// Uses Unity's Social API rather than PlayGameServices; returns true without reporting
		// when the achievement is already complete, and false when the local user is not signed
		// in.
		if (Social.localUser.authenticated) 
			{
				// Only unlock achievement if not completed to avoid messing with order.
				if (IsAchievementComplete(achievementID) == false)
				{
					bool success = false;
					Social.ReportProgress (achievementID, progressPercentage, (bool result) => {
						if (result) 
						{
							LoadAchievements();
							success = true;
							FSDebug.Log ("Success: Reported achievement progress");
						}
						else 
						{
							success = false;
							FSDebug.Log ("Fail: Unable to report progress");
						}
					});	
					return success;
				}
				else
				{
					FSDebug.Log ("Achievement already complete");
					return true;
				}
			}
		else 
			{
				FSDebug.Log ("Error: GameCenter user not authenticated");
				return false;
			}
	}

	/// <summary>
	/// Translates the key, then scans the cached metadata for a matching ID; returns true only when
	/// its progress equals exactly 1.0, and false when there is no cache or no match.
	/// </summary>
	public bool IsAchievementComplete(string achievementID)
	{
		//convert achievementID if it exists in dictionary
		if (achievementDictionary != null)
		{
			if (achievementDictionary.ContainsKey(achievementID) == true)
			{
				achievementID = achievementDictionary[achievementID];
			}
		}
		
		if (achievements != null)
		{
			foreach (GPGAchievementMetadata achievement in achievements)
			{
		        FSDebug.Log("AndroidAchievementID = " + achievementID);
		        FSDebug.Log("CompletedSteps = " + achievement.formattedCompletedSteps);
		        FSDebug.Log("NumberOfSteps = " + achievement.formattedNumberOfSteps);
		        FSDebug.Log("Progress = " + achievement.progress);
				
				if (achievement.achievementId == achievementID)
				{
					if (achievement.progress == 1.0f)
					{
						return true;
					}
				}
			}
		}

		return false;
	}

	/// <summary>
	/// A running countdown is not restarted, so a burst of calls produces one reload: a call at t=0
	/// sets 5.0, a call at t=2 leaves 3.0 remaining, and the reload still happens at t=5.
	/// </summary>
	void LoadAchievements()
	{
		// only accept start of new load if there's no current load
		if (pendingLoadAchievementsTimer == 0.0f)
		{
			// only send off load if Google Play Games server connection is quiet - allow atleast 5 seconds for any initial queries
			pendingLoadAchievementsTimer = 5.0f;
		}
	}

	public void SyncAllAchievements()
	{
		// Needs a signed-in session and, to unlock anything, a loaded metadata cache; Update calls
		// this only after AchievementManager reports its data received.
		if (authenticationStatus != AuthenticationStatus.Succeeded)
		{
			return;
		}

		//get local achievement progress
		Dictionary<string, AchievementManager.AchievementProgress> localProgressDictionary = AchievementManager.Instance.achievementProgress;
		//get local achievements
		Dictionary<string, AchievementManager.Achievement> localAchievements = AchievementManager.Instance.achievements;

		//iterate through local achievements
		foreach(KeyValuePair<string, AchievementManager.Achievement> achievementPair in localAchievements)
		{
			// Local achievements with no progress entry are skipped, which also prevents the
			// progress lookup below from throwing.
			if (!localProgressDictionary.ContainsKey(achievementPair.Key))
			{
				continue;
			}

			//if progress is enough
			float percentComplete = localProgressDictionary[achievementPair.Key].progress / (float)achievementPair.Value.total[2];
			//convert achievementID if it exists in dictionary
			string achievementKey = achievementPair.Key;
			if (achievementDictionary != null)
			{
				if (achievementDictionary.ContainsKey(achievementKey) == true)
				{
					achievementKey = achievementDictionary[achievementKey];
				}
			}
			
			// Progress is measured against the third entry of total: with total[2]=50, progress 30
			// gives 0.6 and is skipped, while 50 gives 1.0 and qualifies. A service ID missing
			// from the cache is never unlocked.
			if (percentComplete >= 1.0f && achievements != null)
			{
				// make sure not yet complete
				for (int i = 0; i < achievements.Count; ++i)
				{
					if (achievements[i].achievementId == achievementKey)
					{
						// Unlocks only entries whose cached progress is not already 1.0, then
						// stops at the first matching ID.
						if (achievements[i].progress != 1.0d)
						{
							PlayGameServices.unlockAchievement(achievementKey, true);
						}
						break;
					}
				}

			}
		}
	}

	/// <summary>
	/// The single-key form of SyncAllAchievements, with the same completion rule; it returns
	/// quietly when the key is missing from either local dictionary.
	/// </summary>
	public void SyncAchievement(string key)
	{
		if (authenticationStatus != AuthenticationStatus.Succeeded)
		{
			return;
		}
		
		//get local achievement progress
		Dictionary<string, AchievementManager.AchievementProgress> localProgressDictionary = AchievementManager.Instance.achievementProgress;
		//get local achievements
		Dictionary<string, AchievementManager.Achievement> localAchievements = AchievementManager.Instance.achievements;
		
		//find achievement
		if (localAchievements.ContainsKey(key) == false)
		{
			return;
		}
		
		//find achievement progress
		if (localProgressDictionary.ContainsKey(key) == false)
		{
			return;
		}
		
		AchievementManager.Achievement achievement = localAchievements[key];

		//if progress is enough
		float percentComplete = localProgressDictionary[key].progress / (float)achievement.total[2];
		//convert achievementID if it exists in dictionary
		string achievementKey = key;
		if (achievementDictionary != null)
		{
			if (achievementDictionary.ContainsKey(achievementKey) == true)
			{
				achievementKey = achievementDictionary[achievementKey];
			}
		}
		
		if (percentComplete >= 1.0f && achievements != null)
		{
			// make sure not yet complete
			for (int i=0;i<achievements.Count;++i)
			{
				if (achievements[i].achievementId == achievementKey)
				{
					if (achievements[i].progress != 1.0d)
					{
						PlayGameServices.unlockAchievement(achievementKey, true);
					}
					break;
				}
			}		
		}
	}

	/// <summary>
	/// Returns the cached metadata for the translated ID, or null when there is no cache or no
	/// match; GetProgress and GetNumberOfSteps rely on this.
	/// </summary>
	GPGAchievementMetadata GetAchievement(string achievementID)
	{
		//convert achievementID if it exists in dictionary
		if (achievementDictionary != null)
		{
			if (achievementDictionary.ContainsKey(achievementID) == true)
			{
				achievementID = achievementDictionary[achievementID];
			}
		}

		if (achievements != null)
		{
			foreach (GPGAchievementMetadata achievement in achievements)
			{
				if (achievement.achievementId == achievementID)
				{
					return achievement;
				}
			}
		}

		return null;
	}

	// Call this to show GameCenter's AchievementUI.
	// You may need to load achievements after the UI is dismissed to let the user know which ones that they've unlocked.
	public void ShowAchievementUI()
	{
		PlayGameServices.showAchievements();
	}

	public int GetProgress(string achievementID)
	{
		//get achievement
		GPGAchievementMetadata achievement = GetAchievement(achievementID);

		//return progress if exists
		if (achievement != null)
		{
			// Returns 0 when the achievement is not cached, the same value as no progress at all.
			return achievement.completedSteps;
		}

		return 0;
	}

	public int GetNumberOfSteps(string achievementID)
	{
		//get achievement
		GPGAchievementMetadata achievement = GetAchievement(achievementID);
		
		//return steps if exists
		if (achievement != null)
		{
			return achievement.numberOfSteps;
		}

		return 0;
	}

	/// <summary>
	/// Unlocks without checking local progress or the cache, so callers decide when an achievement
	/// is earned.
	/// </summary>
	public void UnlockAchievement(string achievementID)
	{
		//convert achievementID if it exists in dictionary
		if (achievementDictionary != null)
		{
			if (achievementDictionary.ContainsKey(achievementID) == true)
			{
				achievementID = achievementDictionary[achievementID];
			}
		}
		
		PlayGameServices.unlockAchievement(achievementID, true);
	}

	void authenticationSucceededEvent(string param)
	{
		// Setting the flag before LoadAchievements ensures the reload that follows sign-in
		// triggers the full sync.
		isReloadAfterAuthentication = true;
		LoadAchievements ();
		authenticationStatus = AuthenticationStatus.Succeeded;
		FSDebug.Log("authenticationSucceededEvent: " + param);
	}

	void authenticationFailedEvent(string param)
	{
		authenticationStatus = AuthenticationStatus.Failed;
		FSDebug.Log("authenticationFailedEvent: " + param);
	}

	void unlockAchievementSucceededEvent(string achievementId, bool newlyUnlocked)
	{	
		// Re-arms the reload so the cached progress reflects the unlock; an unlock that fails
		// leaves the cache unchanged.
		LoadAchievements ();
		FSDebug.Log("unlockAchievementSucceededEvent. achievementId: " + achievementId + ", newlyUnlocked: " + newlyUnlocked);
	}


	void incrementAchievementSucceededEvent(string achievementId, bool newlyUnlocked)
	{	
		LoadAchievements ();
		FSDebug.Log("incrementAchievementSucceededEvent. achievementId: " + achievementId + ", newlyUnlocked: " + newlyUnlocked);
	}
	
	void reloadDataForKeySucceededEvent(string param)
	{
		// Replaces the whole cache with the service's current metadata each time a reload
		// completes.
		achievements = PlayGameServices.getAllAchievementMetadata ();

		if (isReloadAfterAuthentication == true)
		{
			//send pending synchronisation
			pendingSyncAllAchievements = true;
			isReloadAfterAuthentication = false;
		}

		FSDebug.Log("reloadDataForKeySucceededEvent: " + param);
	}

	public bool UserAuthenticated()
	{
		// Returns true once any authentication result has arrived, including failure; only
		// NotYetAuthenticated gives false.
		switch (authenticationStatus)
		{
		case AuthenticationStatus.NotYetAuthenticated:
			{
				return false;
			}
		case AuthenticationStatus.Failed:
		case AuthenticationStatus.Succeeded:	
		default:
			{
				return true;
			}
		}
	}

	void Update()
	{
		float deltaTime = Time.deltaTime;
		AchievementManager achievementManager = AchievementManager.Instance;

		// The flag stays set across frames until AchievementManager has both data sets, so the
		// sync runs once, on the first frame both are ready.
		if (pendingSyncAllAchievements == true)
		{
			//wait until both achievements and progress have been loaded
			if ((achievementManager.receivedAchievementDataFromServer == true) && 
			    (achievementManager.receivedAchievementProgressDataFromServer == true))
			{
				//sync all achievements
				SyncAllAchievements();
				//finish sync
				pendingSyncAllAchievements = false;
			}
		}

		//check if game should load achievements
		if (pendingLoadAchievementsTimer > 0.0f)
		{
			pendingLoadAchievementsTimer -= deltaTime;
			// Resetting to zero after the request clears any negative overshoot and lets
			// LoadAchievements arm the timer again.
			if (pendingLoadAchievementsTimer <= 0.0f)
			{
				PlayGameServices.reloadAchievementAndLeaderboardData();
				pendingLoadAchievementsTimer = 0.0f;
			}
		}
	}
}

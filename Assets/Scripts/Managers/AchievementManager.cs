using System.Collections.Generic;
using UnityEngine;

public class AchievementManager : MonoBehaviour {
  public struct Achievement
  {
    /// <summary>
    /// Per-tier arrays indexed by tier 0 to 2; total[i] is the progress needed for tier i, and
    /// reward[i] and points[i] are granted when it is claimed.
    /// </summary>
    public int[] total;
    public int[] reward;
    public int[] points;
  }

  public struct AchievementProgress
  {
    public int progress;
    /// <summary>
    /// Number of tiers already claimed, 0 to 3; at 3 progress stops changing.
    /// </summary>
    public int rewarded;
  }

  public Dictionary<string, Achievement> achievements = new Dictionary<string, Achievement>();
  public Dictionary<string, AchievementProgress> achievementProgress = new Dictionary<string, AchievementProgress>();
  public int achievementPoints = 0;

  //
  // Singleton
  //
  public static AchievementManager Instance { get; private set; }

  public bool receivedAchievementDataFromServer { get; set; }
  public bool receivedAchievementProgressDataFromServer { get; set; }

  void Awake()
  {
    Instance = this;
    DontDestroyOnLoad(this);
  }

  void OnDestroy()
  {
    Instance = null;
  }

  // Only increments achievements if the achievement isn't claimed for the highest level
  public void IncrementAchievement(string key, int progress)
  {
    if (achievementProgress.ContainsKey(key))
    {
      int rwd = achievementProgress[key].rewarded;
      if (rwd < 3)
      {
        // AchievementProgress is a struct, so the dictionary entry is replaced whole rather than
        // edited in place.
        achievementProgress[key] = new AchievementProgress
        {
          progress = achievementProgress[key].progress + progress,
          rewarded = achievementProgress[key].rewarded,
        };
      }
    }
    else
    {
      // A first-seen key starts with rewarded at 0.
      achievementProgress[key] = new AchievementProgress
      {
        progress = progress,
      };
    }
    
    if (IsCompleteAndUnrewarded(key) == true)
    {
      GameSystems.Instance.uiHud.achievementAlert.SetActive(true);
    }

    GameCenterManager.Instance.SyncAchievement(key);
  }

  // Only increments achievements if the achievement isn't claimed for the highest level
  // Sets the achievement to the progress value if greater than previous progress
  public void IncrementAchievementMax(string key, int progress)
  {
    if (achievementProgress.ContainsKey(key))
    {
      int rwd = achievementProgress[key].rewarded;
      if (rwd < 3)
      {
        if (progress > achievementProgress[key].progress)
        {
          achievementProgress[key] = new AchievementProgress
          {
            progress = progress,
            rewarded = achievementProgress[key].rewarded,
          };
        }
      }
    }
    else
    {
      achievementProgress[key] = new AchievementProgress
      {
        progress = progress,
      };
    }

    if (IsCompleteAndUnrewarded(key) == true)
    {
      GameSystems.Instance.uiHud.achievementAlert.SetActive(true);
    }

    GameCenterManager.Instance.SyncAchievement(key);
  }

  //
  // Check if the achievement has been completed at all
  public bool IsCompleteAndUnrewarded(string key)
  {
    if (achievementProgress.ContainsKey(key) && achievements.ContainsKey(key))
    {
      for (int i = 0; i < 3; ++i)
      {
        // True if any reached tier is unclaimed, e.g. total {10,50,100}, progress 60, rewarded 1
        // returns true at i = 1.
        if (achievementProgress[key].progress >= achievements[key].total[i])
        {
          if (achievementProgress[key].rewarded <= i)
            return true;
        }
      }
    }
    
    return false;
  }
  
  //
  // Sets the final achievement progress depending on what grade the rest of the achievements are at
  // This 'terminator' achievement is only incremented once and the progress is never accumulated
  private void CheckFinalAchievement(string key)
  {
    int keyLen = key.Length;
    // The last character is the grade digit: "ACH_X3" gives stub "ACH_X" and grade 3. int.Parse
    // throws if it is not a digit.
    string keyStub = key.Substring(0, keyLen - 1);
    int keyGrade = int.Parse(key.Substring(keyLen - 1, 1));
    if (keyGrade == 6)
    {
      // Something was completed within an achievement by accomplishing a goal
      int ciNextReward = achievementProgress[key].rewarded + 1;

      if (ciNextReward < 4)
      {
        // Compare the rewards of the other achievement grades against
        // the number of the rewarded for the next grade of the
        // current achievement
        for (int i = 1; i <= 5; ++i)
        {
          // The terminator gains 1 for each sibling grade 1 to 5 that has claimed at least its
          // next tier.
          string ak = string.Format("{0}{1}", keyStub, i);
          if (achievementProgress.ContainsKey(ak))
          {
            if (achievementProgress[ak].rewarded >= ciNextReward)
            {
              IncrementAchievement(key, 1);
            }
          }
        }
      }
    }
    else
    {
      string ak = string.Format("{0}{1}", keyStub, 6);

      int nextReward = 1;
      if (achievementProgress.ContainsKey(ak))
      {
        nextReward = achievementProgress[ak].rewarded + 1;
      }

      // Matches only when this claim brings the grade up to the terminator's next tier, so each
      // tier counts once.
      if (achievementProgress[key].rewarded == nextReward)
      {
        IncrementAchievement(ak, 1);
      }
    }
  }
  
  public void ClaimReward(string key)
  {
    AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Achievement, Vector3.zero);
    
    // Requires an existing key with rewarded below 3, or reward[idx] is out of range.
    int idx = achievementProgress[key].rewarded;
    // Add reward number
    int ao = achievements[key].reward[idx];

    // Contact server
    Web w = new Web();
    // The server takes the 1-based tier number.
    StartCoroutine(w.AchievementClaim(key, idx + 1));

    //
    // Free client side
    GameSystems gs = GameSystems.Instance;

    // Must be stored before CheckFinalAchievement, which reads the new rewarded value.
    achievementProgress[key] = new AchievementProgress
    {
      progress = achievementProgress[key].progress,
      rewarded = idx + 1,
    };
    gs.playerData.ore += ao;
    achievementPoints += achievements[key].points[idx];

    // Check if we got a grade A on all the achievements
    CheckFinalAchievement(key);

    // Refresh
    gs.uiHud.Refresh();

    FSDebug.Log("Claimed reward: Received " + ao.ToString() + " alien ore!");

    // Account for the achievement ORE moved into the acount ORE
    AchievementManager.Instance.IncrementAchievement("ACH_ORE4", ao);
    
    BusinessAnalyticsManager_AchievementCompleted(key);
  }

  //
  // This function assumes key is the next ach available, not the current
  private void BusinessAnalyticsManager_AchievementCompleted(string achievementName)
  {
    BusinessAnalyticsManager.Instance.SendCustomUserEvent(
      "achievement",
      Singleton<GameSystems>.Instance.GetUserIdString(),
      string.Empty,
      achievementName,
      Singleton<GameSystems>.Instance.GetUserIdString(),
      1);
  }

} // AchievementManager : MonoBehaviour

using UnityEngine;

// The daily (activeGoals[0]) and weekly (activeGoals[1]) goals sent by the server ("Goals" in startingData). Progress is
// counted here as the game reports it; a reward is claimed once the target is met before the goal ends.
public class GoalManager : MonoBehaviour
{
	public struct GoalProgress
	{
		public int id, typeid, timeEnd, type, prestigeReward, oreReward;
		public string name;
		public int progress, rewarded, target;
	}

	public static GoalManager Instance { get; private set; }

	public GoalProgress[] activeGoals = new GoalProgress[2];
	public bool InitialGoalsSet { get; set; }

	void Awake()
	{
		Instance = this;
		DontDestroyOnLoad(this);
	}

	void OnDestroy()
	{
		if (Instance == this) Instance = null;
	}

	public void IncrementGoal(string key, int amount = 1)
	{
		IncrementGoalType(key, amount, -1);
	}

	// type >= 0: only a goal asking for that type (e.g. the building type to destroy) counts it.
	public void IncrementGoalType(string key, int amount, int type)
	{
		if (!InitialGoalsSet) return;
		for (int i = 0; i < activeGoals.Length; ++i)
		{
			if (activeGoals[i].name != key || activeGoals[i].rewarded != 0 || (type >= 0 && activeGoals[i].type != type)) continue;
			activeGoals[i].progress = Mathf.Max(0, activeGoals[i].progress + amount);
		}
		if (IsCompleteAndUnrewarded(key) && GameSystems.Instance.uiHud != null)
		{
			GameSystems.Instance.uiHud.achievementAlert.SetActive(true);
		}
	}

	public bool IsCompleteAndUnrewarded(string goalName)
	{
		for (int i = 0; i < activeGoals.Length; ++i)
		{
			if (activeGoals[i].name == goalName && IsComplete(i)) return true;
		}
		return false;
	}

	public bool AreAnyCompleteAndUnrewarded()
	{
		for (int i = 0; i < activeGoals.Length; ++i)
		{
			if (IsComplete(i)) return true;
		}
		return false;
	}

	public void ClaimReward(int goalIndex)
	{
		if (!IsComplete(goalIndex)) return;

		GoalProgress goal = activeGoals[goalIndex];
		activeGoals[goalIndex].rewarded = 1;

		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Achievement, Vector3.zero);

		Web web = new Web();
		StartCoroutine(goalIndex == 0 ? web.GoalClaimDaily(goal.name) : web.GoalClaimWeekly(goal.name));

		PlayerData playerData = GameSystems.Instance.playerData;
		playerData.ore += goal.oreReward;
		playerData.prestige += goal.prestigeReward;
		GameSystems.Instance.uiHud.Refresh();
	}

	private bool IsComplete(int i)
	{
		GoalProgress goal = activeGoals[i];
		return InitialGoalsSet && goal.rewarded == 0 && goal.progress >= goal.target
			&& GameSystems.Instance.GetCurrentTime() < goal.timeEnd;
	}
}

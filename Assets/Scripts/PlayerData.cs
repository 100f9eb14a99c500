using System;
using UnityEngine;

public class PlayerData
{
	// Player info.
	public int userId;															// User id.
	public string userIdString;													// User id string.
	public string userUniqId;													// User unique id.
	public string userName;														// User name.
	public FallingSkies.Constants.Allegiance allegiance;						// User allegiance.
	// Player resources.
	public int metal;															// Player metals.
	public int food;															// Player foods.
	private int ore_private;													// Player ores.
	private bool ore_initialised = false;										// Player ores initialised?
	private int prestige_private;												// Player prestige.
	private bool prestige_initialised = false;									// Player prestige initialised?
	// Unit information.
	public UnitData[] aUnitData = new UnitData[(int)ActorManager.Archetype.UnitCount];								// Unit data.
	public TrainingQueue[] unitTrainingQueues;									// Unit training queue, first array is barracks, second array is queue size(only 1 at the moment).
	public int[] aUnitLevels = new int[(int)ActorManager.Archetype.UnitCount];										// Unit levels.
	// Boosts.
	public bool[] aBoosts = new bool[(int)PermaBoost.Count];					// Boosts.
	// Tutorial stage.
	public int tutorialStage;													// Tutorial stage player is on.
	// Shield time remaining.
	public int shieldTime;														// Shield time
	// Engineers.
	public int engineers;														// Engineers
	// Conflict data.
	public ConflictState conflictData;											// Conflict data.
	public bool[] aGlobalConflictBoosts = new bool[(int)GlobalConflictBoosts.Count];// Conflict boost.
	// Campaign data.
	public CampaignData[] aCampaignData = new CampaignData[30];					// Mission data.
	public CampaignData[] aCampaignDataS4 = new CampaignData[9];				// Season 4 mission data (ScreenAttack).
	public int singlePlayerMissionIndex;										// Single player mission index.
	public FallingSkies.Constants.Allegiance previousConflictVictor;			// This records who won the last conflict that we participated in so we can report who won when the player comes back.
	public int attackTime;														// This is how many seconds left that the player can attack for.
	public int scoutTime;														// This is how many seconds are left that the player can scout for.
	public int[] aGlobalContributionLevel = new int[5];							// How many donations have been done, each level in the array denotes a different tier of donation.
	public int unitArchetypeUpgradingIndex;										// Upgrade index for upgrading widget
	public float unitArchetypeTimeToUpgrade = 0.0f;								// Time left for unit archetype to upgrade if upgrading is active

	/*
	* Accessors.
	*/
	public bool IsHuman()
	{
		return allegiance == FallingSkies.Constants.Allegiance.Human;
	}
	public int ore 
	{ 
		get 
		{
			return ore_private; 
		}
		set 
		{
			if (ore_initialised)
			{
				if (value > ore_private)
				{
					GoalManager.Instance.IncrementGoal("GOALD_ORE2", value - ore_private);
					GoalManager.Instance.IncrementGoal("GOALW_ORE1", value - ore_private);
				}
				else if (value < ore_private)
				{
					GoalManager.Instance.IncrementGoal("GOALW_ORE2", ore_private - value);
				}
			}
			else
			{
				ore_initialised = true;
			}
            
			ore_private = value;               
			AchievementManager.Instance.IncrementAchievementMax("ACH_ORE5", ore);
		}
	}

	public int prestige
	{
		get 
		{ 
			return prestige_private; 
		} 
		set 
		{
			int previousPrestige = prestige_private;
			prestige_private = value; 
			AchievementManager.Instance.IncrementAchievementMax("ACH_MISC4", prestige);
			
			if (prestige_initialised)
			{
				if (value > previousPrestige)
				{
					GoalManager.Instance.IncrementGoal("GOALW_MISC1", value - previousPrestige);
				}
			}
			else
			{
				prestige_initialised = true;
			}
		}
	}
	
	public enum PermaBoost
	{
		TimerReduce,
		BattleReady,
		MetalAffinity,
		FoodAffinity,
		TheEdge,
		XFactor,
		Count,
	}
	
	public enum GlobalConflictBoosts
	{
		FertileGround,
		HastyHarvest,
		FuriousFarming,
		MuchoMetal,
		MetalMayhem,
		MiningMadness,
		MilitarySupremacy,
		PlentyOfPlunder,
		PrisonerOfWar,
		Count,
	}
	
	// Ease of access class for a player's conflict data. Stores the different scoring values, state of the conflict and the timestamps for when it starts and ends.
	public struct ConflictState
	{
		public int state;
		public int humanWins;
		public int alienWins;
		public int humanFood;
		public int humanMetal;
		public int humanOre;
		public int alienFood;
		public int alienMetal;
		public int alienOre;
		public int endTime;
		
	}
	
	// Struct for holding training queue
	public struct TrainingQueue
	{
		public int barracksCellIndex;			// Dest index
		public TrainingData[] unitTrainingDataList;
		public struct TrainingData
		{
			public ActorManager.Archetype unitArchetype;
			public int unitTrainingCount;
			public int unitTrainingTimeInSeconds;
		}
	}
	
	// Struct for holding data on a player's unit. Contains the number of that unit they own and whether it's in the process of upgrading.
	public struct UnitData
	{
		public int unitCount;
		public bool isUpgrading;
		public int timeToUpgrade;
	}
	
	// Struct for holding data on a player's campaign progress. Records what mission they've reached so far.
	public struct CampaignData
	{
		public int missionId;
		public int complete;
		public int foodTaken;
		public int metalTaken;
	}
}

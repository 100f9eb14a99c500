/*
 * Adds unit research to the building. It counts down the player's single research in progress and
 * raises that unit's level when the countdown ends, and it grants units whose first research takes
 * no time once the academy level allows. All state lives in the shared GameSystems player data,
 * where an unitArchetypeUpgradingIndex of -1 means nothing is being researched. HasProgressBar
 * follows that research instead of building upgrades.
 */
using UnityEngine;
using FallingSkies;

public class BuildingAcademy : Building
{
    public BuildingAcademy()
    {

    }
    

	/// <summary>
	/// Returns true while research is still running. On the frame the timer reaches zero, it raises
	/// the unit's level, updates the Healer achievement, clears the flags and index, and returns
	/// false, as it also does when nothing is being researched.
	/// </summary>
	public bool UpdateUnitUpgrading()
	{
        GameSystems gameSystems = GameSystems.Instance;
        PlayerData playerData = gameSystems.playerData;
        bool retVal = true;
		
        if ( playerData.unitArchetypeUpgradingIndex >= 0 )
		{
            gameSystems.playerData.unitArchetypeTimeToUpgrade -= Time.deltaTime;
            if ( gameSystems.playerData.unitArchetypeTimeToUpgrade <= 0.0f )
			{
                gameSystems.playerData.aUnitLevels[ gameSystems.playerData.unitArchetypeUpgradingIndex ]++;
                if (playerData.unitArchetypeUpgradingIndex == (int)ActorManager.Archetype.Healer)
                {
                    AchievementManager.Instance.IncrementAchievementMax("ACH_UNITS4", gameSystems.playerData.aUnitLevels[ gameSystems.playerData.unitArchetypeUpgradingIndex ]);
                }
                gameSystems.playerData.aUnitData[ gameSystems.playerData.unitArchetypeUpgradingIndex ].isUpgrading = false;
                gameSystems.playerData.unitArchetypeTimeToUpgrade = 0.0f;
                gameSystems.playerData.unitArchetypeUpgradingIndex = -1;
                retVal = false;
			}
		}
		else
		{
			retVal = false;
		}
		
		return( retVal );
	}
	
	public void UnlockNewUnits()
	{
        GameSystems gameSystems = GameSystems.Instance;

		for ( int i = 0; i < (int)ActorManager.Archetype.UnitCount; ++i)
		{
            int timeToResearch = gameSystems.gameData.unitUpgradeTimes[i, 0];
            
            // Table levels are one-based while Level is zero-based, so a required level of 1 is
            // met at Level 0.
            int reqAcademyLevel = gameSystems.gameData.unitResearchAcademyLevels[i, 0] - 1;
            if ( reqAcademyLevel <= Level )
            {
                // Only research that takes no time, for a unit still at level 0, is granted here;
                // it moves that unit to level 1 and advances the achievement counters.
                if ( timeToResearch == 0 )
                {
                    if ( gameSystems.playerData.aUnitLevels[i] == 0 )
                    {
                        if (i == (int)ActorManager.Archetype.Healer)
                        {
                            AchievementManager.Instance.IncrementAchievement("ACH_UNITS4", 1);    
                        }
                        AchievementManager.Instance.IncrementAchievement("ACH_UNITS2", 1);
                        ++gameSystems.playerData.aUnitLevels[i];
                    }

                    else if (i == 0 && Level == 0)
                    {
                        AchievementManager.Instance.IncrementAchievement("ACH_UNITS2", 1);    
                    }
                }
            }
		}
	}
    public bool IsUnitUpgrading
    {
        get
        {
            GameSystems gameSystems = GameSystems.Instance;
            PlayerData playerData = gameSystems.playerData;
            // Research counts only if an index is set and that unit's data also marks it as
            // upgrading.
            bool retVal = ( playerData.unitArchetypeUpgradingIndex >= 0 );

            if ( retVal )
            {
                retVal = playerData.aUnitData[ gameSystems.playerData.unitArchetypeUpgradingIndex ].isUpgrading;
            }

            return( retVal );
        }
    }
    
    public float UnitTimeToUpgrade
    {
        get {return GameSystems.Instance.playerData.unitArchetypeTimeToUpgrade;}
    }
    public override bool HasProgressBar
    {
        get { return( IsUnitUpgrading ); }
    }

}

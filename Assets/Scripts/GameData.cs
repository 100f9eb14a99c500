using System.Collections.Generic;
using System;
using UnityEngine;

public class GameData
{
	public enum ConflictPhase
	{
		Preparation,	// 15 days.
		Battle,			// 2 days.
		Count,
	}
	
	public enum OreAmounts
	{
		HandfulOfOre,           // 0
		BucketOfOre,            // 1
		BarrelOfOre,            // 2
		CrateOfOre,             // 3
		ContainerOfOre,         // 4
		TruckloadOfOre,         // 5
		Count,
	}
	
	public struct OreData
	{
		public int amount;
		public bool onSale;
	}
	
	public struct DebrisCollectData
	{
		public int resourceSpendType;
		public int cost;
		public int time;
	}
	
	// Donation count tiers
	public int[] GCfoodMetalDonationTiers = new int[] { 0, 1000, 10000, 100000 };			// Count			(base on foodMetalDonationTiers because it's is in ascending order)
	public int[] GCfoodMetalTierCost = new int[] { 0, 1000, 9000, 90000 };					// Prestige increase
	
	public int[] GCOreDonationTiers = new int[] { 0, 1, 10, 100 };							// Count			(base on foodMetalDonationTiers because it's is in ascending order)
	public int[] GCOreDonationTierCost = new int[] { 0, 1, 9, 90 };							// Prestige increase
	
	public int maxEngineers;                    // Max limit of engineers.
	
	public int[] engineerCosts;                 // Engineer costs.
	
	public int[,] buildingLimits = new int[21, 10];	// All building limits.
	public int[,] buildingTimes = new int[21, 10];	// All building construction times.
	public int[,] buildingCosts = new int[21, 10];	// All building construction costs.
	public int[,] buildingCapacities = new int[21, 10]; // All building storage capacities.
	public int[,] buildingHealth = new int[21, 10];            // Starting health points for all buildings.
	public int[,] buildingAttackRange = new int[21, 10];        // All defensive building attack ranges.
	public float[,] buildingAttackRate = new float[21, 10];       // All defensive building attack rates.
	public int[,] buildingAttackDamage = new int[21, 10];         // All defensive building attack damages.
	public int[] buildingUpgradeResourceType = new int[21];   // All upgrade cost types of buildings.
	public int[,] buildingBoostCosts = new int[21, 10];           // All barracks boost costs.
	public float[] buildingWorkshopBoosts = new float[21];      // These are used to adjust train/upgrade times for units configured by workshop.
	
	public int[] farmRates = new int[10];                      // Food earnings rate of the various collectors(each second).
	public int[] mineRates = new int[10];                      // Metal earnings rate of the various collectors(each second).
	
	public int[,] unitHealth =  new int[(int)ActorManager.Archetype.Count, (int)ActorManager.ActorLevel.Count];                 // Starting health points for all human units.
	public int[,] unitDamage = new int[(int)ActorManager.Archetype.Count, (int)ActorManager.ActorLevel.Count];                   // Attack damage for all human units.
	public int[,] unitDamageBonus = new int[(int)ActorManager.Archetype.Count, 2];              // Bonus attack damage for all human units against certain unit types [Infantry, Vehicle]..
	public int[] unitPriorityTarget = new int[(int)ActorManager.Archetype.Count];               // Non infantry
	public float[,] unitAttackRate = new float[(int)ActorManager.Archetype.Count, (int)ActorManager.ActorLevel.Count];            // Attack rates for all human units.
	public int[,] unitAttackRange = new int[(int)ActorManager.Archetype.Count, (int)ActorManager.ActorLevel.Count];               // Attack ranges for all human units.
	public int[,] unitTimes = new int[(int)ActorManager.Archetype.Count, (int)ActorManager.ActorLevel.Count];                      // Construction time for all human units.
	public int[,] unitResearchAcademyLevels = new int[(int)ActorManager.Archetype.Count, (int)ActorManager.ActorLevel.Count];       // Research academy level required for all human units.
	public int[,] unitUpgradeTimes = new int[(int)ActorManager.Archetype.Count, (int)ActorManager.ActorLevel.Count];                // Times to upgrade for all human units.
	public int[,] unitUpgradeCosts = new int[(int)ActorManager.Archetype.Count, (int)ActorManager.ActorLevel.Count];                // Upgrade costs for all human units.
	public int[,] unitCosts = new int[(int)ActorManager.Archetype.Count, (int)ActorManager.ActorLevel.Count];                      // Training costs for all human units.
	public int[] unitSizes = new int[(int)ActorManager.Archetype.Count];                         // Unit sizes for population limit.
	public int[] unitLimits = new int[10];                        // Unit limits.
	
	public int[] nextAttackTargetCosts = new int[10];             // The amounts of prestige to spend to raise player status 1 level.
	public int[] permaBoostCosts = new int[(int)PlayerData.PermaBoost.Count];                // How much the permanent boosts should cost.
	public int[] shieldCosts = new int[4];                    // How much the shields should cost.
	public int[] campaignS4UnlockTimes = new int[9];          // Server times the 9 season 4 missions unlock (ScreenAttack).
	public int[] conflictTimes = new int[(int)ConflictPhase.Count];							// Conflict times.
	public OreData[] shopOreData = new OreData[(int)OreAmounts.Count];						// List of ore data for packages.
	public DebrisCollectData[] debrisCollectData = new DebrisCollectData[8];
}

/*
 * Switches a collect icon between its normal and "full" backgrounds according to whether the
 * player's food or metal has reached BuildingManager's total capacity for it. Start sets the
 * initial state, and Update changes the backgrounds only when that state flips. For any other
 * resourceType, storage counts as never full.
 */
using UnityEngine;

public class BuildingCollectResourceIcon : MonoBehaviour
{
	public GameObject collectResourceIconBackground;

	public GameObject collectResourceIconBackgroundFull;

	public BuildingManager.BuildingUpgradeResourceType resourceType;

	/// <summary>
	/// Last known full state, so Update toggles objects only on a change.
	/// </summary>
	public bool resourceStoragesFullLast;

	private void Start()
	{
		BuildingManager buildingManager = BuildingManager.Instance;
		PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
		resourceStoragesFullLast = false;
		if (resourceType == BuildingManager.BuildingUpgradeResourceType.Food)
		{
			resourceStoragesFullLast = (playerData.food >= buildingManager.GetTotalFoodCapacity());
		}
		else if (resourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
		{
			resourceStoragesFullLast = (playerData.metal >= buildingManager.GetTotalMetalCapacity());
		}
		SetCollectResourceIconBackground(resourceStoragesFullLast);
	}

	private void Update()
	{
		BuildingManager buildingManager = BuildingManager.Instance;
		PlayerData playerData = Singleton<GameSystems>.Instance.playerData;
		bool resourceStoragesFull = false;
		if (resourceType == BuildingManager.BuildingUpgradeResourceType.Food)
		{
			resourceStoragesFull = (playerData.food >= buildingManager.GetTotalFoodCapacity());
		}
		else if (resourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
		{
			resourceStoragesFull = (playerData.metal >= buildingManager.GetTotalMetalCapacity());
		}
		if (resourceStoragesFullLast != resourceStoragesFull)
		{
			SetCollectResourceIconBackground(resourceStoragesFull);
		}
		resourceStoragesFullLast = resourceStoragesFull;
	}

	/// <summary>
	/// Exactly one of the two backgrounds is active after each call.
	/// </summary>
	private void SetCollectResourceIconBackground(bool resourceStoragesFull)
	{
		if (resourceStoragesFull)
		{
			collectResourceIconBackground.SetActive(false);
			collectResourceIconBackgroundFull.SetActive(true);
		}
		else
		{
			collectResourceIconBackground.SetActive(true);
			collectResourceIconBackgroundFull.SetActive(false);
		}
	}
}

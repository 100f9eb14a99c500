using UnityEngine;

public class BuildingCollectResourceIcon : MonoBehaviour
{
	public GameObject collectResourceIconBackground;

	public GameObject collectResourceIconBackgroundFull;

	public BuildingManager.BuildingUpgradeResourceType resourceType;

	public bool resourceStoragesFullLast;

	private void Start()
	{
		BuildingManager instance = BuildingManager.Instance;
		GameSystems instance2 = Singleton<GameSystems>.Instance;
		PlayerData playerData = instance2.playerData;
		resourceStoragesFullLast = false;
		if (resourceType == BuildingManager.BuildingUpgradeResourceType.Food)
		{
			resourceStoragesFullLast = (playerData.food >= instance.GetTotalFoodCapacity());
		}
		else if (resourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
		{
			resourceStoragesFullLast = (playerData.metal >= instance.GetTotalMetalCapacity());
		}
		SetCollectResourceIconBackground(resourceStoragesFullLast);
	}

	private void Update()
	{
		BuildingManager instance = BuildingManager.Instance;
		GameSystems instance2 = Singleton<GameSystems>.Instance;
		PlayerData playerData = instance2.playerData;
		bool value = false;
		if (resourceType == BuildingManager.BuildingUpgradeResourceType.Food)
		{
			value = (playerData.food >= instance.GetTotalFoodCapacity());
		}
		else if (resourceType == BuildingManager.BuildingUpgradeResourceType.Metal)
		{
			value = (playerData.metal >= instance.GetTotalMetalCapacity());
		}
		if (resourceStoragesFullLast != value)
		{
			SetCollectResourceIconBackground(value);
		}
		resourceStoragesFullLast = value;
	}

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

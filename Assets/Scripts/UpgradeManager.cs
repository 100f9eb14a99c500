// Player upgrades; their values index PlayerData.aBoosts (PlayerData.PermaBoost).
public static class UpgradeManager
{
	public enum UpgradeType
	{
		UnitIncreaseLevel = (int)PlayerData.PermaBoost.XFactor,	// +10% unit health
	}
}

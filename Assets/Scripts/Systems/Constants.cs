namespace FallingSkies.Constants
{
	// Server sends 0 = Human, 1 = Alien; the other side is ((int)a + 1) % 2.
	public enum Allegiance { Human = 0, Alien = 1 }

	// Index into PlayerData.aGlobalContributionLevel; names form sprite and localisation keys.
	public enum ResourceType { Food = 0, Metal = 1, Ore = 2 }

	public enum EErrorType { None, ServerSync, ServerMaintenance, ServerSessionExpired, ClientInactivityTimeout, Unknown }

	public enum InputMode { Default, UserInterface, CameraMovement, AutoDeployMode }

	// Same order as ActorManager.Archetype: index into PlayerData.aUnitData / aUnitLevels and GameData unit tables.
	public enum UnitType { CloseRange, LongRange, Scout, CloseRangeElite, LongRangeElite, ScoutElite, Healer, HeavyWeapons }
}

/*
 * Shows the countdown for the player's current unit upgrade, reading the remaining time, archetype
 * index and unit level from the player data each frame. The icon is set once, on the first frame
 * with time remaining. When the remaining time reaches zero, the component destroys its own game
 * object.
 */
using UnityEngine;
using FallingSkies;
using Constants = FallingSkies.Constants;

public class UIUnitUpgradeProgressBar : MonoBehaviour {
	public GameObject uiSpriteCollection;
	public GameObject timeRemainingText;
	public GameObject progressBar;
	public GameObject unitIcon;

	/// <summary>
	/// Becomes true once the icon has been set, so UpdateIcon runs once for this object.
	/// </summary>
	private bool updateUnitIcon;

	// Use this for initialization
	void Start() {
		updateUnitIcon = false;
	}

	void UpdateIcon() {
		tk2dSpriteCollection spriteCollection = uiSpriteCollection.GetComponent<tk2dSpriteCollection>();
		tk2dSpriteCollectionData spriteCollectionData = spriteCollection.spriteCollection;
		tk2dSprite sprite = unitIcon.GetComponent<tk2dSprite>();

		GameSystems gameSystems = GameSystems.Instance;
		PlayerData playerData = gameSystems.playerData;
		string spriteName = playerData.allegiance == Constants.Allegiance.Human ? "UI_Icon_H" : "UI_Icon_A";
		// The stored index is cast to the archetype enum, so its name picks the icon sprite.
		spriteName += ((ActorManager.Archetype)playerData.unitArchetypeUpgradingIndex).ToString();
		sprite.SetSprite(spriteCollectionData, spriteName);
	}

	// Update is called once per frame
	void Update() {
		GameSystems gameSystems = GameSystems.Instance;
		PlayerData playerData = gameSystems.playerData;
		float timeRemaining = playerData.unitArchetypeTimeToUpgrade;

		if (timeRemaining > 0) {
			tk2dTextMesh tkTimeRemainingText = timeRemainingText.GetComponent<tk2dTextMesh>();
			tkTimeRemainingText.text = GameSystems.Instance.FormatTimeStringFromSeconds(timeRemaining, true);
			tkTimeRemainingText.Commit();

			int unitLevel = playerData.aUnitLevels[playerData.unitArchetypeUpgradingIndex];
			// Total time is looked up by the archetype index and its current level, so the bar
			// measures the upgrade that level is going through.
			float totalTimeToTrain = gameSystems.gameData.unitUpgradeTimes[playerData.unitArchetypeUpgradingIndex, unitLevel];
			tk2dUIProgressBar progressBarUI = progressBar.GetComponent<tk2dUIProgressBar>();
			// E.g. total 100 with 25 remaining gives 1 - 25/100 = 0.75.
			progressBarUI.Value = 1.0f - (timeRemaining / totalTimeToTrain);
			
			if (!updateUnitIcon) {
				UpdateIcon();
				updateUnitIcon = true;
			}
		}
		else {
			// No longer upgrading, we're done here
			DestroyObject(gameObject);
		}
	}
}

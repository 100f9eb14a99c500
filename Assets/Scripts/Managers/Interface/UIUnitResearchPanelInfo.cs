/*
 * Fills an information panel for one unit archetype from the player's stored level and the static
 * game data tables. UpdatePanel runs three steps in turn: the level stars, four stat bars, and the
 * name, level and description texts. Each of the first three bars compares the value at the unit's
 * current level column with the value at Level_5. Enable and Disable add nothing to the base class
 * behaviour.
 */
using UnityEngine;
using FallingSkies;
using Constants = FallingSkies.Constants;

public class UIUnitResearchPanelInfo : UIUnitResearchPanel {
	/// <summary>
	/// Each member indexes infoBars, so the array has to list the damage, health, cost and size
	/// bars in that order.
	/// </summary>
	private enum InfoBar {
		A,
		B,
		C,
		D,
		Count
	}

	public GameObject[] infoBars;
	public GameObject UnitLevelStars;
	public GameObject UnitNameText;
	public GameObject UnitDescriptionText;
	public GameObject unitLevelText;

	public override void Enable(UIUnitResearchPanel.UnitActionButtonClicked unitActionButtonClicked) {
		base.Enable(unitActionButtonClicked);
	}

	public override void Disable() {
		base.Disable();
	}

	public override void UpdatePanel(ActorManager.Archetype unitArchetype) {
		GameSystems gameSystems;
		int unitArchetypeIndex;
		int unitArchetypeLevel;

		base.UpdatePanel(unitArchetype);

		gameSystems = Singleton<GameSystems>.Instance;
		unitArchetypeIndex = (int)unitArchetype;
		unitArchetypeLevel = gameSystems.playerData.aUnitLevels[unitArchetypeIndex];

		// Unlike the active and upgrade panels, the stars here show the stored level without
		// adding one.
		UpdateUnitLevelStars(unitArchetypeLevel);
		UpdateInfoBars(unitArchetypeIndex, unitArchetypeLevel);
		UpdateUnitDescription(unitArchetype);
	}

	private void UpdateUnitLevelStars(int unitLevel) {
		if (UnitLevelStars) {
			UIUnitLevelStars unitLevelStars = UnitLevelStars.GetComponent<UIUnitLevelStars>();
			unitLevelStars.ShowLevelStars(unitLevel);
		}
	}

	private void UpdateInfoBars(int unitArchetypeIndex, int unitLevel) {
		GameSystems gameSystems;
		GameData gameData;
		float progressCurr;
		float progressMax;
		int currentLevelIndex;

		gameSystems = Singleton<GameSystems>.Instance;
		gameData = gameSystems.gameData;

		// Levels are stored one above their table column, and zero is clamped to column zero:
		// level 0 or 1 reads column 0, and level 3 reads column 2.
		currentLevelIndex = Mathf.Max((unitLevel - 1), 0);
		progressCurr = gameData.unitDamage[unitArchetypeIndex, currentLevelIndex];
		progressMax = gameData.unitDamage[unitArchetypeIndex, (int)ActorManager.ActorLevel.Level_5];
		UpdateInfoBar(InfoBar.A, progressCurr, progressMax);

		progressCurr = gameData.unitHealth[unitArchetypeIndex, currentLevelIndex];
		progressMax = gameData.unitHealth[unitArchetypeIndex, (int)ActorManager.ActorLevel.Level_5];
		UpdateInfoBar(InfoBar.B, progressCurr, progressMax);

		progressCurr = gameData.unitCosts[unitArchetypeIndex, currentLevelIndex];
		progressMax = gameData.unitCosts[unitArchetypeIndex, (int)ActorManager.ActorLevel.Level_5];
		UpdateInfoBar(InfoBar.C, progressCurr, progressMax);

		// Size has one value per archetype, so the same value is passed as both current and
		// maximum, and the labelled value text carries the figure.
		progressCurr = gameData.unitSizes[unitArchetypeIndex];
		progressMax = gameData.unitSizes[unitArchetypeIndex];
		UpdateInfoBar(InfoBar.D, progressCurr, progressMax, LocalisationManager.Instance.GetString("unit_info_slots_required"));
	}

	private void UpdateInfoBar(InfoBar infoBarType, float progressCurr, float progressMax, string label = "") {
		GameObject go;
		GameObject infoBar;
		Transform childTransform;

		infoBar = infoBars[(int)infoBarType];

		childTransform = infoBar.transform.FindChild("ProgressBarCurrent");
		if (childTransform) {
			go = childTransform.gameObject;
			if (go) {
				tk2dUIProgressBar progressBar = go.GetComponent<tk2dUIProgressBar>();
				// The fill is the fraction of the Level_5 value, e.g. 30 damage against a maximum
				// of 120 fills a quarter of the bar.
				progressBar.Value = progressCurr / progressMax;
			}
		}

		childTransform = infoBar.transform.FindChild("ValueText");
		if (childTransform) {
			go = childTransform.gameObject;
			if (go) {
				tk2dTextMesh textMesh = go.GetComponent<tk2dTextMesh>();
				// The value text shows the current stat with digit grouping and no decimals.
				textMesh.text = string.Format("{0:#,0}", progressCurr);
				textMesh.Commit();
			}
		}

		// An empty label leaves whatever text the InfoLabel child already holds.
		if (string.Empty != label) {
			childTransform = infoBar.transform.FindChild("InfoLabel");
			if (childTransform) {
				go = childTransform.gameObject;
				if (go) {
					tk2dTextMesh textMesh = go.GetComponent<tk2dTextMesh>();
					textMesh.text = label;
					textMesh.Commit();
				}
			}
		}
	}

	private void UpdateUnitDescription(ActorManager.Archetype unitArchetype) {
		tk2dTextMesh textMesh;
		string archetypePrefix;

		// Set the archetypePrefix
		if (Constants.Allegiance.Alien == Singleton<GameSystems>.Instance.playerData.allegiance) {
			archetypePrefix = "unit_archetype_alien_";
		} else {
			archetypePrefix = "unit_archetype_human_";
		}

		if (UnitNameText) {
			Vector3 pos = UnitNameText.transform.position;

			textMesh = UnitNameText.GetComponent<tk2dTextMesh>();
			if (textMesh) {
				string text = LocalisationManager.Instance.GetString(archetypePrefix + unitArchetype.ToString());
				textMesh.text = text;
				textMesh.Commit();

				// Get the Mesh dimensions as we need to know the length of the UnitNameText
				Vector2 dims = textMesh.GetMeshDimensionsForString(text);
				// The level text is placed 10 units beyond the measured width of the name, so it
				// follows names of any length. Without a text mesh, the level text sits at the
				// name's own position.
				pos.x += (dims.x + 10);
			}

			// Update the position of the Unit Level
			if(unitLevelText) {
				unitLevelText.transform.position = pos;
				textMesh = unitLevelText.GetComponent<tk2dTextMesh>();
				if(textMesh) {
					// Uses the same clamped column as the bars, so a stored level of 3 localises
					// the ActorLevel member at index 2.
					int currentLevelIndex = Mathf.Max((Singleton<GameSystems>.Instance.playerData.aUnitLevels[(int)unitArchetype] - 1), 0);
					textMesh.text = string.Format("({0})", LocalisationManager.Instance.GetString(((ActorManager.ActorLevel)currentLevelIndex).ToString()));
					textMesh.Commit();
				}
			}
		}
		
		if (UnitDescriptionText) {
			textMesh = UnitDescriptionText.GetComponent<tk2dTextMesh>();
			if (textMesh) {
				string infoSuffix = "_info";
				// The description key is the name key with the _info suffix appended.
				textMesh.text = LocalisationManager.Instance.GetString(archetypePrefix + unitArchetype.ToString() + infoSuffix);
				textMesh.Commit();
			}
		}
	}
}

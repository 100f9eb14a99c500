/*
 * Shows what researching the next level of a unit would give and cost, and wires the research
 * button. UpdatePanel reads the player's stored level for the archetype. It uses that level as the
 * column of the next step in the upgrade time, cost and academy tables, and passes it to the stat
 * bars to compare current against next values. When the selected building's level is below the
 * level that step requires, a notice is shown and the button is switched to a monochrome shader;
 * FinaliseEvents removes that shader when the panel is disabled. A research click calls the base
 * class's action callback after twice the button's tween duration.
 */
using UnityEngine;
using FallingSkies;

public class UIUnitResearchPanelUpgrade : UIUnitResearchPanel {
	/// <summary>
	/// Members index infoBars in order: damage, health and unit cost.
	/// </summary>
	private enum InfoBar {
		A,
		B,
		C,
		Count,
	}

	public GameObject researchTimeText;
	public GameObject researchCostText;
	public GameObject researchFoodIcon;
	public GameObject unitActionText;
	public GameObject academyUpgradeRequiredText;
	public GameObject UnitLevelStars;
	public GameObject[] infoBars;
	public GameObject researchUnitButton;
	private bool researchUnitButtonInProgress;

	public override void Enable(UIUnitResearchPanel.UnitActionButtonClicked unitActionButtonClicked) {
		base.Enable(unitActionButtonClicked);
		InitialiseEvents();
		researchUnitButtonInProgress = false;
	}

	public override void Disable() {
		FinaliseEvents();
		base.Disable();
	}

	private void InitialiseEvents() {
		tk2dUIItem uiItem;

		uiItem = researchUnitButton.GetComponent<tk2dUIItem>();
		uiItem.OnClick += ResearchUnitButtonClicked;
		uiItem.OnUpUIItem += Item_OnUpUIItem;
		uiItem.OnDownUIItem += Item_OnDownUIItem;
	}

	private void FinaliseEvents() {
		tk2dUIItem uiItem;

		uiItem = researchUnitButton.GetComponent<tk2dUIItem>();
		uiItem.OnClick -= ResearchUnitButtonClicked;
		uiItem.OnUpUIItem -= Item_OnUpUIItem;
		uiItem.OnDownUIItem -= Item_OnDownUIItem;
		// Clears a monochrome shader left by UpdatePanel, so it is no longer applied when the
		// panel is next used.
		if (UIShader.IsActiveShader(researchUnitButton, "Torus/Monochrome")) {
			UIShader.Disable(researchUnitButton, "Torus/Monochrome");
		}
	}

	public override void UpdatePanel(ActorManager.Archetype unitArchetype) {
		LocalisationManager localisationManager;
		GameSystems gameSystems;
		int unitArchetypeIndex;
		int unitArchetypeLevel;
		tk2dTextMesh textMesh;

		base.UpdatePanel(unitArchetype);

		localisationManager = LocalisationManager.Instance;
		gameSystems = Singleton<GameSystems>.Instance;
		unitArchetypeIndex = (int)unitArchetype;
		unitArchetypeLevel = gameSystems.playerData.aUnitLevels[unitArchetypeIndex];

		// The stars show one more than the stored level, as on the active research panel.
		UpdateUnitLevelStars(unitArchetypeLevel + 1);
		UpdateInfoBars(unitArchetypeIndex, unitArchetypeLevel);

		{
			// The stored level indexes the upgrade tables directly, so a unit at level 0 reads
			// column 0, which is the step labelled as an unlock below.
			float upgradeTimeInSeconds = gameSystems.gameData.unitUpgradeTimes[unitArchetypeIndex, unitArchetypeLevel];
			textMesh = researchTimeText.GetComponent<tk2dTextMesh>();
			textMesh.text = string.Format(localisationManager.GetString("screen_academy_research_time"),
				Singleton<GameSystems>.Instance.FormatTimeStringFromSeconds(upgradeTimeInSeconds, true));
			textMesh.Commit();
		}

		{
			int upgradeCost = gameSystems.gameData.unitUpgradeCosts[unitArchetypeIndex, unitArchetypeLevel];
			textMesh = researchCostText.GetComponent<tk2dTextMesh>();
			// Zero cost shows the localised free label and hides the food icon. Red text marks a
			// cost above the player's food, e.g. a cost of 500 against 400 food.
			if (0 == upgradeCost) {
				textMesh.text = LocalisationManager.Instance.GetString("screen_cost_free");
				if (researchFoodIcon) researchFoodIcon.SetActive(false);
			} else {
				textMesh.text = string.Format("{0:#,0}", upgradeCost);
				if (researchFoodIcon) researchFoodIcon.SetActive(true);
			}
			textMesh.color = gameSystems.playerData.food < upgradeCost ? Color.red : Color.white;
			textMesh.Commit();
		}

		{
			textMesh = unitActionText.GetComponent<tk2dTextMesh>();
			// A stored level of 0 selects the unlock label, and any higher level selects the
			// research label.
			textMesh.text = unitArchetypeLevel > 0 ?
				localisationManager.GetString("screen_academy_research_unit_research") :
				localisationManager.GetString("screen_academy_research_unit_unlock");
			textMesh.Commit();
		}

		{
			// Table values are one above BuildingLevel. For example, a stored 3 becomes 2, which
			// blocks research while the selected building's Level is 0 or 1.
			int requiredAcademyUpgradeLevel = gameSystems.gameData.unitResearchAcademyLevels[unitArchetypeIndex, unitArchetypeLevel] - 1; // -1 since we store it as 1, et al
			bool disableResearchButton = requiredAcademyUpgradeLevel > BuildingManager.Instance.BuildingSelected.Level;
			academyUpgradeRequiredText.SetActive(disableResearchButton);

			UIShader.CacheMaterials(researchUnitButton);
			if (disableResearchButton) {
				string buildingLocalisedName = localisationManager.GetString("building_type_" + BuildingManager.BuildingType.Academy.ToString());
				string requiredUpgradeText = localisationManager.GetString("screen_academy_research_academy_upgrade_required");
				string requiredAcademyUpgradeLevelLocalised = localisationManager.GetString(((BuildingManager.BuildingLevel)requiredAcademyUpgradeLevel).ToString());
				textMesh = academyUpgradeRequiredText.GetComponent<tk2dTextMesh>();
				// The localised template receives the required level's localised name first and
				// the localised academy name second.
				textMesh.text = string.Format(requiredUpgradeText, requiredAcademyUpgradeLevelLocalised, buildingLocalisedName);
				textMesh.Commit();

				// Only the shader changes here; the research click handler stays subscribed.
				UIShader.Enable(researchUnitButton, "Torus/Monochrome");
			} else {
				UIShader.Disable(researchUnitButton, "Torus/Monochrome");
			}
		}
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
		float progressNext;
		float progressMax;
		int currentLevelIndex;

		gameSystems = Singleton<GameSystems>.Instance;
		gameData = gameSystems.gameData;

		// Current values come from column level minus one, clamped to zero, and next values come
		// from column level, e.g. level 2 compares column 1 with column 2.
		currentLevelIndex = Mathf.Max((unitLevel - 1), 0);
		progressCurr = gameData.unitDamage[unitArchetypeIndex, currentLevelIndex];
		// At level 0 there is no earlier column, so next equals current and no gain is shown.
		progressNext = (unitLevel > 0 ? gameData.unitDamage[unitArchetypeIndex, unitLevel] : progressCurr);
		progressMax = gameData.unitDamage[unitArchetypeIndex, (int)ActorManager.ActorLevel.Level_5];
		UpdateInfoBar(InfoBar.A, progressCurr, progressNext, progressMax);

		progressCurr = gameData.unitHealth[unitArchetypeIndex, currentLevelIndex];
		progressNext = (unitLevel > 0 ? gameData.unitHealth[unitArchetypeIndex, unitLevel] : progressCurr);
		progressMax = gameData.unitHealth[unitArchetypeIndex, (int)ActorManager.ActorLevel.Level_5];
		UpdateInfoBar(InfoBar.B, progressCurr, progressNext, progressMax);

		progressCurr = gameData.unitCosts[unitArchetypeIndex, currentLevelIndex];
		progressNext = (unitLevel > 0 ? gameData.unitCosts[unitArchetypeIndex, unitLevel] : progressCurr);
		progressMax = gameData.unitCosts[unitArchetypeIndex, (int)ActorManager.ActorLevel.Level_5];
		UpdateInfoBar(InfoBar.C, progressCurr, progressNext, progressMax);
	}

	private void UpdateInfoBar(InfoBar infoBarType, float progressCurr, float progressNext, float progressMax) {
		GameObject go;
		GameObject infoBar;
		Transform childTransform;

		infoBar = infoBars[(int)infoBarType];

		childTransform = infoBar.transform.FindChild("ProgressBarCurrent");
		if (childTransform) {
			go = childTransform.gameObject;
			if (go) {
				tk2dUIProgressBar progressBar = go.GetComponent<tk2dUIProgressBar>();
				// Both bars are fractions of the Level_5 value. The upgrade bar is filled from the
				// next value, so the two fills differ by the gain.
				progressBar.Value = progressCurr / progressMax;
			}
		}

		childTransform = infoBar.transform.FindChild("ProgressBarUpgrade");
		if (childTransform) {
			go = childTransform.gameObject;
			if (go) {
				tk2dUIProgressBar progressBar = go.GetComponent<tk2dUIProgressBar>();
				progressBar.Value = progressNext / progressMax;
			}
		}

		childTransform = infoBar.transform.FindChild("ValueText");
		if (childTransform) {
			go = childTransform.gameObject;
			if (go) {
				tk2dTextMesh textMesh = go.GetComponent<tk2dTextMesh>();
				// Equal values show the stat itself. Otherwise only the gain is shown, e.g. going
				// from 40 to 55 displays "+ 15".
				if (progressNext == progressCurr) {
					textMesh.text = string.Format("{0:#,0}", progressCurr);
				} else {
					textMesh.text = string.Format("+ {0:#,0}", (progressNext - progressCurr));
				}
				textMesh.Commit();
			}
		}
	}

	private void ResearchUnitButtonClicked() {
		if (!researchUnitButtonInProgress) {
			tk2dUITweenItem tweenItem;

			tweenItem = researchUnitButton.GetComponent<tk2dUITweenItem>();

			researchUnitButtonInProgress = true;
			// The in-progress flag ignores repeat clicks until DoResearch runs.
			Invoke("DoResearch", tweenItem.tweenDuration * 2f);
		}
	}

	private void DoResearch() {
		// Unlike FinishNow on the active panel, this clears the flag before running the callback
		// rather than after it.
		researchUnitButtonInProgress = false;
		if (unitActionButtonClickedDelegate != null) {
			unitActionButtonClickedDelegate.Invoke();
		}
	}
}

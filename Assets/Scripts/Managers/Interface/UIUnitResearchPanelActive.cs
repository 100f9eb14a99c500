/*
 * Shows a unit whose research is under way: its name with level, level stars, the remaining
 * research time and the alien ore cost to finish at once. It also wires a finish-now button.
 * Enable subscribes that button after the base setup, and Disable unsubscribes it before the base
 * teardown. UpdatePanel fills the fixed parts once per unit, while UpdatePanelText takes the time
 * left on each call and rewrites the ore text only when the rounded-up cost changes. A finish-now
 * click calls the base class's action callback after a delay of twice the button's tween duration.
 */
using UnityEngine;
using FallingSkies;
using Constants = FallingSkies.Constants;

public class UIUnitResearchPanelActive : UIUnitResearchPanel {
	public GameObject researchTimeText;
	public GameObject UnitLevelStars;
	public GameObject unitArchetypeText;
	public GameObject finishNowCostText;
	public GameObject researchFinishNowButton;
	private int unitLevel;
	private int lastOreToCompleteAmount;
	private bool researchFinishNowButtonInProgress;
	private int alienOreToComplete;

	public override void Enable(UIUnitResearchPanel.UnitActionButtonClicked unitActionButtonClicked) {
		base.Enable(unitActionButtonClicked);
		InitialiseEvents();
		// Reset to zero so that the first UpdatePanelText after enabling writes the cost text,
		// unless that cost is itself zero.
		lastOreToCompleteAmount = 0;
		researchFinishNowButtonInProgress = false;
	}

	public override void Disable() {
		FinaliseEvents();
		base.Disable();
	}

	private void InitialiseEvents() {
		tk2dUIItem uiItem;

		uiItem = researchFinishNowButton.GetComponent<tk2dUIItem>();
		uiItem.OnClick += ResearchFinishNowButtonClicked;
		uiItem.OnUpUIItem += Item_OnUpUIItem;
		uiItem.OnDownUIItem += Item_OnDownUIItem;
	}

	private void FinaliseEvents() {
		tk2dUIItem uiItem;

		uiItem = researchFinishNowButton.GetComponent<tk2dUIItem>();
		uiItem.OnClick -= ResearchFinishNowButtonClicked;
		uiItem.OnUpUIItem -= Item_OnUpUIItem;
		uiItem.OnDownUIItem -= Item_OnDownUIItem;
	}

	public override void UpdatePanel(ActorManager.Archetype unitArchetype) {
		tk2dTextMesh textMesh;
		LocalisationManager localisationManager;
		GameSystems gameSystems;
		Constants.Allegiance allegiance;
		int unitArchetypeLevel;
		string unitArchetypeKey;
		string unitLevelLocalised;

		base.UpdatePanel(unitArchetype);

		localisationManager = LocalisationManager.Instance;
		gameSystems = Singleton<GameSystems>.Instance;
		allegiance = gameSystems.playerData.allegiance;
		unitArchetypeLevel = gameSystems.playerData.aUnitLevels[(int)unitArchetype];

		// The stars show one more than the stored level value, while the title localises the
		// stored value through its ActorLevel member name.
		UpdateUnitLevelStars(unitArchetypeLevel + 1);

		textMesh = unitArchetypeText.GetComponent<tk2dTextMesh>();
		unitArchetypeKey = (Constants.Allegiance.Human == allegiance ? "unit_archetype_human_" : "unit_archetype_alien_");
		unitLevelLocalised = localisationManager.GetString(((ActorManager.ActorLevel)unitArchetypeLevel).ToString());
		unitArchetypeKey += unitArchetype.ToString();
		// The title reads as the localised unit name followed by the localised level in brackets.
		textMesh.text = string.Format("{0} ({1})", localisationManager.GetString(unitArchetypeKey), unitLevelLocalised);
		textMesh.Commit();
	}

	private void UpdateUnitLevelStars(int unitLevel) {
		if (UnitLevelStars) {
			UIUnitLevelStars unitLevelStars = UnitLevelStars.GetComponent<UIUnitLevelStars>();
			unitLevelStars.ShowLevelStars(unitLevel);
		}
	}

	public void UpdatePanelText(float upgradeTimeRemaining) {
		LocalisationManager localisationManager;
		GameSystems gameSystems;
		tk2dTextMesh textMesh;

		localisationManager = LocalisationManager.Instance;
		gameSystems = Singleton<GameSystems>.Instance;

		textMesh = researchTimeText.GetComponent<tk2dTextMesh>();
		textMesh.text = string.Format(localisationManager.GetString("screen_academy_research_time"),
			Singleton<GameSystems>.Instance.FormatTimeStringFromSeconds(upgradeTimeRemaining, true));
		textMesh.Commit();

		// Part minutes are charged pro rata and the result is rounded up: 100 seconds at 2 ore per
		// minute gives 3.33, which becomes 4.
		alienOreToComplete = Mathf.CeilToInt((upgradeTimeRemaining / 60f) * gameSystems.orePerMinCost);
		// Skipping unchanged amounts avoids rebuilding the text mesh on every call while the
		// rounded cost stays the same.
		if (lastOreToCompleteAmount != alienOreToComplete) {
			textMesh = finishNowCostText.GetComponent<tk2dTextMesh>();
			textMesh.text = string.Format("{0:#,0}", alienOreToComplete);
			textMesh.Commit();

			lastOreToCompleteAmount = alienOreToComplete;
		}
	}

	private void ResearchFinishNowButtonClicked() {
		// Ignores clicks while a finish-now call is pending. FinishNow clears the flag after
		// running the callback.
		if (!researchFinishNowButtonInProgress) {
			tk2dUITweenItem tweenItem;

			tweenItem = researchFinishNowButton.GetComponent<tk2dUITweenItem>();

			researchFinishNowButtonInProgress = true;
			Invoke("FinishNow", tweenItem.tweenDuration * 2f);
		}
	}

	private void FinishNow() {
		if (unitActionButtonClickedDelegate != null) {
			unitActionButtonClickedDelegate.Invoke();
		}
		researchFinishNowButtonInProgress = false;
	}
}

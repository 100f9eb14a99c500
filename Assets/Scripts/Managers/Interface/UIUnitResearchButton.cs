/*
 * Drives one unit entry in a research list: a main button that reports a research request and a
 * child info button that reports an info request. Each reports through a callback handed in by
 * Enable along with the unit archetype. Awake caches the named child objects once. Enable then
 * rewires the click handlers and shows either the locked or the unlocked layout, and SetCostText,
 * SetUnitSprite and SetMaxLevelText refine the visible children afterwards. A click is not
 * forwarded at once: it schedules the callback after twice the tween duration, and one shared
 * in-progress flag ignores further clicks from either button until that callback has run.
 */
using UnityEngine;
using FallingSkies;
using Constants = FallingSkies.Constants;

public class UIUnitResearchButton : MonoBehaviour {
	private GameObject lockIcon;
	private GameObject costText;
	private GameObject foodIconSprite;
	private GameObject maxLevelText;
	private GameObject infoButton;
	private GameObject unitSprite;
	private ActorManager.Archetype unitArchetype;
	private ResearchButtonClicked researchButtonClickedDelegate;
	private InfoButtonClicked infoButtonClickedDelegate;
	/// <summary>
	/// Shared by both buttons. It is set when a click schedules a delayed callback and cleared once
	/// that callback runs, so a second press of either button in the meantime is ignored.
	/// </summary>
	private bool unitResearchButtonPressInProgress;

	public delegate void ResearchButtonClicked(UIUnitResearchButton uiUnitResearchButton);
	public delegate void InfoButtonClicked(UIUnitResearchButton uiUnitResearchButton);

	public bool IsLocked {
		get {
			// The locked state is read back from the lock icon's visibility rather than stored.
			// With no Lock child this is always false.
			return (null != lockIcon) && lockIcon.activeSelf;
		}
	}

	public ActorManager.Archetype UnitArchetype {
		get {
			return unitArchetype;
		}
	}

	/// <summary>
	/// Looks up direct children by name, once. A missing child leaves its field null, and the
	/// layout methods skip null objects through Unity's object truth test.
	/// </summary>
	private void Awake() {
		Transform childTransform;

		childTransform = transform.FindChild("Lock");
		if (null != childTransform) lockIcon = childTransform.gameObject;

		childTransform = transform.FindChild("Cost");
		if (null != childTransform) costText = childTransform.gameObject;

		childTransform = transform.FindChild("FoodIcon");
		if (null != childTransform) foodIconSprite = childTransform.gameObject;

		childTransform = transform.FindChild("MaxLevel");
		if (null != childTransform) maxLevelText = childTransform.gameObject;

		childTransform = transform.FindChild("InfoButton");
		if (null != childTransform) infoButton = childTransform.gameObject;

		childTransform = transform.FindChild("UnitHead");
		if (null != childTransform) unitSprite = childTransform.gameObject;
	}

	public void Enable(
		ResearchButtonClicked researchButtonClicked,
		InfoButtonClicked infoButtonClicked,
		ActorManager.Archetype archetype,
		bool isLocked,
		bool isAvailable) {
		// Disable unsubscribes first, so calling Enable again does not add the handlers twice.
		// Removing a handler that was never added has no effect on a C# event.
		Disable();
		unitArchetype = archetype;
		researchButtonClickedDelegate = researchButtonClicked;
		infoButtonClickedDelegate = infoButtonClicked;
		if (isLocked) {
			Lock();
		} else {
			Unlock(isAvailable);
		}
		// Cleared here so that a flag left set from an earlier session does not block the freshly
		// wired buttons.
		unitResearchButtonPressInProgress = false;
	}

	public void Disable() {
		FinaliseEvents();
	}

	public void SetButtonAvailable(bool isAvailable = true) {
	}

	/// <summary>
	/// The locked layout shows only the lock icon and hides the cost, food icon and max-level text.
	/// </summary>
	private void Lock() {
		InitialiseEvents();
		SetButtonAvailable(false);
		if (lockIcon) lockIcon.SetActive(true);
		if (costText) costText.SetActive(false);
		if (foodIconSprite) foodIconSprite.SetActive(false);
		if (maxLevelText) maxLevelText.SetActive(false);
	}

	/// <summary>
	/// The unlocked layout shows the cost and food icon and hides the lock and max-level text.
	/// SetMaxLevelText can later swap the cost for the max-level label.
	/// </summary>
	private void Unlock(bool isAvailable) {
		InitialiseEvents();
		SetButtonAvailable(isAvailable);
		if (lockIcon) lockIcon.SetActive(false);
		if (costText) costText.SetActive(true);
		if (foodIconSprite) foodIconSprite.SetActive(true);
		if (maxLevelText) maxLevelText.SetActive(false);
	}

	/// <summary>
	/// The same press and release handlers go on both the main button and the info button, so both
	/// get identical shader feedback. FinaliseEvents has to mirror these subscriptions exactly.
	/// </summary>
	private void InitialiseEvents() {
		tk2dUIItem uiItem;

		uiItem = GetComponent<tk2dUIItem>();
		uiItem.OnClick += UnitResearchButtonClicked;
		uiItem.OnUpUIItem += Item_OnUpUIItem;
		uiItem.OnDownUIItem += Item_OnDownUIItem;

		uiItem = infoButton.GetComponent<tk2dUIItem>();
		uiItem.OnClick += UnitInfoButtonClicked;
		uiItem.OnUpUIItem += Item_OnUpUIItem;
		uiItem.OnDownUIItem += Item_OnDownUIItem;
	}

	private void FinaliseEvents() {
		tk2dUIItem uiItem;

		uiItem = GetComponent<tk2dUIItem>();
		uiItem.OnClick -= UnitResearchButtonClicked;
		uiItem.OnUpUIItem -= Item_OnUpUIItem;
		uiItem.OnDownUIItem -= Item_OnDownUIItem;

		uiItem = infoButton.GetComponent<tk2dUIItem>();
		uiItem.OnClick -= UnitInfoButtonClicked;
		uiItem.OnUpUIItem -= Item_OnUpUIItem;
		uiItem.OnDownUIItem -= Item_OnDownUIItem;
	}

	public void SetCostText(int cost) {
		tk2dTextMesh textMesh;
		PlayerData playerData;

		textMesh = costText.GetComponent<tk2dTextMesh>();
		playerData = Singleton<GameSystems>.Instance.playerData;
		// A cost of zero shows the localised free label and hides the food icon. Any other cost is
		// shown with digit grouping, e.g. 12500 becomes 12,500 in a culture that groups with
		// commas.
		if (cost == 0) {
			textMesh.text = LocalisationManager.Instance.GetString("screen_cost_free");
		} else {
			textMesh.text = string.Format("{0:#,0}", cost);
		}
		if (foodIconSprite) foodIconSprite.SetActive(cost != 0);
		// Red marks a cost the player's food cannot cover: food 100 against cost 150 gives red,
		// while equal amounts stay white.
		textMesh.color = playerData.food < cost ? Color.red : Color.white;
		textMesh.Commit();
	}

	public void SetUnitSprite() {
		if (unitSprite) {
			Constants.Allegiance allegiance;
			string spritePrefix;
			tk2dSprite sprite;

			// The sprite name is the allegiance prefix followed by the archetype's enum member
			// name. An allegiance that is neither Human nor Alien leaves the prefix empty and the
			// current sprite unchanged.
			allegiance = Singleton<GameSystems>.Instance.playerData.allegiance;
			spritePrefix = string.Empty;
			if (Constants.Allegiance.Human == allegiance) {
				spritePrefix = "UI_Icon_H";
			} else if (Constants.Allegiance.Alien == allegiance) {
				spritePrefix = "UI_Icon_A";
			}
			if (string.Empty != spritePrefix) {
				sprite = unitSprite.GetComponent<tk2dSprite>();
				sprite.SetSprite(string.Format("{0}{1}", spritePrefix, unitArchetype.ToString()));
			}
		}
	}

	/// <summary>
	/// Replaces the cost display with the localised max-level label. The cost and food icon are
	/// hidden even when there is no MaxLevel child.
	/// </summary>
	public void SetMaxLevelText() {
		if (maxLevelText) {
			tk2dTextMesh textMesh;

			textMesh = maxLevelText.GetComponent<tk2dTextMesh>();
			textMesh.text = string.Format("{0}", LocalisationManager.Instance.GetString("screen_academy_research_unit_max_level"));
			textMesh.Commit();
			maxLevelText.SetActive(true);
		}
		if (costText) costText.SetActive(false);
		if (foodIconSprite) foodIconSprite.SetActive(false);
	}

	#region Event Handlers

	/// <summary>
	/// Undoes the press feedback from Item_OnDownUIItem: a pressed monochrome item returns to plain
	/// monochrome, and any other item loses its brightening.
	/// </summary>
	private void Item_OnUpUIItem(tk2dUIItem uiItem) {
		if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/BrightenMonochrome")) {
			UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
		} else {
			UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
		}
	}

	/// <summary>
	/// Brightens an item on press. A monochrome item is switched to the combined shader instead, so
	/// it stays monochrome while brightened.
	/// </summary>
	private void Item_OnDownUIItem(tk2dUIItem uiItem) {
		if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/Monochrome")) {
			UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
		} else {
			UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
		}
	}

	/// <summary>
	/// Defers the callback by twice the button's tween duration through Unity's name-based Invoke,
	/// e.g. 0.2 seconds for a 0.1 second tween. The string has to match the method name DoResearch.
	/// </summary>
	private void UnitResearchButtonClicked() {
		if (!unitResearchButtonPressInProgress) {
			tk2dUITweenItem tweenItem = GetComponent<tk2dUITweenItem>();
			unitResearchButtonPressInProgress = true;
			Invoke("DoResearch", tweenItem.tweenDuration * 2f);
		}
	}

	/// <summary>
	/// Shares the in-progress flag with the research button, so an info press is ignored while a
	/// research callback is pending, and the reverse.
	/// </summary>
	private void UnitInfoButtonClicked() {
		if (!unitResearchButtonPressInProgress) {
			tk2dUITweenItem tweenItem = GetComponent<tk2dUITweenItem>();
			unitResearchButtonPressInProgress = true;
			Invoke("DoInfo", tweenItem.tweenDuration * 2f);
		}
	}

	private void DoResearch() {
		if (researchButtonClickedDelegate != null) {
			researchButtonClickedDelegate.Invoke(this);
		}
		// Cleared even when no callback was supplied, which reopens both buttons to clicks.
		unitResearchButtonPressInProgress = false;
	}

	private void DoInfo() {
		if (infoButtonClickedDelegate != null) {
			infoButtonClickedDelegate.Invoke(this);
		}
		unitResearchButtonPressInProgress = false;
	}

	#endregion
}

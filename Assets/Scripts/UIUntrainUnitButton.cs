/*
 * Drives a minus button for one unit archetype in a training list. Enable activates the object,
 * finds the "UnitHead" child for the icon, subscribes to the button's tk2dUIItem events and stores
 * the caller's click and release callbacks. Disable unsubscribes the same handlers, sets the
 * archetype back to UnitCount and deactivates the object. Press and release are passed to those
 * callbacks with the button itself. On press the pressed item is brightened, and on release the
 * earlier shader look is restored. The caller sets the count and time text.
 */
using UnityEngine;
using FallingSkies;
using Constants = FallingSkies.Constants;

public class UIUntrainUnitButton : MonoBehaviour {
	public delegate void ButtonClicked(UIUntrainUnitButton untrainUnitButton);
	public delegate void ButtonReleased(UIUntrainUnitButton untrainUnitButton);

	public GameObject minusButton;
	public GameObject unitHead;
	public GameObject unitTrainingCountText;
	public GameObject unitTrainingTimeRemaining;

	public ActorManager.Archetype unitArchetype;

	private ButtonClicked buttonClickedDelegate = null;
	private ButtonReleased buttonReleasedDelegate = null;

	private GameObject unitSprite;

	/// <summary>
	/// Each call adds the handlers again, so every Enable should be paired with a Disable, which
	/// removes them.
	/// </summary>
	void InitialiseEvents() {
		if (minusButton) {
			tk2dUIItem minusButtonItem = minusButton.GetComponent<tk2dUIItem>();
			minusButtonItem.OnDown += ButtonDown;
			minusButtonItem.OnRelease += ButtonUp;
			minusButtonItem.OnDownUIItem += Item_OnDownUIItem;
			minusButtonItem.OnUpUIItem += Item_OnUpUIItem;
		}
	}

	void FinaliseEvents() {
		if (minusButton) {
			tk2dUIItem minusButtonItem = minusButton.GetComponent<tk2dUIItem>();
			minusButtonItem.OnRelease -= ButtonUp;
			minusButtonItem.OnDown -= ButtonDown;
			minusButtonItem.OnDownUIItem -= Item_OnDownUIItem;
			minusButtonItem.OnUpUIItem -= Item_OnUpUIItem;
		}
	}

	public void Enable(ActorManager.Archetype archetype, ButtonClicked buttonClicked, ButtonReleased buttonReleased) {
		gameObject.SetActive(true);

		// Initialise unit sprite
		Transform t = transform.FindChild("UnitHead");
		if (t) {
			unitSprite = t.gameObject;
		}

		InitialiseEvents();

		unitArchetype = archetype;
		buttonClickedDelegate = buttonClicked;
		buttonReleasedDelegate = buttonReleased;

		SetUnitSprite();
	}

	public void Disable() {
		unitArchetype = ActorManager.Archetype.UnitCount;

		FinaliseEvents();

		gameObject.SetActive(false);
	}

	public void SetUnitSprite() {
		if (unitSprite) {
			Constants.Allegiance allegiance = GameSystems.Instance.playerData.allegiance;
			string allegianceText = string.Empty;
			if (allegiance == Constants.Allegiance.Human) {
				allegianceText = "UI_Icon_H";
			}
			else if (allegiance == Constants.Allegiance.Alien) {
				allegianceText = "UI_Icon_A";
			}

			// An allegiance other than Human or Alien leaves the text empty, so the sprite is left
			// unchanged.
			if (string.Empty != allegianceText) {
				tk2dSprite spriteComponent = unitSprite.GetComponent<tk2dSprite>();
				// The sprite name is the prefix followed by the archetype's enum name, such as
				// "UI_Icon_H" plus the name.
				spriteComponent.SetSprite(string.Format("{0}{1}", allegianceText, unitArchetype.ToString()));
			}
		}
	}

	void ButtonDown() {
		if (buttonClickedDelegate != null) {
			buttonClickedDelegate(this);
		}
	}

	void ButtonUp() {
		if (buttonReleasedDelegate != null) {
			buttonReleasedDelegate(this);
		}
	}

	void Item_OnDownUIItem(tk2dUIItem uiItem) {
		// A monochrome item gets the monochrome brighten shader, so release can tell it apart and
		// return it to plain monochrome.
		if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/Monochrome"))
		{
			UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
		}
		else
		{
			UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
		}
	}
	
	void Item_OnUpUIItem(tk2dUIItem uiItem) {
		if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/BrightenMonochrome"))
		{
			UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
		}
		else
		{
			// Items that were not monochrome only drop the brighten shader on release.
			UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
		}
	}


	public void UpdateUnitTrainingCountText(int unitTrainingCount) {
		if (unitTrainingCountText) {
			tk2dTextMesh countTextMesh = unitTrainingCountText.GetComponent<tk2dTextMesh>();
			// A count of 3 shows as "x3".
			countTextMesh.text = string.Format("x{0}", unitTrainingCount);
			countTextMesh.Commit();
		}
	}

	public void UpdateUnitTrainingTimeText(float unitTrainingTime) {
		if (unitTrainingTimeRemaining) {
			tk2dTextMesh trainingTimeMesh = unitTrainingTimeRemaining.GetComponent<tk2dTextMesh>();
			trainingTimeMesh.text = GameSystems.Instance.FormatTimeStringFromSeconds(unitTrainingTime);
			trainingTimeMesh.Commit();
		}
	}
}

/*
 * Shows a barracks' training state: a progress bar, a time-remaining label, an icon for the unit
 * being trained and a "current/total" unit-capacity label. UpdateProgressBar is the entry point,
 * called from outside with the barracks to show. It keeps the last archetype and capacity it saw,
 * so the icon and capacity text are rebuilt only when those values change. The archetype value
 * UnitCount is used as the "nothing training" marker, which decides when the bar group is shown or
 * hidden.
 */
using UnityEngine;
using FallingSkies;
using Constants = FallingSkies.Constants;

public class UIUnitTrainingProgressBar : MonoBehaviour {
	public GameObject uiSpriteCollection;
	public GameObject progressBarGroup;
	public GameObject timeRemainingText;
	public GameObject progressBar;
	public GameObject unitIcon;

	public GameObject unitCapacityText;
	public GameObject unitCapacityBackground;

	/// <summary>
	/// Last archetype passed through UpdateProgressBar, with UnitCount meaning nothing was being
	/// trained.
	/// </summary>
	private ActorManager.Archetype unitTrainingArchetypeLast;
	private int unitCapacityLast;

	// Use this for initialization
	void Start() {
		unitTrainingArchetypeLast = ActorManager.Archetype.UnitCount;
		// -1 never equals a real capacity, so the first UpdateProgressBar call always writes the
		// capacity text.
		unitCapacityLast = -1;

		unitCapacityText.SetActive(false);
		unitCapacityBackground.SetActive(false);
	}

	void UpdateIcon(ActorManager.Archetype unitTrainingArchetype) {
		tk2dSpriteCollection spriteCollection = uiSpriteCollection.GetComponent<tk2dSpriteCollection>();
		tk2dSpriteCollectionData spriteCollectionData = spriteCollection.spriteCollection;
		tk2dSprite sprite = unitIcon.GetComponent<tk2dSprite>();

		GameSystems gameSystems = GameSystems.Instance;
		PlayerData playerData = gameSystems.playerData;
		// The sprite name is the allegiance prefix followed by the archetype's enum name, so each
		// archetype needs a matching sprite for each allegiance.
		string spriteName = playerData.allegiance == Constants.Allegiance.Human ? "UI_Icon_H" : "UI_Icon_A";
		spriteName += unitTrainingArchetype.ToString();
		sprite.SetSprite(spriteCollectionData, spriteName);
	}

	public void UpdateUnitCapacity(Building building, int unitCapacity) {
		int capacity = BuildingManager.Instance.GetTotalUnitCapacity();
		tk2dTextMesh unitCapacityTextMesh = unitCapacityText.GetComponent<tk2dTextMesh>();
		// Shows current over total capacity, e.g. 12 current of 20 total gives "12/20".
		unitCapacityTextMesh.text = string.Format("{0}/{1}", unitCapacity, capacity);
		unitCapacityTextMesh.Commit();
	}

	public void UpdateProgressBar(BuildingBarracks buildingBarracks) {
		ActorManager.Archetype unitTrainingArchetype = buildingBarracks.GetCurrentUnitToTrainArchetype();
		int unitCapacity = BuildingManager.Instance.GetCurrentUnitCapacity();

		if (unitCapacity != unitCapacityLast) {
			UpdateUnitCapacity(buildingBarracks, unitCapacity);
		}

		if (buildingBarracks.GetTrainingQueueCount() > 0) {
			tk2dUIProgressBar progressBarUI = progressBar.GetComponent<tk2dUIProgressBar>();
			float timeRemaining = buildingBarracks.GetCurrentUnitTrainingTimeRemaining();
			// Progress is elapsed over effective train time, where effective time is base time
			// divided by the multiplier; e.g. base 60, multiplier 2 gives 30, and 15 remaining
			// gives 1 - 15/30 = 0.5.
			progressBarUI.Value = 1.0f - (timeRemaining / (buildingBarracks.GetUnitTimeToTrain(unitTrainingArchetype) / buildingBarracks.TrainingTimeMultiplier));

			tk2dTextMesh tkTimeRemainingText = timeRemainingText.GetComponent<tk2dTextMesh>();
			tkTimeRemainingText.text = GameSystems.Instance.FormatTimeStringFromSeconds(timeRemaining);
			tkTimeRemainingText.Commit();

			// At zero the archetype is read again, so the icon and the cached value follow
			// whatever the barracks reports now.
			if (timeRemaining <= 0) {
				unitTrainingArchetype = buildingBarracks.GetCurrentUnitToTrainArchetype();
			}

			// The group is shown only on the change from "nothing" to a real archetype, not on
			// every frame.
			if (unitTrainingArchetypeLast == ActorManager.Archetype.UnitCount && unitTrainingArchetype != ActorManager.Archetype.UnitCount) {
				progressBarGroup.SetActive(true);
			}

			if (unitTrainingArchetypeLast != unitTrainingArchetype) {
				UpdateIcon(unitTrainingArchetype);
			}
		}
		else if (unitTrainingArchetypeLast != ActorManager.Archetype.UnitCount && unitTrainingArchetype == ActorManager.Archetype.UnitCount) {
			progressBarGroup.SetActive(false);
		}

		unitCapacityLast = unitCapacity;
		unitTrainingArchetypeLast = unitTrainingArchetype;
	}

}

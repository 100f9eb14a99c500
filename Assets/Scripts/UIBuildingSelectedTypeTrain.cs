using UnityEngine;

// Selected-building panel of a barracks: its train button opens the unit training screen.
public class UIBuildingSelectedTypeTrain : UIBuildingSelectedTypeGeneric
{
	public GameObject trainButton;

	protected override void InitialiseEvents()
	{
		base.InitialiseEvents();
		if (trainButton)
		{
			tk2dUIItem uiItem = trainButton.GetComponent<tk2dUIItem>();
			uiItem.OnDownUIItem += Item_OnDownUIItem;
			uiItem.OnUpUIItem += Item_OnUpUIItem;
			uiItem.OnClick += TrainButtonClicked;
		}
	}

	protected override void FinaliseEvents()
	{
		if (trainButton)
		{
			tk2dUIItem uiItem = trainButton.GetComponent<tk2dUIItem>();
			uiItem.OnDownUIItem -= Item_OnDownUIItem;
			uiItem.OnUpUIItem -= Item_OnUpUIItem;
			uiItem.OnClick -= TrainButtonClicked;
		}
		base.FinaliseEvents();
	}

	private void TrainButtonClicked()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		StructureController.Instance.PushFullScreen(ScreenUnitTraining.screenName);
	}
}

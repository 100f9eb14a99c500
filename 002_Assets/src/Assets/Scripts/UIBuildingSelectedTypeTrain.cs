using UnityEngine;

// Selected-building panel of a barracks: its train button opens the unit training screen.
public class UIBuildingSelectedTypeTrain : UIBuildingSelectedType
{
	public GameObject trainButton;

	public override void Enable(Building building)
	{
		base.Enable(building);
		InitialiseEvents();
	}

	public override void Disable()
	{
		FinaliseEvents();
		base.Disable();
	}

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

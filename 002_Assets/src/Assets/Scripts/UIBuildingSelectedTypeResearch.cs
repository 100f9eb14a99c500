using UnityEngine;

// Selected-building panel of an academy: its research button opens the academy screen.
public class UIBuildingSelectedTypeResearch : UIBuildingSelectedType
{
	public GameObject researchButton;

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
		tk2dUIItem uiItem = researchButton.GetComponent<tk2dUIItem>();
		uiItem.OnDownUIItem += Item_OnDownUIItem;
		uiItem.OnUpUIItem += Item_OnUpUIItem;
		uiItem.OnClick += ResearchButtonClicked;
	}

	protected override void FinaliseEvents()
	{
		tk2dUIItem uiItem = researchButton.GetComponent<tk2dUIItem>();
		uiItem.OnDownUIItem -= Item_OnDownUIItem;
		uiItem.OnUpUIItem -= Item_OnUpUIItem;
		uiItem.OnClick -= ResearchButtonClicked;
		base.FinaliseEvents();
	}

	private void ResearchButtonClicked()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		StructureController.Instance.PushFullScreen(ScreenAcademy.screenName);
	}
}

using UnityEngine;

// Selected-building panel of an academy: its research button opens the academy screen.
public class UIBuildingSelectedTypeResearch : UIBuildingSelectedTypeGeneric
{
	public GameObject researchButton;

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

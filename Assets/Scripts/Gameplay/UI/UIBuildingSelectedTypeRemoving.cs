/*
 * Shows a cancel button for a building whose debris clearing is under way. Clicking it pushes an
 * OK/Cancel prompt, and confirming returns to the HUD and asks BuildingManager to cancel the
 * clearing for the selected building. Enable localises the button label and resets the in-progress
 * flag. Handlers are attached in InitialiseEvents and detached in FinaliseEvents, so Enable and
 * Disable must stay paired.
 */
using UnityEngine;

public class UIBuildingSelectedTypeRemoving : UIBuildingSelectedType
{
	// Component Variables
	public GameObject cancelButton = null;
	public GameObject cancelButtonText = null;

	// Methods
	public override void Enable(Building building)
	{
		base.Enable(building);

		InitialiseEvents();

		// cancelButtonText is read only when cancelButton is assigned, so the two are expected to
		// be set together.
		if(cancelButton)
		{
			tk2dTextMesh textMesh = cancelButtonText.GetComponent<tk2dTextMesh>();
			textMesh.text = LocalisationManager.Instance.GetString("building_selection_hud_cancel");
			textMesh.Commit();
		}

		cancelInProgress = false;
	}
	
	public override void Disable()
	{
		FinaliseEvents();
		
		base.Disable();
	}
	
	protected override void InitialiseEvents()
	{
		base.InitialiseEvents();
		
		if(cancelButton)
		{
			// The same three delegates are removed in FinaliseEvents; a second Enable without a
			// Disable would add them twice and fire each click twice.
			cancelButton.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
			cancelButton.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
			cancelButton.GetComponent<tk2dUIItem>().OnClick += CancelButtonClicked;
		}
	}
	
	protected override void FinaliseEvents()
	{
		if(cancelButton)
		{
			cancelButton.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
			cancelButton.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
			cancelButton.GetComponent<tk2dUIItem>().OnClick -= CancelButtonClicked;
		}

		base.FinaliseEvents();
	}
	
	// Events
	private void CancelButtonClicked()
	{
		if(cancelInProgress == false)
		{
			CancelClearingPrompt();
		}
	}

	// Internal Methods
	private bool cancelInProgress = false;

	private void CancelClearingPrompt()
	{
		StructureController structureController = StructureController.Instance;
		LocalisationManager localisationManager = LocalisationManager.Instance;

		structureController.PushScreen(ScreenPromptOkCancel.screenName);
		
		GameObject currentScreenObject = structureController.GetCurrentScreen();
		ScreenPromptOkCancel screenPromptOkCancel = currentScreenObject.GetComponent<ScreenPromptOkCancel>();

		string titleString = localisationManager.GetString("screen_prompt_cancel_debris_clearing_title");
		string textString = localisationManager.GetString("screen_prompt_cancel_debris_clearing_text");

		// The localised building type name fills the {0} placeholder of the prompt text template.
		string productionBuildingTypeName = localisationManager.GetString("building_type_" + buildingSelected.type.ToString());
	
		screenPromptOkCancel.InitialiseElements(titleString, string.Format(textString, productionBuildingTypeName), CancelClearingDebris);

		cancelInProgress = false;
	}

	private void CancelClearingDebris()
	{
		// PopToHUD clears the prompt and any other stacked screens before the cancel request is
		// made.
		StructureController.Instance.PopToHUD();

		BuildingManager.Instance.CancelClearDebris(buildingSelected);
	}


}

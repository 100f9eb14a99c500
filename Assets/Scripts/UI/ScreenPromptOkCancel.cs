/*
 * Shows a confirm prompt with a title, a message and OK/Cancel buttons. The caller supplies the
 * texts and a confirm callback through InitialiseElements. Labels are filled by searching the
 * children of the confirm button's parent panel by name. Exit and Cancel both pop the screen.
 * Confirm plays sounds and runs the callback, but does not pop the screen itself. Enable and
 * Disable add and remove the same button handlers.
 */
using UnityEngine;

[System.Serializable]
public class ScreenPromptOkCancel : StructureScreen
{
	public static string screenName = "ScreenPromptOkCancel";
	
	public GameObject btnExit;
	public GameObject btnCancel;
	public GameObject btnConfirm;
	
	string title;
	string message;

	public delegate void OnConfirmCallback();
	/// <summary>
	/// Set only by InitialiseElements, which must be called before Confirm can be clicked.
	/// </summary>
	OnConfirmCallback onConfirmCallback;
	public GameObject Parent { get; set; }

	override public void Enable ()
	{
		InitialiseEvents();
	}
	
	override public void Disable ()
	{
		FinaliseEvents();
	}
	
	public void InitialiseElements(string title, string message, OnConfirmCallback onConfirmCallback)
	{
		this.title = title;
		this.message = message;
		this.onConfirmCallback = onConfirmCallback;

		GameObject buttonsPanel = btnConfirm.transform.parent.gameObject;
		// Looks only at direct children of the buttons panel. Children whose names are not one of
		// the four listed cases are left unchanged.
		for (int child=0; child<buttonsPanel.transform.childCount; ++child)
		{
			GameObject child_go = buttonsPanel.transform.GetChild(child).gameObject;
			switch(child_go.name)
			{
			case "OkButton":
				{
					tk2dTextMesh okText = child_go.GetComponentInChildren<tk2dTextMesh>();
					okText.text = LocalisationManager.Instance.GetString("screen_prompt_ok").ToUpper();
					okText.Commit();
				}
				break;
				
			case "CancelButton":
				{
					tk2dTextMesh cancelText = child_go.GetComponentInChildren<tk2dTextMesh>();
					cancelText.text = LocalisationManager.Instance.GetString("screen_prompt_cancel").ToUpper();
					cancelText.Commit();
				}
				break;
				
			case "Text":
				{
					tk2dTextMesh label = child_go.GetComponent<tk2dTextMesh>();
					label.text = this.message;
					label.Commit();
				}
				break;
				
			case "Title":
				{
					tk2dTextMesh label = child_go.GetComponent<tk2dTextMesh>();
					// The title is upper-cased, while the message text is shown exactly as given.
					label.text = this.title.ToUpper();
					label.Commit();
				}
				break;
			}
		}
	}

	void InitialiseEvents ()
	{
		btnExit.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnClick += BtnExit_OnClick;
		
		btnConfirm.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
		btnConfirm.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
		btnConfirm.GetComponent<tk2dUIItem>().OnClick += BtnConfirm_OnClick;
		
		btnCancel.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
		btnCancel.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
		// Cancel shares the Exit handler, so both simply close the prompt without running the
		// callback.
		btnCancel.GetComponent<tk2dUIItem>().OnClick += BtnExit_OnClick;
	}
	
	void FinaliseEvents ()
	{
		btnExit.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnClick -= BtnExit_OnClick;
		
		btnConfirm.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
		btnConfirm.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
		btnConfirm.GetComponent<tk2dUIItem>().OnClick -= BtnConfirm_OnClick;
		
		btnCancel.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
		btnCancel.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
		btnCancel.GetComponent<tk2dUIItem>().OnClick -= BtnExit_OnClick;
	}
	
	void Item_OnDownUIItem (tk2dUIItem uiItem)
	{
		UIShader.Enable(uiItem.gameObject);
	}
	
	void Item_OnUpUIItem (tk2dUIItem uiItem)
	{
		UIShader.Disable(uiItem.gameObject);
	}

	void BtnExit_OnClick ()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Back);
		StructureController.Instance.PopScreen();
	}
	
	void BtnConfirm_OnClick ()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Confirm);
		// The callback decides what happens next, including whether the prompt is closed.
		onConfirmCallback.Invoke();
	}
}

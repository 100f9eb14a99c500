/*
 * Runs a one-button confirmation screen. The caller stores a callback with InitialiseElements,
 * Enable hooks the confirm button's press, release and click events, and Disable unhooks them.
 * Pressing highlights the button and releasing clears the highlight. A click plays two sounds,
 * then runs the stored callback.
 */
using UnityEngine;

public class ScreenUpdateAvailable : StructureScreen 
{
	public static string				screenName = "ScreenUpdateAvailable";
	public GameObject 					btnConfirm;
	
	/// <summary>
	/// Callback used to execute the confirmation
	/// </summary>
	public delegate void OnConfirmCallback();
	private OnConfirmCallback			onConfirmCallback;
	
	public override void Enable()
	{
		InitialiseEvents();
	}
	
	public override void Disable()
	{
		FinaliseEvents();
	}
	
	public void InitialiseElements( OnConfirmCallback onConfirmCallback )
	{
		// Must be set before the button is clicked, since the click handler invokes this callback
		// directly.
		this.onConfirmCallback = onConfirmCallback;
	}
	
	//////////////////////////////////////////////////////////////////////////
	// EVENTS
	//////////////////////////////////////////////////////////////////////////
	
	private void InitialiseEvents()
	{
		// Button Confirm
		btnConfirm.GetComponent<tk2dUIItem>().OnDownUIItem	+= Item_OnDownUIItem;
		btnConfirm.GetComponent<tk2dUIItem>().OnUpUIItem	+= Item_OnUpUIItem;
    	btnConfirm.GetComponent<tk2dUIItem>().OnClick 		+= BtnConfirm_OnClick;
	}
	
	private void FinaliseEvents()
	{
		// Button Confirm
		btnConfirm.GetComponent<tk2dUIItem>().OnDownUIItem	-= Item_OnDownUIItem;
		btnConfirm.GetComponent<tk2dUIItem>().OnUpUIItem	-= Item_OnUpUIItem;
		// Each removal matches a subscription made in InitialiseEvents, so after a Disable and
		// Enable cycle every handler still runs once per event.
		btnConfirm.GetComponent<tk2dUIItem>().OnClick 		-= BtnConfirm_OnClick;
	}
	
	private void Item_OnDownUIItem( tk2dUIItem uiItem )
	{
		UIShader.Enable( uiItem.gameObject );
	}
	
	private void Item_OnUpUIItem( tk2dUIItem uiItem )
	{
		UIShader.Disable( uiItem.gameObject );
	}
	
	private void BtnConfirm_OnClick()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Confirm, Vector3.zero);
		onConfirmCallback();
	}
}

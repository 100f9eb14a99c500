using System;
using UnityEngine;

// Preparation-phase panel of ScreenGlobalConflict: drives its donation rows (UIDonateResourceType children).
public class UIDonationPanel : MonoBehaviour
{
	public void InitialisePanel(Action<tk2dUIItem> infoButtonOnClick)
	{
		foreach (UIDonateResourceType donation in GetComponentsInChildren<UIDonateResourceType>(true))
		{
			donation.Initialise(infoButtonOnClick);
		}
	}

	public void FinalisePanel()
	{
		foreach (UIDonateResourceType donation in GetComponentsInChildren<UIDonateResourceType>(true))
		{
			donation.Finalise();
		}
	}

	public void UpdateDonationDisplay()
	{
		foreach (UIDonateResourceType donation in GetComponentsInChildren<UIDonateResourceType>(true))
		{
			donation.UpdateValues();
		}
	}
}

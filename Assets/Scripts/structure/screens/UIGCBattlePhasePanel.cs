using System;
using UnityEngine;
using FallingSkies.Constants;

// Battle-phase panel of ScreenGlobalConflict: shows both sides' donations on its rows (UIGCBattlePhaseResourceDonations).
public class UIGCBattlePhasePanel : MonoBehaviour
{
	public void InitialisePanel(Action<tk2dUIItem> infoButtonOnClick)
	{
		foreach (UIGCBattlePhaseResourceDonations donations in GetComponentsInChildren<UIGCBattlePhaseResourceDonations>(true))
		{
			donations.Initialise(infoButtonOnClick);
		}
	}

	public void FinalisePanel()
	{
		foreach (UIGCBattlePhaseResourceDonations donations in GetComponentsInChildren<UIGCBattlePhaseResourceDonations>(true))
		{
			donations.Finalise();
		}
	}

	public void SetDonatedResourceValues(int humanFood, int alienFood, int humanMetal, int alienMetal, int humanOre, int alienOre)
	{
		foreach (UIGCBattlePhaseResourceDonations donations in GetComponentsInChildren<UIGCBattlePhaseResourceDonations>(true))
		{
			switch (donations.resourceType)
			{
			case ResourceType.Food:
				donations.SetDonatedValues(humanFood, alienFood);
				break;
			case ResourceType.Metal:
				donations.SetDonatedValues(humanMetal, alienMetal);
				break;
			case ResourceType.Ore:
				donations.SetDonatedValues(humanOre, alienOre);
				break;
			}
		}
	}
}

/*
 * Fills an information panel for one resource type with localised description text and one entry
 * per boost tier, showing each tier's donation requirement and icon. InitialisePanel wires the
 * back button to the caller's callback and to a brighten effect on press and release.
 * FinalisePanel removes those same handlers. SetResourceType can be called separately to rebuild
 * all the text for a given resource.
 */
using UnityEngine;
using System;

using FallingSkies;
using Constants = FallingSkies.Constants;

public class UIGCDonationResourceInfo : MonoBehaviour
{
    public GameObject btnBack;
    public GameObject TopText;
    public GameObject BottomText;
    public GameObject[] BoostPanels;
    
    private Action btnBack_OnClick;

	public void InitialisePanel(Action InfoButtonOnClickEvent)
	{
        // The callback is stored first so that FinalisePanel unsubscribes the same delegate
        // instance.
        btnBack_OnClick = InfoButtonOnClickEvent;

		if (btnBack)
		{
			var btn = btnBack.GetComponent<tk2dUIItem>();
			btn.OnClick += btnBack_OnClick;
			// Pressing the button turns the brighten shader on and releasing turns it off.
			btn.OnUpUIItem += Item_OnUpUIItem;
			btn.OnDownUIItem += Item_OnDownUIItem;
		}
	}
	
	public void FinalisePanel()
	{
		if (btnBack)
		{
			var btn = btnBack.GetComponent<tk2dUIItem>();
			btn.OnClick -= btnBack_OnClick;
			btn.OnUpUIItem -= Item_OnUpUIItem;
			btn.OnDownUIItem -= Item_OnDownUIItem;
		}
	}

	public void SetResourceType(Constants.ResourceType resourceType)
	{
		var r = resourceType.ToString();
		if (TopText)
		{
			var topCategoryTextMesh = TopText.GetComponent<tk2dTextMesh>();
			// The localisation key is built from the enum name, e.g. Ore gives "GC_Info_Ore_1".
			topCategoryTextMesh.text = LocalisationManager.Instance.GetString( string.Format("GC_Info_{0}_1", r) );
			topCategoryTextMesh.Commit();
		}
		if (BottomText)
		{
			var bottomCategoryTextMesh = BottomText.GetComponent<tk2dTextMesh>();
			bottomCategoryTextMesh.text = LocalisationManager.Instance.GetString( string.Format("GC_Info_{0}_2", r) );
			bottomCategoryTextMesh.Commit();
		}

		// Panel i is shown as boost number i+1 and reads tier i+1, so tier index 0 never appears
		// here.
		for (int i=0; i < BoostPanels.Length; i++)
		{
			int boostDonationReq = 0;

			for (int j = 0; j < BoostPanels[i].transform.childCount; j++)
			{
				var go = BoostPanels[i].transform.GetChild(j).gameObject;
				// Children are matched by exact GameObject name. Children with any other name are
				// left unchanged.
				switch (go.name)
				{
					case "BonusTitle":
						var tmpTitle = go.GetComponent<tk2dTextMesh>();
						tmpTitle.text = LocalisationManager.Instance.GetString( string.Format("GC_Boost_{0}_{1}_name", r, i+1) );
						tmpTitle.Commit();
					break;
					case "BonusDescription":
						var tmpDesc = go.GetComponent<tk2dTextMesh>();
						tmpDesc.text = LocalisationManager.Instance.GetString( string.Format("GC_Boost_{0}_{1}_desc", r, i+1) );
						tmpDesc.Commit();
					break;
					case "RequiredDonationText":
						var tmpDonation = go.GetComponent<tk2dTextMesh>();
						boostDonationReq = (resourceType == Constants.ResourceType.Ore) ? Singleton<GameSystems>.Instance.gameData.GCOreDonationTiers[i+1] : Singleton<GameSystems>.Instance.gameData.GCfoodMetalDonationTiers[i+1];
						// For example, if the tier value for Ore were 5000, the text would read
						// "[5,000 Ore]".
						tmpDonation.text = string.Format("[{0:#,0} {1}]", boostDonationReq, r);
						tmpDonation.Commit();
					break;
					case "ResourceIcon":
						var tmpSprite = go.GetComponent<tk2dSprite>();
						tmpSprite.SetSprite( string.Format("UI_IconGeneric_{0}_01", r) );
						break;
				}
			}
		}
	}

	private void Item_OnDownUIItem(tk2dUIItem uiItem)
	{
		UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
	}
	
	private void Item_OnUpUIItem(tk2dUIItem uiItem)
	{
		UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
	}
}

/*
 * Builds a scrollable list of boost panels when the screen is enabled and removes it when the
 * screen is disabled. InitialiseElements sizes the scroll area and creates a clipping camera over
 * it. It then stacks a header, the boost panels and a footer for two sections, permanent and then
 * global conflict, working from the top down. InitialisePanelChildren fills each panel's text,
 * icon and buttons from player data. FinaliseElements detaches the button handlers, destroys
 * everything placed under the window and removes the camera, so each Enable must be followed by a
 * Disable before the next Enable.
 */
using System.Collections.Generic;
using FallingSkies.Constants;
using UnityEngine;

/// <span class="code-summary">
/// Lists the available (active) boosts
/// </span>
public class ScreenActiveBoosts : StructureScreen
{
	public static string screenName = "ScreenActiveBoosts";
	
	public GameObject ActiveBoostHeaderPrefab;
	public GameObject ActiveBoostPanelPrefab;
	public GameObject ActiveBoostFooterPrefab;
	public GameObject scrollableWindow;
	
	/// <summary>
	/// Created anew on every InitialiseElements call and destroyed in FinaliseElements.
	/// </summary>
	GameObject windowCamera;
	
	/// <summary>
	/// Holds only the boost panels, not headers or footers, so FinaliseElements can unhook their
	/// button events before destroying them.
	/// </summary>
	List<GameObject> activeBoostPanels;
	
	/**
	 * Screens are structured in the same way as the prefab
	 */
	private void InitialiseElements()
	{	
		PlayerData pData = Singleton<GameSystems>.Instance.playerData;
		
		activeBoostPanels = new List<GameObject>();
		
		// Dimensions - unit sizes
		float panelHeights = ActiveBoostPanelPrefab.transform.FindChild("PanelMiddle").GetComponent<tk2dSprite>().scale.y/64f*32;
		float panelHeightHeader =   ActiveBoostHeaderPrefab.transform.FindChild("Middle").GetComponent<tk2dSprite>().scale.y/64f*32 + 
									ActiveBoostHeaderPrefab.transform.FindChild("Top").GetComponent<tk2dSprite>().scale.y/64f*32;
		float panelHeightFooter =   ActiveBoostFooterPrefab.transform.FindChild("Middle").GetComponent<tk2dSprite>().scale.y/64f*32 + 
									ActiveBoostFooterPrefab.transform.FindChild("Top").GetComponent<tk2dSprite>().scale.y/64f*32;
		float headerHeight = 64;
		float panelAppearPad = 96;
		// The layout reserves room for 5 permanent and 6 conflict panels, however many panels are
		// actually placed.
		int numPanelsPer = 5;
		int numGCBoost = 6;
		
		// Dimensions - screen layout
		float panelLength = panelHeightHeader + panelHeightFooter + numPanelsPer*panelHeights + headerHeight;
		float panelLengthGC = panelHeightHeader + panelHeightFooter + numGCBoost*panelHeights + headerHeight;
		float totalLength = panelAppearPad + panelLength + panelLengthGC;
		// startPos begins half the total length above the window's local origin, less the top
		// padding. Each header, panel and footer placed afterwards moves it downwards.
		float startPos = 0.5f*totalLength - panelAppearPad;
		
		GameObject window = scrollableWindow.transform.GetChild(0).gameObject;
		
		BoxCollider c = window.GetComponent<BoxCollider>();
		// Only the height changes; x and z keep their prefab values.
		c.size = new Vector3(c.size.x,totalLength,c.size.z);
		
		UIScrollableWindow w = scrollableWindow.GetComponent<UIScrollableWindow>();
		w.RefreshWindow();
		
		BoxCollider bc = scrollableWindow.GetComponent<BoxCollider>();
		
		// Windows camera
		// Get dimensions of UI camera
		GameObject uiCam = GameObject.FindWithTag("tk2dCameraUI");
		windowCamera = new GameObject("WindowCamera");
		windowCamera.AddComponent<Camera>();
		tk2dCamera window_cam = windowCamera.AddComponent<tk2dCamera>();
		tk2dCamera ui_cam = uiCam.GetComponent<tk2dCamera>();
		
		// Screen region
		Vector4 screenRegionWindowsCam = new Vector4(
				ui_cam.ScreenExtents.x,
				scrollableWindow.transform.position.y - bc.size.y*0.5f,
				ui_cam.ScreenExtents.width,
				bc.size.y);
		
		window_cam.InheritConfig = uiCam.GetComponent<tk2dCamera>();
		// Clearing only depth keeps the UI camera's image underneath. The mask limits drawing to
		// the "Window" layer, and the raised depth makes this camera render after the camera it
		// inherits from.
		window_cam.CameraSettings.clearFlags = CameraClearFlags.Depth;
		window_cam.CameraSettings.cullingMask = 1 << LayerMask.NameToLayer("Window");
		window_cam.CameraSettings.depth++;
		window_cam.viewportClippingEnabled = true;
		
		window_cam.viewportRegion = screenRegionWindowsCam;
		
		for(int j = 0; j < 2; j++)
		{
			// The header is centred half its height below the current position.
			startPos -= 0.5f*panelHeightHeader;
			
			GameObject goHeader = GameObject.Instantiate(ActiveBoostHeaderPrefab) as GameObject;
			goHeader.transform.parent = window.transform;
			goHeader.transform.localPosition = new Vector3(0,startPos,-1);
			
			tk2dTextMesh[] tmArr = goHeader.GetComponentsInChildren<tk2dTextMesh>(true);
			
			string ts = string.Empty;
			
			ts = (j == 0) ? "Permanent Boosts" : "Global Conflict Boosts";
			
			tmArr[0].text = ts.ToUpper();
			tmArr[0].Commit();
			
			// Moves the position to the centre of the first panel slot.
			startPos -= 0.5f*panelHeights + 0.5f*panelHeightHeader;
			
			int numPanels = 0;
			
			if(j == 0)
				numPanels = (int)PlayerData.PermaBoost.Count;
			else if(j == 1)
				numPanels = (int)PlayerData.GlobalConflictBoosts.Count;
			
			for(int i = 0; i < numPanels; i++)
			{
				// Of the six conflict entries, one food panel (i 0 to 2) and one metal panel (i 3
				// to 5) pass this filter, chosen by contribution level. For example, a food level
				// of 2 skips i 0 and i 2 and keeps i 1; a level of 1 or less keeps only i 0; a
				// level of 3 or more keeps only i 2.
				if(j == 1)
				{
					int foodLevel = pData.aGlobalContributionLevel[(int)ResourceType.Food];
					int metLevel = pData.aGlobalContributionLevel[(int)ResourceType.Metal];
					
					if(
						(	i == 0 && foodLevel > 1) ||
						(	i == 1 && foodLevel != 2) ||
						(	i == 2 && foodLevel < 3) ||
						(	i == 3 && metLevel > 1) ||
						(	i == 4 && metLevel != 2) ||
						(	i == 5 && metLevel < 3)
					)
					continue;
				}
				
				GameObject goBoostPanel = GameObject.Instantiate(ActiveBoostPanelPrefab) as GameObject;	// Panel
				goBoostPanel.transform.parent = window.transform;
			
				goBoostPanel.transform.localPosition = new Vector3(0,startPos,-1);
				activeBoostPanels.Add(goBoostPanel);
				
				// Panels take a one-based boost index, and the loop index j doubles as the
				// BoostTypes value.
				InitialisePanelChildren(i+1, goBoostPanel, (BoostTypes)j);
				
				startPos -= panelHeights;
			}
			
			// After the loop, startPos is one slot below the last panel's centre P. This step
			// leaves it at P minus half a panel and half a footer, so the footer sits directly
			// under the last panel.
			startPos -= 0.5f*panelHeights + 0.5f*panelHeightFooter - panelHeights;
			
			GameObject goFooter = GameObject.Instantiate(ActiveBoostFooterPrefab) as GameObject;
			goFooter.transform.parent = window.transform;
			
			goFooter.transform.localPosition = new Vector3(0,startPos,-1);
	
			
			// Leaves a headerHeight gap before the next section's header.
			startPos -= 0.5f*panelHeightFooter + headerHeight;
		}
	}
	
	/**
	 * Unload, no longer the active screen
	 */
	private void FinaliseElements()
	{
		foreach(GameObject go in activeBoostPanels)
		{
			if(go){
				FinalisePanelChildren(go);
				GameObject.Destroy(go);
			}
		}
		activeBoostPanels.Clear();
		activeBoostPanels.TrimExcess();
		
		Transform t = scrollableWindow.transform.GetChild(0);
		// Destroys every remaining child, headers and footers included. Unity defers Destroy to
		// the end of the frame, so childCount does not shrink during this loop.
		for (int i = 0; i < t.childCount; i++)
		{
			GameObject.Destroy( t.GetChild(i).gameObject );
		}
		
		// Windows camera
		GameObject.Destroy(windowCamera);
	}
	
	public override void Enable()
	{
		InitialiseElements();
	}
	
	public override void Disable()
	{
		FinaliseElements();
	}
	
	/// <summary>
	/// The member order must match the section loop index j: 0 for permanent, 1 for global
	/// conflict.
	/// </summary>
	enum BoostTypes
	{
		Permanant,
		GlobalConflict,
		Count
	}

	/// <summary>
	/// Provides details of a particular boost
	/// </summary>
	void InitialisePanelChildren(int boostIndex, GameObject boostPanel, BoostTypes boostType)
	{
		// boostIndex is one-based. For conflict boosts, bIndex becomes the position inside its
		// resource group: 1 to 3 is food, 4 to 6 is metal and 7 to 9 is ore. For example, 5 gives
		// Metal and bIndex 2.
		PlayerData pData = Singleton<GameSystems>.Instance.playerData;
		
		// Boost index
		int bIndex = boostIndex;
		
		string boostResources = "Food";
		
		if(boostType == BoostTypes.GlobalConflict)
		{
			if(boostIndex >= 1 && boostIndex < 4)
				boostResources = "Food";
			else if(boostIndex >= 4 && boostIndex < 7)
			{
				bIndex -= 3;
				boostResources = "Metal";
			}
			else if(boostIndex >= 7 && boostIndex < 10)
			{
				bIndex -= 6;
				boostResources = "Ore";
			}
		}
			
		
		bool iconEnable = false;
		
		// Decides whether the icon is shown in colour (active) or grey.
		if(boostType == BoostTypes.Permanant)
			iconEnable = pData.aBoosts[boostIndex-1];
		else if(boostType == BoostTypes.GlobalConflict)
		{
			ResourceType r;
		
			if(boostIndex < 4)
			{
				r = ResourceType.Food;
			}
			else if(boostIndex < 7)
			{
				r = ResourceType.Metal;
			}
			else
			{
				r = ResourceType.Ore;
			}
			
			// Outside the preparation phase, a food or metal boost is active only when its index
			// within the group equals the contribution level for that resource. The player's
			// allegiance must also match the side holding more of that resource; a tie counts as
			// Human.
			if(!Singleton<GameSystems>.Instance.isPreparationPhase)
			{
				if(r != ResourceType.Ore)
				{
					int gcLevel = pData.aGlobalContributionLevel[(int)r];
					
					int cIndex;
					if(r == ResourceType.Metal)
					{
						cIndex = boostIndex - 3;
					}
					else
					{
						cIndex = boostIndex;
					}
					
					if(cIndex == gcLevel)
					{
						Allegiance f = Allegiance.Human;
						if(r == ResourceType.Food)
						{
							if(pData.conflictData.alienFood > pData.conflictData.humanFood)
								f = Allegiance.Alien;
						}
						else if(r == ResourceType.Metal)
						{
							if(pData.conflictData.alienMetal > pData.conflictData.humanMetal)
								f = Allegiance.Alien;
						}
						
						
						iconEnable = pData.allegiance == f;
					}
				}
			}
			else
			{
				// During the preparation phase, only ore boosts can be active, and only if the
				// player's side won the previous conflict. For example, boostIndex 8 is active
				// when the level stored at index 3 is 2 or more.
				if(r == ResourceType.Ore)
				{
					if(pData.previousConflictVictor == pData.allegiance)
					{
						int gcLevel = pData.aGlobalContributionLevel[3];
						if(boostIndex-6 <= gcLevel)
							iconEnable = true;
					}
				}
			}
			
		}
		
		// Children
		for(int i = 0; i < boostPanel.transform.childCount; i++)
		{
			GameObject child = boostPanel.transform.GetChild(i).gameObject;
			
			switch(child.name)
			{
				case "BoostName":
				{
					tk2dTextMesh textName = child.GetComponent<tk2dTextMesh>();
					
					string name = string.Empty;
					
					if(boostType == BoostTypes.Permanant)
					{
						name = string.Format("SHOP_Boosts_{0}_Title",boostIndex);
					}
					else if(boostType == BoostTypes.GlobalConflict)
					{
						name = string.Format("GC_Boost_{0}_{1}_Name",boostResources,bIndex);
					}
					
					// Titles are upper-cased; descriptions below keep their localised casing.
					textName.text = LocalisationManager.Instance.GetString(name).ToUpper();
					textName.Commit();
					
					break;
				}
				case "BoostDesc":
				{
					tk2dTextMesh textName = child.GetComponent<tk2dTextMesh>();
					
					string name = string.Empty;
					
					if(boostType == BoostTypes.Permanant)
					{
						name = string.Format("SHOP_Boosts_{0}_Info",boostIndex);
					}
					else if(boostType == BoostTypes.GlobalConflict)
					{
						name = string.Format("GC_Boost_{0}_{1}_Desc",boostResources,bIndex);
					}
					
					textName.text = LocalisationManager.Instance.GetString(name);
					textName.Commit();
					
					break;
				}
				case "IconBackground":
				{
					GameObject iconHolder = child.transform.FindChild("BoostIcon").gameObject;
					
					string sprName = string.Empty;
					
					
					if(boostType == BoostTypes.Permanant)
						sprName = string.Format("UI_IconShopBoost_0{0}", boostIndex);
					else if(boostType == BoostTypes.GlobalConflict)
					{
						
						// All ore boosts share one icon.
						if(boostResources == "Ore")
							sprName = string.Format("UI_IconShop{0}_01",boostResources);
						else
							sprName = string.Format("UI_IconShop{0}_0{1}", boostResources, bIndex);
					}
					
					tk2dSprite s = iconHolder.GetComponent<tk2dSprite>();
					s.SetSprite(sprName);

                    // Materials are cached before a shader is switched on the icon background.
                    UIShader.CacheMaterials(child);
					
					if(iconEnable)
                        UIShader.Disable(child, "Torus/Monochrome");
					else
                        UIShader.Enable(child, "Torus/Monochrome");
					
					
					break;
				}
				case "PermanentBoostBuy":
				{
					tk2dUIItem b = child.GetComponent<tk2dUIItem>();
					// The buy button shows only for permanent boosts the player does not own.
					// Handlers are attached even when it is hidden, which is why
					// FinalisePanelChildren detaches them unconditionally.
					child.SetActive(boostType == BoostTypes.Permanant && !pData.aBoosts[boostIndex-1]);
					b.OnClick += bntBuy_onClick;
					b.OnUpUIItem += Item_OnUpUIItem;
					b.OnDownUIItem += Item_OnDownUIItem;
					
					break;
				}
				case "GlobalConflictBoostDonate":
				{
					tk2dUIItem b = child.GetComponent<tk2dUIItem>();
					child.SetActive(boostType == BoostTypes.GlobalConflict);
					b.OnClick += bntGCDonate_onClick;
					b.OnUpUIItem += Item_OnUpUIItem;
					b.OnDownUIItem += Item_OnDownUIItem;
					break;
				}
				default:
					break;
			}
		}
	}
	
	/**
	 * Additive unload for panel
	 */
	void FinalisePanelChildren(GameObject boostPanel)
	{
		for(int i = 0; i < boostPanel.transform.childCount; i++)
		{
			GameObject child = boostPanel.transform.GetChild(i).gameObject;
			
			switch(child.name)
			{
				// Mirrors the subscriptions made in InitialisePanelChildren.
				case "PermanentBoostBuy":
				{
					tk2dUIItem b = child.GetComponent<tk2dUIItem>();
					b.OnClick -= bntBuy_onClick;
					b.OnUpUIItem -= Item_OnUpUIItem;
					b.OnDownUIItem -= Item_OnDownUIItem;
					break;
				}
				case "GlobalConflictBoostDonate":
				{
					tk2dUIItem b = child.GetComponent<tk2dUIItem>();
					b.OnClick -= bntGCDonate_onClick;
					b.OnUpUIItem -= Item_OnUpUIItem;
					b.OnDownUIItem -= Item_OnDownUIItem;
					break;
				}
				default:
					break;
			}
		}
	}
	
	public void bntBuy_onClick()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		
		// Popping to the HUD first, then pushing both screens, leaves the boost shop on top of the
		// shop.
		StructureController.Instance.PopToHUD();
		StructureController.Instance.PushFullScreen("ScreenShop");
		StructureController.Instance.PushFullScreen("ScreenShopBoost");
	}
	
	public void bntGCDonate_onClick()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		
		StructureController.Instance.PopToHUD();
		StructureController.Instance.PushFullScreen("ScreenGlobalConflict");
		
		// WARN!
		if(!Singleton<GameSystems>.Instance.isPreparationPhase)
		{
			string msg = LocalisationManager.Instance.GetString("GC_Donate_Error_Msg");
			StructureController.Instance.PushErrorMessage(msg, false);
		}
	}
	
	void Item_OnDownUIItem(tk2dUIItem uiItem)
	{
		// A greyed item gets the brightened monochrome shader while pressed, so it stays grey.
		if(UIShader.IsActiveShader(uiItem.gameObject, "Torus/Monochrome"))
		{
			UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
		}
		else
		{
			UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
		}
	}
	
	void Item_OnUpUIItem(tk2dUIItem uiItem)
	{
		// Undoes whichever press effect Item_OnDownUIItem applied, returning a greyed item to
		// plain monochrome.
		if(UIShader.IsActiveShader(uiItem.gameObject, "Torus/BrightenMonochrome"))
		{
			UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
		}
		else
		{
			UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
		}
	}
}

/*
 * Builds a scrollable achievements screen from AchievementManager data and tears it down again.
 * Enable stacks header, panel and footer prefabs downward inside the first child of the scrollable
 * window, one panel per achievement in dictionary order. It also creates a clipped second camera
 * that draws only the "Window" layer over the window's area. Each panel's named children are
 * filled from the achievement definition and its progress record. Claiming a reward calls the
 * manager and then refreshes every panel by position in achievementPanels, so that list must stay
 * in the same order as the dictionary. Disable unhooks the buttons and destroys everything that
 * Enable created.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Overrides the StructureScreen Enable/Disable pair; content exists only between those two calls.
/// </summary>
public class ScreenAchievements : StructureScreen 
{
	/// <summary>
	/// btnExit may be left unassigned, because both event methods check it before touching its
	/// tk2dUIItem.
	/// </summary>
	public GameObject btnExit;
	/// <summary>
	/// Only deactivated in Enable; no handler is attached to it here.
	/// </summary>
	public GameObject btnGameCenter;
	public GameObject btnGooglePlay;
	
	/// <summary>
	/// The header and footer prefabs need "Top" and "Middle" children with tk2dSprite, and the
	/// panel prefab needs "PanelMiddle", because their scales drive the layout.
	/// </summary>
	public GameObject achievementHeaderPrefab;
	public GameObject achievementPanelPrefab;
	public GameObject achievementFooterPrefab;
	public GameObject claimRewardPrefab;
	
	/// <summary>
	/// Needs a BoxCollider and a UIScrollableWindow, and its first child must have a BoxCollider
	/// and receives all generated content.
	/// </summary>
	public GameObject scrollableWindow;
	/// <summary>
	/// Created in each InitialiseElements call and destroyed in FinaliseElements.
	/// </summary>
	private GameObject windowCamera;
	
	/// <summary>
	/// Index i holds the panel for the i-th achievement in dictionary enumeration order;
	/// RefreshAllPanels depends on that.
	/// </summary>
	private List<GameObject> achievementPanels;
	
	/// <summary>
	/// Computes the content height, sizes the scroll area, builds the clipping camera, then places
	/// the elements top to bottom in a single pass that moves scrollY downward.
	/// </summary>
	private void InitialiseElements()
	{
		AchievementManager achievementManager = AchievementManager.Instance;
		Dictionary<string, AchievementManager.Achievement> achievements = achievementManager.achievements;
		
		achievementPanels = new List<GameObject>();
		
		// Get max translation allowed in scroll window
		float panelMiddleHeight = achievementPanelPrefab.transform.FindChild("PanelMiddle").GetComponent<tk2dSprite>().scale.y / 64.0f * 32.0f;
		float headerMiddleHeight = achievementHeaderPrefab.transform.FindChild("Middle").GetComponent<tk2dSprite>().scale.y / 64.0f * 32.0f;
		headerMiddleHeight += achievementHeaderPrefab.transform.FindChild("Top").GetComponent<tk2dSprite>().scale.y / 64.0f * 32.0f;
		float footerMiddleHeight = achievementFooterPrefab.transform.FindChild("Middle").GetComponent<tk2dSprite>().scale.y / 64.0f * 32.0f;
		footerMiddleHeight += achievementFooterPrefab.transform.FindChild("Top").GetComponent<tk2dSprite>().scale.y / 64.0f * 32.0f;
		float claimRewardHeight = 64.0f;
		float endOffset = 96.0f;
		// Fixed at 7 groups of 6 panels. With header 100, footer 50, panel 120 and claim 64, this
		// gives 7*(100+50+720+64)+96 = 6634.
		float maxHeight = (7.0f) * (headerMiddleHeight + footerMiddleHeight + (6.0f * panelMiddleHeight + claimRewardHeight)) + endOffset;
		// Content is laid out around the window child's origin, so the top sits at half the
		// height; with the numbers above, scrollY starts at 3317-96 = 3221.
		float scrollY = 0.5f * maxHeight - endOffset;
		
		// Set the scrollable screen
		GameObject window = scrollableWindow.transform.GetChild(0).gameObject;
		// Only the height changes, so the collider covers the full stacked content while keeping
		// its width and depth.
		BoxCollider windowCollider = window.GetComponent("BoxCollider") as BoxCollider; 
		windowCollider.size = new Vector3(windowCollider.size.x, maxHeight, windowCollider.size.z);
		
		UIScrollableWindow UIScrollableWindow = scrollableWindow.GetComponent<UIScrollableWindow>();
		// Called after the collider resize so the scroll window works with the new height.
		UIScrollableWindow.RefreshWindow();
		
		// Create new camera
		BoxCollider scrollableWindowCollider = scrollableWindow.GetComponent("BoxCollider") as BoxCollider;
		// Requires an object tagged tk2dCameraUI; its camera supplies the screen extents and the
		// inherited config.
		GameObject cameraUI = GameObject.FindWithTag("tk2dCameraUI");
		windowCamera = new GameObject("WindowCamera");
		windowCamera.AddComponent<Camera>();
		tk2dCamera windowTk2dCamera = windowCamera.AddComponent<tk2dCamera>();
		tk2dCamera uiTk2dCamera = cameraUI.GetComponent<tk2dCamera>();
		
		// Spans the full UI width and exactly the vertical extent of the scrollable window's own
		// collider, starting at its bottom edge in world space.
		Vector4 viewportRegion = new Vector4( uiTk2dCamera.ScreenExtents.x, scrollableWindow.transform.position.y - scrollableWindowCollider.size.y * 0.5f, uiTk2dCamera.ScreenExtents.width, scrollableWindowCollider.size.y);
		
		// Setup new camera properties
		windowTk2dCamera.InheritConfig = cameraUI.GetComponent<tk2dCamera>();
		windowTk2dCamera.CameraSettings.clearFlags = CameraClearFlags.SolidColor;
		// Only objects on the "Window" layer are drawn by this camera, so generated content must
		// be on that layer to be clipped to the viewport.
		windowTk2dCamera.CameraSettings.cullingMask = 1 << LayerMask.NameToLayer("Window");
		// Raised by one from its initial value; in Unity, cameras with a higher depth render
		// later.
		windowTk2dCamera.CameraSettings.depth++;
		// Clipping limits drawing to viewportRegion, which hides panels that have scrolled outside
		// the window.
		windowTk2dCamera.viewportClippingEnabled = true;
		// A negative near plane keeps the content, placed at z = -1, inside the camera's range.
		windowTk2dCamera.CameraSettings.nearClipPlane = -10f;
		windowTk2dCamera.viewportRegion = viewportRegion;
		
		// panelCount cycles 0..5 within a group of six; headingCount picks the label of each new
		// group.
		int panelCount = 0;
		int headingCount = 0;
		foreach(KeyValuePair<string, AchievementManager.Achievement> item in achievements)
		{
			// A group gets a header on its first panel and a footer only on its sixth, so a final
			// group with fewer than six achievements has no footer.
			bool firstPanel = panelCount == 0 ? true : false;
			bool lastPanel = panelCount == 5 ? true : false;
			
			// Change current scroll position to account for heading height
			if(firstPanel)
			{
				// Moves from the group's top edge to the header centre; with header 100, the
				// header sits at 3171.
				scrollY -= 0.5f * headerMiddleHeight;
				
				GameObject achievementHeaderObject = Instantiate(achievementHeaderPrefab) as GameObject;
				achievementHeaderObject.transform.parent = window.transform;
				achievementHeaderObject.transform.localPosition = new Vector3(0.0f, scrollY, -1.0f);
				
				// The true argument includes inactive children; the first text mesh found receives
				// the label.
				tk2dTextMesh[] tk2dTextMeshes = achievementHeaderObject.GetComponentsInChildren<tk2dTextMesh>(true);
				string achievementText = string.Empty;
				// Any headingCount above 6 leaves the label empty.
				switch(headingCount)
				{
				case 0:
					achievementText = "Attacking";
					break;
				case 1:
					achievementText = "Defending";
					break;
				case 2:
					achievementText = "Resources";
					break;
				case 3:
					achievementText = "Upgrading";
					break;
				case 4:
					achievementText = "Units";
					break;
				case 5:
					achievementText = "Alien Ore";
					break;
				case 6:
					achievementText = "Miscellaneous";
					break;
				}
				tk2dTextMeshes[0].text = achievementText.ToUpper();
				tk2dTextMeshes[0].Commit();
				
				headingCount++;
				
				// Change current scroll position to account for middle panel height
				scrollY -= 0.5f * panelMiddleHeight + 0.5f * headerMiddleHeight;
			}
			
			GameObject achievementPanelObject = Instantiate(achievementPanelPrefab) as GameObject;
			achievementPanelObject.transform.parent = window.transform;
			achievementPanelObject.transform.localPosition = new Vector3(0.0f, scrollY, -1.0f);
			
			achievementPanels.Add(achievementPanelObject);
			
			// The panel is parented and positioned before its children are filled.
			InitialisePanelChildren(item,achievementPanelObject);
			
			// Instantiate footer if last panel in group
			if(lastPanel)
			{
				// Change current scroll position to account for middle panel height
				scrollY -= 0.5f * panelMiddleHeight + 0.5f * footerMiddleHeight;
				
				GameObject achievementFooterObject = Instantiate(achievementFooterPrefab) as GameObject;
				achievementFooterObject.transform.parent = window.transform;
				achievementFooterObject.transform.localPosition = new Vector3(0.0f, scrollY, -1.0f);
			}
			
			if(lastPanel)
			{
				// Change current scroll position to account for footer height and claim reward height
				scrollY -= 0.5f * footerMiddleHeight + claimRewardHeight;
			}
			else
			{
				// Change current scroll position to account for full panel height
				scrollY -= panelMiddleHeight;
			}
			
			// Wraps 5 back to 0, so the next achievement opens a new group with a header.
			panelCount = (panelCount + 1) % 6;
		}
	}
	
	/// <summary>
	/// Destroys the panels first, then every remaining child of the content object (headers and
	/// footers), then the camera.
	/// </summary>
	private void FinaliseElements()
	{
		// Destroy panels
		foreach(GameObject panel in achievementPanels)
		{
			// The Unity bool check skips entries already destroyed or missing.
			if(panel)
			{
				Destroy(panel);
			}
		}
		achievementPanels.Clear();
		achievementPanels.TrimExcess();
		
		// Destroy remaining window children
		Transform window = scrollableWindow.transform.GetChild(0);
		// Unity's Destroy is deferred to the end of the frame, so childCount stays the same while
		// this loop runs and every child is reached.
		for(int i = 0; i < window.childCount; i++)
		{
			Destroy(window.GetChild(i).gameObject);
		}
		
		// Destroy the custom camera
		Destroy(windowCamera);
	}
	
	/// <summary>
	/// Called after InitialiseElements in Enable; the Google Play button is wired to
	/// BtnGameCenter_OnClick.
	/// </summary>
	private void InitialiseEvents()
	{
		if(btnExit) {
			btnExit.GetComponent<tk2dUIItem>().OnClick += BtnExit_OnClick;
		}
		btnGooglePlay.GetComponent<tk2dUIItem>().OnClick += BtnGameCenter_OnClick;
	}
	
	/// <summary>
	/// Must remove exactly what InitialiseEvents added, or handlers would pile up with each Enable.
	/// </summary>
	private void FinaliseEvents()
	{
		if(btnExit) {
			btnExit.GetComponent<tk2dUIItem>().OnClick -= BtnExit_OnClick;
		}
		btnGooglePlay.GetComponent<tk2dUIItem>().OnClick -= BtnGameCenter_OnClick;
	}
	
	/// <summary>
	/// Shows the Google Play button with its sprite and hides the Game Center one, then builds
	/// content before hooking events.
	/// </summary>
	public override void Enable()
	{
		// Set platform sprite
		tk2dSprite tk2dSprite = btnGooglePlay.GetComponent<tk2dSprite>();
		tk2dSprite.SetSprite("UI_Icon_GooglePlay_01");
		btnGameCenter.SetActive(false);
		btnGooglePlay.SetActive(true);
		
		InitialiseElements();
		InitialiseEvents();
	}
	
	/// <summary>
	/// Unhooks the buttons before the content is destroyed; claim button handlers go away with
	/// their panels.
	/// </summary>
	public override void Disable()
	{
		FinaliseEvents();
		FinaliseElements();
	}
	
	private void BtnExit_OnClick()
	{
		// Leaves this full screen through the controller's screen stack.
		StructureController.Instance.PopFullScreen();
		
		// Play sound
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
	}
	
	private void BtnGameCenter_OnClick()
	{
		// Play sound
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
		
		GameCenterManager.Instance.ShowAchievementUI();
	}
	
	/// <summary>
	/// The button's GameObject name was set to the achievement key when it was activated, so the
	/// name here identifies the reward to claim.
	/// </summary>
	private void ClaimRewardButton_OnClickUIItem(tk2dUIItem uiItem)
	{
		// Claim the achievement reward
		AchievementManager.Instance.ClaimReward(uiItem.gameObject.name);
		
		// Refresh panels to take changes into effect
		RefreshAllPanels();
		
		// Update logbook alerts to reflect new achievement status
		GameObject logbook = StructureController.Instance.GetScreen(ScreenLogbook.screenName);
		// The logbook screen may not exist; alerts are updated only when it is found.
		if(logbook != null)
		{
			ScreenLogbook screenLogbook = logbook.GetComponentInChildren<ScreenLogbook>();
			screenLogbook.UpdateAlerts();
		}
		
		// Play sound
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click, Vector3.zero);
	}
	
	/// <summary>
	/// Press feedback: a monochrome button gets the monochrome-brighten shader, and any other
	/// button gets plain brighten.
	/// </summary>
	private void Item_OnDownUIItem(tk2dUIItem uiItem)
	{
		if(UIShader.IsActiveShader(uiItem.gameObject,"Torus/Monochrome"))
		{
			UIShader.Enable(uiItem.gameObject,"Torus/BrightenMonochrome");
		}
		else
		{
			UIShader.Enable(uiItem.gameObject,"Torus/Brighten");
		}
	}
	
	/// <summary>
	/// Release reverses OnDown: it returns to monochrome, or else drops the brighten shader.
	/// </summary>
	private void Item_OnUpUIItem(tk2dUIItem uiItem)
	{
		if(UIShader.IsActiveShader(uiItem.gameObject,"Torus/BrightenMonochrome"))
		{
			UIShader.Enable(uiItem.gameObject,"Torus/Monochrome");
		}
		else
		{
			UIShader.Disable(uiItem.gameObject,"Torus/Brighten");
		}
	}
	
	/// <summary>
	/// Sets up one panel by matching the panel's direct children by name. rewarded counts the
	/// claimed stages (0 to 3) and defaults to 0 when the key has no progress record.
	/// </summary>
	private void InitialisePanelChildren(KeyValuePair<string, AchievementManager.Achievement> achievement, GameObject achievementPanel)
	{
		AchievementManager achievementManager = AchievementManager.Instance;
		Dictionary<string, AchievementManager.AchievementProgress> achievementsProgress = achievementManager.achievementProgress;
		
		for(int index = 0;index < achievementPanel.transform.childCount; index++)
		{
			GameObject childObject = achievementPanel.transform.GetChild(index).gameObject;

			switch(childObject.name)
			{
			case "AchievementName":
			{
				tk2dTextMesh tk2dTextMesh = childObject.GetComponent<tk2dTextMesh>();
				// Inserts "_" before the key's last character and appends "_Title", so "Raid3"
				// becomes "Raid_3_Title"; an empty key would make Insert throw.
				string localisationKey = achievement.Key.Insert(achievement.Key.Length - 1,"_");
				localisationKey = localisationKey.Insert(localisationKey.Length,"_Title");
				tk2dTextMesh.text = LocalisationManager.Instance.GetString(localisationKey).ToUpper();
				tk2dTextMesh.Commit();
				break;
			}
			case "AchievementDesc":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					rewarded = achievementsProgress[achievement.Key].rewarded;
				}
				tk2dTextMesh tk2dTextMesh = childObject.GetComponent<tk2dTextMesh>();
				if(rewarded < 3)
				{
					string localisationKey = achievement.Key.Insert(achievement.Key.Length - 1,"_");
					// The description shows the next unclaimed stage, so rewarded 1 gives the
					// suffix "_Desc_2".
					localisationKey = localisationKey.Insert(localisationKey.Length,string.Format("_Desc_{0}",rewarded+1));
					tk2dTextMesh.text = LocalisationManager.Instance.GetString(localisationKey);
				}
				else
				{
					tk2dTextMesh.text = LocalisationManager.Instance.GetString("AchievementCompleted");
				}
				tk2dTextMesh.Commit();
				break;
			}
			case "Ribbon1":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					rewarded = achievementsProgress[achievement.Key].rewarded;
				}
				tk2dSprite tk2dSprite = childObject.GetComponent<tk2dSprite>();
				// Ribbon n is lit with full alpha once at least n stages are rewarded, and is
				// otherwise the second sprite at half alpha.
				tk2dSprite.color = rewarded > 0 ? Color.white : new Color(1.0f,1.0f,1.0f,0.5f);
				tk2dSprite.spriteId = rewarded > 0 ? tk2dSprite.GetSpriteIdByName("UI_AchiveRibbon_01") : tk2dSprite.GetSpriteIdByName("UI_AchiveRibbon_02");
				break;
			}
			case "Ribbon2":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					rewarded = achievementsProgress[achievement.Key].rewarded;
				}
				tk2dSprite tk2dSprite = childObject.GetComponent<tk2dSprite>();
				tk2dSprite.color = rewarded > 1 ? Color.white : new Color(1.0f,1.0f,1.0f,0.5f);
				tk2dSprite.spriteId = rewarded > 1 ? tk2dSprite.GetSpriteIdByName("UI_AchiveRibbon_01") : tk2dSprite.GetSpriteIdByName("UI_AchiveRibbon_02");
				break;
			}
			case "Ribbon3":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					rewarded = achievementsProgress[achievement.Key].rewarded;
				}
				tk2dSprite tk2dSprite = childObject.GetComponent<tk2dSprite>();
				tk2dSprite.color = rewarded > 2 ? Color.white : new Color(1.0f,1.0f,1.0f,0.5f);
				tk2dSprite.spriteId = rewarded > 2 ? tk2dSprite.GetSpriteIdByName("UI_AchiveRibbon_01") : tk2dSprite.GetSpriteIdByName("UI_AchiveRibbon_02");
				break;
			}
			case "AchievementRewardAmount":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					rewarded = achievementsProgress[achievement.Key].rewarded;
				}
				tk2dTextMesh tk2dTextMesh = childObject.GetComponent<tk2dTextMesh>();
				if(rewarded < 3)
				{
					childObject.SetActive(true);
					// Shows the reward of the next stage with thousands separators, so 1500
					// becomes "1,500x"; it is hidden once all three stages are claimed.
					tk2dTextMesh.text = string.Format("{0:#,0}x", achievement.Value.reward[rewarded]);
					tk2dTextMesh.Commit();
				}
				else
				{
					childObject.SetActive(false);
				}
				break;
			}
			case "AchievementProgress":
			{
				int progress = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					progress = achievementsProgress[achievement.Key].progress;
				}
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					rewarded = achievementsProgress[achievement.Key].rewarded;
				}
				
				// percentage stays 1 once all three stages are claimed, which hides the progress
				// text.
				float percentage = 1.0f;
				int total = 0;
				if(rewarded < 3)
				{
					total = achievement.Value.total[rewarded];
					percentage = Mathf.Clamp((float)progress / (float)total,0.0f,1.0f);
				}
				
				// Hidden when progress reaches the stage total: 250/200 clamps to 1 and hides,
				// while 150/200 gives 0.75 and shows "150 / 200".
				if(percentage == 1.0f)
				{
					childObject.SetActive(false);
				}
				else
				{
					childObject.SetActive(true);
					tk2dTextMesh tk2dTextMesh = childObject.GetComponent<tk2dTextMesh>();
					tk2dTextMesh.text = string.Format("{0:#,0} / {1:#,0}",progress,total);
					tk2dTextMesh.Commit();
				}
				break;
			}
			case "ProgressBarHighlight":
			{
				int progress = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					progress = achievementsProgress[achievement.Key].progress;
				}
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					rewarded = achievementsProgress[achievement.Key].rewarded;
				}
				
				float percentage = 1.0f;
				int total = 0;
				if(rewarded < 3)
				{
					total = achievement.Value.total[rewarded];
					percentage = Mathf.Clamp((float)progress / (float)total,0.0f,1.0f);
				}
				
				if(percentage == 1.0f)
				{
					childObject.SetActive(false);
				}
				else
				{
					childObject.SetActive(true);
					tk2dClippedSprite tk2dClippedSprite = childObject.GetComponent<tk2dClippedSprite>();
					// The clip rect's width is the fraction shown, so 0.75 shows the left three
					// quarters of the highlight.
					tk2dClippedSprite.ClipRect = new Rect(0.0f,0.0f,percentage,1.0f);
				}
				break;
			}
			case "ProgressBar":
			{
				int progress = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					progress = achievementsProgress[achievement.Key].progress;
				}
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					rewarded = achievementsProgress[achievement.Key].rewarded;
				}
				
				float percentage = 1.0f;
				int total = 0;
				if(rewarded < 3)
				{
					total = achievement.Value.total[rewarded];
					percentage = Mathf.Clamp((float)progress / (float)total,0.0f,1.0f);
				}
				
				// The bar background follows the same rule as its highlight and text, so all three
				// hide together.
				if(percentage == 1.0f)
				{
					childObject.SetActive(false);
				}
				else
				{
					childObject.SetActive(true);
				}
				break;
			}
			case "ClaimRewardButton":
			{
				// Renaming the button to the achievement key lets the click handler read the key,
				// and lets RefreshPanel find the button later. Materials are cached first so
				// UIShader can swap shaders on press.
				if(AchievementManager.Instance.IsCompleteAndUnrewarded(achievement.Key))
				{
					childObject.SetActive(true);
					UIShader.CacheMaterials(childObject);
					childObject.name = achievement.Key;
					tk2dUIItem uiItem = childObject.GetComponent<tk2dUIItem>();
					uiItem.OnClickUIItem += ClaimRewardButton_OnClickUIItem;
					uiItem.OnUpUIItem += Item_OnUpUIItem;
					uiItem.OnDownUIItem += Item_OnDownUIItem;
				}
				else 
				{
					childObject.SetActive(false);
				}
				break;
			}
			case "AlienOreIcon":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					rewarded = achievementsProgress[achievement.Key].rewarded;
				}
				// At three claimed stages the reward visuals are only deactivated; nothing in this
				// method activates them again.
				if(rewarded == 3)
				{
					childObject.SetActive(false);
				}
				break;
			}
			case "AchievementReward":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					rewarded = achievementsProgress[achievement.Key].rewarded;
				}
				if(rewarded == 3)
				{
					childObject.SetActive(false);
				}
				break;
			}
			case "RewardAlphaBox":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(achievement.Key))
				{
					rewarded = achievementsProgress[achievement.Key].rewarded;
				}
				if(rewarded == 3)
				{
					childObject.SetActive(false);
				}
				break;
			}
			}
		}
	}
	
	/// <summary>
	/// Pairs each dictionary entry with achievementPanels by position, which relies on the
	/// dictionary enumerating in the same order as in InitialiseElements.
	/// </summary>
	private void RefreshAllPanels()
	{
		AchievementManager achievementManager = AchievementManager.Instance;
		Dictionary<string, AchievementManager.Achievement> achievements = achievementManager.achievements;
		
		int count = 0;
		foreach(KeyValuePair<string, AchievementManager.Achievement> item in achievements)
		{
			RefreshPanel(item.Key,achievementPanels[count]);
			count++;
		}
	}
	
	/// <summary>
	/// Refreshes a panel for a new stage, much like InitialisePanelChildren but without the title.
	/// It also resets a claim button whose reward was just taken.
	/// </summary>
	private void RefreshPanel(string key, GameObject achievementPanel)
	{
		AchievementManager achievementManager = AchievementManager.Instance;
		Dictionary<string, AchievementManager.Achievement> achievements = achievementManager.achievements;
		Dictionary<string, AchievementManager.AchievementProgress> achievementsProgress = achievementManager.achievementProgress;
		
		for(int index = 0;index < achievementPanel.transform.childCount; index++)
		{
			GameObject childObject = achievementPanel.transform.GetChild(index).gameObject;

			// A button still named after the key that is no longer claimable loses its handlers
			// and gets its original name back. The switch below then handles it as
			// "ClaimRewardButton". A button that is still claimable keeps its name, matches no
			// case and keeps its handlers.
			if(childObject.name == key && !AchievementManager.Instance.IsCompleteAndUnrewarded(key))
			{
				tk2dUIItem uiItem = childObject.GetComponent<tk2dUIItem>();
				uiItem.OnClickUIItem -= ClaimRewardButton_OnClickUIItem;
				uiItem.OnUpUIItem -= Item_OnUpUIItem;
				uiItem.OnDownUIItem -= Item_OnDownUIItem;
				childObject.SetActive(false);
				childObject.name = "ClaimRewardButton";
			}
			
			switch(childObject.name)
			{
			case "AchievementDesc":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					rewarded = achievementsProgress[key].rewarded;
				}
				tk2dTextMesh tk2dTextMesh = childObject.GetComponent<tk2dTextMesh>();
				if(rewarded < 3)
				{
					string localisationKey = key.Insert(key.Length - 1,"_");
					localisationKey = localisationKey.Insert(localisationKey.Length,string.Format("_Desc_{0}",rewarded+1));
					tk2dTextMesh.text = LocalisationManager.Instance.GetString(localisationKey);
				}
				else
				{
					tk2dTextMesh.text = LocalisationManager.Instance.GetString("AchievementCompleted");
				}
				tk2dTextMesh.Commit();
				break;
			}
			case "Ribbon1":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					rewarded = achievementsProgress[key].rewarded;
				}
				tk2dSprite tk2dSprite = childObject.GetComponent<tk2dSprite>();
				tk2dSprite.color = rewarded > 0 ? Color.white : new Color(1.0f,1.0f,1.0f,0.5f);
				tk2dSprite.spriteId = rewarded > 0 ? tk2dSprite.GetSpriteIdByName("UI_AchiveRibbon_01") : tk2dSprite.GetSpriteIdByName("UI_AchiveRibbon_02");
				break;
			}
			case "Ribbon2":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					rewarded = achievementsProgress[key].rewarded;
				}
				tk2dSprite tk2dSprite = childObject.GetComponent<tk2dSprite>();
				tk2dSprite.color = rewarded > 1 ? Color.white : new Color(1.0f,1.0f,1.0f,0.5f);
				tk2dSprite.spriteId = rewarded > 1 ? tk2dSprite.GetSpriteIdByName("UI_AchiveRibbon_01") : tk2dSprite.GetSpriteIdByName("UI_AchiveRibbon_02");
				break;
			}
			case "Ribbon3":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					rewarded = achievementsProgress[key].rewarded;
				}
				tk2dSprite tk2dSprite = childObject.GetComponent<tk2dSprite>();
				tk2dSprite.color = rewarded > 2 ? Color.white : new Color(1.0f,1.0f,1.0f,0.5f);
				tk2dSprite.spriteId = rewarded > 2 ? tk2dSprite.GetSpriteIdByName("UI_AchiveRibbon_01") : tk2dSprite.GetSpriteIdByName("UI_AchiveRibbon_02");
				break;
			}
			case "AchievementRewardAmount":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					rewarded = achievementsProgress[key].rewarded;
				}
				tk2dTextMesh tk2dTextMesh = childObject.GetComponent<tk2dTextMesh>();
				if(rewarded < 3)
				{
					childObject.SetActive(true);
					// Uses the definition from the manager's dictionary by key, since only the key
					// is passed in.
					tk2dTextMesh.text = string.Format("{0:#,0}x", achievements[key].reward[rewarded]);
					tk2dTextMesh.Commit();
				}
				else
				{
					childObject.SetActive(false);
				}
				break;
			}
			case "AchievementProgress":
			{
				int progress = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					progress = achievementsProgress[key].progress;
				}
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					rewarded = achievementsProgress[key].rewarded;
				}
				
				float percentage = 1.0f;
				int total = 0;
				if(rewarded < 3)
				{
					total = achievements[key].total[rewarded];
					percentage = Mathf.Clamp((float)progress / (float)total,0.0f,1.0f);
				}
				
				if(percentage == 1.0f)
				{
					childObject.SetActive(false);
				}
				else
				{
					childObject.SetActive(true);
					tk2dTextMesh tk2dTextMesh = childObject.GetComponent<tk2dTextMesh>();
					tk2dTextMesh.text = string.Format("{0:#,0} / {1:#,0}",progress,total);
					tk2dTextMesh.Commit();
				}
				break;
			}
			case "ProgressBarHighlight":
			{
				int progress = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					progress = achievementsProgress[key].progress;
				}
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					rewarded = achievementsProgress[key].rewarded;
				}
				
				float percentage = 1.0f;
				int total = 0;
				if(rewarded < 3)
				{
					total = achievements[key].total[rewarded];
					percentage = Mathf.Clamp((float)progress / (float)total,0.0f,1.0f);
				}
				
				if(percentage == 1.0f)
				{
					childObject.SetActive(false);
				}
				else
				{
					childObject.SetActive(true);
					tk2dClippedSprite tk2dClippedSprite = childObject.GetComponent<tk2dClippedSprite>();
					tk2dClippedSprite.ClipRect = new Rect(0.0f,0.0f,percentage,1.0f);
				}
				break;
			}
			case "ProgressBar":
			{
				int progress = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					progress = achievementsProgress[key].progress;
				}
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					rewarded = achievementsProgress[key].rewarded;
				}
				
				float percentage = 1.0f;
				int total = 0;
				if(rewarded < 3)
				{
					total = achievements[key].total[rewarded];
					percentage = Mathf.Clamp((float)progress / (float)total,0.0f,1.0f);
				}
				
				if(percentage == 1.0f)
				{
					childObject.SetActive(false);
				}
				else
				{
					childObject.SetActive(true);
				}
				break;
			}
			case "ClaimRewardButton":
			{
				// Re-arms a reset button when the next stage is already complete, using the same
				// rename-and-hook steps as at creation.
				if(AchievementManager.Instance.IsCompleteAndUnrewarded(key))
				{
					childObject.SetActive(true);
					childObject.name = key;
					tk2dUIItem uiItem = childObject.GetComponent<tk2dUIItem>();
					uiItem.OnClickUIItem += ClaimRewardButton_OnClickUIItem;
					uiItem.OnUpUIItem += Item_OnUpUIItem;
					uiItem.OnDownUIItem += Item_OnDownUIItem;
				}
				else 
				{
					childObject.SetActive(false);
				}
				break;
			}
			case "AlienOreIcon":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					rewarded = achievementsProgress[key].rewarded;
				}
				// As at creation, these reward visuals are only hidden once all three stages are
				// claimed.
				if(rewarded == 3)
				{
					childObject.SetActive(false);
				}
				break;
			}
			case "AchievementReward":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					rewarded = achievementsProgress[key].rewarded;
				}
				if(rewarded == 3)
				{
					childObject.SetActive(false);
				}
				break;
			}
			case "RewardAlphaBox":
			{
				int rewarded = 0;
				if(achievementsProgress.ContainsKey(key))
				{
					rewarded = achievementsProgress[key].rewarded;
				}
				if(rewarded == 3)
				{
					childObject.SetActive(false);
				}
				break;
			}
			}
		}
	}
}

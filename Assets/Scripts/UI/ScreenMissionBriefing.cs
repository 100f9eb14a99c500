/*
 * Shows the briefing for the player's current single-player mission over one or two pages. Its
 * title and page texts come from localisation keys built from the player's allegiance and mission
 * index. Enable counts the pages, draws page 1 and hooks the button handlers, and Disable unhooks
 * the same handlers. The next and previous buttons keep currentPage within 1..pageCount and redraw
 * through InitialisePage. Back returns to the single-player map, play starts attack mode, and each
 * button is brightened while it is held down.
 */
using UnityEngine;
using FallingSkies;

[System.Serializable]
public class ScreenMissionBriefing : StructureScreen
{
	public static string screenName = "ScreenMissionBriefing";
	
	public GameObject playButton;
	public GameObject backButton;
	public GameObject textBriefingTitle;
	public GameObject textBriefing1stPage;
	public GameObject textBriefingFullPage;
	public GameObject nextPageButton;
	public GameObject previousPageButton;
	public GameObject alienSilhouette;
	public GameObject HumanSilhouette;
	
	/// <summary>
	/// Number of briefing pages found for this mission (1 or 2). currentPage stays between 1 and
	/// this value.
	/// </summary>
	private int pageCount;
	private int currentPage;
	
	override public void Enable()
	{
		InitialiseElements();
		InitialiseEvents();
	}
	
	override public void Disable()
	{
		FinaliseEvents();
	}
	
	void Start ()
	{
	
	}
	
	void InitialiseElements()
	{
		PlayerData playerData = GameSystems.Instance.playerData;
		int missionIndex = playerData.singlePlayerMissionIndex;
		currentPage = 1;
		pageCount = 1;
		
		// Walks down from the highest page to page 2. The first key with real text sets pageCount,
		// and if none has text the briefing stays at one page. Example: allegiance Human, mission
		// 3 checks "sp_mission_human_03_page02".
		const int kMaxPageCount = 2;
		for (int page = kMaxPageCount; page > 1; --page) {
			string name = string.Format("sp_mission_{0}_{1:D2}_page{2:D2}", playerData.allegiance.ToString(), missionIndex, page).ToLower ();
			string localised = LocalisationManager.Instance.GetString(name);
			// A lookup that returns the key itself or an empty string counts as a page that does
			// not exist.
			if(!name.Equals(localised) && !localised.Equals(string.Empty))
			{
				pageCount = page;
				break;
			}
		}
		
		if(textBriefingTitle)
		{
			string name = string.Format("sp_mission_{0}_{1:D2}_header",playerData.allegiance.ToString(), missionIndex);
			tk2dTextMesh label = textBriefingTitle.GetComponent<tk2dTextMesh>();
			label.text = LocalisationManager.Instance.GetString(name);
			label.Commit();
		}
		
		InitialisePage(currentPage);
	}
	
	void InitialisePage(int pageNumber)
	{
		// Page 1 uses its own text object, shown together with the title. Every later page uses
		// the full-page object, and the title is hidden.
		GameObject TextBriefingPage = (pageNumber == 1) ? textBriefing1stPage : textBriefingFullPage;
		PlayerData playerData = GameSystems.Instance.playerData;
		
		if(TextBriefingPage)
		{
			int missionIndex = playerData.singlePlayerMissionIndex;
			string name = string.Format("sp_mission_{0}_{1:D2}_page{2:D2}", playerData.allegiance.ToString(), missionIndex, currentPage);
			tk2dTextMesh label = TextBriefingPage.GetComponent<tk2dTextMesh>();
			label.text = LocalisationManager.Instance.GetString(name);
			label.Commit();
		}
		if(nextPageButton)
		{
			// Next is shown only while more pages remain. With pageCount 1 it is hidden on page 1,
			// and previous is hidden as well.
			nextPageButton.SetActive(pageNumber < pageCount);
		}
		if(previousPageButton)
		{
			previousPageButton.SetActive(pageNumber > 1);
		}
		if(pageNumber == 1)
		{
			textBriefing1stPage.SetActive(true);
			textBriefingTitle.SetActive(true);
			textBriefingFullPage.SetActive(false);
		} else {
			textBriefing1stPage.SetActive(false);
			textBriefingTitle.SetActive(false);
			textBriefingFullPage.SetActive(true);
		}
		
		// A silhouette appears only on page 2, and only the one that matches the player's
		// allegiance.
		if(HumanSilhouette)
		{
			HumanSilhouette.SetActive(pageNumber == 2 && playerData.allegiance == FallingSkies.Constants.Allegiance.Human);
		}
		if(alienSilhouette)
		{
			alienSilhouette.SetActive(pageNumber == 2 && playerData.allegiance == FallingSkies.Constants.Allegiance.Alien);
		}
	}
	
	/// <summary>
	/// Each handler added here is removed in FinaliseEvents under the same null checks. Pairing
	/// Enable with Disable therefore keeps handlers from piling up on the buttons.
	/// </summary>
	void InitialiseEvents()
	{
		tk2dUIItem item;

		if (playButton)
		{
			item = playButton.GetComponent<tk2dUIItem>();
			item.OnClick += BtnAttack_OnClick;
			item.OnUpUIItem += Item_OnUpUIItem;
			item.OnDownUIItem += Item_OnDownUIItem;
		}
		if (backButton)
		{
			item = backButton.GetComponent<tk2dUIItem>();
			item.OnClick += BtnExit_OnClick;
			item.OnUpUIItem += Item_OnUpUIItem;
			item.OnDownUIItem += Item_OnDownUIItem;
		}
		if (nextPageButton)
		{
			item = nextPageButton.GetComponent<tk2dUIItem>();
			item.OnClick += BtnNextPage_OnClick;
			item.OnUpUIItem += Item_OnUpUIItem;
			item.OnDownUIItem += Item_OnDownUIItem;
		}
		if (previousPageButton)
		{
			item = previousPageButton.GetComponent<tk2dUIItem>();
			item.OnClick += BtnPreviousPage_OnClick;
			item.OnUpUIItem += Item_OnUpUIItem;
			item.OnDownUIItem += Item_OnDownUIItem;
		}
	}
	
	void FinaliseEvents()
	{
		tk2dUIItem item;
		
		if (playButton)
		{
			item = playButton.GetComponent<tk2dUIItem>();
			item.OnClick -= BtnAttack_OnClick;
			item.OnUpUIItem -= Item_OnUpUIItem;
			item.OnDownUIItem -= Item_OnDownUIItem;
		}
		if (backButton)
		{
			item = backButton.GetComponent<tk2dUIItem>();
			item.OnClick -= BtnExit_OnClick;
			item.OnUpUIItem -= Item_OnUpUIItem;
			item.OnDownUIItem -= Item_OnDownUIItem;
		}
		if (nextPageButton)
		{
			item = nextPageButton.GetComponent<tk2dUIItem>();
			item.OnClick -= BtnNextPage_OnClick;
			item.OnUpUIItem -= Item_OnUpUIItem;
			item.OnDownUIItem -= Item_OnDownUIItem;
		}
		if (previousPageButton)
		{
			item = previousPageButton.GetComponent<tk2dUIItem>();
			item.OnClick -= BtnPreviousPage_OnClick;
			item.OnUpUIItem -= Item_OnUpUIItem;
			item.OnDownUIItem -= Item_OnDownUIItem;
		}
	}

	void BtnNextPage_OnClick()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
		// The bounds checks keep a stray click from moving past the last page or before page 1.
		// The page is redrawn either way.
		if(currentPage < pageCount)
			currentPage++;
		InitialisePage(currentPage);
	}
	
	void BtnPreviousPage_OnClick()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
		if(currentPage > 1)
			currentPage--;
		InitialisePage(currentPage);
	}

	void BtnExit_OnClick()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
		
		// Pops this full screen first, then pushes the map, so the map replaces the briefing
		// instead of stacking on top of it.
		StructureController.Instance.PopFullScreen();
		StructureController.Instance.PushFullScreen("ScreenSinglePlayerMap");
	}
	
	void BtnAttack_OnClick()
	{
		AudioManager.Instance.PlayOnceOff(AudioManager.Sounds.Click);
		
		// The mission index is passed to attack mode negated. For example, index 4 is sent as -4.
		int missionNumber = -GameSystems.Instance.playerData.singlePlayerMissionIndex;
		GameSystems.Instance.TransitionToAttackMode(missionNumber, false, 0, true);
	}

	void Item_OnUpUIItem(tk2dUIItem uiItem)
	{
        UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
    }

	void Item_OnDownUIItem(tk2dUIItem uiItem)
	{
        UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
	}
}

/*
 * Shows the player's battle log as a scrolling list. Enable starts a Web query through a coroutine
 * on GameSystems. Update polls until web.queryReady, then parses the reply into BattleLogData
 * records and builds a header plus one panel per record under uiScrollableContent. A separate tk2d
 * camera clips the list to the scroll window's area. Disable destroys that camera and the panels.
 * The replay buttons on the first four rows switch into attack mode for that record.
 */
using System.Collections.Generic;
using UnityEngine;
using Json = SimpleJSON;

/// <span class="code-summary">
/// Battle log screen, lists all battles involved with
/// This is used to show the victories, and defeats
/// </span>
public class ScreenBattleLog : StructureScreen
{
	public GameObject uiScrollableContent;
	public GameObject battleLogHeaderPrefab;
	public GameObject battleLogPanelPrefab;
	
	public class BattleLogData
	{
		/// <summary>
		/// Fifteen ints per record. CreateChildren reads index 0 as the replay id, 3 as prestige
		/// (negated), 4 as a time in seconds, 7 as metal stolen and 8 as food stolen.
		/// </summary>
		public int[] data;
		public string	opponentName;
		
		public BattleLogData()
		{
			// The length matches the fixed 15-value loop in GrabAttackData.
			data = new int[15];
		}
	}
	
	public enum BattleLogState
	{
		Querying,
		Ready
	}
	
	/// <summary>
	/// Update does work only while this is Querying.
	/// </summary>
	BattleLogState battleLogState = BattleLogState.Ready;
	
	List<BattleLogData> attackData;
	List<BattleLogData> defenseData;
	Web web;
	string text;
	
	GameObject windowCamera;
	
	List<GameObject> panels;
	
	public void QueryReplays()
	{
		battleLogState = BattleLogState.Querying;
		
		web = new Web();
		Singleton<GameSystems>.Instance.StartCoroutine(web.AttackLog());
		
	}
	
	void GrabAttackData()
	{
		defenseData = new List<BattleLogData>();
		
		// Each element is an array holding 15 ints followed by the opponent name at index 15.
		Json.JSONArray jArr = web.json["value"][1].AsArray;
		for(int i = 0; i < jArr.Count; i++)
		{
			BattleLogData dat = new BattleLogData();
			Json.JSONArray arr = jArr[i].AsArray;
			
			int j = 0;
			for(; j < 15; j++)
			{
				dat.data[j] = arr[j].AsInt;
			}
			
			// After the loop j is 15, so the name is taken from the element right after the ints.
			dat.opponentName = arr[j].ToString();
			
			defenseData.Add(dat);
		}
	}
	
	void CreateChildren()
	{
		int t = 0;
		float pos;
		
		// For example, 3 records give 3*122+150 = 516, so sPos below is 258-270 = -12.
		float uiScrollContentHeight = defenseData.Count * 122 + 150; // Or use inbuilt size from game object.
		
		float sPos = 0.5f * uiScrollContentHeight - 270;
		
		BoxCollider c = uiScrollableContent.GetComponent<BoxCollider>();
		c.size = new Vector3(c.size.x,uiScrollContentHeight,c.size.z);
		
		// Scroll window collider.
		GameObject go = uiScrollableContent.transform.parent.gameObject;
		UIScrollableWindow w = go.GetComponent<UIScrollableWindow>();
		// The window is refreshed after the content collider has been resized, so it picks up the
		// new height.
		w.RefreshWindow();
		
		BoxCollider bc = go.GetComponent<BoxCollider>();
		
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
				go.transform.position.y - bc.size.y*0.5f,
				ui_cam.ScreenExtents.width,
				bc.size.y);
		
		// The extra camera copies the UI camera's setup but draws only the Window layer. It clears
		// depth only and is raised one depth step. It is clipped to the full UI width and the
		// vertical span of the window's collider.
		window_cam.InheritConfig = uiCam.GetComponent<tk2dCamera>();
		window_cam.CameraSettings.clearFlags = CameraClearFlags.Depth;
		window_cam.CameraSettings.cullingMask = 1 << LayerMask.NameToLayer("Window");
		window_cam.CameraSettings.depth++;
		window_cam.viewportClippingEnabled = true;
		window_cam.CameraSettings.nearClipPlane = -10;
		
		window_cam.viewportRegion = screenRegionWindowsCam;
		
		panels = new List<GameObject>();
		
		GameObject goHeader = GameObject.Instantiate(battleLogHeaderPrefab) as GameObject;
		
		// t is still 0 here, so the header sits 175 above the first row.
		pos = sPos + t*-120 + 175;
		goHeader.transform.parent = uiScrollableContent.transform;
		goHeader.transform.position = new Vector3(goHeader.transform.position.x, goHeader.transform.position.y + pos, goHeader.transform.position.z);
		// The computed world coordinates are copied into local space, relative to the content.
		goHeader.transform.localPosition = goHeader.transform.position;	// No z-difference.
		
		panels.Add(goHeader);
		
		foreach(BattleLogData dat in defenseData)
		{
			GameObject battlePanel = GameObject.Instantiate(battleLogPanelPrefab) as GameObject;
			// Rows step 120 units downward, while the content height grows 122 per record.
			pos = sPos + t*-120;
			
			battlePanel.transform.parent = uiScrollableContent.transform;
			battlePanel.transform.position = new Vector3(battlePanel.transform.position.x, battlePanel.transform.position.y + pos, battlePanel.transform.position.z);
			battlePanel.transform.localPosition = battlePanel.transform.position;	// No z-difference.
			
			// The panel name stores the record id, which BtnReplay_OnClickUIItem parses back.
			battlePanel.name = dat.data[0].ToString();
			
			panels.Add(battlePanel);
			
			for(int u = 0; u < battlePanel.transform.childCount; u++)
			{
				GameObject child = battlePanel.transform.GetChild(u).gameObject;
				
				switch(child.name)
				{
					case "FoodStolenText":
					{
						tk2dTextMesh textMesh = child.GetComponent<tk2dTextMesh>();
						textMesh.text = string.Format("{0:#,0}", dat.data[8]);
						textMesh.Commit();
						
						break;
					}
					case "MetalStolenText":
					{
						tk2dTextMesh textMesh = child.GetComponent<tk2dTextMesh>();
						textMesh.text = string.Format("{0:#,0}", dat.data[7]);
						textMesh.Commit();
						
						break;
					}
					case "Prestige":
					{
						tk2dTextMesh textMesh = child.GetComponent<tk2dTextMesh>();
						textMesh.text = string.Format("{0:#,0}", -dat.data[3]);
						textMesh.Commit();
						
						break;
					}
					case "Time":
					{
						// Elapsed seconds between now and the battle time in data[4].
						int timeElapse = Singleton<GameSystems>.Instance.GetCurrentTime() - dat.data[4];
						tk2dTextMesh textMesh = child.GetComponent<tk2dTextMesh>();
						textMesh.text = Singleton<GameSystems>.Instance.FormatTimeStringFromSeconds(timeElapse, false) + " ago";
						textMesh.Commit();
						
						break;
					}
					case "ReplayButton":
					{
						// Only rows 0 to 3 get an active replay button wired to the click handler.
						if(t < 4)
						{
							child.SetActive(true);
							
							tk2dUIItem itemButton = child.GetComponent<tk2dUIItem>();
							itemButton.OnClickUIItem += BtnReplay_OnClickUIItem;
						}
						else
						{
							child.SetActive(false);
						}
						
						break;
					}
					default:
						break;
				}
			}
			
			t++;
		}
	}
	
	public override void Enable()
	{
		QueryReplays();
		
		InitialiseEvents();
	}
	
	public override void Disable()
	{
		FinaliseEvents();
		
		if(windowCamera != null)
		{
			GameObject.Destroy(windowCamera);
			windowCamera = null;
		}
		
		if(panels != null)
		{
			foreach(GameObject go in panels)
			{
				GameObject.Destroy(go);
			}
			panels.Clear();
			panels.TrimExcess();
			
			panels = null;
		}
		
		// Clearing web stops a still-pending query from building panels after the screen closes.
		web = null;
	}
	
	public void Update()
	{
		switch(battleLogState)
		{
			case BattleLogState.Querying:
				// Parsing and layout run once, on the first frame the reply is ready.
				if(web != null && web.queryReady)
				{
					GrabAttackData();
					CreateChildren();
					
					battleLogState = BattleLogState.Ready;
				}
				break;
			case BattleLogState.Ready:
				break;
		}	
	}
	
	void InitialiseEvents()
	{
	}
	
	void FinaliseEvents()
	{

	}
	
	void BtnReplay_OnClickUIItem(tk2dUIItem uiItem)
	{
		// The button is a direct child of the panel, so its parent's name is the record id.
		GameObject battlePanel = uiItem.transform.parent.gameObject;
		Singleton<GameSystems>.Instance.TransitionToAttackMode(int.Parse(battlePanel.name), true, 0, false);
		StructureController.Instance.PopToHUD();
	}
}

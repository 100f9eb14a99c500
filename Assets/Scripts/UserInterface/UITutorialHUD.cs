/*
 * Tutorial overlay screen that shows a localised instruction line, opens tutorial dialog boxes
 * through StructureController, and places up to two arrow pointers. Start finds the text mesh and
 * the arrow objects by name, then hides both arrows and the message; bStartCalled records that
 * Start has run. An arrow can be parented to any object and raised above its sprite. The primary
 * arrow can instead track a Building, and Update then recomputes its position each frame from grid
 * coordinates through the main camera into tk2d UI camera space. HidePointer reparents arrows back
 * under this object and clears the tracked building.
 */
using FallingSkies;
using UnityEngine;


public class UITutorialHUD : StructureScreen
{
	private tk2dTextMesh tutorialText;
	/// <summary>
	/// Sized by ETutorialArrow.Count (two) and indexed by that enum. The elements are structs, so
	/// Start writes their fields in place.
	/// </summary>
	public TutorialArrow[] tutorialArrows = new TutorialArrow[(int)ETutorialArrow.Count];
	private bool bStartCalled = false;
	private Building pointerBuilding = null;
    
    public enum ETutorialArrow
    {
		Primary = 0,
        Secondary = 1,
        Count
    }
    
    public struct TutorialArrow
    {
        public GameObject goRoot;
        public tk2dSprite tutorialArrow;
    }


	// Use this for initialization
	void Start () 
	{
		bStartCalled = true;
		// Takes the first tk2dTextMesh returned from this object and its children.
		tutorialText = base.GetComponentsInChildren<tk2dTextMesh> ()[0];
		
        // Scans the GameObjects that FindObjectsOfType returns, and the arrows must carry these
        // exact names. If several objects share a name, the last one found wins, and the arrow
        // sprite is the first tk2dSprite under it.
        foreach(Object gameObject in FindObjectsOfType(typeof(GameObject)))
        {
            if(gameObject.name == "TutorialArrowPrimary")
            {
                tutorialArrows[(int)ETutorialArrow.Primary].goRoot = (GameObject)gameObject;
                tutorialArrows[(int)ETutorialArrow.Primary].tutorialArrow = ((GameObject)gameObject).GetComponentsInChildren<tk2dSprite> ()[0];
            }
            else if (gameObject.name == "TutorialArrowSecondary") 
            {
                tutorialArrows[(int)ETutorialArrow.Secondary].goRoot = (GameObject)gameObject;
                tutorialArrows[(int)ETutorialArrow.Secondary].tutorialArrow = ((GameObject)gameObject).GetComponentsInChildren<tk2dSprite> ()[0];
            }
        }
		

		// Passing Count hides both arrows.
		HidePointer (ETutorialArrow.Count);
		HideTutorialMessage ();
	}
	// Update is called once per frame
	void Update () 
	{
		// Only the primary arrow tracks a building, and only while its renderer is enabled.
		if(IsPointerVisible(ETutorialArrow.Primary) && pointerBuilding != null)
		{
			UpdatePointer();
		}
	}
	
	/// <summary>
	/// Both overrides of StructureScreen do nothing here.
	/// </summary>
	public override void Enable()
	{
	}
	
	public override void Disable()
	{
	}
	
	/// <summary>
	/// Reports only whether Start has run.
	/// </summary>
	public bool IsEnabled()
	{
		return bStartCalled;
	}

	/// <summary>
	/// Pushes the dialog screen and then reads the current screen, so the pushed screen must be
	/// current right away. The title key is fixed.
	/// </summary>
	public void ShowTutorialDialog(string stringId)
	{
		StructureController.Instance.PushFullScreen (ScreenDialogBox.screenName);
		ScreenDialogBox screenDialogBox = StructureController.Instance.GetCurrentScreen ().GetComponent<ScreenDialogBox> ();
		screenDialogBox.SetTitleText ("ScreenDialogBoxTitle_Tutorial");
		screenDialogBox.SetMessageText (stringId);
	}

	public bool IsDisplayingTutorialDialog()
	{
		if (StructureController.Instance.IsScreenActive (ScreenDialogBox.screenName))
						return true;
		return false;
	}

	public void ShowTutorialMessage(string stringId)
	{
		tutorialText.text = LocalisationManager.Instance.GetString (stringId);
		tutorialText.Commit ();
	}

	public void HideTutorialMessage()
	{
		tutorialText.text = "";
		tutorialText.Commit ();
	}

    /// <summary>
    /// Showing the primary arrow this way stops it from tracking a building. The raise is half the
    /// target sprite's height scaled by lossyScale, plus three quarters of the arrow's half-height,
    /// each truncated to int. For example, extents 40 at scale 0.5 gives 20, and an arrow extent of
    /// 30 adds 22, for a total of 42. A target without a tk2dBaseSprite gets the arrow at its own
    /// position.
    /// </summary>
    public void ShowPointer( GameObject goToPointAt, ETutorialArrow eArrow = ETutorialArrow.Primary)
	{
        if (eArrow == ETutorialArrow.Primary)
            pointerBuilding = null;

		int x = 0;
		int y = 0;
		
		Vector3 scale = goToPointAt.transform.lossyScale;
		
		// Determine the vertical offset according to the object height
		tk2dBaseSprite sprite = goToPointAt.GetComponent<tk2dBaseSprite>();
		if(sprite)
		{
		   y = (int)(sprite.GetBounds().extents.y * scale.y);
		   y += (int)(tutorialArrows[(int)eArrow].tutorialArrow.GetBounds().extents.y * 0.75f);
		}

		tutorialArrows [(int)eArrow].goRoot.SetActive (true);
		tutorialArrows [(int)eArrow].goRoot.transform.parent = goToPointAt.transform;
		// The inverse of the target's scale cancels the parent scale, so the arrow keeps its own
		// size.
		tutorialArrows [(int)eArrow].goRoot.transform.localScale = new Vector3( 1.0f / scale.x, 1.0f / scale.y, 1.0f / scale.z);
		
		Vector3 position = goToPointAt.transform.position;
		position.x = position.x + x;
		position.y = position.y + y;
		position.z = goToPointAt.transform.position.z;

		tutorialArrows [(int)eArrow].goRoot.transform.localPosition = Vector3.zero;
		tutorialArrows [(int)eArrow].goRoot.transform.position = position;
        tutorialArrows[(int)eArrow].tutorialArrow.GetComponent<Renderer>().enabled = true;
	}

	/// <summary>
	/// Parents the primary arrow to this HUD and places it at once; after that, Update keeps it on
	/// the building.
	/// </summary>
	public void ShowPointer(Building building)
	{
		tutorialArrows[(int)ETutorialArrow.Primary].goRoot.SetActive (true);
		tutorialArrows[(int)ETutorialArrow.Primary].goRoot.transform.parent = this.transform;
		tutorialArrows[(int)ETutorialArrow.Primary].goRoot.transform.localPosition = Vector3.zero;

		pointerBuilding = building;
		UpdatePointer ();

		tutorialArrows[(int)ETutorialArrow.Primary].tutorialArrow.GetComponent<Renderer>().enabled = true;
	}
	
	public void UpdatePointer()
	{
		if (pointerBuilding != null) 
		{
			Building building = pointerBuilding.GetComponent<Building>();
			// Uses the grid cell at the building's location plus its size on both axes, which is
			// its far corner. It then pulls back 0.25 on each Cartesian axis before converting to
			// isometric.
			Vector3 cartPosition = Singleton<GridManager>.Instance.GridCoordToCartesian( building.Location.gx + (int)building.size, building.Location.gy + (int)building.size );
			cartPosition.x -= 0.25f;
			cartPosition.y -= 0.25f;
			Vector3 position = Singleton<GridManager>.Instance.CartesianToIsometric(cartPosition );
			Vector3 screenPosition = Camera.main.WorldToScreenPoint( position );

			GameObject cameraObject = GameObject.FindWithTag("tk2dCameraUI");
			tk2dCamera camera = cameraObject.GetComponent<tk2dCamera>();
			// Maps pixel coordinates into the UI camera's extents. For example, x 480 of a
			// 960-pixel screen, with extents width 2 and xMin -1, becomes 0. Depth is fixed at
			// 110.
			screenPosition.x = screenPosition.x/Screen.width*camera.ScreenExtents.width + camera.ScreenExtents.xMin;
			screenPosition.y = screenPosition.y/Screen.height*camera.ScreenExtents.height + camera.ScreenExtents.yMin;
			screenPosition.z = 110.0f;
			
			tutorialArrows[(int)ETutorialArrow.Primary].goRoot.transform.position = screenPosition;
			tutorialArrows[(int)ETutorialArrow.Primary].goRoot.transform.localScale = new Vector3( 1.0f, 1.0f, 1.0f);
		}
	}

    /// <summary>
    /// The default Count hides both arrows. Hiding the primary arrow also clears the tracked
    /// building.
    /// </summary>
    public void HidePointer( ETutorialArrow eArrow = ETutorialArrow.Count)
	{
        if(eArrow == ETutorialArrow.Primary || eArrow == ETutorialArrow.Count)
        {
		    tutorialArrows[(int)ETutorialArrow.Primary].tutorialArrow.GetComponent<Renderer>().enabled = false;
		    tutorialArrows[(int)ETutorialArrow.Primary].goRoot.transform.parent = this.transform;
		    tutorialArrows[(int)ETutorialArrow.Primary].goRoot.SetActive(false);
		    pointerBuilding = null;
        }
        
        if(eArrow == ETutorialArrow.Secondary || eArrow == ETutorialArrow.Count)
        {
            tutorialArrows[(int)ETutorialArrow.Secondary].tutorialArrow.GetComponent<Renderer>().enabled = false;
		    tutorialArrows[(int)ETutorialArrow.Secondary].goRoot.transform.parent = this.transform;
		    tutorialArrows[(int)ETutorialArrow.Secondary].goRoot.SetActive(false);
        }
	}
	
	/// <summary>
	/// Visibility means only that the arrow's renderer is enabled.
	/// </summary>
	public bool IsPointerVisible( ETutorialArrow eArrow)
	{
        bool bVisible = true;
		return tutorialArrows[(int)eArrow].tutorialArrow.GetComponent<Renderer>().enabled == bVisible;
	}
}

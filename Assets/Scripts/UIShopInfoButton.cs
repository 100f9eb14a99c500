/*
 * Turns a press and release on this object's tk2dUIItem into a tap callback, ignoring presses
 * where the pointer moves more than 5 pixels, as in a drag. Enable hooks the item's events and
 * stores the callback, and Disable unhooks them. A press records its start position, Update flags
 * any larger move, and the release fires the callback only if nothing was flagged.
 */
using UnityEngine;

public class UIShopInfoButton : MonoBehaviour
{
    public delegate void InfoButtonClicked();

    private InfoButtonClicked infoButtonClickedDelegate;

    private Vector3 onDownPosition;
    /// <summary>
    /// Once set during a press it stays set; only the next press clears it.
    /// </summary>
    private bool movedCursor;

    public void Enable( InfoButtonClicked infoButtonClicked )
    {
        // Start monitoring the button input
        InitialiseEvents();
        this.infoButtonClickedDelegate = infoButtonClicked;
    }

    public void Update()
    {
        // If the cursor moves form mouse down to mouse up, do not open the screen
        if( !movedCursor && Vector3.Distance(Input.mousePosition, this.onDownPosition) > 5 )// 5 PIXELS is arbitrary
        {
            movedCursor = true;
        }
    }    

    public void Disable()
    {        
        FinaliseEvents();
    }
    
    private void InitialiseEvents()
    {
        tk2dUIItem uiItem = this.GetComponent<tk2dUIItem>();
        uiItem.OnDown += InfoButtonOnDown;
        uiItem.OnRelease += InfoButtonOnRelease;
    }
    
    private void FinaliseEvents()
    {
        tk2dUIItem uiItem = this.GetComponent<tk2dUIItem>();
        uiItem.OnDown -= InfoButtonOnDown;
        uiItem.OnRelease -= InfoButtonOnRelease;
    }

    private void InfoButtonOnDown()
    {
        this.onDownPosition = Input.mousePosition;
        this.movedCursor = false;
    }

    private void InfoButtonOnRelease()
    {
        // Example: pressed at (100,100) and released at (103,104), which is exactly 5 pixels away
        // and not more, so the callback still fires.
        if( !movedCursor )
        {
            this.ShowInfo();
        }
    }

    private void ShowInfo()
    {
        // Null when Enable was never called or was given null.
        if( this.infoButtonClickedDelegate != null )
        {
            this.infoButtonClickedDelegate();
        }
    }
}

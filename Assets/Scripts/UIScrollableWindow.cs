/*
 * Turns its first child into drag-scrollable content inside the area of this object's BoxCollider.
 * Presses and releases arrive through the tk2dUIItem events, and Update moves the content while it
 * is held. After release the content glides on the average of the last ten drag velocities and
 * slows down over time. Update also clamps the content so it cannot pull away from the window
 * edges. RefreshWindow must run before Update, because it fetches the content, the camera and both
 * rectangles, and sets scrollMask.
 */
using System.Collections;
using System.Collections.Generic;
using FallingSkies;
using UnityEngine;
using FallingSkies.Constants;

public class UIScrollableWindow : MonoBehaviour
{
    public enum HoriontalAlign
    {
        Left,
        Center,
        Right
    };
    public enum VerticalAlign
    {
        Top,
        Middle,
        Bottom
    };

    public bool resizeToScreenWidth;
    public UIScrollableWindow.HoriontalAlign horizontalAlign;
    public UIScrollableWindow.VerticalAlign verticalAlign;

    /// <summary>
    /// This is a per-axis multiplier on movement: 1 lets that axis scroll and 0 locks it.
    /// </summary>
    public Vector2 scrollMask { get; set; }

    /// <summary>
    /// Holds up to the ten most recent per-frame drag velocities, which are averaged on release.
    /// </summary>
    private Queue<Vector2> previousVelocities;

    private GameObject content;
    private Vector2 previousMousePosition;
    private bool isPreviousMousePositionValid;
    private bool isCurrentlyPressed;
    private Vector2 dragVelocity;
    private Vector2 releaseVelocity;
    private tk2dCamera tk2dCameraScript;
    private tk2dUIItem tk2dUIItemScript;
    /// <summary>
    /// Both rects are centred on the origin and sized from the BoxColliders. Adding the transform
    /// positions gives their edges in world space.
    /// </summary>
    private Rect windowRect;
    private Rect contentRect;

    void Start()
    {
        tk2dUIItemScript = GetComponent<tk2dUIItem>();
        tk2dUIItemScript.OnDown += UIScrollableWindow_OnDown;
        tk2dUIItemScript.OnRelease += UIScrollableWindow_OnRelease;

        previousVelocities = new Queue<Vector2>();

        // Start hooks into this after the screens have been created
        RefreshWindow();
    }

    //Called every time the scene gets enabled
    void OnEnable()
    {
        RefreshWindow();
    }

    void Update()
    {
        if(isCurrentlyPressed)
        {
            // Maps the pointer from pixels to camera units centred on the screen. The left edge
            // gives -1 before scaling, so x runs from minus to plus half the screen width.
            Vector2 mousePosition = new Vector2(
                (Input.mousePosition.x / Screen.width * 2 - 1) * (0.5f * tk2dCameraScript.ScreenExtents.width),
                (Input.mousePosition.y / Screen.height * 2 - 1) * (0.5f * tk2dCameraScript.ScreenExtents.height));

            // On the first frame after a press, the previous position comes from OnDown. Velocity
            // is measured in units per second.
            if(isPreviousMousePositionValid)
            {
                dragVelocity = mousePosition - previousMousePosition;
                dragVelocity /= Time.deltaTime;
            }
            previousMousePosition = mousePosition;
            isPreviousMousePositionValid = true;

            // Drops the oldest sample once ten are held, keeping a sliding window for the release
            // average.
            if(previousVelocities.Count == 10)
            {
                previousVelocities.Dequeue();
            }
            previousVelocities.Enqueue(dragVelocity);

            content.transform.position += new Vector3(dragVelocity.x * Time.deltaTime * scrollMask.x, dragVelocity.y * Time.deltaTime * scrollMask.y, 0);
        }
        else if(releaseVelocity.magnitude > 0)
        {
            // Decays by 0.92 per sixtieth of a second whatever the frame rate. At 30 fps one frame
            // multiplies the speed by 0.92 squared, about 0.846.
            releaseVelocity *= Mathf.Pow(0.92f, 60 * Time.deltaTime);
            content.transform.position += new Vector3(releaseVelocity.x * Time.deltaTime * scrollMask.x, releaseVelocity.y * Time.deltaTime * scrollMask.y, 0);

            // Snaps to zero so the glide branch stops running once movement is negligible.
            if(releaseVelocity.magnitude < 0.01)
            {
                releaseVelocity = Vector2.zero;
            }
        }

        // X axis constraints
        if(contentRect.width > windowRect.width)
        {
            // Clamping applies only when the content is wider than the window. The content's left
            // edge may not move right of the window's left edge, nor its right edge left of the
            // window's right edge. Hitting either limit zeroes both x velocities, so the glide
            // stops.
            if(contentRect.xMin + content.transform.position.x > windowRect.xMin + transform.position.x)
            {
                dragVelocity = new Vector2(0, dragVelocity.y);
                releaseVelocity = new Vector2(0, releaseVelocity.y);
                content.transform.position = new Vector3(windowRect.xMin + transform.position.x - contentRect.xMin, content.transform.position.y, content.transform.position.z);
            }
            else if(contentRect.xMax + content.transform.position.x < windowRect.xMax + transform.position.x)
            {
                dragVelocity = new Vector2(0, dragVelocity.y);
                releaseVelocity = new Vector2(0, releaseVelocity.y);
                content.transform.position = new Vector3(windowRect.xMax + transform.position.x - contentRect.xMax, content.transform.position.y, content.transform.position.z);
            }
        }

        // Y axis constraints
        if(contentRect.height > windowRect.height)
        {
            // Applies the same rule vertically, for content taller than the window.
            if(contentRect.yMin + content.transform.position.y > windowRect.yMin + transform.position.y)
            {
                dragVelocity = new Vector2(dragVelocity.x, 0);
                releaseVelocity = new Vector2(releaseVelocity.x, 0);
                content.transform.position = new Vector3(content.transform.position.x, windowRect.yMin + transform.position.y - contentRect.yMin, content.transform.position.z);
            }
            else if(contentRect.yMax + content.transform.position.y < windowRect.yMax + transform.position.y)
            {
                dragVelocity = new Vector2(dragVelocity.x, 0);
                releaseVelocity = new Vector2(releaseVelocity.x, 0);
                content.transform.position = new Vector3(content.transform.position.x, windowRect.yMax + transform.position.y - contentRect.yMax, content.transform.position.z);
            }
        }
    }

    void UIScrollableWindow_OnDown()
    {
        Vector2 mousePosition = new Vector2(
            (Input.mousePosition.x / Screen.width * 2 - 1) * (0.5f * tk2dCameraScript.ScreenExtents.width),
            (Input.mousePosition.y / Screen.height * 2 - 1) * (0.5f * tk2dCameraScript.ScreenExtents.height));

        previousMousePosition = mousePosition;
        // Starting a new drag discards samples from the previous one, so the release average
        // covers only this drag.
        previousVelocities.Clear();
        previousVelocities.TrimExcess();

        isPreviousMousePositionValid = true;
        isCurrentlyPressed = true;
    }

    void UIScrollableWindow_OnRelease()
    {
        releaseVelocity = Vector2.zero;
        // Averages the stored samples; for example, samples of 100 and 300 units per second give a
        // glide speed of 200.
        foreach(Vector2 v2 in previousVelocities)
        {
            releaseVelocity += v2;
        }
        releaseVelocity /= previousVelocities.Count;

        isCurrentlyPressed = false;
        isPreviousMousePositionValid = false;
    }

    public void RefreshWindow()
    {
        // The content is the first child, and its BoxCollider supplies the content size.
        content = transform.GetChild(0).gameObject;

        // The UI camera is found by tag, so a GameObject tagged tk2dCameraUI must exist.
        GameObject go = GameObject.FindWithTag("tk2dCameraUI");
        tk2dCameraScript = go.GetComponent<tk2dCamera>();

        BoxCollider collider = GetComponent<BoxCollider>();
        // Stretches only the collider's width to the screen width, keeping its height and depth.
        if(resizeToScreenWidth)
        {
            collider.size = new Vector3(tk2dCameraScript.ScreenExtents.width, collider.size.y, collider.size.z);
        }
        Vector3 windowSize = collider.size;
        collider = content.GetComponent<BoxCollider>();
        Vector3 contentSize = collider.size;

        contentRect = new Rect(-0.5f * contentSize.x, -0.5f * contentSize.y, contentSize.x, contentSize.y);
        windowRect = new Rect(-0.5f * windowSize.x, -0.5f * windowSize.y, windowSize.x, windowSize.y);

        switch(horizontalAlign)
        {
            case HoriontalAlign.Left:
                // Moves the content so its left edge meets the window's left edge. For example,
                // with a window of width 10 at x 0 and content of width 20 at x 0, the shift is -5
                // - (-10) = 5, placing the content at x 5.
                Vector3 setLeftVec = new Vector3(windowRect.xMin + transform.position.x - (contentRect.xMin + content.transform.position.x), 0, 0);
                content.transform.position += setLeftVec;
                break;
            case HoriontalAlign.Center:
                // Centring puts the content's centre on the window's x position.
                content.transform.position = new Vector3(transform.position.x, content.transform.position.y, content.transform.position.z);
                break;
            case HoriontalAlign.Right:
                // Puts the content's right edge on the window's right edge.
                Vector3 moveRightVec = new Vector3(windowRect.xMax + transform.position.x - (contentRect.xMax + content.transform.position.x), 0,0);
                content.transform.position += moveRightVec;
                break;    
        }

        switch(verticalAlign)
        {
            case VerticalAlign.Top:
                // Vertical alignment mirrors the horizontal cases, matching top edges, centres or
                // bottom edges.
                Vector3 setTopVec = new Vector3(0, windowRect.yMax + transform.position.y - (contentRect.yMax + content.transform.position.y), 0);
                content.transform.position += setTopVec;
                break;
            case VerticalAlign.Middle:
                content.transform.position = new Vector3(content.transform.position.x, transform.position.y, content.transform.position.z);
                break;
            case VerticalAlign.Bottom:
                Vector3 setBottomVec = new Vector3(0, windowRect.yMin + transform.position.y - (contentRect.yMin + content.transform.position.y), 0);
                content.transform.position += setBottomVec;
                break;
        }

        // An axis is enabled only when the content is strictly larger than the window along it.
        // Content that is equal or smaller is locked in place on that axis.
        Vector2 newScrollMask = Vector2.zero;
        if(contentRect.width > windowRect.width)
        {
            newScrollMask.x = 1;
        }
        if(contentRect.height > windowRect.height)
        {
            newScrollMask.y = 1;
        }
        scrollMask = newScrollMask;
    }

    public void CenterOnItem(string itemName)
    {
        // Set the alignment to center
        horizontalAlign = UIScrollableWindow.HoriontalAlign.Center;

        // Realign the window
        RefreshWindow();

        // Find the item GameObject
        GameObject scrollContent = transform.GetChild(0).gameObject;
        GameObject item = null;
        // Takes the first direct child of the content whose name matches exactly.
        for(int i = 0; i < scrollContent.transform.childCount; i++)
        {
            if(scrollContent.transform.GetChild(i).name == itemName)
            {
                item = scrollContent.transform.GetChild(i).gameObject;
                break;
            }
        }

        // If we found the item, center on it
        if(item != null)
        {
            // Setting the content's local x to minus the item's local x puts the item on the
            // window's local origin. If nothing matched, the content stays centred from
            // RefreshWindow.
            Vector3 pos = scrollContent.transform.localPosition;
            pos.x = -1 * item.transform.localPosition.x;
            scrollContent.transform.localPosition = pos;
        }
    }
}

using UnityEngine;
using FallingSkies.Constants;

// The base/battle camera (drives Camera.main): a one-finger drag pans, two fingers pinch-zoom, only while the screen
// button holds the game in CameraMovement input mode; the view stays over the grid.
public class CameraTopDown : Singleton<CameraTopDown>
{
	public float panThreshold = 12f;  // screen pixels a touch must travel before it pans instead of tapping
	public float zoomMin = 0.5f;
	public float zoomMax = 2f;

	// the current touch is a camera drag, not a tap (BattleManager does not deploy on it)
	public bool allowPanning { get; private set; }

	bool tracking;
	Vector2 touchStart;
	Vector2 touchLast;
	float pinchLast;
	float zoom = 1f;
	float orthographicSizeAtZoom1;

	// drop the touch being followed (UI mode took over)
	public void Reset()
	{
		allowPanning = false;
		tracking = false;
		pinchLast = 0f;
	}

	public void UpdateInput()
	{
		Camera cam = Camera.main;
		if (cam == null || Input.touchCount == 0 || Singleton<GameSystems>.Instance.inputMode != InputMode.CameraMovement)
		{
			Reset();
			return;
		}
		Touch[] touches = Input.touches;
		if (touches.Length >= 2)
		{
			allowPanning = true;
			tracking = false;
			float dist = (touches[0].position - touches[1].position).magnitude;
			if (pinchLast > 0f && dist > 0f) SetZoom(cam, zoom * dist / pinchLast);
			pinchLast = dist;
			return;
		}
		pinchLast = 0f;
		Touch touch = touches[0];
		if (!tracking || touch.phase == TouchPhase.Began)
		{
			tracking = true;
			allowPanning = false;
			touchStart = touchLast = touch.position;
			return;
		}
		if ((touch.position - touchStart).sqrMagnitude > panThreshold * panThreshold) allowPanning = true;
		if (allowPanning) MoveTo(cam, cam.transform.position + cam.ScreenToWorldPoint(touchLast) - cam.ScreenToWorldPoint(touch.position));
		touchLast = touch.position;
	}

	public void FocusOnGridCoord(GridManager.GridCoord gridCoord)
	{
		Camera cam = Camera.main;
		if (cam == null) return;
		GridManager grid = Singleton<GridManager>.Instance;
		Vector3 iso = grid.CartesianToIsometric(grid.GridCoordToCartesian(gridCoord));
		iso.z = cam.transform.position.z;
		MoveTo(cam, iso);
	}

	void SetZoom(Camera cam, float z)
	{
		if (orthographicSizeAtZoom1 <= 0f) orthographicSizeAtZoom1 = cam.orthographicSize * zoom;
		zoom = Mathf.Clamp(z, zoomMin, zoomMax);
		tk2dCamera tk2dCam = cam.GetComponent<tk2dCamera>();
		if (tk2dCam != null) tk2dCam.ZoomFactor = zoom;
		cam.orthographicSize = orthographicSizeAtZoom1 / zoom;
	}

	// keep the camera centre inside the grid's isometric extent
	void MoveTo(Camera cam, Vector3 p)
	{
		GridManager grid = Singleton<GridManager>.Instance;
		float w = grid.gridWidth * grid.gridCellSize, h = grid.gridHeight * grid.gridCellSize;
		Vector3 left = grid.CartesianToIsometric(new Vector3(0f, h, 0f)), right = grid.CartesianToIsometric(new Vector3(w, 0f, 0f));
		Vector3 bottom = grid.CartesianToIsometric(Vector3.zero), top = grid.CartesianToIsometric(new Vector3(w, h, 0f));
		p.x = Mathf.Clamp(p.x, left.x, right.x);
		p.y = Mathf.Clamp(p.y, bottom.y, top.y);
		cam.transform.position = p;
	}
}

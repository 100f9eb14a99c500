/*
 * Builds a one-cell-wide ring around all non-debris buildings on the grid, shows it as tile
 * sprites, and fades it in and out. CalculateSafeZone fills safeZoneCells with a tile code for
 * each grid cell index, chosen from which neighbouring cells are occupied. ShowSafeZone then
 * replaces any earlier sprites with one prefab per recognised code, tints them and starts the
 * fade, so it shows only what the last CalculateSafeZone produced. Update drives a timer-based
 * state machine (FadeIn, Display, FadeOut, Idle) that sets sprite alpha each frame, using the
 * battle or build routine chosen by a flag captured in ShowSafeZone.
 */
using System.Collections.Generic;
using UnityEngine;

// This class displays the safe zone ring, prior to combat starting.

public class SafeZoneManager : MonoBehaviour {

	// Singleton instance
	public static SafeZoneManager Instance { get; private set; }

	/// <summary>
	/// Set from outside this class. Only UpdateSafeZoneBattle reads it, to leave the Display state
	/// once its timer has run out, and nothing here clears it.
	/// </summary>
	public bool hasUnitBeenDeployed { get; set; }

	// Prefabs
	public GameObject LeftCornerPrefab;
	/// <summary>
	/// Each prefab below, together with LeftCornerPrefab above, is instantiated by one case of
	/// ShowSafeZone's switch. Its root must carry a tk2dSprite, because the tint and fade code
	/// fetches that component from every instance.
	/// </summary>
	public GameObject TopCornerPrefab;
	public GameObject RightCornerPrefab;
	public GameObject BottomCornerPrefab;
	public GameObject TopLeftEdgePrefab;
	public GameObject TopRightEdgePrefab;
	public GameObject BottomLeftEdgePrefab;
	public GameObject BottomRightEdgePrefab;
	public GameObject HorizontalInsideCornersPrefab;
	public GameObject BottomInsideCornerPrefab;
	public GameObject VerticalInsideCornersPrefab;
	public GameObject RightInsideCornerPrefab;
	public GameObject TopInsideCornerPrefab;
	public GameObject LeftInsideCornerPrefab;
	public GameObject BlankPrefab;
	public GameObject TopLeftEdgeHorizontalCornerPrefab;
	public GameObject TopRightEdgeHorizontalCornerPrefab;
	public GameObject BottomLeftEdgeHorizontalCornerPrefab;
	public GameObject BottomRightEdgeHorizontalCornerPrefab;
	public GameObject TopLeftEdgeVerticalCornerPrefab;
	public GameObject TopRightEdgeVerticalCornerPrefab;
	public GameObject BottomLeftEdgeVerticalCornerPrefab;
	public GameObject BottomRightEdgeVerticalCornerPrefab;

	// The enum for the cell types
	public enum SafeZoneCell {
		/// <summary>
		/// These are the tile codes CalculateSafeZone stores. Codes 3 to 15 are a 4-bit mask of
		/// which orthogonal neighbours are occupied (left 8, bottom 4, right 2, top 1), so
		/// TopLeftEdge 14 means left, bottom and right are set and top is empty. Codes 20 to 30 are
		/// 15 plus a mask of the diagonals, and the edge-corner codes are an edge code plus 20 or
		/// 25.
		/// </summary>
		BottomCorner = 3,
		LeftCorner = 6,
		BottomLeftEdge = 7,
		RightCorner = 9,
		BottomRightEdge = 11,
		TopCorner = 12,
		TopRightEdge = 13,
		TopLeftEdge = 14,
		Inside = 15,
		VerticalInsideCorners = 20,
		BottomInsideCorner = 22,
		HorizontalInsideCorners = 25,
		RightInsideCorner = 26,
		TopInsideCorner = 28,
		LeftInsideCorner = 29,
		Blank = 30,
		TopLeftEdgeHorizontalCorner = 39,
		TopRightEdgeHorizontalCorner = 38,
		BottomLeftEdgeHorizontalCorner = 32,
		BottomRightEdgeHorizontalCorner = 36,
		TopLeftEdgeVerticalCorner = 34,
		TopRightEdgeVerticalCorner = 33,
		BottomLeftEdgeVerticalCorner = 27,
		BottomRightEdgeVerticalCorner = 31
	}

	// The list of sprites
	List<GameObject> safeZoneSprites;

	// The dictionary of cells that will be rendered for the safe zone
	Dictionary<int, int> safeZoneCells = new Dictionary<int, int>();

	// Display state, to allow fade ins and fade outs to occur on an update
	public enum DisplayState {
		FadeIn,
		Display,
		FadeOut,
		Idle
	}
	/// <summary>
	/// Starts Idle, so Update touches no sprites until FadeIn is called.
	/// </summary>
	DisplayState displayState = DisplayState.Idle;

	/// <summary>
	/// Each phase lasts one second of accumulated Time.deltaTime. MAX_ALPHA caps the ring at half
	/// opacity during FadeIn and Display.
	/// </summary>
	const float FADE_IN_TIME = 1f;
	const float DISPLAY_TIME = 1f;
	const float FADE_OUT_TIME = 1f;
	const float MAX_ALPHA = 0.5f;
	/// <summary>
	/// Seconds left in the current phase. Update lowers it only while it is positive, so it can end
	/// slightly below zero, which the update routines treat as the phase being over.
	/// </summary>
	float timer;
	/// <summary>
	/// Captured in ShowSafeZone from the game state and not re-read, so Update keeps using the
	/// battle or build routine chosen at the last show.
	/// </summary>
	bool battleMode;

	void Awake() {
		// A later Awake on another instance replaces this reference.
		Instance = this;
	}

	void OnDestroy() {
		// Cleared so that callers of Instance get null instead of a destroyed component.
		Instance = null;
	}

	// Show the safe zone
	public void ShowSafeZone() {
		// Resolved once here and used for the position conversions in the loop below.
		GridManager gridManager = Singleton<GridManager>.Instance;
		battleMode = (Singleton<GameSystems>.Instance.eState == GameSystems.GameState.Battle);

		// Destroy the existing list of sprites
		if (safeZoneSprites != null) {
			// Old sprites are destroyed before new ones are made, so calling ShowSafeZone again
			// redraws the ring instead of stacking a second copy.
			foreach (GameObject go in safeZoneSprites) {
				Destroy(go);
			}
			safeZoneSprites.Clear();
			safeZoneSprites.TrimExcess();
			safeZoneSprites = null;
		}
		safeZoneSprites = new List<GameObject>();

		// Instantiate each cell in the dictionary as a prefab
		foreach (KeyValuePair<int, int> kvp in safeZoneCells) {
			// The cell index is converted to a grid coordinate, then to cartesian, then to
			// isometric screen space. Every case uses these same conversions.
			Vector3 vPosition = gridManager.CartesianToIsometric(gridManager.GridCoordToCartesian(gridManager.CellIndexToGridCoord(kvp.Key)));
			// Codes with no case here, such as 15 or any diagonal mask that matches no enum value,
			// produce no sprite and are skipped.
			switch (kvp.Value) {
				case ((int)SafeZoneCell.Blank):
					GameObject goBlank = Instantiate(BlankPrefab) as GameObject;
					// Depth comes from the sprite's screen y, offset by 0.1 from the ground depth
					// at that height. Every case uses the same offset.
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goBlank.transform.parent = this.transform;
					goBlank.transform.position = vPosition;
					safeZoneSprites.Add(goBlank);
					break;
				case ((int)SafeZoneCell.BottomCorner):
					GameObject goBottomCorner = Instantiate(BottomCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goBottomCorner.transform.parent = this.transform;
					goBottomCorner.transform.position = vPosition;
					safeZoneSprites.Add(goBottomCorner);
					break;
				case ((int)SafeZoneCell.BottomLeftEdge):
					GameObject goBottomLeftEdge = Instantiate(BottomLeftEdgePrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goBottomLeftEdge.transform.parent = this.transform;
					goBottomLeftEdge.transform.position = vPosition;
					safeZoneSprites.Add(goBottomLeftEdge);
					break;
				case ((int)SafeZoneCell.BottomRightEdge):
					GameObject goBottomRightEdge = Instantiate(BottomRightEdgePrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goBottomRightEdge.transform.parent = this.transform;
					goBottomRightEdge.transform.position = vPosition;
					safeZoneSprites.Add(goBottomRightEdge);
					break;
				case ((int)SafeZoneCell.LeftCorner):
					GameObject goLeftCorner = Instantiate(LeftCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goLeftCorner.transform.parent = this.transform;
					goLeftCorner.transform.position = vPosition;
					safeZoneSprites.Add(goLeftCorner);
					break;
				case ((int)SafeZoneCell.RightCorner):
					GameObject goRightCorner = Instantiate(RightCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goRightCorner.transform.parent = this.transform;
					goRightCorner.transform.position = vPosition;
					safeZoneSprites.Add(goRightCorner);
					break;
				case ((int)SafeZoneCell.TopCorner):
					GameObject goTopCorner = Instantiate(TopCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goTopCorner.transform.parent = this.transform;
					goTopCorner.transform.position = vPosition;
					safeZoneSprites.Add(goTopCorner);
					break;
				case ((int)SafeZoneCell.TopLeftEdge):
					GameObject goTopLeftEdge = Instantiate(TopLeftEdgePrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goTopLeftEdge.transform.parent = this.transform;
					goTopLeftEdge.transform.position = vPosition;
					safeZoneSprites.Add(goTopLeftEdge);
					break;
				case ((int)SafeZoneCell.TopRightEdge):
					GameObject goTopRightEdge = Instantiate(TopRightEdgePrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goTopRightEdge.transform.parent = this.transform;
					goTopRightEdge.transform.position = vPosition;
					safeZoneSprites.Add(goTopRightEdge);
					break;
				case ((int)SafeZoneCell.HorizontalInsideCorners):
					GameObject goHorizontalInsideCorners = Instantiate(HorizontalInsideCornersPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goHorizontalInsideCorners.transform.parent = this.transform;
					goHorizontalInsideCorners.transform.position = vPosition;
					safeZoneSprites.Add(goHorizontalInsideCorners);
					break;
				case ((int)SafeZoneCell.BottomInsideCorner):
					GameObject goBottomInsideCorner = Instantiate(BottomInsideCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goBottomInsideCorner.transform.parent = this.transform;
					goBottomInsideCorner.transform.position = vPosition;
					safeZoneSprites.Add(goBottomInsideCorner);
					break;
				case ((int)SafeZoneCell.VerticalInsideCorners):
					GameObject goVerticalInsideCorners = Instantiate(VerticalInsideCornersPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goVerticalInsideCorners.transform.parent = this.transform;
					goVerticalInsideCorners.transform.position = vPosition;
					safeZoneSprites.Add(goVerticalInsideCorners);
					break;
				case ((int)SafeZoneCell.RightInsideCorner):
					GameObject goRightInsideCorner = Instantiate(RightInsideCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goRightInsideCorner.transform.parent = this.transform;
					goRightInsideCorner.transform.position = vPosition;
					safeZoneSprites.Add(goRightInsideCorner);
					break;
				case ((int)SafeZoneCell.TopInsideCorner):
					GameObject goTopInsideCorner = Instantiate(TopInsideCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goTopInsideCorner.transform.parent = this.transform;
					goTopInsideCorner.transform.position = vPosition;
					safeZoneSprites.Add(goTopInsideCorner);
					break;
				case ((int)SafeZoneCell.LeftInsideCorner):
					GameObject goLeftInsideCorner = Instantiate(LeftInsideCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goLeftInsideCorner.transform.parent = this.transform;
					goLeftInsideCorner.transform.position = vPosition;
					safeZoneSprites.Add(goLeftInsideCorner);
					break;
				case ((int)SafeZoneCell.TopLeftEdgeHorizontalCorner):
					GameObject goTopLeftEdgeHorizontalCorner = Instantiate(TopLeftEdgeHorizontalCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goTopLeftEdgeHorizontalCorner.transform.parent = this.transform;
					goTopLeftEdgeHorizontalCorner.transform.position = vPosition;
					safeZoneSprites.Add(goTopLeftEdgeHorizontalCorner);
					break;
				case ((int)SafeZoneCell.TopRightEdgeHorizontalCorner):
					GameObject goTopRightEdgeHorizontalCorner = Instantiate(TopRightEdgeHorizontalCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goTopRightEdgeHorizontalCorner.transform.parent = this.transform;
					goTopRightEdgeHorizontalCorner.transform.position = vPosition;
					safeZoneSprites.Add(goTopRightEdgeHorizontalCorner);
					break;
				case ((int)SafeZoneCell.BottomLeftEdgeHorizontalCorner):
					GameObject goBottomLeftEdgeHorizontalCorner = Instantiate(BottomLeftEdgeHorizontalCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goBottomLeftEdgeHorizontalCorner.transform.parent = this.transform;
					goBottomLeftEdgeHorizontalCorner.transform.position = vPosition;
					safeZoneSprites.Add(goBottomLeftEdgeHorizontalCorner);
					break;
				case ((int)SafeZoneCell.BottomRightEdgeHorizontalCorner):
					GameObject goBottomRightEdgeHorizontalCorner = Instantiate(BottomRightEdgeHorizontalCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goBottomRightEdgeHorizontalCorner.transform.parent = this.transform;
					goBottomRightEdgeHorizontalCorner.transform.position = vPosition;
					safeZoneSprites.Add(goBottomRightEdgeHorizontalCorner);
					break;
				case ((int)SafeZoneCell.TopLeftEdgeVerticalCorner):
					GameObject goTopLeftEdgeVerticalCorner = Instantiate(TopLeftEdgeVerticalCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goTopLeftEdgeVerticalCorner.transform.parent = this.transform;
					goTopLeftEdgeVerticalCorner.transform.position = vPosition;
					safeZoneSprites.Add(goTopLeftEdgeVerticalCorner);
					break;
				case ((int)SafeZoneCell.TopRightEdgeVerticalCorner):
					GameObject goTopRightEdgeVerticalCorner = Instantiate(TopRightEdgeVerticalCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goTopRightEdgeVerticalCorner.transform.parent = this.transform;
					goTopRightEdgeVerticalCorner.transform.position = vPosition;
					safeZoneSprites.Add(goTopRightEdgeVerticalCorner);
					break;
				case ((int)SafeZoneCell.BottomLeftEdgeVerticalCorner):
					GameObject goBottomLeftEdgeVerticalCorner = Instantiate(BottomLeftEdgeVerticalCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goBottomLeftEdgeVerticalCorner.transform.parent = this.transform;
					goBottomLeftEdgeVerticalCorner.transform.position = vPosition;
					safeZoneSprites.Add(goBottomLeftEdgeVerticalCorner);
					break;
				case ((int)SafeZoneCell.BottomRightEdgeVerticalCorner):
					GameObject goBottomRightEdgeVerticalCorner = Instantiate(BottomRightEdgeVerticalCornerPrefab) as GameObject;
					vPosition.z = GameSystems.GetGroundDepthZFromY(vPosition.y) + 0.1f;
					goBottomRightEdgeVerticalCorner.transform.parent = this.transform;
					goBottomRightEdgeVerticalCorner.transform.position = vPosition;
					safeZoneSprites.Add(goBottomRightEdgeVerticalCorner);
					break;
			}
		}

		// Set the color of each sprite based on the battle/build mode
		foreach (GameObject goSprite in safeZoneSprites) {
			// Alpha starts at 0, so nothing is visible until the fade raises it.
			tk2dSprite tkSprite = goSprite.GetComponent<tk2dSprite>();
			if (battleMode) {
				// Battle mode tints the sprites red and build mode keeps them white. The build
				// update later reuses these RGB values, while the battle fade sets red again on
				// its own.
				tkSprite.color = new Color(1, 0, 0, 0);
			} else {
				tkSprite.color = new Color(1, 1, 1, 0);
			}
		}

		// Fade in the safe zone
		FadeIn();
	}

	/// <summary>
	/// Starts a fresh fade only from Idle. If a fade or display is already running, the ring jumps
	/// straight to a full one-second Display at MAX_ALPHA, so repeated calls keep it visible
	/// without restarting from transparent.
	/// </summary>
	public void FadeIn() {
		if (displayState == DisplayState.Idle) {
			// The fade in starts out transparent, then ramps up to maximum alpha
			displayState = DisplayState.FadeIn;
			timer = FADE_IN_TIME;
		} else {
			// The safe zone has been shown multiple times.
			// Don't restart the fade in, but reset the alpha and move to the display state, then fade out
			displayState = DisplayState.Display;
			timer = DISPLAY_TIME;
		}
	}

	
	#region Update routines

	/// <summary>
	/// The timer is counted down before the state routine runs, so each routine sees the time left
	/// after this frame.
	/// </summary>
	void Update() {
		if (timer > 0) {
			timer -= Time.deltaTime;
		}

		if (battleMode) {
			UpdateSafeZoneBattle();
		} else {
			UpdateSafeZoneBuild();
		}
	}
	
	/// <summary>
	/// The build cycle runs fade in, hold, fade out and back to Idle, and each phase ends on its
	/// timer alone. The frame that switches phase sets no alpha; the first frame of the next phase
	/// does.
	/// </summary>
	void UpdateSafeZoneBuild() {
		if (displayState == DisplayState.FadeIn) {
			if (timer > 0) {
				// Progress is elapsed time over total time. With the timer at 0.75, t is 0.25 and
				// alpha is 0.125. The RGB values set by ShowSafeZone are kept.
				float fAlpha = Mathf.Lerp(0, MAX_ALPHA, (FADE_IN_TIME - timer) / FADE_IN_TIME);
				foreach (GameObject goSprite in safeZoneSprites) {
					tk2dSprite tkSprite = goSprite.GetComponent<tk2dSprite>();
					tkSprite.color = new Color(tkSprite.color.r, tkSprite.color.g, tkSprite.color.b, fAlpha);
				}
			} else {
				displayState = DisplayState.Display;
				timer = DISPLAY_TIME;
			}
		} else if (displayState == DisplayState.Display) {
			if (timer > 0) {
				float fAlpha = MAX_ALPHA;
				foreach (GameObject goSprite in safeZoneSprites) {
					tk2dSprite tkSprite = goSprite.GetComponent<tk2dSprite>();
					tkSprite.color = new Color(tkSprite.color.r, tkSprite.color.g, tkSprite.color.b, fAlpha);
				}
			} else {
				displayState = DisplayState.FadeOut;
				timer = FADE_OUT_TIME;
			}
		} else if (displayState == DisplayState.FadeOut) {
			if (timer > 0) {
				// This mirrors the fade in. With the timer at 0.25, t is 0.75 and alpha falls to
				// 0.125.
				float fAlpha = Mathf.Lerp(MAX_ALPHA, 0, (FADE_OUT_TIME - timer) / FADE_OUT_TIME);
				foreach (GameObject goSprite in safeZoneSprites) {
					tk2dSprite tkSprite = goSprite.GetComponent<tk2dSprite>();
					tkSprite.color = new Color(tkSprite.color.r, tkSprite.color.g, tkSprite.color.b, fAlpha);
				}
			} else {
				// Back to Idle; the next FadeIn call starts a new cycle.
				displayState = DisplayState.Idle;
				timer = 0;
			}
		}
	}

	/// <summary>
	/// The battle cycle differs from the build one in two ways. FadeIn and FadeOut force the colour
	/// to red, and Display ends only after its timer has run out and hasUnitBeenDeployed is true,
	/// so the ring stays at MAX_ALPHA until a unit is deployed.
	/// </summary>
	void UpdateSafeZoneBattle() {
		if (displayState == DisplayState.FadeIn) {
			if (timer > 0) {
				float fAlpha = Mathf.Lerp(0, MAX_ALPHA, (FADE_IN_TIME - timer) / FADE_IN_TIME);
				foreach (GameObject goSprite in safeZoneSprites) {
					tk2dSprite tkSprite = goSprite.GetComponent<tk2dSprite>();
					tkSprite.color = new Color(1, 0, 0, fAlpha);
				}
			} else {
				displayState = DisplayState.Display;
				timer = DISPLAY_TIME;
			}
		} else if (displayState == DisplayState.Display) {
			if (timer > 0) {
				float fAlpha = MAX_ALPHA;
				foreach (GameObject goSprite in safeZoneSprites) {
					tk2dSprite tkSprite = goSprite.GetComponent<tk2dSprite>();
					tkSprite.color = new Color(tkSprite.color.r, tkSprite.color.g, tkSprite.color.b, fAlpha);
				}
			} else if (hasUnitBeenDeployed) {
				// Reached only once both conditions hold; until then the check repeats every
				// frame.
				displayState = DisplayState.FadeOut;
				timer = FADE_OUT_TIME;
			}
		} else if (displayState == DisplayState.FadeOut) {
			if (timer > 0) {
				float fAlpha = Mathf.Lerp(MAX_ALPHA, 0, (FADE_OUT_TIME - timer) / FADE_OUT_TIME);
				foreach (GameObject goSprite in safeZoneSprites) {
					tk2dSprite tkSprite = goSprite.GetComponent<tk2dSprite>();
					tkSprite.color = new Color(1, 0, 0, fAlpha);
				}
			} else {
				displayState = DisplayState.Idle;
				// Idle never reads the timer. Update keeps counting it down, and the next FadeIn
				// overwrites it.
				timer = DISPLAY_TIME;
			}
		}
	}

	#endregion

	
	#region Safe Zone Calculations

	// Calculate the safe zone
	public void CalculateSafeZone(List<GameObject> buildings) {
		// Works in three passes over a dense width-by-height array in which 0 is empty, 1 is
		// occupied and 2 is border. The previous dictionary is cleared first, so only the
		// buildings passed in this call shape the ring.
		GridManager gridManager = Singleton<GridManager>.Instance;

		// Clear the previous safe zone
		safeZoneCells.Clear();
		
		// De-sparsify the collection for faster bookkeeping
		int[,] cells = new int[Singleton<GridManager>.Instance.gridWidth, Singleton<GridManager>.Instance.gridHeight];
		
		// Pass 1: Loop through all buildings that are not debris and mark the grid cells they occupy
		//         Set inside cell to 1
		for (int i = 0; i < buildings.Count; i++) {
			// Null entries are skipped. Debris leaves its cells at 0, so it neither blocks the
			// ring nor gets a ring of its own.
			GameObject goBuilding = buildings[i];
			if (goBuilding != null) {
				Building building = goBuilding.GetComponent<Building>();
				if ((BuildingManager.Instance.IsDebrisType(building.type)) == false) {
					GridManager.GridCoord gcLocation = building.Location;
					// Footprints are square: a size-2 building at (5, 7) marks cells (5..6, 7..8).
					for (int cx = 0; cx< building.GetBuildingSize(); cx++) {
						for (int cy = 0; cy < building.GetBuildingSize(); cy++) {
							cells[gcLocation.gx + cx, gcLocation.gy + cy] = 1;
						}
					}
				}
			}
		}
		
		// Pass 2: the pass 1 cells get a border of 1 cell
		//			 Set border cell to 2
		int gx1 = gridManager.gridWidth;
		int gy1 = gridManager.gridHeight;
		for (int x = 0; x < gx1; x++) {
			for (int y = 0; y < gy1; y++) {
				// Marks each of the eight neighbours of an occupied cell that is still 0. Because
				// new cells become 2 and not 1, they never spread further during the same scan, so
				// the ring is exactly one cell thick.
				if (cells[x, y] == 1) {
					for (int cx = -1; cx < 2; cx++) {
						for (int cy = -1; cy < 2; cy++) {
							// Ignore the middle block
							if (cx == 0 && cy == 0) {
								continue;
							}
							
							if (cells[x + cx, y + cy] == 0) {
								cells[x + cx, y + cy] = 2;
							}
						}
					}
				}
				
			}
		}
		
		// Pass 3: The safe zone is established.  Now, build the dictionary
		for (int x = 0; x < gx1; x++) {
			for (int y = 0; y < gy1; y++) {
				// Only border cells get a shape code. Occupied cells become Blank below, and empty
				// cells get no entry.
				if (cells[x, y] == 2) {
					// Min clamps both 1 and 2 to 1, so occupied and border neighbours count alike
					// and only empty cells read as 0.
					int top = Mathf.Min(1, cells[x, y + 1]);
					int right = Mathf.Min(1, cells[x + 1, y]);
					int bottom = Mathf.Min(1, cells[x, y - 1]);
					int left = Mathf.Min(1, cells[x - 1, y]);
					
					// Example: a border cell to the left of a column of buildings has border cells
					// above and below it, a building on its right and empty space on its left,
					// which gives 0|4|2|1 = 7, BottomLeftEdge. The outer cell diagonal to a
					// building's bottom-left cell has border cells above and to its right, which
					// gives 3, BottomCorner.
					int keyCode = (left << 3) | (bottom << 2) | (right << 1) | (top << 0);
					
					switch (keyCode) {
					case ((int)SafeZoneCell.Inside):
						// All four sides are taken, which happens between buildings, so the
						// diagonals decide the tile. They are packed as bottomLeft 8, bottomRight
						// 4, topRight 2 and topLeft 1, and 15 is added to give 15..30. All set
						// gives 30 (Blank), only topLeft empty gives 14+15 = 29
						// (LeftInsideCorner), and topLeft and bottomRight empty give 10+15 = 25.
						int topLeft = Mathf.Min(1, cells[x - 1, y + 1]);
						int topRight = Mathf.Min(1, cells[x + 1, y + 1]);
						int bottomRight = Mathf.Min(1, cells[x + 1, y - 1]);
						int bottomLeft = Mathf.Min(1, cells[x - 1, y - 1]);
						int fourWayKeyCode = ((bottomLeft << 3) | (bottomRight << 2) | (topRight << 1) | (topLeft << 0)) + 15;
						safeZoneCells.Add(gridManager.GridCoordToCellIndex(x, y), fourWayKeyCode);
						break;
						
					case ((int)SafeZoneCell.TopLeftEdge):
						// This edge has top empty. If all diagonals are occupied the code stays
						// 14. Otherwise an empty bottomRight adds 25 (39), or else an empty
						// bottomLeft adds 20 (34), and any other gap keeps 14. bottomRight is
						// tested first, so it wins when both bottom diagonals are empty.
						int topLeft2 = Mathf.Min(1, cells[x - 1, y + 1]);
						int topRight2 = Mathf.Min(1, cells[x + 1, y + 1]);
						int bottomRight2 = Mathf.Min(1, cells[x + 1, y - 1]);
						int bottomLeft2 = Mathf.Min(1, cells[x - 1, y - 1]);
						int edgeKeyCode = ((bottomLeft2 << 3) | (bottomRight2 << 2) | (topRight2 << 1) | (topLeft2 << 0));
						if (edgeKeyCode == 15) {
							edgeKeyCode = 0;
						} else if ((edgeKeyCode & (1 << 2)) == 0) {
							edgeKeyCode = 5 * 5;
						} else if ((edgeKeyCode & (1 << 3)) == 0) {
							edgeKeyCode = (5 * (5 - 1));
						} else {
							edgeKeyCode = 0;
						}
						safeZoneCells.Add(gridManager.GridCoordToCellIndex(x, y), keyCode + edgeKeyCode);
						break;
						
					case ((int)SafeZoneCell.TopRightEdge):
						// Same scheme for code 13, where right is empty: an empty topLeft gives
						// 38, or else an empty bottomLeft gives 33.
						int topLeft3 = Mathf.Min(1, cells[x - 1, y + 1]);
						int topRight3 = Mathf.Min(1, cells[x + 1, y + 1]);
						int bottomRight3 = Mathf.Min(1, cells[x + 1, y - 1]);
						int bottomLeft3 = Mathf.Min(1, cells[x - 1, y - 1]);
						int edgeKeyCode3 = ((bottomLeft3 << 3) | (bottomRight3 << 2) | (topRight3 << 1) | (topLeft3 << 0));
						if (edgeKeyCode3 == 15) {
							edgeKeyCode3 = 0;
						} else if ((edgeKeyCode3 & (1 << 0)) == 0) {
							edgeKeyCode3 = 5 * 5;
						} else if ((edgeKeyCode3 & (1 << 3)) == 0) {
							edgeKeyCode3 = (5 * (5 - 1));
						} else {
							edgeKeyCode3 = 0;
						}
						safeZoneCells.Add(gridManager.GridCoordToCellIndex(x, y), keyCode + edgeKeyCode3);
						break;
						
					case ((int)SafeZoneCell.BottomLeftEdge):
						// Same scheme for code 7, where left is empty: an empty bottomRight gives
						// 32, or else an empty topRight gives 27.
						int topLeft4 = Mathf.Min(1, cells[x - 1, y + 1]);
						int topRight4 = Mathf.Min(1, cells[x + 1, y + 1]);
						int bottomRight4 = Mathf.Min(1, cells[x + 1, y - 1]);
						int bottomLeft4 = Mathf.Min(1, cells[x - 1, y - 1]);
						int edgeKeyCode4 = ((bottomLeft4 << 3) | (bottomRight4 << 2) | (topRight4 << 1) | (topLeft4 << 0));
						if (edgeKeyCode4 == 15) {
							edgeKeyCode4 = 0;
						} else if ((edgeKeyCode4 & (1 << 2)) == 0) {
							edgeKeyCode4 = 5 * 5;
						} else if ((edgeKeyCode4 & (1 << 1)) == 0) {
							edgeKeyCode4 = (5 * (5 - 1));
						} else {
							edgeKeyCode4 = 0;
						}
						safeZoneCells.Add(gridManager.GridCoordToCellIndex(x, y), keyCode + edgeKeyCode4);
						break;
						
					case ((int)SafeZoneCell.BottomRightEdge):
						// Same scheme for code 11, where bottom is empty: an empty topLeft gives
						// 36, or else an empty topRight gives 31.
						int topLeft5 = Mathf.Min(1, cells[x - 1, y + 1]);
						int topRight5 = Mathf.Min(1, cells[x + 1, y + 1]);
						int bottomRight5 = Mathf.Min(1, cells[x + 1, y - 1]);
						int bottomLeft5 = Mathf.Min(1, cells[x - 1, y - 1]);
						int edgeKeyCode5 = ((bottomLeft5 << 3) | (bottomRight5 << 2) | (topRight5 << 1) | (topLeft5 << 0));
						if (edgeKeyCode5 == 15) {
							edgeKeyCode5 = 0;
						} else if ((edgeKeyCode5 & (1 << 0)) == 0) {
							edgeKeyCode5 = 5 * 5;
						} else if ((edgeKeyCode5 & (1 << 1)) == 0) {
							edgeKeyCode5 = (5 * (5 - 1));
						} else {
							edgeKeyCode5 = 0;
						}
						safeZoneCells.Add(gridManager.GridCoordToCellIndex(x, y), keyCode + edgeKeyCode5);
						break;
						
					default:
						// Corner codes and other partly open codes are stored unchanged.
						// ShowSafeZone draws those that match a SafeZoneCell value.
						safeZoneCells.Add(gridManager.GridCoordToCellIndex(x, y), keyCode);
						break;
					}
					
				} else if (cells[x, y] == 1) {
					// Occupied cells are stored as Blank, so ShowSafeZone places a BlankPrefab on
					// every building cell.
					safeZoneCells.Add(gridManager.GridCoordToCellIndex(x, y), ((int)SafeZoneCell.Blank));
				}
			}
		}
	}
	#endregion
}

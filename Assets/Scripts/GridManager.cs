using System;
using UnityEngine;
using Pathfinding;

// The base grid: cartesian <-> isometric maths, cells held by buildings, deployable cells and the A* tags/walkability
// of every cell. Cartesian: cell (gx,gy) covers [gx,gx+1) x [gy,gy+1) times gridCellSize, the A* graph lies on it.
// Isometric (the world): x = cx - cy, y = (cx + cy) / 2, with the grid centre at (0,0).
public class GridManager : Singleton<GridManager>
{
	public struct GridCoord
	{
		public int gx, gy;
		public GridCoord(int gx, int gy) { this.gx = gx; this.gy = gy; }
		public static bool operator ==(GridCoord a, GridCoord b) { return a.gx == b.gx && a.gy == b.gy; }
		public static bool operator !=(GridCoord a, GridCoord b) { return !(a == b); }
		public override bool Equals(object o) { return o is GridCoord && (GridCoord)o == this; }
		public override int GetHashCode() { return gx * 65599 + gy; }
	}

	public struct GridRect
	{
		public int gx, gy, gw, gh;
		public GridRect(int gx, int gy, int gw, int gh) { this.gx = gx; this.gy = gy; this.gw = gw; this.gh = gh; }
	}

	// tags 1..10: building cells (Seeker tag penalties apply); 12..19: cells beside a building, see ApproachTag
	public enum AstarTag { BasicGround = 0, Building = (int)ASTAR_NODE_TAG.CoordBuilding, Wall = (int)ASTAR_NODE_TAG.CoordWall }

	public int gridWidth = 44;
	public int gridHeight = 44;
	public float gridCellSize = 1f;

	const int BuildBorder = 2;     // SafeZoneManager reads two cells around every building without bounds checks
	const int WallPenalty = 8000;  // Building.penalty starts at 8000 and wall damage takes it off again

	GameObject[] objects;
	int[] tags;
	bool[] blocksDeploy;
	Actor[] actors;

	void Cells()
	{
		int n = gridWidth * gridHeight;
		if (objects != null && objects.Length == n) return;
		objects = new GameObject[n];
		tags = new int[n];
		blocksDeploy = new bool[n];
		actors = new Actor[n];
	}

	bool InGrid(int gx, int gy) { return gx >= 0 && gy >= 0 && gx < gridWidth && gy < gridHeight; }

	public Vector3 CartesianToIsometric(Vector3 c)
	{
		float x = c.x - gridWidth * gridCellSize * 0.5f, y = c.y - gridHeight * gridCellSize * 0.5f;
		return new Vector3(x - y, (x + y) * 0.5f, 0f);
	}

	public Vector3 IsometricToCartesian(Vector3 iso)
	{
		float u = iso.x, v = iso.y * 2f;
		return new Vector3((v + u) * 0.5f + gridWidth * gridCellSize * 0.5f, (v - u) * 0.5f + gridHeight * gridCellSize * 0.5f, 0f);
	}

	// the cell under c, clamped into the grid; false when c is outside the grid
	public bool CartesianToGridCoord(Vector3 c, out GridCoord gc)
	{
		int x = Mathf.FloorToInt(c.x / gridCellSize), y = Mathf.FloorToInt(c.y / gridCellSize);
		gc = new GridCoord(Mathf.Clamp(x, 0, gridWidth - 1), Mathf.Clamp(y, 0, gridHeight - 1));
		return gc.gx == x && gc.gy == y;
	}

	public void CartesianToGridCoordFast(Vector3 c, out GridCoord gc)
	{
		CartesianToGridCoord(c, out gc);
	}

	public Vector3 GridCoordToCartesian(GridCoord gc)
	{
		return GridCoordToCartesian(gc.gx, gc.gy);
	}

	// centre of the cell
	public Vector3 GridCoordToCartesian(int gx, int gy)
	{
		return new Vector3((gx + 0.5f) * gridCellSize, (gy + 0.5f) * gridCellSize, 0f);
	}

	public int GridCoordToCellIndex(int gx, int gy)
	{
		return gy * gridWidth + gx;
	}

	public GridCoord CellIndexToGridCoord(int index)
	{
		return new GridCoord(index % gridWidth, index / gridWidth);
	}

	public bool IsCoordInRect(GridCoord gc, GridRect r)
	{
		return gc.gx >= r.gx && gc.gx < r.gx + r.gw && gc.gy >= r.gy && gc.gy < r.gy + r.gh;
	}

	public GameObject GetGridObject(GridCoord gc)
	{
		Cells();
		return InGrid(gc.gx, gc.gy) ? objects[GridCoordToCellIndex(gc.gx, gc.gy)] : null;
	}

	public int GetGridTag(GridCoord gc)
	{
		return GetGridTag(gc.gx, gc.gy);
	}

	public int GetGridTag(int gx, int gy)
	{
		Cells();
		return InGrid(gx, gy) ? tags[GridCoordToCellIndex(gx, gy)] : 0;
	}

	// A building takes its cells: walls stay walkable with a penalty, everything else blocks paths.
	// (UpdateAstarWalkability re-checks the area, which clears penalties; wall damage lowers the wall penalty.)
	public void AddBuildingToGrid(Building b)
	{
		Cells();
		GridCoord l = b.Location;
		int s = (int)b.size;
		bool wall = b.type == BuildingManager.BuildingType.Wall;
		bool blocks = !BuildingManager.Instance.IsDebrisType(b.type);
		for (int y = l.gy; y < l.gy + s; y++)
			for (int x = l.gx; x < l.gx + s; x++)
				if (InGrid(x, y))
				{
					objects[GridCoordToCellIndex(x, y)] = b.gameObject;
					blocksDeploy[GridCoordToCellIndex(x, y)] = blocks;
				}
		UpdateAstarWalkability(l.gx, l.gy, s, s, wall, wall ? AstarTag.Wall : AstarTag.Building);
		if (wall) UpdateGraph(CreateAstarPenaltyGraphUpdateObject(l.gx, l.gy, s, s, WallPenalty));
		UpdateApproachTags(l.gx - 1, l.gy - 1, s + 2);
	}

	public void RemoveBuildingFromGrid(Building b)
	{
		Cells();
		GridCoord l = b.Location;
		int s = (int)b.size;
		for (int y = l.gy; y < l.gy + s; y++)
			for (int x = l.gx; x < l.gx + s; x++)
				if (InGrid(x, y) && ReferenceEquals(objects[GridCoordToCellIndex(x, y)], b.gameObject))
				{
					objects[GridCoordToCellIndex(x, y)] = null;
					blocksDeploy[GridCoordToCellIndex(x, y)] = false;
				}
		UpdateAstarWalkability(l.gx, l.gy, s, s, true, AstarTag.BasicGround);
		UpdateApproachTags(l.gx - 1, l.gy - 1, s + 2);
	}

	// Free cells beside a standing building get the direction away from it (AIController.CalculateOffsetDestination):
	// 12 -x, 13 +x, 14 +y, 15 -y, 16 -x+y, 17 +x+y, 18 -x-y, 19 +x-y.
	int ApproachTag(int x, int y)
	{
		int[] dx = { 1, -1, 0, 0, 1, -1, 1, -1 }, dy = { 0, 0, -1, 1, -1, -1, 1, 1 };
		for (int i = 0; i < 8; i++)
		{
			int t = GetGridTag(x + dx[i], y + dy[i]);
			if (t >= 1 && t <= 10 && GetGridObject(new GridCoord(x + dx[i], y + dy[i])) != null) return 12 + i;
		}
		return 0;
	}

	void UpdateApproachTags(int gx, int gy, int size)
	{
		for (int y = gy; y < gy + size; y++)
			for (int x = gx; x < gx + size; x++)
			{
				if (!InGrid(x, y) || objects[GridCoordToCellIndex(x, y)] != null) continue;
				int t = ApproachTag(x, y);
				if (t == tags[GridCoordToCellIndex(x, y)]) continue;
				tags[GridCoordToCellIndex(x, y)] = t;
				GraphUpdateObject guo = new GraphUpdateObject(RectBounds(x, y, 1, 1));
				guo.modifyTag = true;
				guo.setTag = t;
				guo.updatePhysics = false;
				UpdateGraph(guo);
			}
	}

	public bool CanDeployObjectAt(int gx, int gy, int w, int h, GameObject ignore)
	{
		Cells();
		if (gx < BuildBorder || gy < BuildBorder || gx + w > gridWidth - BuildBorder || gy + h > gridHeight - BuildBorder) return false;
		for (int y = gy; y < gy + h; y++)
			for (int x = gx; x < gx + w; x++)
			{
				GameObject o = objects[GridCoordToCellIndex(x, y)];
				if (o != null && o != ignore) return false;
			}
		return true;
	}

	// the free Location (lower-left cell) nearest to a size x size building centred on 'near'
	public bool GetClosestDeployableLocation(GridCoord near, GameObject ignore, int size, out GridCoord location)
	{
		int cx = near.gx - size / 2, cy = near.gy - size / 2, best = int.MaxValue;
		location = near;
		for (int r = 0; r < Math.Max(gridWidth, gridHeight) && best == int.MaxValue; r++)
			for (int dy = -r; dy <= r; dy++)
				for (int dx = -r; dx <= r; dx++)
					if ((Math.Abs(dx) == r || Math.Abs(dy) == r) && dx * dx + dy * dy < best && CanDeployObjectAt(cx + dx, cy + dy, size, size, ignore))
					{
						best = dx * dx + dy * dy;
						location = new GridCoord(cx + dx, cy + dy);
					}
		return best != int.MaxValue;
	}

	// no unit on a building (debris aside) or the cell ring around it: SafeZoneManager draws the same cells
	public bool CanDeployUnitAt(int gx, int gy)
	{
		Cells();
		if (!InGrid(gx, gy)) return false;
		for (int y = gy - 1; y <= gy + 1; y++)
			for (int x = gx - 1; x <= gx + 1; x++)
				if (InGrid(x, y) && blocksDeploy[GridCoordToCellIndex(x, y)]) return false;
		return true;
	}

	// per-cell actor lists: linked through Actor.prev/next, null-terminated; an unlinked actor points at itself
	public void AddActorToGridCell(Actor actor)
	{
		Cells();
		GridCoord gc = actor.GetGridPosition();
		int i = GridCoordToCellIndex(gc.gx, gc.gy);
		actor.prev = null;
		actor.next = actors[i];
		if (!(actors[i] is null)) actors[i].prev = actor;
		actors[i] = actor;
	}

	public void RemoveActorFromGridCell(Actor actor)
	{
		Cells();
		if (!(actor.prev is null) && !ReferenceEquals(actor.prev, actor)) actor.prev.next = actor.next;
		else
			for (int i = 0; i < actors.Length; i++)
				if (ReferenceEquals(actors[i], actor)) { actors[i] = actor.next; break; }
		if (!(actor.next is null) && !ReferenceEquals(actor.next, actor)) actor.next.prev = actor.prev;
		actor.prev = actor;
		actor.next = actor;
	}

	public Actor GetGridCellActorList(int x, int y)
	{
		Cells();
		return InGrid(x, y) ? actors[GridCoordToCellIndex(x, y)] : null;
	}

	public void UpdateAstarWalkability(int gx, int gy, int w, int h, bool walkable, AstarTag tag)
	{
		Cells();
		for (int y = gy; y < gy + h; y++)
			for (int x = gx; x < gx + w; x++)
				if (InGrid(x, y)) tags[GridCoordToCellIndex(x, y)] = (int)tag;
		GraphUpdateObject guo = new GraphUpdateObject(RectBounds(gx, gy, w, h));
		guo.modifyWalkability = true;
		guo.setWalkability = walkable;
		guo.modifyTag = true;
		guo.setTag = (int)tag;
		UpdateGraph(guo);
	}

	public GraphUpdateObject CreateAstarPenaltyGraphUpdateObject(int gx, int gy, int w, int h, int penalty)
	{
		GraphUpdateObject guo = new GraphUpdateObject(RectBounds(gx, gy, w, h));
		guo.addPenalty = penalty;
		guo.updatePhysics = false;
		return guo;
	}

	Bounds RectBounds(int gx, int gy, int w, int h)
	{
		return new Bounds(new Vector3((gx + w * 0.5f) * gridCellSize, (gy + h * 0.5f) * gridCellSize, 0f), new Vector3(w * gridCellSize, h * gridCellSize, 1f));
	}

	void UpdateGraph(GraphUpdateObject guo)
	{
		if (AstarPath.active != null) AstarPath.active.UpdateGraphs(guo);
	}
}

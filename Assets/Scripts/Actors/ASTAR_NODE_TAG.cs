// A* node tags of the base grid (GridManager.AstarTag uses the same values). Tags 1..10 are building cells: Seeker tag
// penalties apply to them and engineers jump them. Only walls are walkable; the other building cells block paths.
public enum ASTAR_NODE_TAG
{
	CoordBuilding = 1,
	CoordWall = 2,
	CoordGate = 3,
	CoordFortWall = 4,
	CoordFortGate = 5,
	CoordAttackable = CoordBuilding,
}

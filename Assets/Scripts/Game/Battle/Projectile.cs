using UnityEngine;

// A shot fired by a unit or tower: flies from start to end (cartesian) on the battle's fixed tick, then deals its damage
// to targetBuilding, or with no target building to every unit within damageRadiusCells of the end cell.
public class Projectile : MonoBehaviour
{
	public float speedCellsPerSecond = 25.0f;
	public int damageRadiusCells;
	public Building targetBuilding;

	private int damage;
	private Vector3 position;
	private Vector3 end;

	public void Fire(GameObject source, int damage, Vector3 startCartesian, Vector3 endCartesian, Building target = null)
	{
		this.damage = damage;
		position = startCartesian;
		end = endCartesian;
		targetBuilding = target;
		UpdateTransform();
	}

	// Moves one tick; false once it has arrived (and hit).
	public bool OnFixedUpdate()
	{
		GridManager grid = Singleton<GridManager>.Instance;
		Vector3 toEnd = end - position;
		float step = speedCellsPerSecond * grid.gridCellSize * Time.deltaTime;
		if (toEnd.magnitude > step)
		{
			position += Vector3.Normalize(toEnd) * step;
			UpdateTransform();
			return true;
		}
		position = end;
		UpdateTransform();
		Hit(grid);
		return false;
	}

	private void UpdateTransform()
	{
		Vector3 isoPos = Singleton<GridManager>.Instance.CartesianToIsometric(position);
		isoPos.z = GameSystems.GetSpriteDepthZFromY(isoPos.y) - 0.1f;
		transform.position = isoPos;
	}

	private void Hit(GridManager grid)
	{
		if (damage <= 0)
		{
			return;
		}
		if (targetBuilding != null)
		{
			targetBuilding.TakeDamage(damage);
			return;
		}
		GridManager.GridCoord cell;
		grid.CartesianToGridCoord(end, out cell);
		int xl = Mathf.Max(cell.gx - damageRadiusCells, 0);
		int yl = Mathf.Max(cell.gy - damageRadiusCells, 0);
		int xu = Mathf.Min(cell.gx + damageRadiusCells, grid.gridWidth - 1);
		int yu = Mathf.Min(cell.gy + damageRadiusCells, grid.gridHeight - 1);
		for (int y = yl; y <= yu; y++)
		{
			for (int x = xl; x <= xu; x++)
			{
				Actor actor = grid.GetGridCellActorList(x, y);
				while (actor != null)
				{
					Actor next = actor.next;
					actor.TakeDamage(damage);
					actor = next;
				}
			}
		}
	}
}

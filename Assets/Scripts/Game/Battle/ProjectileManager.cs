using System.Collections.Generic;
using UnityEngine;

// Spawns the projectile prefabs by name (projectilePrefabs, matched on the prefab's name), moves the ones in flight on
// ActorManager's fixed tick and pools them when they land.
public class ProjectileManager : MonoBehaviour
{
	public static ProjectileManager Instance { get; private set; }

	public GameObject[] projectilePrefabs;

	private Dictionary<string, Stack<Projectile>> pool = new Dictionary<string, Stack<Projectile>>();
	private List<Projectile> activeProjectiles = new List<Projectile>();

	void Awake()
	{
		Instance = this;
		DontDestroyOnLoad(this);
	}

	void OnDestroy()
	{
		Instance = null;
	}

	void OnLevelWasLoaded(int level)
	{
		while (activeProjectiles.Count > 0)
		{
			Release(0);
		}
	}

	public Projectile Spawn(string prefabName)
	{
		Stack<Projectile> free;
		if (pool.TryGetValue(prefabName, out free) && free.Count > 0)
		{
			Projectile pooled = free.Pop();
			pooled.gameObject.SetActive(true);
			activeProjectiles.Add(pooled);
			return pooled;
		}
		foreach (GameObject prefab in projectilePrefabs)
		{
			if (prefab != null && prefab.name == prefabName)
			{
				GameObject projectileObject = Instantiate(prefab) as GameObject;
				projectileObject.name = prefabName;
				projectileObject.transform.parent = transform;
				Projectile projectile = projectileObject.GetComponent<Projectile>();
				activeProjectiles.Add(projectile);
				return projectile;
			}
		}
		Debug.LogWarning("ProjectileManager: no projectile prefab named " + prefabName);
		return null;
	}

	public void OnFixedUpdate()
	{
		int i = 0;
		while (i < activeProjectiles.Count)
		{
			if (activeProjectiles[i].OnFixedUpdate())
			{
				++i;
			}
			else
			{
				Release(i);
			}
		}
	}

	private void Release(int index)
	{
		Projectile projectile = activeProjectiles[index];
		activeProjectiles.RemoveAt(index);
		projectile.targetBuilding = null;
		projectile.gameObject.SetActive(false);
		Stack<Projectile> free;
		if (!pool.TryGetValue(projectile.name, out free))
		{
			free = new Stack<Projectile>();
			pool[projectile.name] = free;
		}
		free.Push(projectile);
	}
}

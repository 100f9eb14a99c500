using System.Collections;
using System.Collections.Generic;
using UnityEngine;

// Spawns the effect prefabs by name (effectPrefabs, matched on the prefab's name), keeping finished ones in a pool.
public class EffectManager : MonoBehaviour
{
	public static EffectManager Instance { get; private set; }

	public GameObject[] effectPrefabs;

	private const float buildingExplosionInterval = 0.15f;

	private Dictionary<string, Stack<Effect>> pool = new Dictionary<string, Stack<Effect>>();
	private List<Effect> activeEffects = new List<Effect>();

	void Awake()
	{
		Instance = this;
		DontDestroyOnLoad(this);
	}

	void OnDestroy()
	{
		Instance = null;
	}

	// A new effect object outside the pool; its owner places it and drives it.
	public GameObject InstantiateEffect(string effectName)
	{
		foreach (GameObject prefab in effectPrefabs)
		{
			if (prefab != null && prefab.name == effectName)
			{
				GameObject effectObject = Instantiate(prefab) as GameObject;
				effectObject.name = effectName;
				return effectObject;
			}
		}
		Debug.LogWarning("EffectManager: no effect prefab named " + effectName);
		return null;
	}

	public GameObject SpawnEffect(string effectName, Vector3 position)
	{
		Effect effect;
		Stack<Effect> free;
		if (pool.TryGetValue(effectName, out free) && free.Count > 0)
		{
			effect = free.Pop();
			effect.gameObject.SetActive(true);
		}
		else
		{
			GameObject effectObject = InstantiateEffect(effectName);
			if (effectObject == null)
			{
				return null;
			}
			effectObject.transform.parent = transform;
			effect = effectObject.GetComponent<Effect>();
		}
		effect.transform.position = position;
		effect.eDestroyPolicy = Effect.EEffectDestroyPolicy.Pool;
		effect.Reset();
		activeEffects.Add(effect);
		return effect.gameObject;
	}

	// Back to the pool (spawned effects) or destroyed (instantiated ones); a pooled effect is left alone.
	public void Release(Effect effect)
	{
		if (!activeEffects.Remove(effect))
		{
			if (effect.transform.parent != transform)
			{
				Destroy(effect.gameObject);
			}
			return;
		}
		effect.followTarget = null;
		effect.gameObject.SetActive(false);
		Stack<Effect> free;
		if (!pool.TryGetValue(effect.name, out free))
		{
			free = new Stack<Effect>();
			pool[effect.name] = free;
		}
		free.Push(effect);
	}

	public void Reset()
	{
		for (int i = activeEffects.Count - 1; i >= 0; --i)
		{
			Release(activeEffects[i]);
		}
	}

	private static Vector3 ActorCentreOffset(Actor actor)
	{
		return new Vector3(0.0f, actor.actorSprite.GetBounds().size.y * 0.5f, -0.1f);
	}

	public void PlayEffectMeleeImpact(Actor attacker, GameObject target)
	{
		SpawnEffect("MeleeImpact", attacker.transform.position + ActorCentreOffset(attacker));
	}

	public void PlayEffectActorDie(Actor actor)
	{
		SpawnEffect("ActorDie", actor.transform.position + ActorCentreOffset(actor));
	}

	public GameObject PlayEffectActorHealDamage(Actor actor)
	{
		GameObject effectObject = SpawnEffect("ActorHealDamage", actor.transform.position + ActorCentreOffset(actor));
		if (effectObject != null)
		{
			Effect effect = effectObject.GetComponent<Effect>();
			effect.followTarget = actor.transform;
			effect.followOffset = ActorCentreOffset(actor);
		}
		return effectObject;
	}

	// One explosion per cell of the building's side, at random points of its footprint.
	public IEnumerator PlayEffectBuildingDestroyed(Building building)
	{
		GridManager grid = Singleton<GridManager>.Instance;
		Vector3 centre = building.GetBuildingCenterCartesian();
		float halfSize = building.GetBuildingSizeCartesian() * 0.5f;
		int count = Mathf.Max(1, building.GetBuildingSize());
		for (int i = 0; i < count; ++i)
		{
			Vector3 position = centre + new Vector3(Random.Range(-halfSize, halfSize), Random.Range(-halfSize, halfSize), 0.0f);
			position = grid.CartesianToIsometric(position);
			position.z = GameSystems.GetSpriteDepthZFromY(position.y) - 0.1f;
			SpawnEffect("BuildingExplosion", position);
			yield return new WaitForSeconds(buildingExplosionInterval);
		}
	}
}

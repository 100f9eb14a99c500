using UnityEngine;

// A spawned visual effect: shows for lifetime seconds of game time (0 = until released), then hides;
// with the Pool policy it then goes back to EffectManager's pool, with Manual its owner keeps it for Reset().
public class Effect : MonoBehaviour
{
	public enum EEffectDestroyPolicy
	{
		Pool,
		Manual
	}

	public tk2dSprite sprite;
	public float lifetime = 1.0f;
	public EEffectDestroyPolicy eDestroyPolicy;

	// Set by EffectManager for effects that stay on a moving object.
	public Transform followTarget { get; set; }
	public Vector3 followOffset { get; set; }

	private float timeRemaining;
	private bool complete;

	public void OnStart()
	{
		if (sprite == null)
		{
			sprite = GetComponentInChildren<tk2dSprite>();
		}
	}

	public virtual void Reset()
	{
		timeRemaining = lifetime;
		complete = false;
		SetIsVisible(true);
	}

	public bool IsComplete()
	{
		return complete;
	}

	public void SetIsVisible(bool visible)
	{
		foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
		{
			r.enabled = visible;
		}
	}

	public void RequestDestroy()
	{
		if (EffectManager.Instance != null)
		{
			EffectManager.Instance.Release(this);
		}
		else
		{
			Destroy(gameObject);
		}
	}

	void Update()
	{
		if (followTarget != null)
		{
			transform.position = followTarget.position + followOffset;
		}
		if (complete || lifetime <= 0.0f)
		{
			return;
		}
		timeRemaining -= Time.deltaTime;
		if (timeRemaining <= 0.0f)
		{
			complete = true;
			SetIsVisible(false);
			if (eDestroyPolicy == EEffectDestroyPolicy.Pool)
			{
				RequestDestroy();
			}
		}
	}
}

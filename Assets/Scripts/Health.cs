using UnityEngine;

// Hit points of a building or a unit. Damage may take HealthCurr below zero (Building reads the overshoot to know the
// damage really dealt, then sets it to zero); healing stops at HealthMax.
public class Health : MonoBehaviour
{
	protected int healthCurr;

	public int HealthMax { get; set; }

	public int HealthCurr
	{
		get { return healthCurr; }
		set { healthCurr = value; }
	}

	public bool IsDead
	{
		get { return healthCurr <= 0; }
	}

	public bool IsFull
	{
		get { return healthCurr >= HealthMax; }
	}

	public virtual void TakeDamage(int damage)
	{
		healthCurr -= damage;
	}

	public virtual void HealDamage(int heal)
	{
		healthCurr = Mathf.Min(healthCurr + heal, HealthMax);
	}
}

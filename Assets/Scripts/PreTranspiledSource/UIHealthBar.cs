using UnityEngine;

// Health bar over a damaged unit or building: follows it and shows HealthCurr/HealthMax on its progress bar;
// UpdateHealth() is false (the manager removes the bar) once the object is gone, dead, hidden or back to full health.
public class UIHealthBar : MonoBehaviour
{
	private Health health;
	private Vector3 offset;
	private tk2dUIProgressBar progressBar;

	public void Initialise(GameObject objectToWatch, Vector3 offset)
	{
		health = objectToWatch.GetComponent<Health>();
		this.offset = offset;
		progressBar = GetComponentInChildren<tk2dUIProgressBar>();
	}

	public bool UpdateHealth()
	{
		if (health == null || !health.gameObject.activeInHierarchy || health.IsDead || health.IsFull)
		{
			return false;
		}
		Vector3 position = health.transform.position + offset;
		transform.position = position;
		progressBar.Value = (float)health.HealthCurr / health.HealthMax;
		return true;
	}
}

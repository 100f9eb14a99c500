/*
 * Tilts the effect sprite 45 degrees about X on start, then spins it about its own Z axis each
 * frame.
 */
using UnityEngine;

public class EffectBuildBoostTwirl : Effect
{
	void Start ()
	{
        // Common.
        base.OnStart();
        // Set rotation.
        sprite.transform.rotation = Quaternion.Euler(new Vector3(45.0f, 0.0f, 0.0f));
	}
	
	/// <summary>
	/// Scaling by Time.deltaTime gives a steady 75 degrees per second at any frame rate.
	/// </summary>
	void Update ()
	{
        // Set rotation.
        sprite.transform.Rotate(new Vector3(0.0f, 0.0f, -75.0f) * Time.deltaTime);
	}
}

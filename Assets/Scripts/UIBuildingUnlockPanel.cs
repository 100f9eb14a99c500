/*
 * Base unlock panel; Enable and Disable do nothing unless a subclass overrides them.
 */
using UnityEngine;

public class UIBuildingUnlockPanel : MonoBehaviour
{
	public virtual void Enable ()
	{
	}

	public virtual void Disable ()
	{
	}
}

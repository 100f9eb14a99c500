using UnityEngine;

public class StructureScreen : MonoBehaviour {
	public enum Layout {
		Phone,
		Tablet,
		Count
	};

	/// <summary>
	/// Count means the layout is not chosen yet. It is picked once, on the first Enable, and then
	/// kept.
	/// </summary>
	private Layout layout = Layout.Count;
	
	public bool bSetInputEnabledOnEnable
	{ get; set; }
	
	public bool bIgnoreSetInputEnabledOnEnable
	{ get; set; }

	public virtual void Enable()
	{
		// determine the highest resolution we are supporting
		if (layout == Layout.Count)
		{
			GameObject tk2dCameraUI = GameObject.FindWithTag("tk2dCameraUI");
			tk2dCamera tk2dCameraScript = tk2dCameraUI.GetComponent<tk2dCamera>();
			// Target height up to 640 gives Phone. For example, 640 selects Phone and 768 selects
			// Tablet.
			if (tk2dCameraScript.TargetResolution.y <= 640f)
			{
				layout = Layout.Phone;
			}
			else
			{
				layout = Layout.Tablet;
			}
		}

		// enable the correct screen layout
		for (int childIndex = 0; childIndex < transform.childCount; childIndex++)
		{
			GameObject child = transform.GetChild(childIndex).gameObject;
			switch (child.name)
			{
				// phone layout selected
				case "Phone":
					if (layout == Layout.Phone)
					{
						// Activated before its Enable runs, so the nested screen starts from an
						// active object.
						child.SetActive(true);
						StructureScreen childScreen = child.GetComponent<StructureScreen>();
						if (childScreen != null)
						{
							childScreen.Enable();
						}
					}
					break;
				// tablet layout selected
				case "Tablet":
					if (layout == Layout.Tablet)
					{
						child.SetActive(true);
						StructureScreen childScreen = child.GetComponent<StructureScreen>();
						if (childScreen != null)
						{
							childScreen.Enable();
						}
					}
					break;
				// do nothing - deactivate element logic should be handled in subclass
				default:
					break;
			}
		}
	}

	/// <summary>
	/// If Enable never ran, layout is still Count and no child is touched.
	/// </summary>
	public virtual void Disable()
	{
		// disable the correct screen layout
		for (int childIndex = 0; childIndex < transform.childCount; childIndex++)
		{
			GameObject child = transform.GetChild(childIndex).gameObject;
			switch (child.name)
			{
				// phone layout selected
				case "Phone":
					if (layout == Layout.Phone)
					{
						// Reverse of Enable: the nested screen is disabled before its object is
						// deactivated.
						StructureScreen childScreen = child.GetComponent<StructureScreen>();
						if (childScreen != null)
						{
							childScreen.Disable();
						}
						child.SetActive(false);
					}
					break;
				// tablet layout selected
				case "Tablet":
					if (layout == Layout.Tablet)
					{
						StructureScreen childScreen = child.GetComponent<StructureScreen>();
						if (childScreen != null)
						{
							childScreen.Disable();
						}
						child.SetActive(false);
					}
					break;
				// do nothing - deactivate element logic should be handled in subclass
				default:
					break;
			}
		}
	}
	
	/// <summary>
	/// Returns the first match in hierarchy order, including this object, or null. Inactive
	/// children are not searched.
	/// </summary>
	public GameObject GetSpriteGameObjectWithName( string itemName)
	{
		// Get all instances
		tk2dBaseSprite[] sprites = GetComponentsInChildren<tk2dBaseSprite>();
		
		// Find the instance
		foreach( tk2dBaseSprite sprite in sprites )
		{
			if( sprite.gameObject.name == itemName )
			{		
				return sprite.gameObject;
			}
		}

		return null;
	}
}

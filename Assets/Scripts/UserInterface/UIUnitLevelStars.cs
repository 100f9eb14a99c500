using UnityEngine;

// A row of level stars (its children, in order): the first `level` are shown, the rest hidden.
public class UIUnitLevelStars : MonoBehaviour
{
	public void ShowLevelStars(int level)
	{
		for (int i = 0; i < transform.childCount; ++i)
		{
			transform.GetChild(i).gameObject.SetActive(i < level);
		}
	}
}

/*
 * Spawns health bars from one of two prefabs, parents them under this manager and tracks them in a
 * list. Each frame every bar is updated, and bars whose update returns false are removed and
 * destroyed. The list is created in Start, so bars can only be created after Start has run.
 */
using UnityEngine;
using System.Collections.Generic;

public class UIHealthBarManager : MonoBehaviour 
{ 
	public static UIHealthBarManager Instance { get; set; }
	
	public GameObject uiHealthBarBuildingPrefab;
	public GameObject uiHealthBarUnitPrefab;
	
	private List<UIHealthBar>		uiHealthBarActiveList;
	
	void Awake()
	{
		Instance = this;
		// The manager persists across scene loads, and so do the bars parented to it, so CleanUp
		// is how they get removed.
		DontDestroyOnLoad(this);
	}
	
	void Start()
	{
		uiHealthBarActiveList = new List<UIHealthBar>();
	}
	
	void OnDestroy()
	{
		Instance = null;
	}
	
	void Update()
	{
		UIHealthBar uiHealthBar;
		int listSize = uiHealthBarActiveList.Count;
		
		// Iterating backwards lets entries be removed without skipping any not yet visited.
		for (int i=listSize-1; i >= 0; --i)
		{
			uiHealthBar = uiHealthBarActiveList[i];
			if (uiHealthBar.UpdateHealth() == false)
			{
				uiHealthBarActiveList.Remove(uiHealthBar);
				DestroyObject(uiHealthBar.gameObject);
			}
		}
	}
	
	public void CreateHealthBarForObject(GameObject objectToWatch, Vector3 offset, bool healthBarForBuilding=false)
	{
		Vector3 position = objectToWatch.transform.position + offset;
		
		GameObject healthBarGameObject;
		if (healthBarForBuilding)
			healthBarGameObject = Instantiate(uiHealthBarBuildingPrefab, position, Quaternion.identity) as GameObject;
		else
			healthBarGameObject = Instantiate(uiHealthBarUnitPrefab, position, Quaternion.identity) as GameObject;

		UIHealthBar healthBar = healthBarGameObject.GetComponent<UIHealthBar>();
		healthBarGameObject.transform.parent = transform;
		healthBar.Initialise(objectToWatch, offset);
		uiHealthBarActiveList.Add(healthBar);
	}
	
	public void CleanUp()
	{
		UIHealthBar uiHealthBar;
		int listSize = uiHealthBarActiveList.Count;
		
		for (int i=listSize-1; i >= 0; --i)
		{
			uiHealthBar = uiHealthBarActiveList[i];
			uiHealthBarActiveList.Remove(uiHealthBar);
			DestroyObject(uiHealthBar.gameObject);
		}
	}
}

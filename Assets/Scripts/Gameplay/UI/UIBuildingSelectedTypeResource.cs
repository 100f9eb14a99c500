/*
 * Panel for a production building with a collect button. The selected building is cast to
 * BuildingResource, its type picks a food or metal icon, and the button is dimmed to half alpha
 * while CanCollect is false. Update polls CanCollect each frame and restyles the button only when
 * the value changes. Clicking collect either asks BuildingManager to collect or, when the matching
 * storages are full, shows a localised storage-full error naming the store type.
 */
using UnityEngine;

public class UIBuildingSelectedTypeResource : UIBuildingSelectedType
{
	// Component Variables
	public GameObject collectButton = null;
	public tk2dSprite resourceSprite = null;

	private BuildingResource buildingResourceSelected = null;
	private bool buildingCanCollectLast = false;
	
	// Methods
	public override void Enable(Building building)
	{
		// Assigned before base.Enable; the as-cast yields null for a building that is not a
		// BuildingResource, and later reads of CanCollect would then fail.
		buildingResourceSelected = building as BuildingResource;

		base.Enable(building);
		
		InitialiseEvents();

		// Seeded with the opposite value so the first Update sees a mismatch: if CanCollect is
		// true, last starts false, the first Update restyles once, then stores true.
		buildingCanCollectLast = !buildingResourceSelected.CanCollect;

		if(collectButton)
		{		
			InitialiseResourceSprite();
			
			UpdateCollectButtonState();
		}
	}

	private void InitialiseResourceSprite()
	{
		if(resourceSprite)
		{
			// Farm gets the food icon; every other type falls through to metal.
			if(buildingResourceSelected.type == BuildingManager.BuildingType.Farm)
			{
				resourceSprite.SetSprite("UI_IconGeneric_Food_01");
			}
			else
			{
				resourceSprite.SetSprite("UI_IconGeneric_Metal_01");
			}
		}
	}
	
	public override void Disable()
	{
		FinaliseEvents();
		
		base.Disable();

		buildingResourceSelected = null;
	}
	
	protected override void InitialiseEvents()
	{
		base.InitialiseEvents();
		
		if(collectButton)
		{
			collectButton.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
			collectButton.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
			collectButton.GetComponent<tk2dUIItem>().OnClick += CollectButtonClicked;
		}
	}
	
	protected override void FinaliseEvents()
	{
		if(collectButton)
		{
			collectButton.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
			collectButton.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
			collectButton.GetComponent<tk2dUIItem>().OnClick -= CollectButtonClicked;
		}
		
		base.FinaliseEvents();
	}
	
	protected virtual void Update()
	{
		if(collectButton)
		{
			// Compared before storing so a restyle happens only on a transition, not every frame.
			if(buildingCanCollectLast != buildingResourceSelected.CanCollect)
			{
				UpdateCollectButtonState();
			}

			buildingCanCollectLast = buildingResourceSelected.CanCollect;
		}
	}
	
	private void UpdateCollectButtonState()
	{
		tk2dSprite[] sprites = collectButton.GetComponentsInChildren<tk2dSprite>();
		
		Color colour;
		
		foreach(tk2dSprite sprite in sprites)
		{
			colour = sprite.color;
		
			// Only alpha changes, so each child keeps its own RGB tint.
			if(buildingResourceSelected.CanCollect == false)
				colour.a = 0.5f;
			else
				colour.a = 1f;
		
			sprite.color = colour;
		}

		tk2dTextMesh[] textMeshes = collectButton.GetComponentsInChildren<tk2dTextMesh>();
		
		foreach(tk2dTextMesh textMesh in textMeshes)
		{
			colour = textMesh.color;
			
			if(buildingResourceSelected.CanCollect == false)
				colour.a = 0.5f;
			else
				colour.a = 1f;
			
			textMesh.color = colour;
			// Text meshes need Commit for the new colour to take effect.
			textMesh.Commit();
		}
    }

	// Events
	private void CollectButtonClicked()
	{
		if(collectInProgress == false)
		{
			CollectResource();
		}
	}
	
	// Internal Methods
	private bool collectInProgress = false;

	private void CollectResource()
	{
		BuildingManager buildingManager = BuildingManager.Instance;

		BuildingManager.BuildingType productionType = buildingSelected.type;

		// When storage is full nothing is collected; only the error is shown.
		if(buildingManager.AreResourceStoragesFull(buildingSelected) == false)
		{
			BuildingManager.Instance.CollectResource(buildingSelected);
		}
		else
		{
			LocalisationManager localisationManager = LocalisationManager.Instance;

			string errorMessageTemplate = localisationManager.GetString("error_storagesfull");
			
			// Stays "Unknown" for any production type other than Farm or MetalMine.
			string storageBuildingType = "Unknown";

			if(productionType == BuildingManager.BuildingType.Farm)
			{
				storageBuildingType = localisationManager.GetString("building_type_" + BuildingManager.BuildingType.FoodStore.ToString());
			}
			else if(productionType == BuildingManager.BuildingType.MetalMine)
			{
				storageBuildingType = localisationManager.GetString("building_type_" + BuildingManager.BuildingType.MetalStore.ToString());
			}
			
			StructureController.Instance.PushErrorMessage(string.Format(errorMessageTemplate, storageBuildingType), false);
		}

		collectInProgress = false;
	}

}

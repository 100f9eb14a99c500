/*
 * Picks the shop icon sprite for one building type in Awake, based on the player's allegiance. The
 * sprite name is built from the allegiance name plus a per-building suffix. The sprite is taken
 * from the human or alien sprite collection held by BuildingManager, with walls using their own
 * collection. The icon is then shifted so the sprite's bounds centre sits on the object's original
 * position. Engineer is a UI icon with two fixed sprite names and skips both the collection choice
 * and the shift.
 */
using UnityEngine;
using FallingSkies;
using Constants = FallingSkies.Constants;

public class ShopBuildingIcon : MonoBehaviour 
{
	/// <summary>
	/// Engineer must stay handled before the switch, which has no case for it and would leave
	/// sprite_str empty.
	/// </summary>
	public enum Building
	{
		Farm,
		FoodStorage,
		MetalMine,
		MetalStorage,
		Wall,
		Barracks,
		Workshop,
		Academy,
		StraightShooter,
		SpreadShooter,
		HeavyWeaponPlatform,
		LongRangeShooter,
		Engineer
	};
	
	// Variables for setting sprites
	public Building				building;

	private void Awake()
	{
		// Get the Sprite
		tk2dSprite sprite = GetComponent<tk2dSprite>();
		
		// Define the skin
		Constants.Allegiance allegiance = GameSystems.Instance.playerData.allegiance;
		// The enum member name becomes the sprite name prefix, so Human with Farm gives
		// "Human_Farm_01".
		string skin = allegiance.ToString();
		
		// Sprite to use
		string sprite_str = string.Empty;
		
		// Engineer - This one is a part of the UI - so isnt a building
		if (this.building == Building.Engineer)
		{
			if (allegiance == Constants.Allegiance.Human)
			{
				sprite.SetSprite("UI_IconShopEngineer_01");
		
			}
			else
			{
				sprite.SetSprite("UI_IconShopEngineer_02");
			}
			
			// Returning here leaves the Engineer icon at its authored position, with no bounds
			// shift.
			return;
		}
		
        // Set the sprite
        switch (building)
        {
            case Building.Farm:
                sprite_str =  skin + "_Farm_01";
                break;
            case Building.FoodStorage:
                sprite_str =  skin + "_FoodStore_01";
                break;
            case Building.MetalMine:
                sprite_str =  skin + "_MetalMine_01";
                break;
            case Building.MetalStorage:
                sprite_str =  skin + "_MetalStore_01";
                break;
            case Building.Wall:
                sprite_str =  skin + "_Wall_01";
                break;
            case Building.Barracks:
                sprite_str =  skin + "_Barracks_01";
                break;
            case Building.Workshop:
                sprite_str =  skin + "_Workshop_01";
                break;
            case Building.Academy:
                sprite_str =  skin + "_Academy_01";
                break;
            case Building.StraightShooter:
                sprite_str =  skin + "_Tower_Straight_01";
                break;
            case Building.SpreadShooter:
                sprite_str =  skin + "_Tower_Spread_01";
                break;
            case Building.HeavyWeaponPlatform:
                sprite_str =  skin + "_Tower_Heavy_01";
                break;
            case Building.LongRangeShooter:
                sprite_str =  skin + "_Tower_Long_01";
                break;
		}
				
		// Use the right building sprite collection
		GameObject collection;
		BuildingManager buildingManager = BuildingManager.Instance;
		// Any allegiance other than Human takes the alien collections; buildings other than walls
		// always use the first collection entry.
		if (allegiance == Constants.Allegiance.Human)
		{
			if (building == Building.Wall)
			{
				collection = buildingManager.wallHumanSpriteCollectionPrefab;
			}
			else
			{
				collection = buildingManager.buildingHumanSpriteCollectionPrefabs[0];
			}

		}
		else
		{
			if (building == Building.Wall)
			{
				collection = buildingManager.wallAlienSpriteCollectionPrefab;
			}
			else
			{
				collection = BuildingManager.Instance.buildingAlienSpriteCollectionPrefabs[0];
			}
		}
		
		// Assign the sprite to the component
		sprite.SetSprite(collection.GetComponent<tk2dSpriteCollection>().spriteCollection, sprite_str);
		
		// Adjust the position due to the difference in size to 64	
		Vector3 boundsCenter = sprite.GetBounds().center;
		// The bounds centre is in local units, so each axis is scaled by the parent's lossyScale
		// before subtracting; a centre of (0.5, -0.25, 0) under a parent scale of 2 moves the icon
		// by (-1, 0.5, 0).
		transform.position -= new Vector3(transform.parent.lossyScale.x * boundsCenter.x, transform.parent.lossyScale.y *boundsCenter.y, transform.parent.lossyScale.z *boundsCenter.z); 
	}
}

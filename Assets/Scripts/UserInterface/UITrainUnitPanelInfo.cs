/*
 * Fills an info panel that describes one unit archetype. UpdatePanel reads the unit's stored level
 * from playerData, then updates the level stars, four stat bars, the localised name, level and
 * description text, and the allegiance-specific info sprite, and finally records the archetype
 * being shown. The damage, health and cost bars show the current level's value as a fraction of
 * the Level_5 value from gameData, and a fourth bar shows slot size. Text comes from
 * LocalisationManager through keys built from the allegiance and the archetype name.
 */
using FallingSkies;
using Constants = FallingSkies.Constants;
using UnityEngine;


public class UITrainUnitPanelInfo : MonoBehaviour 
{

	/// <summary>
	/// Each value indexes infoBars, so that array needs entries in the order UpdateInfoBars uses:
	/// damage, health, cost, size.
	/// </summary>
	private enum InfoBar
	{
		A,
		B,
		C,
		D,
		Count
	}

	public GameObject uiSpriteCollectionPrefab;
	public GameObject unitSprite;
	public GameObject[] infoBars;
	public GameObject UnitLevelStars;
	public GameObject UnitNameText;
	public GameObject UnitDescriptionText;
	public GameObject unitLevelText;
	
	/// <summary>
	/// Holds UnitCount until UpdatePanel first assigns the archetype on show.
	/// </summary>
	private ActorManager.Archetype unitArchetypeShowing=ActorManager.Archetype.UnitCount;
	
	public ActorManager.Archetype UnitArchetypeShowing
	{
		get
		{
			return unitArchetypeShowing;
		}
		set
		{
			unitArchetypeShowing=value;
		}
	}
	
	
	public void UpdatePanel( ActorManager.Archetype unitArchetype )
	{
	    GameSystems gameSystems=Singleton<GameSystems>.Instance;
		int unitArchetypeIndex=(int)unitArchetype;
		// aUnitLevels is indexed by the archetype's enum value and holds a 1-based level.
		int unitLevel=gameSystems.playerData.aUnitLevels[unitArchetypeIndex];
	    
		UpdateUnitLevelStars( unitLevel );
		UpdateInfoBars(unitArchetypeIndex, unitLevel);
		UpdateUnitDescription( unitArchetype );
		UpdateUnitSprite( unitArchetype );
	
	    UnitArchetypeShowing=unitArchetype;
	}
	
	/// <summary>
	/// Builds the name from a prefix, the archetype name and "_Info", then resolves it in the
	/// prefab's sprite collection data. Any allegiance other than Human gets the alien prefix.
	/// </summary>
	private void UpdateUnitSprite( ActorManager.Archetype unitArchetype )
	{
		tk2dSpriteCollection spriteCollection=uiSpriteCollectionPrefab.GetComponent<tk2dSpriteCollection>();
	    tk2dSpriteCollectionData spriteData=spriteCollection.spriteCollection;
					
		Constants.Allegiance allegiance=Singleton<GameSystems>.Instance.playerData.allegiance;
		string sprite_prefix= Constants.Allegiance.Human==allegiance ? "UI_Icon_H" : "UI_Icon_A";
		string sprite_suffix="_Info";	
		string spriteName=sprite_prefix+unitArchetype.ToString()+sprite_suffix;
				
		tk2dSprite sprite_component=unitSprite.GetComponent<tk2dSprite>();
		sprite_component.SetSprite(spriteData, spriteName);
	}
	
	private void UpdateUnitLevelStars( int unitLevel )
	{
		if(UnitLevelStars)
		{
			UIUnitLevelStars level_stars_comnponent=UnitLevelStars.GetComponent<UIUnitLevelStars>();
			level_stars_comnponent.ShowLevelStars( unitLevel );
		}
	}
	
	private void UpdateInfoBars( int unitArchetypeIndex, int unitLevel )
	{
		GameSystems gameSystems=Singleton<GameSystems>.Instance;
		
		GameData gameData=gameSystems.gameData;
		float current, maximum; 
		
		// -1 to do the unit level up because they should be level 1, not 0
		int unitLevelIndex=Mathf.Max(unitLevel-1, 0);
		
		// damage
		current=(float)gameData.unitDamage[unitArchetypeIndex, unitLevelIndex];
		// The bar's denominator is the Level_5 column. For example, damage 20 now and 80 at
		// Level_5 gives a bar value of 0.25.
		maximum=(float)gameData.unitDamage[unitArchetypeIndex,(int)ActorManager.ActorLevel.Level_5];
		UpdateInfoBar( UITrainUnitPanelInfo.InfoBar.A,  current, maximum);
		
		// health
		current=(float)gameData.unitHealth[unitArchetypeIndex, unitLevelIndex];
		maximum=(float)gameData.unitHealth[unitArchetypeIndex,(int)ActorManager.ActorLevel.Level_5];
		UpdateInfoBar( UITrainUnitPanelInfo.InfoBar.B,  current, maximum);
		
		// cost
		current=(float)gameData.unitCosts[unitArchetypeIndex, unitLevelIndex];
		maximum=(float)gameData.unitCosts[unitArchetypeIndex,(int)ActorManager.ActorLevel.Level_5];
		UpdateInfoBar( UITrainUnitPanelInfo.InfoBar.C,  current, maximum);

		// size
	    current=(float)gameData.unitSizes[unitArchetypeIndex];
		// Current and maximum are both the unit's size, so this bar shows as full and its value
		// text shows the slot count. Only this bar passes a label.
		maximum=(float)gameData.unitSizes[unitArchetypeIndex];
		string label=LocalisationManager.Instance.GetString("unit_info_slots_required");
		
		UpdateInfoBar( UITrainUnitPanelInfo.InfoBar.D,  current, maximum, label);
	}
	
	/// <summary>
	/// Sets ProgressBarCurrent to current divided by max, and sets ValueText to current rounded
	/// with group separators, so 1234.6 shows as "1,235". InfoLabel is written only when a
	/// non-empty label is passed, so the other bars keep whatever label they already have.
	/// </summary>
	private void UpdateInfoBar( UITrainUnitPanelInfo.InfoBar infoBarType, float progressCurr, float progressMax, string label="")
	{
		GameObject infoBar=infoBars[(int)infoBarType];
		Transform progressBarTransform=infoBar.transform.FindChild("ProgressBarCurrent");
		
		GameObject progressBarGameObject=null;
		
		if(progressBarTransform)
		{
			progressBarGameObject=progressBarTransform.gameObject;
			if(progressBarGameObject)
			{
				tk2dUIProgressBar progressBar=progressBarGameObject.GetComponent<tk2dUIProgressBar>();
				progressBar.Value=progressCurr/progressMax;
			}
		}
		
		Transform valueTransform=infoBar.transform.FindChild("ValueText");
		if(valueTransform)
		{
			// Reuses the variable to hold the value text object rather than the bar.
			progressBarGameObject=valueTransform.gameObject;
			if(progressBarGameObject)
			{
			   tk2dTextMesh textMesh=progressBarGameObject.GetComponent<tk2dTextMesh>();
			   textMesh.text=string.Format("{0:#,0}",progressCurr);
			   textMesh.Commit();
			}
		}
		
		if(label!=string.Empty)
		{
			Transform labelTransform=infoBar.transform.FindChild("InfoLabel");
			if(labelTransform)
			{
			   GameObject labelGameObject=labelTransform.gameObject;
			   if(labelGameObject)
			   {
			      tk2dTextMesh textMesh=labelGameObject.GetComponent<tk2dTextMesh>();
				  textMesh.text=label;
		          textMesh.Commit();
			   }
			}
		}
	}
    
    /// <summary>
    /// A non-Alien allegiance uses the human key prefix. The name key is the prefix plus the
    /// archetype name, and the description key adds "_info".
    /// </summary>
    private void UpdateUnitDescription( ActorManager.Archetype unitArchetype )
	{
		string unit_string_id;
		if(Singleton<GameSystems>.Instance.playerData.allegiance==Constants.Allegiance.Alien)
		{
			unit_string_id="unit_archetype_alien_";
		}
		else
		{
			unit_string_id="unit_archetype_human_";
		}
		
		if(UnitNameText)
		{
			// move the unit level text to the right of the unit type
		    Vector3 unitLevelPosition=UnitNameText.transform.position;
			tk2dTextMesh unit_name_mesh=UnitNameText.GetComponent<tk2dTextMesh>();
			if(unit_name_mesh)
			{
				string stringText=LocalisationManager.Instance.GetString(unit_string_id+unitArchetype.ToString());
                unit_name_mesh.text=stringText;
				unit_name_mesh.Commit();
				
				// Places the level text 10 units past the measured width of the name string.
				// Without a name mesh, the level text goes at the name's own position.
				Vector2 unitNameLength=unit_name_mesh.GetMeshDimensionsForString(stringText);
				unitLevelPosition.x+=unitNameLength.x+10; // 10 is a arbitrary offset for a little space between the unit name and the level text
			}
						
			if(unitLevelText)
			{
				unitLevelText.transform.position=unitLevelPosition;
			
				tk2dTextMesh unitLevelMesh=unitLevelText.GetComponent<tk2dTextMesh>();
				if(unitLevelMesh)
				{
					// Subtracts 1 to convert the stored 1-based level into ActorLevel. The enum
					// name then serves as a localisation key and is shown in parentheses.
					ActorManager.ActorLevel unitActorLevel=(ActorManager.ActorLevel)(Singleton<GameSystems>.Instance.playerData.aUnitLevels[(int)unitArchetype]-1);
					unitLevelMesh.text=string.Format("({0})",LocalisationManager.Instance.GetString(unitActorLevel.ToString()));
					unitLevelMesh.Commit();
				}
			}
		}
		
		if(UnitDescriptionText)
		{
			// display the info text for this unit type
			string info_offset="_info";
			tk2dTextMesh unit_info_mesh=UnitDescriptionText.GetComponent<tk2dTextMesh>();
			if(unit_info_mesh)
			{
			   unit_info_mesh.text=LocalisationManager.Instance.GetString(unit_string_id+unitArchetype.ToString()+info_offset);
			   unit_info_mesh.Commit();
			}
		}
	}
	
	
}

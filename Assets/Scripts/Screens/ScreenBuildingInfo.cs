/*
 * Shows a details screen for whichever building BuildingManager reports as selected. Enable wires
 * the exit button's events and then fills the title, the sprite, the description and, for
 * barracks, a unit panel. It then picks a layout of up to three progress bars (infoBars) by
 * building type. Disable unhooks the same handlers, so Enable and Disable are meant to run in
 * pairs. While the screen is active, Update redraws the bars every frame whenever the selection is
 * a BuildingResource, so the stored amount and production rate stay current.
 */
using UnityEngine;


public class ScreenBuildingInfo : StructureScreen {

	/// <summary>
	/// A, B and C cast to 0, 1 and 2 and index the infoBars array, so that array needs at least
	/// three entries in this order.
	/// </summary>
	enum InfoBar { A, B, C, Count };

	public GameObject btnExit;		

	public GameObject[] infoBars;
	public GameObject infoText;
	public GameObject buildingSprite;
	public GameObject textBuildingName;
	public GameObject textBuildingLevel;
	public GameObject barracksPanel;
	public GameObject[] barracksPanelUnitSlots;

	public static string screenName = "ScreenBuildingInfo";
	/// <summary>
	/// Returns the object's ToString() result, not the static screenName field.
	/// </summary>
	public string ScreenName { get { return this.ToString(); } }

	// Use this for initialization
	private void Start () {		
	}

	#region Events

	/// <summary>
	/// Adds handlers with +=, so each call adds another copy; calling this twice without
	/// FinaliseEvents would make each handler run twice per press.
	/// </summary>
	public void InitialiseEvents( ) {
		btnExit.GetComponent<tk2dUIItem>().OnUpUIItem += Item_OnUpUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnDownUIItem += Item_OnDownUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnClick += BtnExit_OnClick;
	}

	/// <summary>
	/// Removes exactly the three handlers that InitialiseEvents added, which leaves the button free
	/// of this screen's callbacks once it is closed.
	/// </summary>
	public void FinaliseEvents( ) {
		btnExit.GetComponent<tk2dUIItem>().OnUpUIItem -= Item_OnUpUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnDownUIItem -= Item_OnDownUIItem;
		btnExit.GetComponent<tk2dUIItem>().OnClick -= BtnExit_OnClick;
	}

	#endregion

	/// <summary>
	/// Wires the events before the null check, so Disable can unhook them even when no building was
	/// selected and the rest of the screen stayed unfilled.
	/// </summary>
	public override void Enable()
	{
		InitialiseEvents( );

		BuildingManager bldgMgr = BuildingManager.Instance;
		Building building = bldgMgr.BuildingSelected;	
		
		if( null != building )
		{

			InitialiseBuildingTitle( building );
			InitialiseBuildingSprite( building );
			InitialiseBuildingInfo( building );
			// Runs before UpdateInfoBars, so the barracks panel is shown or hidden before the bars
			// are set.
			InitialiseBuildingUniquePanels( building );

			UpdateInfoBars( building );

			// Sends one "info" analytics event each time the screen opens on a selected building,
			// with its type and level as strings.
			BusinessAnalyticsManager.Instance.SendCustomUserEvent( "info", Singleton<GameSystems>.Instance.GetUserIdString(),
																string.Empty, building.type.ToString(),
																Singleton<GameSystems>.Instance.GetUserIdString(), building.Level.ToString() );
		}
	}

	public override void Disable()
	{
		FinaliseEvents();
	}

	/// <summary>
	/// Redraws only the gatherer layout, because the as cast gives null for any building that is
	/// not a BuildingResource; other types keep the bars Enable set.
	/// </summary>
	void Update( ) {
		BuildingManager bldgMgr = BuildingManager.Instance;		
		
		BuildingResource bldgResource = bldgMgr.BuildingSelected as BuildingResource;
		if( null != bldgResource ) {
			UpdateInforBarsForResourceGatherer( bldgResource );
		}
	}

	/// <summary>
	/// Sets the localised name, then places the level text to the right of it using the name's
	/// measured mesh width.
	/// </summary>
	void InitialiseBuildingTitle( Building building ) {

		if( textBuildingName ) {

			LocalisationManager localMgr = LocalisationManager.Instance;

			tk2dTextMesh tm;											// Our text mesh variable
			Vector2 	charSize = Vector2.zero;						// Character size
			tm = textBuildingName.GetComponent<tk2dTextMesh>();			// Get the component tk2dTextMesh
			// Builds the key from the enum name; for example type Farm looks up
			// "building_type_Farm", and the result is upper-cased.
			string uiText = localMgr.GetString( "building_type_" + building.type.ToString() ).ToUpper();
			tm.text = uiText;										// Set the text
			tm.Commit();												// Update the text
			// Measured after Commit, so the width matches the text just set.
			charSize = tm.GetMeshDimensionsForString( uiText );		// Get the character size

			if( textBuildingLevel ) {
				tm = textBuildingLevel.GetComponent<tk2dTextMesh>();			// Get the component tk2dTextMesh
				string localisedText = localMgr.GetString( building.LevelString );
				tm.text = string.Format( "({0})", localisedText ).ToUpper();
				tm.Commit();													// Update the text

				Vector3 uiPosition = textBuildingName.transform.position;

				// Update ui text position offset by character size
				uiPosition.x += charSize.x + 10f;
				textBuildingLevel.transform.position = uiPosition;

			}
		}
	}

	/// <summary>
	/// Picks a sprite collection prefab by the player's allegiance and the building's level, then
	/// shows the sprite named for allegiance, type and level.
	/// </summary>
	void InitialiseBuildingSprite( Building building ) {
		if( buildingSprite ) {		
			BuildingManager bldgMgr = BuildingManager.Instance;

			GameSystems gameSys = Singleton<GameSystems>.Instance;
			tk2dSprite tex = buildingSprite.GetComponent<tk2dSprite>();

			GameObject spritePrefab = null;
			// Level is used as an array index straight into the per-level prefab arrays, so it has
			// to fall within their bounds.
			int bldgLevelIdx = building.Level;

			FallingSkies.Constants.Allegiance allegiance = gameSys.playerData.allegiance;
			// Only the Human and Alien cases assign a prefab; any other allegiance leaves
			// spritePrefab null and skips SetSprite.
			switch( allegiance ) {
			case FallingSkies.Constants.Allegiance.Human:
				if( building.type != BuildingManager.BuildingType.Wall ) {
					spritePrefab = bldgMgr.buildingHumanSpriteCollectionPrefabs[ bldgLevelIdx ];
				}
				else {
					spritePrefab = bldgMgr.wallHumanSpriteCollectionPrefab;
				}
				break;

			case FallingSkies.Constants.Allegiance.Alien:
				if( building.type != BuildingManager.BuildingType.Wall ) {
					spritePrefab = bldgMgr.buildingAlienSpriteCollectionPrefabs[ bldgLevelIdx ];
				}
				else {
					spritePrefab = bldgMgr.wallAlienSpriteCollectionPrefab;
				}
				break;
			}

			if( spritePrefab ) {
				// Level is shifted to one-based and padded to two digits; for example Human, Farm,
				// Level 2 gives "Human_Farm_03".
				string spriteName = string.Format( "{0}_{1}_{2:00}", allegiance, building.type, building.Level + 1 );
				tk2dSpriteCollectionData spriteCollection = spritePrefab.GetComponent<tk2dSpriteCollection>().spriteCollection;
								
				tex.SetSprite( spriteCollection, spriteName );
				
			}

			Vector3 spritePosition = buildingSprite.transform.localPosition;			
			// Setting the local position to the negated bounds centre moves the sprite's visual
			// centre onto its parent's origin, whatever the sprite's pivot; the localPosition read
			// just above is overwritten here.
			spritePosition = -tex.GetBounds().center;
			
			buildingSprite.transform.localPosition = spritePosition;
		}
	}

	void InitialiseBuildingInfo( Building building ) {
		if( infoText ) {
			LocalisationManager localMgr = LocalisationManager.Instance;

			tk2dTextMesh tm = infoText.GetComponent<tk2dTextMesh>();			// Get the component tk2dTextMesh
			// The description key adds "_info" to the title key, for example
			// "building_type_Farm_info".
			string localisedText = localMgr.GetString( "building_type_" + building.type.ToString() + "_info" );
			tm.text = localisedText;												// Set the text
			tm.Commit();														// Update the text
		}
	}

	/// <summary>
	/// Sets the panel's visibility on every open, so it shows only for barracks and is hidden again
	/// for any other type.
	/// </summary>
	void InitialiseBuildingUniquePanels( Building building ) {
		if( barracksPanel ) {
			if( building.type == BuildingManager.BuildingType.Barracks ) {
				InitialiseBarracksPanel();
				barracksPanel.SetActive( true );
			}
			else {
				barracksPanel.SetActive( false );
			}			
		}
	}

	/// <summary>
	/// Packs unit types with a count above zero into consecutive slots, then clears the children of
	/// the slots left over.
	/// </summary>
	void InitialiseBarracksPanel() {

		PlayerData playerData = Singleton<GameSystems>.Instance.playerData;

		int slotIdx = 0;
		for( int i = 0; i < playerData.aUnitData.Length; ++i ) {
			
			int unitCount = playerData.aUnitData[ i ].unitCount;
			// Types with a count of zero use up no slot. Example: counts {0, 3, 0, 5} fill slot 0
			// with type 1 and slot 1 with type 3, and later slots are cleared below.
			if( unitCount > 0 ) {
				if( barracksPanelUnitSlots[ slotIdx ] ) {
					for( int k = 0; k < barracksPanelUnitSlots[ slotIdx ].transform.childCount; k++ ) {

						// get the child
						GameObject child = barracksPanelUnitSlots[ slotIdx ].transform.GetChild( k ).gameObject;

						// Children are matched by their GameObject name, so the slot prefabs need
						// children named exactly "Image", "UnitCountText" and "UIUnitLevelStars"
						// for those parts to be set.
						switch( child.name ) {
						case "Image":
							// The sync lookups for sprite names are heavily based on player allegance
							string spriteName = string.Empty;
							// The loop index i is compared with UnitType values, so aUnitData has
							// to be ordered by that enum; Alien players get the "A" icon variant
							// and all others get the "H" variant.
							switch( i ) {
							case (int)FallingSkies.Constants.UnitType.CloseRange:
								spriteName = playerData.allegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_ACloseRange" : "UI_Icon_HCloseRange";						
								break;
							case (int)FallingSkies.Constants.UnitType.LongRange:
								spriteName = playerData.allegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_ALongRange" : "UI_Icon_HLongRange";
								break;
							case (int)FallingSkies.Constants.UnitType.Scout:
								spriteName = playerData.allegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_AScout" : "UI_Icon_HScout";
								break;
							case (int)FallingSkies.Constants.UnitType.CloseRangeElite:
								spriteName = playerData.allegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_ACloseRangeElite" : "UI_Icon_HCloseRangeElite";
								break;
							case (int)FallingSkies.Constants.UnitType.LongRangeElite:
								spriteName = playerData.allegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_ALongRangeElite" : "UI_Icon_HLongRangeElite";
								break;
							case (int)FallingSkies.Constants.UnitType.ScoutElite:
								spriteName = playerData.allegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_AScoutElite" : "UI_Icon_HScoutElite";
								break;
							case (int)FallingSkies.Constants.UnitType.Healer:
								spriteName = playerData.allegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_AHealer" : "UI_Icon_HHealer";
								break;
							case (int)FallingSkies.Constants.UnitType.HeavyWeapons:
								spriteName = playerData.allegiance == FallingSkies.Constants.Allegiance.Alien ? "UI_Icon_AHeavyWeapons" : "UI_Icon_HHeavyWeapons";
								break;
							}

							tk2dSprite sprite = child.GetComponent<tk2dSprite>();
							sprite.SetSprite( spriteName );

							child.SetActive( true );

							break;
						case "UnitCountText":
							
							tk2dTextMesh tm = child.GetComponent<tk2dTextMesh>();
							// For example, a count of 5 shows "5x".
							tm.text = unitCount.ToString() + "x";
							tm.Commit();
							child.SetActive( true );

							break;
						case "UIUnitLevelStars":
							// aUnitLevels is indexed by the same unit type index as aUnitData.
							int unitLevel = playerData.aUnitLevels[ i ];
							UIUnitLevelStars uiUnitLevelStar = child.GetComponent<UIUnitLevelStars>();
							uiUnitLevelStar.ShowLevelStars( unitLevel );
							break;
						}

					}
				}

				// Moves on only after a type with units was drawn, which keeps the filled slots
				// next to each other.
				++slotIdx;
			}
		}

		// Hide unused slots
		for( ; slotIdx < barracksPanelUnitSlots.Length; ++slotIdx ) {
				
			for( int k = 0; k < barracksPanelUnitSlots[ slotIdx ].transform.childCount; k++ ) {
				// get the child
				GameObject child = barracksPanelUnitSlots[ slotIdx ].transform.GetChild( k ).gameObject;
				child.SetActive( false );
			}
		}

	}

	/// <summary>
	/// Picks a three-bar layout by building type; types not listed fall to the default and show
	/// health only.
	/// </summary>
	void UpdateInfoBars( Building building ) {
		switch( building.type ) {

		case BuildingManager.BuildingType.BaseCamp:
			UpdateInforBarsForBaseCamp( building );
			break;
		
		case BuildingManager.BuildingType.MetalMine:
		case BuildingManager.BuildingType.Farm:			
			// Update calls this same method each frame to keep these bars current.
			UpdateInforBarsForResourceGatherer( building );
			break;

		case BuildingManager.BuildingType.FoodStore:
		case BuildingManager.BuildingType.MetalStore:
			UpdateInforBarsForResourceStorage( building );
			break;

		case BuildingManager.BuildingType.Tower_Straight:
		case BuildingManager.BuildingType.Tower_Spread:
		case BuildingManager.BuildingType.Tower_Heavy:
		case BuildingManager.BuildingType.Tower_Long:
			UpdateInforBarsForTower( building );
			break;

		case BuildingManager.BuildingType.Barracks:
			UpdateInforBarsForBarracks( building );
			break;

		default:
			UpdateInforBarsForHealthOnly( building );
			break;
		}
	}

	void UpdateInforBarsForBaseCamp( Building building ) {
				
		// Shows the building's own capacity for its type and level, against the column-9 value as
		// the full bar.
		UpdateInfoBarForResourceCapacity( (int)InfoBar.A, building, "Food Capacity: ", true );
		UpdateInfoBarForResourceCapacity( (int)InfoBar.B, building, "Metal Capacity: ", true );
		UpdateInfoBarForHealth( (int)InfoBar.C, building );
	}

	void UpdateInforBarsForResourceGatherer( Building building ) {
		UpdateInfoBarForResourceGeneration( (int)InfoBar.A, building, "Capacity: ", true );
		UpdateInfoBarForProductionRate( (int)InfoBar.B, building );
		UpdateInfoBarForHealth( (int)InfoBar.C, building );
	}

	void UpdateInforBarsForResourceStorage( Building building ) {
		UpdateInfoBarForResourceCapacity( (int)InfoBar.A, building, "Capacity: ", true );		
		UpdateInfoBarForHealth( (int)InfoBar.B, building );
		HideInfoBar( (int)InfoBar.C );
	}

	void UpdateInforBarsForTower( Building building ) {
		UpdateInfoBarForDamage( (int)InfoBar.A, building );
		UpdateInfoBarForHealth( (int)InfoBar.B, building );
		HideInfoBar( (int)InfoBar.C );
	}

	void UpdateInforBarsForBarracks( Building building ) {		
		UpdateInfoBarForUnitCapacity( (int)InfoBar.A, building );
		UpdateInfoBarForHealth( (int)InfoBar.B, building );
		HideInfoBar( (int)InfoBar.C );
	}

	void UpdateInforBarsForHealthOnly( Building building ) {
		UpdateInfoBarForHealth( (int)InfoBar.A, building );
		HideInfoBar( (int)InfoBar.B );
		HideInfoBar( (int)InfoBar.C );
	}

	/// <summary>
	/// Reads the capacity table row for the building type. Column 9 is the bar maximum and the
	/// level column, clamped at zero, is the current value; for example, level -1 reads column 0.
	/// useBaseCampLevel is not read here.
	/// </summary>
	void UpdateInfoBarForResourceCapacity( int infoBarIndex, Building building, string capacityText, bool useBaseCampLevel = true ) {		
		GameSystems gameSys = Singleton<GameSystems>.Instance;
		GameData gameData = gameSys.gameData;
				
		int bldgLevelIdx = building.Level;
		int bldgType = (int)building.type;

		float capacityLimit = gameData.buildingCapacities[ bldgType, 9 ];
		float capacityCurr = gameData.buildingCapacities[ bldgType, Mathf.Max( bldgLevelIdx, 0 ) ];
		
		GameObject capacityBar = infoBars[ infoBarIndex ];
		if( capacityBar ) {
			Transform capacityTextSprite = capacityBar.transform.FindChild( "Text" );
			if( capacityTextSprite ) {
				GameObject capacityTextObject = capacityTextSprite.gameObject;
				if( capacityTextObject ) {
					tk2dTextMesh tm = capacityTextObject.GetComponent<tk2dTextMesh>();
					tm.text = capacityText;
					tm.Commit();
				}
			}

			UpdateInfoBarProgressBar( capacityBar, capacityCurr, capacityLimit );

			capacityBar.SetActive( true );
		}
	}

	/// <summary>
	/// Unlike the capacity bar, the maximum here is the capacity at the building's current level
	/// and the value is the amount stored now. For example, capacity 500 with 125 stored fills a
	/// quarter of the bar and shows "125". It uses the as cast, so this needs a BuildingResource.
	/// </summary>
	void UpdateInfoBarForResourceGeneration( int infoBarIndex, Building building, string capacityText, bool useBaseCampLevel = true ) {
		GameSystems gameSys = Singleton<GameSystems>.Instance;
		GameData gameData = gameSys.gameData;

		BuildingResource bldgResource = building as BuildingResource;
		
		int bldgLevelIdx = building.Level;
		int bldgType = (int)building.type;

		float capacityLimit = gameData.buildingCapacities[ bldgType, bldgLevelIdx ];
		float capacityCurr = bldgResource.ResourceStored;

		GameObject capacityBar = infoBars[ infoBarIndex ];
		if( capacityBar ) {
			Transform capacityTextSprite = capacityBar.transform.FindChild( "Text" );
			if( capacityTextSprite ) {
				GameObject capacityTextObject = capacityTextSprite.gameObject;
				if( capacityTextObject ) {
					tk2dTextMesh tm = capacityTextObject.GetComponent<tk2dTextMesh>();
					tm.text = capacityText;
					tm.Commit();
				}
			}

			UpdateInfoBarProgressBar( capacityBar, capacityCurr, capacityLimit );

			capacityBar.SetActive( true );
		}
	}

	/// <summary>
	/// Compares health at the current level, clamped at zero, with the column-9 health for the same
	/// type; it does not read the building's live health.
	/// </summary>
	void UpdateInfoBarForHealth( int infoBarIndex, Building building ) {
		GameSystems gameSys = Singleton<GameSystems>.Instance;
		GameData gameData = gameSys.gameData;
				
		int bldgLevelIdx = building.Level;
		int bldgType = (int)building.type;
		
		GameObject healthBar = infoBars[ infoBarIndex ];
		if( healthBar ) {
			Transform healthTextSprite = healthBar.transform.FindChild( "Text" );
			if( healthTextSprite ) {
				GameObject healthTextObject = healthTextSprite.gameObject;
				if( healthTextObject ) {
					tk2dTextMesh tm = healthTextObject.GetComponent<tk2dTextMesh>();
					tm.text = LocalisationManager.Instance.GetString( "screen_building_upgrade_building_health" );
					tm.Commit();
				}
			}

			float healthLimit = gameData.buildingHealth[ bldgType, 9 ];
			float healthCurr = gameData.buildingHealth[ bldgType, Mathf.Max( bldgLevelIdx, 0 ) ];		

			UpdateInfoBarProgressBar( healthBar, healthCurr, healthLimit );

			healthBar.SetActive( true );
		}
	}

	/// <summary>
	/// The hard cast throws InvalidCastException for a non-resource building. For types other than
	/// Farm and MetalMine the defaults give an empty bar showing "0 / min". The bar written is
	/// infoBars[B] itself.
	/// </summary>
	void UpdateInfoBarForProductionRate( int infoBarIndex, Building building ) {
		GameSystems gameSys = Singleton<GameSystems>.Instance;
		GameData gameData = gameSys.gameData;

		float productionLimit = 1, productionCurr = 0;

		BuildingResource bldgResource = (BuildingResource)building;
		if( building.type == BuildingManager.BuildingType.Farm ) {			
			// Compares the live ProductionRate with entry 9 of the farm rate table; the mine
			// branch uses the mine table in the same way.
			productionLimit = gameData.farmRates[ 9 ];
			productionCurr = bldgResource.ProductionRate;
		}
		else if( building.type == BuildingManager.BuildingType.MetalMine ) {
			productionLimit = gameData.mineRates[ 9 ];
			productionCurr = bldgResource.ProductionRate;
		}
				
		GameObject productionBar = infoBars[ (int)InfoBar.B ];
		if( productionBar ) {
			Transform productionTextSprite = productionBar.transform.FindChild( "Text" );
			if( productionTextSprite ) {
				GameObject productionTextObject = productionTextSprite.gameObject;
				if( productionTextObject ) {
					tk2dTextMesh tm = productionTextObject.GetComponent<tk2dTextMesh>();
					tm.text = LocalisationManager.Instance.GetString( "screen_building_upgrade_building_production_rate" );
					tm.Commit();
				}
			}

			UpdateInfoBarProgressBar( productionBar, productionCurr, productionLimit, " / min" );

			productionBar.SetActive( true );
		}
	}

	/// <summary>
	/// Like the health bar, but drawn from the attack damage table, with column 9 as the bar
	/// maximum.
	/// </summary>
	void UpdateInfoBarForDamage( int infoBarIndex, Building building ) {
		GameSystems gameSys = Singleton<GameSystems>.Instance;
		GameData gameData = gameSys.gameData;
				
		int bldgLevelIdx = building.Level;
		int bldgType = (int)building.type;
		
		GameObject damageBar = infoBars[ infoBarIndex ];
		if( damageBar ) {
			Transform damageTextSprite = damageBar.transform.FindChild( "Text" );
			if( damageTextSprite ) {
				GameObject damageTextObject = damageTextSprite.gameObject;
				if( damageTextObject ) {
					tk2dTextMesh tm = damageTextObject.GetComponent<tk2dTextMesh>();
					tm.text = LocalisationManager.Instance.GetString( "screen_building_upgrade_building_damage_per_second" );
					tm.Commit();
				}
			}

			float damageLimit = gameData.buildingAttackDamage[ bldgType, 9 ];
			float damageCurr = gameData.buildingAttackDamage[ bldgType, Mathf.Max( bldgLevelIdx, 0 ) ];

			UpdateInfoBarProgressBar( damageBar, damageCurr, damageLimit );

			damageBar.SetActive( true );
		}
	}

	/// <summary>
	/// Unit capacity depends only on the level, clamped at zero, because unitLimits is
	/// one-dimensional and the building type is not used.
	/// </summary>
	void UpdateInfoBarForUnitCapacity( int infoBarIndex, Building building ) {
		GameSystems gameSys = Singleton<GameSystems>.Instance;
		GameData gameData = gameSys.gameData;

		int bldgLevelIdx = building.Level;
		
		GameObject unitCapacityBar = infoBars[ infoBarIndex ];
		if( unitCapacityBar ) {
			Transform unitCapacityTextSprite = unitCapacityBar.transform.FindChild( "Text" );
			if( unitCapacityTextSprite ) {
				GameObject unitCapacityTextObject = unitCapacityTextSprite.gameObject;
				if( unitCapacityTextObject ) {
					tk2dTextMesh tm = unitCapacityTextObject.GetComponent<tk2dTextMesh>();
					tm.text = LocalisationManager.Instance.GetString( "screen_building_upgrade_building_unit_capacity" );
					tm.Commit();
				}
			}

			float unitCapacityLimit = gameData.unitLimits[ 9 ];
			float unitCapacityCurr = gameData.unitLimits[ Mathf.Max( bldgLevelIdx, 0 ) ];
			
			UpdateInfoBarProgressBar( unitCapacityBar, unitCapacityCurr, unitCapacityLimit );

			unitCapacityBar.SetActive( true );
		}
	}

	/// <summary>
	/// Fills the "ProgressBarCurrent" child with the current-to-maximum ratio and writes the
	/// current value to "ValueText". Either child being absent skips only that part.
	/// </summary>
	void UpdateInfoBarProgressBar( GameObject infoBar, float progressCurr, float progressMax, string extraText = "" ) {
		Transform barLeftSprite = infoBar.transform.FindChild( "ProgressBarCurrent" );
		if( barLeftSprite ) {
			GameObject barLeftObject = barLeftSprite.gameObject;
			if( barLeftObject ) {
				tk2dUIProgressBar pb = barLeftObject.GetComponent<tk2dUIProgressBar>();
				// Float division: 250 out of 1000 gives 0.25. A zero maximum gives infinity or NaN
				// rather than an exception.
				pb.Value = progressCurr / progressMax ;
			}
		}

		barLeftSprite = infoBar.transform.FindChild( "ValueText" );
		if( barLeftSprite ) {
			GameObject barLeftObject = barLeftSprite.gameObject;
			if( barLeftObject ) {
				tk2dTextMesh tm = barLeftObject.GetComponent<tk2dTextMesh>();
				// "#,0" rounds to a whole number with group separators; for example, 12345.6 with
				// " / min" shows "12,346 / min" in a culture that groups with commas.
				tm.text = string.Format( "{0:#,0}" + extraText, progressCurr );
				tm.Commit();
			}
		}
	}

	/// <summary>
	/// Each layout hides the slots it leaves out, because the Update methods only turn bars on;
	/// without this a bar from the last building shown would stay visible.
	/// </summary>
	void HideInfoBar( int infoBarIndex ) {
		GameObject infoBar = infoBars[ infoBarIndex ];
		infoBar.SetActive( false );
	}
		
	private void BtnExit_OnClick( ) {
		AudioManager.Instance.PlayOnceOff( AudioManager.Sounds.Click, Vector3.zero );

		// Plays the click first, then closes this screen by popping the full-screen stack.
		StructureController.Instance.PopFullScreen();
	}
	
	/// <summary>
	/// Adds the "Torus/Brighten" effect while the button is held down; Item_OnUpUIItem removes it
	/// on release.
	/// </summary>
	private void Item_OnDownUIItem(tk2dUIItem uiItem) {
		UIShader.Enable( uiItem.gameObject, "Torus/Brighten" );
	}

	private void Item_OnUpUIItem(tk2dUIItem uiItem) {		
		UIShader.Disable( uiItem.gameObject, "Torus/Brighten" );
	}


}

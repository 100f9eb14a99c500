/*
 * Drives one unit-training button in a tk2d UI and switches it between a locked state and an
 * unlocked state. Lock and Unlock each toggle the "Lock", "Cost" and "FoodIcon" children, set the
 * "UnitHead" sprite from the player's allegiance and unitArchetype, store the callbacks for that
 * state, and hook the tk2dUIItem events. Presses and releases are forwarded to whichever stored
 * delegates are non-null. The item down and up handlers swap UIShader materials to add or remove a
 * brightened highlight, and they keep monochrome when it is already active. isLocked makes
 * SetEnabled ignore locked buttons, and CleanUp unhooks the events and disables the shaders.
 */
using FallingSkies;
using Constants = FallingSkies.Constants;
using UnityEngine;


public class UITrainUnitButton : MonoBehaviour
{
	
	private GameObject costText;
	
	private GameObject unitSprite;
	
	public delegate void ButtonClicked( UITrainUnitButton trainUnitButton );
	/// <summary>
	/// Only Lock sets this and Unlock clears it, so after either call at most one of the two click
	/// delegates is non-null.
	/// </summary>
	private ButtonClicked lockedButtonClickedDelegate;
	
	private ButtonClicked unlockedButtonClickedDelegate;
	
	public delegate void ButtonReleased( UITrainUnitButton trainUnitButton );
	/// <summary>
	/// Only Unlock sets this, so ButtonUp does nothing while the button is locked.
	/// </summary>
	private ButtonReleased unlockedButtonReleasedDelegate;
	
	/// <summary>
	/// Its enum name is appended to the allegiance prefix in SetUnitSprite to form the sprite name,
	/// for example "UI_Icon_H" followed by the archetype name.
	/// </summary>
	public ActorManager.Archetype unitArchetype;
	private bool isLocked;
	
	/// <summary>
	/// Subscribes four handlers on this object's tk2dUIItem; FinaliseEvents removes the same four.
	/// </summary>
	private void InitialiseEvents()
	{
		tk2dUIItem tk2dButton=GetComponent<tk2dUIItem>();
		
		tk2dButton.OnDown+=ButtonDown;
		tk2dButton.OnRelease+=ButtonUp;
		tk2dButton.OnUpUIItem+=Item_OnUpUIItem;
		tk2dButton.OnDownUIItem+=Item_OnDownUIItem;
	}
	
	private void FinaliseEvents()
	{
		tk2dUIItem tk2dButton=GetComponent<tk2dUIItem>();
		
		tk2dButton.OnRelease-=ButtonUp;
		tk2dButton.OnDown-=ButtonDown;
		tk2dButton.OnUpUIItem-=Item_OnUpUIItem;
		tk2dButton.OnDownUIItem-=Item_OnDownUIItem;
	}
	
	/// <summary>
	/// SetCostText reads costText, so the "Cost" lookup has to run before SetCostText is called
	/// further down.
	/// </summary>
	public void Unlock( ButtonClicked buttonClicked, ButtonReleased buttonReleased, int cost )
	{
		Transform lockTransform=transform.FindChild( "Lock" );
		if(lockTransform)
		{
		    lockTransform.gameObject.SetActive(false);    
		}
		
		Transform costTransform=transform.FindChild("Cost");
		if(costTransform)
		{
			costText=costTransform.gameObject;
			costText.SetActive(true);
		}
		
		Transform foodIconTransform=transform.FindChild("FoodIcon");
		if(foodIconTransform)
		{
			foodIconTransform.gameObject.SetActive(true);
		}
		
		Transform unitSpriteTransform=transform.FindChild( "UnitHead" );
		if(unitSpriteTransform)
		{
			unitSprite=unitSpriteTransform.gameObject;
		}
		
		InitialiseEvents();
	
		SetUnitSprite();
		SetCostText( cost );
		
		// The shader queries and switches below run only after UIShader has cached this object's
		// materials.
		UIShader.CacheMaterials( gameObject );
		unlockedButtonClickedDelegate=buttonClicked;
		unlockedButtonReleasedDelegate=buttonReleased;
		lockedButtonClickedDelegate=null;
		
		// A button that is highlighted while monochrome keeps its highlight through Brighten;
		// otherwise Disable is called with Monochrome.
		if(UIShader.IsActiveShader(gameObject, "Torus/BrightenMonochrome"))
		{
		   UIShader.Enable( gameObject, "Torus/Brighten" );
		}
		else
		{
		   UIShader.Disable( gameObject, "Torus/Monochrome" );
		}
		
		isLocked=false;
	}
	
	/// <summary>
	/// Does nothing without a UnitHead child. Any allegiance other than Human or Alien leaves the
	/// prefix empty, and the sprite then stays unchanged.
	/// </summary>
	private void SetUnitSprite()
	{
		if(unitSprite)
		{
			Constants.Allegiance allegiance=Singleton<GameSystems>.Instance.playerData.allegiance;
			string sprite_prefix=string.Empty;
			if(Constants.Allegiance.Human==allegiance)
			{
				sprite_prefix="UI_Icon_H";
			}
			else if(Constants.Allegiance.Alien==allegiance)
			{
				sprite_prefix="UI_Icon_A";
			}
				
			if(string.Empty!=sprite_prefix)
			{
				tk2dSprite sprite_component=unitSprite.GetComponent<tk2dSprite>();
				sprite_component.SetSprite(string.Format("{0}{1}", sprite_prefix, unitArchetype.ToString()));
			}
		}
	}
   
    /// <summary>
    /// Mirrors Unlock, except that the cost child is hidden and its text is not set, and no
    /// materials are cached here.
    /// </summary>
    public void Lock( ButtonClicked buttonClicked )
    {
        Transform lockTransform=transform.FindChild( "Lock" );
		if(lockTransform)
		{
		   lockTransform.gameObject.SetActive(true);
		}
		
		Transform costTransform=transform.FindChild("Cost");
		if(costTransform)
		{
		   costTransform.gameObject.SetActive( false );
		}
		
		Transform foodIconTransform=transform.FindChild("FoodIcon");
		if(foodIconTransform)
		{
			foodIconTransform.gameObject.SetActive(false);
		}
		
		Transform unitSpriteTransform=transform.FindChild( "UnitHead" );
		if(unitSpriteTransform)
		{
		   	unitSprite=unitSpriteTransform.gameObject;
		}
		
		InitialiseEvents();
		
		SetUnitSprite();
	
		lockedButtonClickedDelegate=buttonClicked;
		unlockedButtonClickedDelegate=null;
		unlockedButtonReleasedDelegate=null;
	
		// Adds monochrome and keeps any brighten highlight that is currently showing.
		if(UIShader.IsActiveShader(gameObject, "Torus/Brighten"))
		{
			UIShader.Enable( gameObject, "Torus/BrightenMonochrome" );
		}
		else
		{
			UIShader.Enable(gameObject, "Torus/Monochrome");
		}
		
	    isLocked=true;
	}
	
	public void CleanUp()
	{
		FinaliseEvents();
		
		UIShader.Disable( gameObject );
	}
	
	/// <summary>
	/// Runs on press; a locked button reaches only the locked delegate.
	/// </summary>
	private void ButtonDown()
	{
		if(unlockedButtonClickedDelegate!=null)
		{
		   unlockedButtonClickedDelegate(this);
		}
		
		
		if(lockedButtonClickedDelegate!=null)
		{
		   lockedButtonClickedDelegate(this);
		}
	}

	private void ButtonUp()
	{
        if(unlockedButtonReleasedDelegate!=null)
		{
		   unlockedButtonReleasedDelegate(this);
		}
	}
	
	/// <summary>
	/// Reverses Item_OnDownUIItem: BrightenMonochrome goes back to Monochrome, and any other state
	/// has Brighten disabled.
	/// </summary>
	private void Item_OnUpUIItem(tk2dUIItem uiItem)
	{
		if(UIShader.IsActiveShader(uiItem.gameObject, "Torus/BrightenMonochrome"))
		{
			UIShader.Enable( uiItem.gameObject, "Torus/Monochrome" );
		}
		else
		{
			UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
		}
	}
	
	/// <summary>
	/// A monochrome button gets BrightenMonochrome on press, so the locked look stays while the
	/// highlight shows.
	/// </summary>
	private void Item_OnDownUIItem(tk2dUIItem uiItem)
	{
		if(UIShader.IsActiveShader(uiItem.gameObject, "Torus/Monochrome"))
		{
			UIShader.Enable( uiItem.gameObject, "Torus/BrightenMonochrome" );
		}
		else
		{
			UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
		}
	}
	
	/// <summary>
	/// Locked buttons keep their look. For an unlocked button, true switches to a monochrome
	/// variant and keeps any brighten, and false switches back to the non-monochrome variant.
	/// </summary>
	public void SetEnabled( bool enabled )
	{
		if(isLocked)
		{
			return;
		
		}
		
		if(enabled)
		{
			if(UIShader.IsActiveShader(gameObject, "Torus/Brighten"))
			{
			   UIShader.Enable( gameObject, "Torus/BrightenMonochrome" );
			}
			else
			{
			   UIShader.Enable( gameObject, "Torus/Monochrome" );
			}
		}
		else
		{
		    if(UIShader.IsActiveShader(gameObject, "Torus/BrightenMonochrome"))
			{
			    UIShader.Enable( gameObject, "Torus/Brighten" );
			}
			else
			{
			   UIShader.Disable( gameObject, "Torus/Monochrome" );
			}
		}
	}
	
	/// <summary>
	/// Stored unit levels are 1-based, so levels 0 and 1 both read cost column 0, and level 3 reads
	/// column 2. The text turns red only when the cost exceeds food, and a cost equal to food stays
	/// white. The displayed number is not changed.
	/// </summary>
	public void UpdateCostTextColour( int unitIndex  )
	{
	    GameData gameData=Singleton<GameSystems>.Instance.gameData;
		PlayerData playerData=Singleton<GameSystems>.Instance.playerData;
		
		int unitLevel=Mathf.Max(playerData.aUnitLevels[unitIndex]-1, 0);
		int cost=gameData.unitCosts[unitIndex,unitLevel];
		
        if(costText)
		{
			tk2dTextMesh textMesh=costText.GetComponent<tk2dTextMesh>();
			if(textMesh)
			{
			   textMesh.color=(cost>playerData.food ? Color.red : Color.white);
			   textMesh.Commit();
			}
		}
	}
	
	private void SetCostText( int cost )
	{
		tk2dTextMesh textMesh=costText.GetComponent<tk2dTextMesh>();
		PlayerData playerData=Singleton<GameSystems>.Instance.playerData;
		
		// Uses group separators with no decimals, so 1500 shows as "1,500" in an English culture
		// and 0 shows as "0".
		textMesh.text=string.Format("{0:#,0}", cost);
		textMesh.color=( cost > playerData.food ? Color.red : Color.white);
		textMesh.Commit();
	}
}

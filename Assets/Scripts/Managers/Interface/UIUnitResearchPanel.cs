using UnityEngine;

// Base of the academy's sub-panels (active research, upgrade, info): shown with the action its button triggers.
public class UIUnitResearchPanel : MonoBehaviour
{
	public delegate void UnitActionButtonClicked();

	public GameObject unitSprite;

	protected UnitActionButtonClicked unitActionButtonClickedDelegate;

	public virtual void Enable(UnitActionButtonClicked unitActionButtonClicked)
	{
		unitActionButtonClickedDelegate = unitActionButtonClicked;
		gameObject.SetActive(true);
	}

	public virtual void Disable()
	{
		unitActionButtonClickedDelegate = null;
		gameObject.SetActive(false);
	}

	public virtual void UpdatePanel(ActorManager.Archetype unitArchetype)
	{
		if (unitSprite)
		{
			string prefix = Singleton<GameSystems>.Instance.playerData.allegiance == FallingSkies.Constants.Allegiance.Human ? "UI_Icon_H" : "UI_Icon_A";
			unitSprite.GetComponent<tk2dSprite>().SetSprite(prefix + unitArchetype.ToString() + "_Info");
		}
	}

	protected void Item_OnDownUIItem(tk2dUIItem uiItem)
	{
		if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/Monochrome"))
		{
			UIShader.Enable(uiItem.gameObject, "Torus/BrightenMonochrome");
		}
		else
		{
			UIShader.Enable(uiItem.gameObject, "Torus/Brighten");
		}
	}

	protected void Item_OnUpUIItem(tk2dUIItem uiItem)
	{
		if (UIShader.IsActiveShader(uiItem.gameObject, "Torus/BrightenMonochrome"))
		{
			UIShader.Enable(uiItem.gameObject, "Torus/Monochrome");
		}
		else
		{
			UIShader.Disable(uiItem.gameObject, "Torus/Brighten");
		}
	}
}

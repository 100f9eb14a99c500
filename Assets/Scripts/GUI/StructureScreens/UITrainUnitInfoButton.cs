using UnityEngine;

// The "InfoButton" child of a unit training button: a tap reports it (with its parent button's unit) to the screen.
public class UITrainUnitInfoButton : MonoBehaviour
{
	public delegate void InfoButtonClicked(UITrainUnitInfoButton infoButton);

	private InfoButtonClicked infoButtonClickedDelegate;

	public ActorManager.Archetype unitArchetype
	{
		get { return transform.parent.GetComponent<UITrainUnitButton>().unitArchetype; }
	}

	public void Enable(InfoButtonClicked infoButtonClicked)
	{
		infoButtonClickedDelegate = infoButtonClicked;
		GetComponent<tk2dUIItem>().OnClick += InfoButtonOnClick;
	}

	public void Disable()
	{
		GetComponent<tk2dUIItem>().OnClick -= InfoButtonOnClick;
		infoButtonClickedDelegate = null;
	}

	private void InfoButtonOnClick()
	{
		if (infoButtonClickedDelegate != null)
		{
			infoButtonClickedDelegate(this);
		}
	}
}

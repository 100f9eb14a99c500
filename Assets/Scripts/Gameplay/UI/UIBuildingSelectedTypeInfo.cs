/*
 * Plain info panel: Enable runs base setup then subscribes events, and Disable unsubscribes before
 * base teardown, adding no behaviour beyond the base class.
 */
using UnityEngine;

public class UIBuildingSelectedTypeInfo : UIBuildingSelectedType
{
	// Methods
	public override void Enable(Building building)
	{
		base.Enable(building);

		InitialiseEvents();
	}
	
	public override void Disable()
	{
		FinaliseEvents();
		
		base.Disable();
	}
	
	protected override void InitialiseEvents()
	{
		base.InitialiseEvents();
	}
	
	protected override void FinaliseEvents()
	{
		base.FinaliseEvents();
	}
}

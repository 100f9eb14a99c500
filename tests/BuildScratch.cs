using UnityEngine;
using Xunit;
using Xunit.Abstractions;
public class BuildScratch
{
	readonly ITestOutputHelper log;
	public BuildScratch(ITestOutputHelper log) { this.log = log; }
	[Fact]
	public void Scratch()
	{
		var play = Play.Veteran();
		var bm = BuildingManager.Instance;
		play.Tap("btnShopMain"); play.Tap("ScreenShopBuilding"); play.Tap("BtnBarracks"); play.Tap("UIBuildingCreate/btnConfirm");
		play.Do("wait 12");
		var barracks = bm.GetPlayerBuildingList(BuildingManager.BuildingType.Barracks)[0];
		typeof(BuildingManager).GetMethod("SelectBuilding").Invoke(bm, new object[]{barracks});
		play.Do("wait 0.1");
		play.Tap("boostButton");
		play.Tap("ScreenConfirmOre/btnConfirm");
		log.WriteLine("huds " + Object.FindObjectsOfType(typeof(UIBuildingSelectedHUD)).Length + " " + GameObject.Find("UIBuildingSelectedHUD"));
		log.WriteLine(play.Show());
		log.WriteLine(string.Join("\n", EngineHost.Exceptions));
	}
}

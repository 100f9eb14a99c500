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
		var farm = bm.GetPlayerBuildingList(BuildingManager.BuildingType.Farm)[0];
		var bf = System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance; log.WriteLine(string.Join(",", System.Linq.Enumerable.Select(new[]{"on","started","awoken","destroyed"}, n => n + "=" + typeof(MonoBehaviour).GetField(n, bf)?.GetValue(farm))) + " live " + typeof(GameObject).GetField("live", bf).GetValue(farm.gameObject) + " active " + farm.gameObject.activeInHierarchy + " enabled " + farm.enabled); log.WriteLine(farm.GetType() + " repair " + farm.healthRepairPerSecond + " children " + farm.transform.childCount + " prefab " + bm.buildingCollectFoodIcon + " comps " + string.Join(",", System.Linq.Enumerable.Select(bm.buildingCollectFoodIcon.GetComponents<Component>(), c => c.GetType().Name)));
		for (int i = 0; i < farm.transform.childCount; i++) log.WriteLine(" child " + farm.transform.GetChild(i).name + " " + string.Join(",", System.Linq.Enumerable.Select(farm.transform.GetChild(i).gameObject.GetComponents<Component>(), c => c.GetType().Name)));
		log.WriteLine(string.Join("\n", EngineHost.Exceptions));
	}
}

// Job 28: local notifications, as the device would hold them (NotificationManager.Scheduled).
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;

public class NotificationTests
{
	static string Text(string id) => LocalisationManager.Instance.GetString(id);

	// seconds from now to the notification with that text (it must be scheduled once)
	static double SecondsTo(string text) =>
		(NotificationManager.Instance.Scheduled.Single(n => n.text == text).fireDate - DateTime.Now).TotalSeconds;

	[Fact]
	public void EnteringTheBaseSchedulesTheReturnPromptAndTheConflictAndTrainingReschedulesThem()
	{
		var play = Play.Veteran("human");
		Assert.InRange(SecondsTo(Text("PN_ReturnPrompt")), 2 * 86400 - 60, 2 * 86400);
		Assert.Equal(2, NotificationManager.Instance.Scheduled.Count);
		Assert.Contains("notification ", play.Show());

		play.Tap("btnShopMain");
		play.Tap("ScreenShopBuilding");
		play.Tap("BtnBarracks");
		play.Tap("UIBuildingCreate/btnConfirm");
		Building barracks = BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.Barracks)[0];
		play.Until(() => barracks.UpgradeLevel > 0);
		GridManager grid = GridManager.Instance;
		GridManager.GridRect r = barracks.GetBuildingGridRect();
		Vector3 p = Camera.main.WorldToScreenPoint(grid.CartesianToIsometric(grid.GridCoordToCartesian(r.gx + r.gw / 2, r.gy + r.gh / 2)));
		play.Do(string.Format(CultureInfo.InvariantCulture, "touch {0} {1} 0.1", p.x, p.y));
		play.Tap("trainButton");
		bool cancelled = false;
		NotificationManager.Instance.LocalNotificationsCancelled += () => cancelled = true;
		play.Tap("trainUnitButtons0");
		play.Tap("trainUnitButtons0");
		play.Until(() => cancelled);
		play.Do("wait 1");
		Assert.InRange(SecondsTo(Text("PN_UnitTrainingComplete")), 10, 20);
		Assert.InRange(SecondsTo(Text("PN_ReturnPrompt")), 2 * 86400 - 60, 2 * 86400);
		Assert.Equal(3, NotificationManager.Instance.Scheduled.Count);
		string shown = play.Show();
		foreach (var n in NotificationManager.Instance.Scheduled) Assert.Contains("notification " + n.fireDate.ToString("yyyy-MM-dd HH:mm:ss") + ": " + n.text, shown);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void TheConflictNotificationIsTheBattleStartInPreparationAndTheEndInBattle()
	{
		var first = Play.Veteran("alien");
		PlayerData me = Play.Game.playerData;
		Server.Test("advance", (me.conflictData.endTime + Play.Game.gameData.conflictTimes[0] - 100 - Play.Game.GetCurrentTime()).ToString());
		var play = new Play(first.Device);
		play.Until(() => Play.InBuildMode);
		string begun = string.Format(Text("PN_GlobalConflict_BattleStart"), Text("GC_State_" + Play.Game.playerData.conflictData.state));
		Assert.InRange(SecondsTo(begun), 80, 100);

		play.Until(() => !Play.Game.isPreparationPhase, 120f);
		play = new Play(first.Device);
		play.Until(() => Play.InBuildMode);
		int left = Play.Game.playerData.conflictData.endTime - Play.Game.GetCurrentTime();
		Assert.InRange(SecondsTo(Text("PN_GlobalConflict_BattleEnd")), left - 10, left + 1);
		Assert.Empty(EngineHost.Exceptions);
	}
}

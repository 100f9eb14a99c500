// Local notifications, as the device would hold them (NotificationManager.Scheduled).
using System;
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
	public void EnteringTheBaseSchedulesTheReturnPromptAndTheConflictAndTrainingReschedulesThemWithTheResearch()
	{
		var play = Play.Veteran("human");
		Assert.InRange(SecondsTo(Text("PN_ReturnPrompt")), 2 * 86400 - 60, 2 * 86400);
		Assert.Equal(2, NotificationManager.Instance.Scheduled.Count);
		Assert.Contains("notification ", play.Show());

		Building barracks = play.Build("BtnBarracks");
		play.TouchBuilding(play.Build("BtnAcademy"));   // a research runs: training keeps its notification
		play.Tap("researchButton");
		UnitsTests.Research(play, 1);
		play.Tap("btnExit");
		double research = SecondsTo(Text("PN_UnitUpgradeComplete"));
		play.TouchBuilding(barracks);
		play.Tap("trainButton");
		bool cancelled = false;
		NotificationManager.Instance.LocalNotificationsCancelled += () => cancelled = true;
		play.Tap("trainUnitButtons0");
		play.Tap("trainUnitButtons0");
		play.Until(() => cancelled);
		play.Do("wait 1");
		Assert.InRange(SecondsTo(Text("PN_UnitTrainingComplete")), 10, 20);
		Assert.InRange(SecondsTo(Text("PN_ReturnPrompt")), 2 * 86400 - 60, 2 * 86400);
		Assert.InRange(SecondsTo(Text("PN_UnitUpgradeComplete")), research - 5, research);
		Assert.Equal(4, NotificationManager.Instance.Scheduled.Count);
		string shown = play.Show();
		foreach (var n in NotificationManager.Instance.Scheduled) Assert.Contains("notification " + n.fireDate.ToString("yyyy-MM-dd HH:mm:ss") + ": " + n.text, shown);
		Assert.Empty(EngineHost.Exceptions);
	}

	[Fact]
	public void TheConflictNotificationIsTheBattleStartInPreparationAndTheEndInBattle()
	{
		var play = Play.Veteran("alien").BeforeNextBattle(100);
		string begun = string.Format(Text("PN_GlobalConflict_BattleStart"), Text("GC_State_" + Play.Game.playerData.conflictData.state));
		Assert.InRange(SecondsTo(begun), 80, 100);

		play.Until(() => !Play.Game.isPreparationPhase, 120f);
		play = play.Again();
		int left = Play.Game.playerData.conflictData.endTime - Play.Game.GetCurrentTime();
		Assert.InRange(SecondsTo(Text("PN_GlobalConflict_BattleEnd")), left - 10, left + 1);
		Assert.Empty(EngineHost.Exceptions);
	}
}

// The version gate, the server and inactivity errors with their re-login, logout and resume.
using UnityEngine;
using Xunit;

public class SessionTests
{
	static string ErrorText()
	{
		GameObject screen = StructureController.Instance.GetScreen(ScreenError.screenName);
		return string.Join("|", System.Linq.Enumerable.Select(screen.GetComponentsInChildren<tk2dTextMesh>(), t => t.text));
	}

	static void Send(System.Func<Web, System.Collections.IEnumerator> action)
	{
		Play.Game.StartCoroutine(action(new Web()));
	}

	[Fact]
	public void ANewerServerVersionStopsAtTheUpdateScreen()
	{
		Server.Test("version", "9.0.0");
		try
		{
			var play = new Play();
			play.UntilScreen(ScreenUpdateAvailable.screenName);
			play.Runner.Wait(5f);
			Assert.Equal(GameSystems.GameState.NewVersionRequiredWaitForInput, Play.Game.eState);
		}
		finally { Server.Test("version", "1.1.3"); }
	}

	[Theory]
	[InlineData("false", "Screen_Error_Msg_SynchError")]
	[InlineData("timeout", "Screen_SessionExpired_Msg")]
	[InlineData("maintenance", "Screen_Error_Msg_ServerMaintenance")]
	public void AServerErrorShowsItsScreenAndItsButtonLogsInAgain(string reply, string message)
	{
		var play = Play.Veteran();
		Server.Test("next", reply);
		Send(web => web.UserKeepConnectionAlive());
		play.UntilScreen(ScreenError.screenName);
		Assert.Contains(LocalisationManager.Instance.GetString(message), ErrorText());
		Assert.Equal(GameSystems.GameState.Error, Play.Game.eState);
		play.Tap("ScreenError/btnConfirm");
		play.Until(() => Play.InBuildMode);
	}

	[Fact]
	public void AnErrorInAnswerToFinishNowLeavesTheErrorScreenOnTop()
	{
		var play = Play.Veteran();
		Building baseCamp = BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.BaseCamp)[0];
		play.TouchBuilding(baseCamp);
		play.Tap("upgradeButton");
		play.Tap("btnUpgrade");
		play.Until(() => baseCamp.isUpgrading, 2);
		Server.Test("next", "timeout");
		play.Tap("finishButton");
		play.Tap("ScreenConfirmOre/btnConfirm");
		play.Do("wait 1");
		Assert.Equal(ScreenError.screenName, Display.TopScreenName());
		Assert.Contains(LocalisationManager.Instance.GetString("Screen_SessionExpired_Msg"), ErrorText());
	}

	[Fact]
	public void FiveMinutesWithoutATouchEndInTheInactivityError()
	{
		var play = Play.Veteran();
		play.Runner.Wait(290f);
		Assert.Equal(GameSystems.GameState.Build, Play.Game.eState);
		play.Do("touch 500 400 0.1");
		play.Runner.Wait(290f);
		Assert.Equal(GameSystems.GameState.Build, Play.Game.eState);
		play.UntilScreen(ScreenError.screenName, 20f);
		Assert.Contains(LocalisationManager.Instance.GetString("Screen_ClientInactivityTimeout_Msg"), ErrorText());
	}

	[Fact]
	public void ResumingFromSleepLogsInAgainAndQuittingLogsOut()
	{
		var play = Play.Veteran();
		string session = Play.Game.phpSessionID;
		play.Do("pause 1");
		play.Until(() => Play.Game.eState != GameSystems.GameState.Build);
		play.Until(() => Play.InBuildMode && Play.Game.phpSessionID != session);

		EngineHost.Quit();
		play.Runner.Wait(1.5f);
		Send(web => web.UserKeepConnectionAlive());
		play.UntilScreen(ScreenError.screenName);
		Assert.Contains(LocalisationManager.Instance.GetString("Screen_SessionExpired_Msg"), ErrorText());
	}
}

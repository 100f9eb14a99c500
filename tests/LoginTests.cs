// Splash to TitleScreen with the managers, a new player to Build mode, a returning player.
using UnityEngine;
using Xunit;

public class LoginTests
{
	[Fact]
	public void NewPlayerReachesBuildModeWithTheStartingBaseAndAReturningPlayerGoesStraightBack()
	{
		var play = Play.NewPlayer("alien");
		Assert.StartsWith("commands:", play.Do("tap"));   // a bare tap is no command
		Assert.NotNull(AchievementManager.Instance);
		Assert.NotNull(GoalManager.Instance);
		Assert.NotNull(TransitionManager.Instance);
		Assert.Equal(FallingSkies.Constants.Allegiance.Alien, Play.Game.playerData.allegiance);
		Assert.True(Play.Game.playerData.food > 0);
		Assert.NotEmpty(BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.BaseCamp));

		play.Again();
		Assert.Equal(FallingSkies.Constants.Allegiance.Alien, Play.Game.playerData.allegiance);
		Assert.NotEmpty(BuildingManager.Instance.GetPlayerBuildingList(BuildingManager.BuildingType.BaseCamp));
		Assert.Empty(EngineHost.Exceptions);
	}
}

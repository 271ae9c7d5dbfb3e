/*
 * Runs whole levels through Session to check the plugin's game-over prompt: who sees it, what
 * accepting or declining does to players and counters, and where the revive counters are kept.
 * Each test starts from Session.Level(), sets Plugin fields, then feeds scripted commands to
 * Session.Run. Results are read back from the draw list, the log and the game singletons.
 */
using ReviveAll;
using UnityEngine;
using Xunit;

public class GameOverTests
{
    private static List<PlayerAvatar> Players => GameDirector.instance.PlayerList;

    [Fact]
    public void FailedLevelOpensThePromptOnlyAsHostWithRevivesLeft()
    {
        Session.Level();
        Session.Run("die");
        // A 1920 by 1080 opaque black texture is expected behind the prompt text.
        Assert.Contains("Textur (0, 0, 1920, 1080): 1x1 RGBA(0.000, 0.000, 0.000, 1.000)", Frame.Drawn);
        string screen = string.Join("\n", Frame.Drawn);
        foreach (string text in new[] { "ALL PLAYERS ARE DEAD", "Revive everyone?", "Revives left: 3", "[Y] Yes", "[N] No" }) Assert.Contains(text, screen);
        Assert.DoesNotContain("Game Over", Session.Log);

        Session.Level();
        // With all three revives used, the prompt must stay shut and the game over must run. It
        // must also reset the counters, which is why RevivesLeft returns to 3 and the health bonus
        // to 0.
        Plugin.UsedRevives = 3;
        Plugin.StartHealthBonus = 10;
        Session.Run("die");
        Assert.Contains("Game Over", Session.Log);
        Assert.False(Plugin.PromptOpen);
        Assert.Equal((3, 0), (Plugin.RevivesLeft, Plugin.StartHealthBonus));

        Session.Level();
        // As a client the prompt never opens, even with every revive still left.
        Session.Run("room client", "die");
        Assert.Contains("Game Over", Session.Log);
        Assert.False(Plugin.PromptOpen);
    }

    [Fact]
    public void AcceptRevivesEveryoneAtTheTruckWithTheReviveHealth()
    {
        Session.Level();
        Plugin.StartHealthBonus = 20;
        // The others end at 70 with a bonus of 20, while the third is held to its maxHealth of 60.
        Players[2].playerHealth.maxHealth = 60;
        Session.Run("die", "key Y", "wait 2");
        // Everyone is placed around one point: the second player is 1.2 further along x and the
        // third 1.2 further along z.
        Assert.Equal(new[] { "(10.00, 0.20, 20.00)", "(11.20, 0.20, 20.00)", "(10.00, 0.20, 21.20)" }, Players.Select(p => p.transform.position.ToString()));
        Assert.Equal(new[] { 70, 70, 60 }, Players.Select(p => p.playerHealth.health));
        Assert.All(Players, p => Assert.True(p.gameObject.activeSelf));
        Assert.Equal(2, Plugin.RevivesLeft);
        Assert.False(Plugin.Cover);

        // A failed level within 5 s of the revive is swallowed.
        Session.Run("die");
        Assert.False(Plugin.PromptOpen);
        Assert.DoesNotContain("Game Over", Session.Log);
    }

    [Fact]
    public void AcceptWithNobodyToReviveRunsGameOverAndCountsNothing()
    {
        Session.Level(players: 0);
        // Key Z gives the accept here. With no players nobody is revived, the game over still runs
        // and no revive is counted.
        Session.Run("die", "key Z");
        Assert.Contains("Niemand wiederbelebt", Session.Log);
        Assert.Contains("Game Over", Session.Log);
        Assert.Equal(3, Plugin.RevivesLeft);
    }

    [Fact]
    public void DeclineRunsGameOverAndResetsTheCounters()
    {
        Session.Level();
        Plugin.Bonus = 2;
        Plugin.UsedRevives = 1;
        Plugin.StartHealthBonus = 10;
        Session.Run("die", "key N");
        Assert.Contains("Game Over", Session.Log);
        Assert.Equal((3, 0), (Plugin.RevivesLeft, Plugin.StartHealthBonus));
        // Declining must clear the run stats altogether, not only set the counters back.
        Assert.Empty(StatsManager.instance.runStats);
    }

    [Fact]
    public void CountersLiveInRunStatsWithAFallbackAndNeverGoBelowZero()
    {
        Session.Level();
        // Without a StatsManager the counters fall back to values kept elsewhere: the 3 default
        // plus a bonus of 2 gives 5. Using 6 of those 5 is clamped to 0 rather than going
        // negative.
        UnityEngine.Object.Destroy(StatsManager.instance);
        Plugin.Bonus = 2;
        Assert.Equal(5, Plugin.RevivesLeft);
        Plugin.UsedRevives = 6;
        Assert.Equal(0, Plugin.RevivesLeft);

        Session.Level();
        Plugin.UsedRevives = 1;
        // With a StatsManager the used count lands in runStats under reviveAllUsed, and 3 - 1
        // leaves 2.
        Assert.Equal(1, StatsManager.instance.runStats["reviveAllUsed"]);
        Assert.Equal(2, Plugin.RevivesLeft);
    }
}

/*
 * Checks the scene flow the controller drives, from the printed steps: which versus scene is
 * loaded for the screen shape, the load or unload done inside the fade before the game starts, the
 * music switch after an offline start, and which side a board card belongs to. Every test first
 * makes sure a match exists, and the screen is set back to portrait after each run.
 */
using MatchLogic;
using RainierClientSDK;
using UnityEngine;
using Xunit;

public class SceneTests
{
    /// <summary>
    /// Searches for each step from where the previous one was found, so the steps must appear in
    /// the given order; a missing or earlier step fails the test. It returns where the last step
    /// starts.
    /// </summary>
    private static int Order(string output, params string[] steps)
    {
        var at = 0;
        foreach (var step in steps)
        {
            at = output.IndexOf(step, at, System.StringComparison.Ordinal);
            Assert.True(at >= 0, $"'{step}' missing or out of order in:\n{output}");
        }
        return at;
    }

    /// <summary>
    /// Runs action at the given resolution for frames frames and returns the printed text; the
    /// finally block restores 1080 by 1920, the stub's start value.
    /// </summary>
    private static string OnScreen(int width, int height, System.Action action, int frames = 20)
    {
        Harness.EnsureMatch();
        Screen.SetResolution(width, height, true);
        try
        {
            return Harness.Capture(action, frames: frames);
        }
        finally
        {
            Screen.SetResolution(1080, 1920, true);
        }
    }

    [Fact]
    public void VersusSceneLoadsAdditivelyForTheScreen()
    {
        // A 1920 by 1080 screen loads the landscape group, VersusScreenGroup_L, and portrait loads
        // VersusScreenGroup.
        var landscape = OnScreen(1920, 1080, () => NetworkMatchController.StartVersusScene(NetworkMatchController.currentMatch.players));
        Order(landscape, "LoadSceneAdditiveAsync(VersusScreenGroup_L) done", "SetAvatarViewMode(FullBody)", "ResumeAvatarCameras(False)", "VersusScreenStartSuccess");
        var portrait = OnScreen(1080, 1920, () => NetworkMatchController.StartVersusScene(NetworkMatchController.currentMatch.players));
        Assert.Contains("LoadSceneAdditiveAsync(VersusScreenGroup)", portrait);
    }

    [Fact]
    public void StartMatchLoadsOrUnloadsInsideTheFadeThenStartsTheGame()
    {
        // With true the match scene is loaded inside the fade, and the game starts only after the
        // fade ends, with the match id and the landscape orientation.
        var instant = OnScreen(1920, 1080, () => NetworkMatchController.StartMatch(true));
        Order(instant, "FadeInOut start", "LoadSceneAsync(Match_Landscape) done", "ResumeAvatarCameras(True)", "FadeInOut end",
            "StartGame(match " + NetworkMatchController.currentMatchID + ", LandscapeLeft)", "MatchStartSuccess");

        // With false the versus scene is unloaded in the fade in its place, and the match started
        // on a portrait screen keeps Portrait.
        var fromVersus = OnScreen(1080, 1920, () => NetworkMatchController.StartMatch(false));
        Order(fromVersus, "FadeInOut start", "UnloadSceneAsync(VersusScreenGroup) done", "FadeInOut end", "StartGame(match", "MatchStartSuccess");
        Assert.Equal(ScreenOrientation.Portrait, MatchManager.instance.startedMatch.matchOrientation);
    }

    [Fact]
    public void OfflineMatchSwitchesToVersusMusicFiveSecondsLater()
    {
        var start = OnScreen(1080, 1920, NetworkMatchController.StartOfflineMatch, frames: 10);
        Order(start, "SetMusicState(ToBattleFromFrontEnd)", "LoadSceneAsync(Match) done", "StartGame(match");
        // The versus music has not started within the first 10 frames.
        Assert.DoesNotContain("VersusMusic", start);
        // Running frames for five more seconds lets the delayed switch to VersusMusic happen.
        var later = Harness.Capture(() => { }, frames: (int)(5 / EngineLoop.FrameSeconds));
        Assert.Contains("SetMusicState(VersusMusic)", later);
    }

    [Fact]
    public void BoardCardsTellTheirSide()
    {
        Harness.EnsureMatch();
        var match = NetworkMatchController.currentMatchID;
        Harness.Capture(() => Harness.Raise(typeof(MatchService), "receiveChangeBoardState", match, new MatchBoard
        {
            cards = { new MatchEntity { entityID = "mine", isPlayer1 = NetworkMatchController.isPlayer1 }, new MatchEntity { entityID = "theirs", isPlayer1 = !NetworkMatchController.isPlayer1 } },
        }));
        // A card on the side of isPlayer1 is LOCAL, the other side is OPPONENT, and an entity not
        // on the board is UNKNOWN.
        Assert.Equal(PlayerID.LOCAL, NetworkMatchController.GetPlayerIdFromEntity("mine"));
        Assert.Equal(PlayerID.OPPONENT, NetworkMatchController.GetPlayerIdFromEntity("theirs"));
        Assert.Equal(PlayerID.UNKNOWN, NetworkMatchController.GetPlayerIdFromEntity("nobody"));
    }
}

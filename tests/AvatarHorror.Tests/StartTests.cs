/*
 * Drives GameRun with text commands and checks its returned transcript: the start menu, a startup
 * fault, and moving between the main menu and each sub-screen. Each test builds its own GameRun.
 */
using System.IO;

using Xunit;

namespace AvatarHorror.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheMainMenuWithUnlockAndQuitLeaves()
        {
            string output = new GameRun().Play("screen", "quit", "screen");

            Assert.StartsWith("open MainMenu", output);
            Assert.Contains("[MainMenu]", output);
            Assert.Contains("button SinglePlayer \"Single Player\"", output);
            Assert.Contains("button Unlock \"Unlock Full Game\"", output);
            // Splitting on the marker gives two parts only if it occurs once, so the screen
            // command after quit printed nothing.
            Assert.Equal(2, output.Split("[MainMenu]").Length);
        }

        [Fact]
        public void AFaultEndsOnTheExceptionScreen()
        {
            GameRun run = new GameRun();
            // Removing the params file makes startup fail, so the transcript opens with the
            // exception rather than a menu.
            File.Delete(Path.Combine(run.ContentFolder, "GameParams.json"));

            string output = run.Play("screen");

            Assert.StartsWith("EXCEPTION System.IO.FileNotFoundException", output);
            Assert.DoesNotContain("[MainMenu]", output);
        }

        [Theory]
        [InlineData("SinglePlayer", "SinglePlayerMenu", "button Demo")]
        [InlineData("Multiplayer", "MultiplayerMenu", "button XboxLive")]
        [InlineData("Options", "OptionsScreen", "spinner MusicVolume: 10")]
        [InlineData("ScoreBoard", "ScoreBoardScreen", "label LocalTitle: Local Scores")]
        public void MainMenuOpensEachScreenAndBackReturns(string button, string layer, string window)
        {
            string output = new GameRun().Play("press " + button, "screen", "back", "screen");

            // Cutting at the sub-screen's first listing drops the opening main menu listing from
            // later checks.
            string screens = output.Substring(output.IndexOf("[" + layer + "]"));
            Assert.Contains("close MainMenu\nopen " + layer + "\n", output);
            Assert.Contains(window, screens);
            Assert.Contains("close " + layer + "\nopen MainMenu\n[MainMenu]", screens);
        }
    }
}

/*
 * Drives the single-player demo level with scripted input and checks the text log and screen dumps
 * that come back. Each test builds a GameRun, pins spawn points, queues StartDemo and then its own
 * keys, waits and screen commands, and asserts on the output string. Some tests queue Send and
 * Post calls one after another and call Play with no arguments at the end. That way code posted
 * between commands acts at that point in the run, such as completing a purchase or reading the
 * stored profile.
 */
using System.Linq;
using System.Text.Json.Nodes;

using Engine;
using Engine.Games.Action;
using Engine.Input;
using Engine.Input.API;
using Xunit;

namespace AvatarHorror.Tests
{
    public class LevelTests
    {
        /// <summary>
        /// Opens the demo from the main menu, waits half a second and dumps the screen; tests
        /// append their own commands, so every log begins with the level open.
        /// </summary>
        private static readonly string[] StartDemo = { "press SinglePlayer", "press Demo", "wait 0.5", "screen" };

        /// <summary>
        /// Sets properties of the demo's level (single player, index 1).
        /// </summary>
        private static void EditDemoLevel(GameRun run, string property, double value)
        {
            // The path hard-codes game mode 0 and level 1, so it reaches the demo only while
            // ActionGameParams keeps that layout.
            run.Edit("ActionGameParams", action => action["GameModes"][0]["Levels"][1]["Properties"][property] = value);
        }

        //---- The level ---

        [Fact]
        public void TheDemoLoadsShowsTheCounterAndCountsRelics()
        {
            // The test expects that holding W for 2.5 s from the pinned spawn picks up one relic,
            // taking the counter from 3 to 2.
            string output = new GameRun().PinSpawnPoints().Play(StartDemo.Concat(new[] { "key W down", "wait 2.5", "key W up", "screen" }).ToArray());

            // The whole open/close sequence is matched as one block, so reordering any layer
            // breaks this check even if every layer still opens.
            Assert.Contains("open SinglePlayerGameMode\nopen LoadingScreen\nopen BlackScreen\nopen PlayerDisplay\nclose LoadingScreen\nclose BlackScreen\n", output);
            Assert.Contains("voice VoiceFindTheRelics\nsound VoiceFindTheRelics\nPlayerDisplay.Message: Find the 3 relics", output);
            Assert.Contains("sound PickItem\nPlayerDisplay.Message: 2 relics to find", output);
            // Checks the dumped label as well as the logged message, so the message must stay on
            // the display.
            Assert.Contains("label Message: 2 relics to find", GameRun.Screen(output, "PlayerDisplay"));
        }

        [Fact]
        public void TheDemoBoxHoldsTheDemoLineOffersThePurchaseAndAPurchaseRemovesIt()
        {
            GameRun run = new GameRun().PinSpawnPoints();
            run.Send(StartDemo);
            // Strafes right for 1 s, then walks forward into the demo box; the dump and the Y
            // press happen while W is still held against it.
            run.Send("key D down", "wait 1", "key D up", "key W down", "wait 9", "screen", "button Y", "key W up");
            // Posted after Y has already been refused by the marketplace, so the purchase
            // completes in the middle of the run, and the later back closes its confirmation
            // dialog.
            run.Post(CPlatform.CompletePurchaseForTest);
            run.Send("back", "key W down", "wait 1", "screen");

            string output = run.Play();

            // Everything before the first marketplace line is the blocked phase; if that line were
            // missing, IndexOf returns -1 and Substring throws, failing the test.
            string blocked = output.Substring(0, output.IndexOf("marketplace"));
            // While blocked, the player stays near Z = 16; once the purchase removes the box, the
            // final position must pass 17.5.
            Assert.InRange(GameRun.Position(blocked, "Player One").Z, 15.5f, 16.5f);
            Assert.Contains("label Purchase: Press Y to buy the full game", GameRun.Screen(blocked, "PlayerDisplay"));
            Assert.Contains("marketplace: the game was not bought", output);
            Assert.Contains("open PurchaseConfirmationDialog\nclose PurchaseConfirmationDialog", output);
            Assert.True(GameRun.Position(output, "Player One").Z > 17.5f);
        }

        //---- The bot ---

        [Fact]
        public void TheBotWakesChasesAttacksAndThePlayerDies()
        {
            string output = new GameRun().PinSpawnPoints().Play(StartDemo.Concat(new[] { "key W down", "wait 2.5", "key W up", "screen", "wait 1.5", "screen", "wait 5", "screen", "wait 5", "screen" }).ToArray());

            // Each piece after the first holds one game-mode dump plus the log lines up to the
            // next dump, so screens[1] follows StartDemo and screens[2] to [5] follow the 2.5,
            // 1.5, 5 and 5 second waits.
            string[] screens = output.Split("[SinglePlayerGameMode]");
            Assert.Matches(@"character Demon \(6.0, 0.0, 13.0\) Idle Playing 1", screens[1]);
            // Appending a newline to the Demon line makes "Playing 2\n" match only when that state
            // ends the line, so "Playing 20" would not pass.
            Assert.Contains("Playing 2\n", screens[3].Split("\n").First(l => l.Contains("Demon")) + "\n");
            Assert.Contains("music fades out over 1.0 s\nsound ChaseMusic", output);
            Assert.Matches(@"sound DemonRoarOnAttack[\s\S]*rumble left 1.00[\s\S]*sound DemonAttack", output);
            Assert.Matches(@"character Player One .* Fall Playing 2", screens[4]);
            Assert.Contains("Fall Finished", screens[5]);
            Assert.Contains("label GameOver: Game over", GameRun.Screen(output, "LevelResultsDialog"));
        }

        //---- Pause ---

        [Fact]
        public void EscapeAndStartPauseTheLevelBackResumesAndQuitLeaves()
        {
            // S is pressed and never released, so the player moves only while the level is not
            // paused.
            string output = new GameRun().PinSpawnPoints().Play(StartDemo.Concat(new[] { "key S down", "back", "screen", "wait 1", "screen",
                "back", "wait 0.5", "screen", "button Start", "press Quit", "screen" }).ToArray());

            string[] screens = output.Split("[SinglePlayerGameMode]");
            Assert.Contains("open PauseMenu\n", screens[1]);
            // Both dumps are taken while paused, a second apart, so equal Z shows the held S key
            // had no effect.
            Assert.Equal(GameRun.Position(screens[2], "Player One").Z, GameRun.Position(screens[3], "Player One").Z);
            Assert.Contains("close PauseMenu\n", screens[3]);
            // After half a second unpaused with S still held, the player must have moved back by
            // more than 0.5.
            Assert.True(GameRun.Position(screens[4], "Player One").Z < GameRun.Position(screens[3], "Player One").Z - 0.5f);
            // The optional sound lines allow any sounds between opening and closing the second
            // pause menu, before the quit path closes the level and returns to the main menu.
            Assert.Matches(@"open PauseMenu\n(sound .*\n)*close PauseMenu\nclose PlayerDisplay\nclose SinglePlayerGameMode\nopen MainMenu\n\[MainMenu\]", output);
        }

        //---- Results ---

        [Fact]
        public void SuccessShowsTheResultsAndEpilogueSubmitsTheScoreAndStoresTheLevel()
        {
            // Written by the posted lambda on the run and read only after Play returns.
            int levelReached = 0;
            GameRun run = new GameRun().PinSpawnPoints();
            // With both bot view distances at 0, the test relies on the 9 second walk reaching all
            // relics without a game over.
            EditDemoLevel(run, "BotViewDistanceMax", 0);
            EditDemoLevel(run, "BotViewDistanceMin", 0);
            run.Send(StartDemo);
            // The two backs leave the epilogue and the results dialog, in the close order checked
            // below, before ScoreBoard is pressed in the main menu.
            run.Send("key W down", "wait 9", "screen", "back", "back", "press ScoreBoard", "screen");
            // Posted after the score board opens, so it reads the first controller's profile after
            // the level was stored.
            run.Post(() => levelReached = ControllerManager.GetProfileData<CProfileData>(EControllerId.Controller1).LevelReached);

            string output = run.Play();

            Assert.Contains("PlayerDisplay.Message: One last relic left", output);
            Assert.Contains("open BlackScreen\nopen LevelResultsDialog\nopen Epilogue\n", output);
            string results = GameRun.Screen(output, "LevelResultsDialog");
            Assert.Contains("label LevelCompleted: Level completed", results);
            Assert.DoesNotContain("GameOver", results);
            Assert.Contains("label Name: Player One\n    label Score: Relics found: 3 / 3\n    label Time:   Total time: 0m 0", results);
            Assert.Contains("close Epilogue\nclose LevelResultsDialog\nclose BlackScreen\nclose PlayerDisplay\nclose SinglePlayerGameMode\nopen MainMenu", output);
            // The pattern needs a five-digit score starting with 12, leaving the last three digits
            // free.
            Assert.Matches(@"label Row1:   1   Player One\s+12\d\d\d", GameRun.Screen(output, "ScoreBoardScreen"));
            Assert.Equal(2, levelReached);
        }
    }
}

/*
 * Checks the main menu, the single-player menu, options and the score board with scripted presses
 * on a fresh GameRun that starts in the demo state. Purchases are made by posting
 * CPlatform.CompletePurchaseForTest, which opens a confirmation dialog over the main menu; tests
 * then send back before using the menu. Assertions match exact layer open/close sequences in the
 * log and screen dumps cut out with GameRun.Screen, where "> " marks the focused button and
 * "(disabled)" a button that cannot be pressed.
 */
using System;
using System.Linq;

using Engine;
using Engine.Games.API;
using Xunit;

namespace AvatarHorror.Tests
{
    public class MenuTests
    {
        //---- Unlock ---

        [Fact]
        public void UnlockInTheDemoAsksTheMarketplaceWhichDoesNotSell()
        {
            // Without a purchase, Unlock asks the marketplace, which reports no sale, and the
            // button stays in the menu.
            string output = new GameRun().Play("press Unlock", "screen");

            Assert.Contains("marketplace: the game was not bought", output);
            Assert.Contains("button Unlock", GameRun.Screen(output, "MainMenu"));
        }

        [Fact]
        public void UnlockWithoutMayBuyOpensPurchaseNotAllowed()
        {
            // The constructor callback edits the game params, here the profile's CanPurchase, so
            // Unlock stops before any marketplace call.
            GameRun run = new GameRun(game => game["Profile"]["CanPurchase"] = false);

            string output = run.Play("press Unlock", "button A");

            Assert.DoesNotContain("marketplace", output);
            Assert.Contains("open PurchaseNotAllowedDialog\nclose PurchaseNotAllowedDialog", output);
        }

        [Fact]
        public void APurchaseHidesUnlockConfirmsAndUnlocksTheLevels()
        {
            GameRun run = new GameRun();
            run.Send("screen");
            // Posted between two dumps, so the first shows the demo menu and the second, right
            // after the confirmation dialog opens, the full version.
            run.Post(CPlatform.CompletePurchaseForTest);
            run.Send("screen", "back", "press SinglePlayer", "screen");

            string output = run.Play();

            Assert.Contains("open PurchaseConfirmationDialog\n[MainMenu]", output);
            Assert.DoesNotContain("Unlock", GameRun.Screen(output, "MainMenu"));
            string menu = GameRun.Screen(output, "SinglePlayerMenu");
            Assert.DoesNotContain("Demo", menu);
            // After the purchase, Demo is gone and Easy takes the focus.
            Assert.Contains("> button Easy \"Easy\"\n    button Medium \"Medium\"\n    button Hard \"Hard\"\n", menu);
        }

        //---- Single-player menu ---

        [Fact]
        public void TheDemoMenuOffersDemoAndFocusShowsHelpAndTheFullVersionPrompt()
        {
            // Easy is disabled in the demo, so pressing it must not start a game mode, which the
            // check on SinglePlayerGameMode confirms.
            string output = new GameRun().Play("press SinglePlayer", "focus Easy", "screen", "press Easy", "focus Demo", "screen");

            // Takes everything from the first menu dump on, the Easy-focused one; the later Screen
            // call must return the Demo-focused dump, since it expects DemoHelp and no EasyHelp.
            string easy = output.Substring(output.IndexOf("[SinglePlayerMenu]"));
            Assert.Contains("button Demo \"Demo\"\n  > button Easy \"Easy\" (disabled)", easy);
            Assert.Contains("label EasyHelp: ", easy);
            Assert.Contains("label FullVersion: ", easy);
            Assert.DoesNotContain("SinglePlayerGameMode", output);
            string demo = GameRun.Screen(output, "SinglePlayerMenu");
            Assert.Contains("label DemoHelp: ", demo);
            Assert.DoesNotContain("EasyHelp", demo);
            Assert.DoesNotContain("FullVersion", demo);
        }

        /// <summary>
        /// Demo starts difficulty 2 like Medium; the other three rows need the purchase to enable
        /// their buttons.
        /// </summary>
        [Theory]
        [InlineData("Demo", false, 2)]
        [InlineData("Easy", true, 1)]
        [InlineData("Medium", true, 2)]
        [InlineData("Hard", true, 3)]
        public void EachButtonStartsItsLevel(string button, bool purchase, int difficulty)
        {
            int started = 0;
            GameRun run = new GameRun();
            if (purchase)
            {
                run.Post(CPlatform.CompletePurchaseForTest);
                // Closes the purchase confirmation dialog before SinglePlayer is pressed.
                run.Send("back");
            }
            run.Send("press SinglePlayer", "press " + button);
            // Posted after the presses, so it reads the difficulty the started game mode layer
            // holds.
            run.Post(() => started = ((CSinglePlayerGameMode)API.LayerManager.GetLayer("SinglePlayerGameMode")).CurrentLevelParams.Difficulty);

            string output = run.Play();

            Assert.Contains("close SinglePlayerMenu\nopen SinglePlayerGameMode\nopen LoadingScreen", output);
            Assert.Equal(difficulty, started);
        }

        //---- Options ---

        [Fact]
        public void OptionsShowTheProfileAndKeepChangesAfterARestart()
        {
            GameRun run = new GameRun();
            // The expected results are that MusicVolume spun 4 gives volume 0.4,
            // AimingSensitivityX spun 2 gives Low, and the untouched Y axis stays Medium.
            string first = run.Play("press Options", "spin InvertYAxis 1", "spin InvertXAxis 1", "spin AimingSensitivityX 2", "spin MusicVolume 4", "back");

            GameRun again = new GameRun();
            // The second run points ProfileFolder at the first run's Profiles folder, so it loads
            // the profile the first run saved.
            again.EditGameParams(game => game["ProfileFolder"] = System.IO.Path.Combine(run.ContentFolder, "Profiles"));
            string second = again.Play("press Options", "screen");

            Assert.Contains("music volume 0.4", first);
            // The restored volume must be the very first log line, before the Options menu opens.
            Assert.StartsWith("music volume 0.4", second);
            string options = GameRun.Screen(second, "OptionsScreen");
            Assert.Contains("spinner InvertYAxis: Yes", options);
            Assert.Contains("spinner InvertXAxis: Yes", options);
            Assert.Contains("spinner AimingSensitivityX: Low", options);
            Assert.Contains("spinner AimingSensitivityY: Medium", options);
        }

        //---- Scoreboard ---

        [Fact]
        public void TheScoreboardListsScoresBestFirstScrollsAndTogglesTables()
        {
            GameRun run = new GameRun();
            run.Post(() =>
            {
                // Seven local scores, 100 to 700, are more than fit on the board at once, so a
                // down arrow shows and one scroll moves the list.
                for (int i = 1; i <= 7; i++)
                {
                    ScoreBoardManager.InsertLocalScore(1, 1, "Local" + i, i * 100);
                }
                ScoreBoardManager.InsertGlobalScore(1, 1, "Far Away", 9000);
            });
            string output = run.Play("press ScoreBoard", "screen", "key Down", "screen", "button Y", "screen", "button A");

            // Skip(1) drops the log before the first dump, so screens[0] is the first board, [1]
            // the board after scrolling and [2] the board after toggling with Y.
            string[] screens = output.Split("[ScoreBoardScreen]").Skip(1).ToArray();
            // The widths give a right-aligned rank of 3, a name left-aligned in 16 and a
            // right-aligned score of 9; the best score, 700, must come first.
            Assert.Contains(string.Format("label Row1: {0,3}   {1,-16}   {2,9}", 1, "Local7", 700), screens[0]);
            Assert.Contains(string.Format("label Row5: {0,3}   {1,-16}   {2,9}", 5, "Local3", 300), screens[0]);
            Assert.Contains("panel DownArrow", screens[0]);
            Assert.DoesNotContain("UpArrow", screens[0]);
            // One Down press shifts the list by one row, so rank 2 is now at the top and an up
            // arrow appears.
            Assert.Contains("label Row1:   2   Local6", screens[1]);
            Assert.Contains("panel UpArrow", screens[1]);
            Assert.Contains("label GlobalTitle: Global Scores", screens[2]);
            Assert.Contains("label Row1:   1   Far Away", screens[2]);
            Assert.DoesNotContain("LocalTitle", screens[2]);
            // A leaves the board for the main menu, which must be the last thing logged.
            Assert.EndsWith("close ScoreBoardScreen\nopen MainMenu\n", output);
        }

        //---- Rules the menus rest on ---

        [Fact]
        public void HiddenOrDisabledButtonsIgnoreAPress()
        {
            GameRun run = new GameRun();
            run.Post(CPlatform.CompletePurchaseForTest);
            // After the purchase, Unlock is hidden and Demo is gone, so neither press may reach
            // the marketplace or start a level, while the SinglePlayer press between them still
            // opens its menu.
            string output = run.Play("back", "press Unlock", "press SinglePlayer", "press Demo", "screen");

            Assert.DoesNotContain("marketplace", output);
            Assert.DoesNotContain("SinglePlayerGameMode", output);
            Assert.Contains("[SinglePlayerMenu]", output);
        }
    }
}

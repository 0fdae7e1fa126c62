using System;
using System.Text.Json.Nodes;

using Engine;
using Engine.Games.Action;
using Engine.Net;
using Engine.Online;
using Engine.Online.API;
using Xunit;

namespace AvatarHorror.Tests
{
    /// <summary>
    /// Online play: games of their own, on threads of their own, paced to real time, against one
    /// session server. The purchase call opens the multiplayer menu's locked buttons.
    /// </summary>
    public class OnlineTests : IDisposable
    {
        private readonly CSessionServer mServer = new CSessionServer(0);

        public void Dispose()
        {
            mServer.Dispose();
        }

        private GameRun Player(string gamertag, Action<JsonObject> edit = null)
        {
            GameRun run = new GameRun(game =>
            {
                game["Profile"]["Gamertag"] = gamertag;
                game["SessionServer"] = "localhost:" + mServer.Port;
                if (edit != null)
                {
                    edit(game);
                }
            }, true);
            run.Post(CPlatform.CompletePurchaseForTest);
            run.Send("back");
            run.Start();
            return run;
        }

        private static void Host(GameRun run, string kind = "XboxLive")
        {
            run.Send("press Multiplayer", "press " + kind, "press Host");
            run.Expect("open OnlineMatchSetupMenu");
        }

        private static void Join(GameRun run, string kind = "XboxLive")
        {
            run.Send("press Multiplayer", "press " + kind);
            run.Expect("open SessionsScreen");
            run.Send("press Join");
            run.Expect("open OnlineMatchSetupMenu");
        }

        //---- Job 13: match setup ---

        [Fact]
        public void TheMatchSetupListsPlayersGivesTheHostTheControlsAndSharesTheSetup()
        {
            GameRun ann = Player("Ann");
            GameRun bob = Player("Bob", game => game["Profile"]["Avatar"] = "tall pale wanderer");
            Host(ann);
            ann.Send("press StartMatch");
            ann.Expect("open NotEnoughPlayersDialog");
            ann.Send("back");
            Join(bob);
            bob.Sync();
            ann.Send("spin Arena 1", "spin Difficulty 2", "wait 1");
            string avatar = null;
            int difficulty = 0;
            ann.Post(() =>
            {
                avatar = ((CRemotePlayerProperties)SessionManager.Session.GetPlayerByIndex(1).CustomData).AvatarDescription;
                difficulty = ((CMultiplayerGameMode)API.LayerManager.GetLayer("MultiplayerGameMode")).CurrentLevelParams.Difficulty;
            });
            bob.Send("wait 1");

            string host = GameRun.Screen(ann.Screen(), "OnlineMatchSetupMenu");
            string client = GameRun.Screen(bob.Screen(), "OnlineMatchSetupMenu");

            Assert.Contains("spinner Arena: Catacombs\n", host);
            Assert.Contains("  > button StartMatch \"Start Match\"\n    button Invite \"Invite Friends\"\n    label Player1Name: Ann\n    panel Player1IconReady\n    label Player2Name: Bob\n    panel Player2IconReady\n", host);
            Assert.Contains("spinner Arena: Catacombs (disabled)", client);
            Assert.Contains("button StartMatch \"Start Match\" (disabled)", client);
            Assert.Equal("tall pale wanderer", avatar);
            Assert.Equal(2, difficulty);
            ann.Stop();
            bob.Stop();
        }
    
        //---- Job 14: online level ---

        [Fact]
        public void AnOnlineLevelSharesMovesRelicsTheBotDeathAndResults()
        {
            GameRun ann = Player("Ann");
            GameRun bob = Player("Bob");
            Host(ann);
            Join(bob);
            bob.Sync();
            ann.Send("wait 0.5", "press StartMatch");
            ann.Expect("voice VoiceFindTheRelics");
            bob.Expect("voice VoiceFindTheRelics");
            bob.Send("key D down", "wait 0.75", "key D up", "key W down");
            bob.Expect("sound PickItem");
            ann.Expect("PlayerDisplay.Message: 2 relics to find");
            string seen = ann.Screen();
            bob.Expect("TransitionScreen.Text: You are a ghost now.", 60);
            ann.Expect("notification: Bob is dead");
            bob.Send("wait 4.5");
            bob.Sync();
            string ghost = ann.Screen();
            ann.Expect("open LevelResultsDialog", 60);
            string results = GameRun.Screen(ann.Screen(), "LevelResultsDialog");
            bob.Expect("open LevelResultsDialog", 60);
            ann.Send("back");

            ann.Expect("open OnlineMatchSetupMenu");
            bob.Expect("open OnlineMatchSetupMenu");
            Assert.True(GameRun.Position(seen, "Bob").Z > 3f);
            Assert.Matches(@"character Bob .* Playing 2", ghost);
            Assert.Contains("label Name1: Ann\n    label Score1: 0\n", results);
            Assert.Matches("label Name2: Bob\n    label Score2: [12]\n", results);
            ann.Stop();
            bob.Stop();
        }
    }
}

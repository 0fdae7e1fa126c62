/*
 * Runs several GameRun instances against one in-process CSessionServer to test hosting, joining,
 * match setup, shared play, host hand-over, invitations and score exchange. Player builds each run
 * with its own gamertag and the server's port, queues a purchase and a back, then starts it. After
 * that, tests send commands and call Expect until a log line appears, use Sync to line the runs
 * up, and read state with Post. Host and Join drive the menus to the match setup screen, and
 * StartMatch starts the level for everyone. Each test stops its runs, and Dispose shuts the server
 * down.
 */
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
        /// <summary>
        /// Each player is pointed at mServer.Port, so the tests never use a fixed port number.
        /// </summary>
        private readonly CSessionServer mServer = new CSessionServer(0);

        public void Dispose()
        {
            // xUnit creates and disposes a new instance of the class for every test, so each test
            // gets its own server.
            mServer.Dispose();
        }

        /// <summary>
        /// edit changes the game params and editAction changes ActionGameParams; both are applied
        /// before Start, and the queued purchase and back leave the run on the unlocked main menu.
        /// </summary>
        private GameRun Player(string gamertag, Action<JsonObject> edit = null, Action<JsonObject> editAction = null)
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
            if (editAction != null)
            {
                run.Edit("ActionGameParams", editAction);
            }
            run.Post(CPlatform.CompletePurchaseForTest);
            run.Send("back");
            run.Start();
            return run;
        }

        private static void Host(GameRun run, string kind = "XboxLive")
        {
            run.Send("press Multiplayer", "press " + kind, "press Host");
            // Waits for the setup menu so later commands are not sent while the host is still in
            // the menus.
            run.Expect("open OnlineMatchSetupMenu");
        }

        private static void Join(GameRun run, string kind = "XboxLive")
        {
            run.Send("press Multiplayer", "press " + kind);
            // Join is only pressed once the sessions screen has opened.
            run.Expect("open SessionsScreen");
            run.Send("press Join");
            run.Expect("open OnlineMatchSetupMenu");
        }

        /// <summary>
        /// The host starts the match once the others have joined; everyone plays.
        /// </summary>
        private static void StartMatch(GameRun host, params GameRun[] others)
        {
            // Syncs the other runs before the host presses StartMatch, then waits for the opening
            // voice line on every run, so the level is running everywhere when this returns.
            Array.ForEach(others, other => other.Sync());
            host.Send("wait 0.5", "press StartMatch");
            host.Expect("voice VoiceFindTheRelics");
            Array.ForEach(others, other => other.Expect("voice VoiceFindTheRelics"));
        }

        //---- Multiplayer menu ---

        [Fact]
        public void TheMultiplayerMenuIsLockedInTheDemoAndChecksOnlinePlay()
        {
            string demo = new GameRun().Play("press Multiplayer", "press XboxLive", "focus SystemLink", "screen");
            // A listener on port 0 gets a free loopback port and is stopped at once, so the
            // session server address built from it has nothing listening and the sessions screen
            // must report that it cannot be reached.
            System.Net.Sockets.TcpListener unused = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            unused.Start();
            int closedPort = ((System.Net.IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            GameRun run = new GameRun(game =>
            {
                game["Profile"]["CanPlayOnline"] = false;
                game["SessionServer"] = "localhost:" + closedPort;
            });
            run.Post(CPlatform.CompletePurchaseForTest);

            // XboxLive opens the not-allowed dialog because CanPlayOnline is false, back closes
            // it, and SystemLink then opens the sessions screen.
            string output = run.Play("back", "press Multiplayer", "press XboxLive", "back", "press SystemLink", "screen");

            string menu = GameRun.Screen(demo, "MultiplayerMenu");
            Assert.Contains("button XboxLive \"Xbox LIVE\" (disabled)\n  > button SystemLink \"System Link\" (disabled)", menu);
            Assert.Contains("label FullVersion", menu);
            Assert.DoesNotContain("SessionsScreen", demo);
            Assert.Contains("open OnlinePlayNotAllowedDialog\nclose OnlinePlayNotAllowedDialog\nclose MultiplayerMenu\nopen SessionsScreen", output);
            string sessions = GameRun.Screen(output, "SessionsScreen");
            Assert.Contains("label SystemLinkTitle: System Link Sessions\n    label Status: The session server cannot be reached.", sessions);
        }

        //---- Sessions screen ---

        [Fact]
        public void TheSessionsScreenListsHostsJoinsRefreshesAndChecksVersions()
        {
            GameRun ann = Player("Ann");
            GameRun bob = Player("Bob");
            // Cid reports version 2.0 against the 1.0 of Ann's session, which must lead to
            // OlderVersionDialog when he joins.
            GameRun cid = Player("Cid", game => game["Version"] = "2.0");
            Host(ann, "SystemLink");
            cid.Send("press Multiplayer", "press SystemLink");
            string listed = GameRun.Screen(cid.Screen(), "SessionsScreen");
            cid.Send("press Join");
            cid.Expect("open OlderVersionDialog");
            bob.Send("press Multiplayer", "press XboxLive");
            string xboxLive = GameRun.Screen(bob.Screen(), "SessionsScreen");
            // Bob joins Ann's System Link session, raising its count to 2 of 4, which Cid's
            // refresh must show.
            bob.Send("back", "press SystemLink", "press Session1");
            bob.Expect("open OnlineMatchSetupMenu");
            cid.Send("back", "press Refresh");

            string refreshed = GameRun.Screen(cid.Screen(), "SessionsScreen");

            // Row layout: gamertag left-aligned in 16, player count and maximum as single digits,
            // version right-aligned in 4 and state right-aligned in 7.
            string row = @"{0,-16}    {1,1}/{2,1}  {3,4}   {4,7}";
            Assert.Contains("label Status: 1 session(s) found.\n  > button Session1 \"" + string.Format(row, "Ann", 1, 4, "1.0", "Open") + "\"", listed);
            Assert.Contains("label SystemLinkTitle", listed);
            Assert.Contains("label Status: No sessions found.", xboxLive);
            // A list with a session shows the ABXY button hints, while the empty XboxLive list
            // shows only BXY.
            Assert.Contains("label ABXYButtons", listed);
            Assert.Contains("label BXYButtons", xboxLive);
            Assert.Contains(string.Format(row, "Ann", 2, 4, "1.0", "Open"), refreshed);
            Assert.Contains("button Invite \"Invite Friends\" (disabled)", GameRun.Screen(ann.Screen(), "OnlineMatchSetupMenu"));
            ann.Stop();
            bob.Stop();
            cid.Stop();
        }

        //---- Match setup ---

        [Fact]
        public void TheMatchSetupListsPlayersGivesTheHostTheControlsAndSharesTheSetup()
        {
            // Ann's avatar description must reach Bob through the session's player data.
            GameRun ann = Player("Ann", game => game["Profile"]["Avatar"] = "tall pale wanderer");
            GameRun bob = Player("Bob");
            Host(ann);
            // Alone, StartMatch opens NotEnoughPlayersDialog; confirming with A starts the level
            // anyway, so Bob joins while a race is in progress.
            ann.Send("press StartMatch");
            ann.Expect("open NotEnoughPlayersDialog");
            ann.Send("button A");
            ann.Expect("voice VoiceFindTheRelics");
            Join(bob);
            ann.Expect("notification: Bob has joined the session");
            string racing = GameRun.Screen(bob.Screen(), "OnlineMatchSetupMenu");
            // Quitting the level sends the host back to match setup, where Ann's icon changes from
            // Busy to Ready.
            ann.Send("back", "press Quit");
            ann.Expect("open OnlineMatchSetupMenu");
            // The final wait gives the new setup time to reach Bob before both screens are dumped.
            ann.Send("spin Arena 1", "spin Difficulty 3", "wait 1");
            string avatar = null;
            int difficulty = 0;
            ann.Post(() => difficulty = ((CMultiplayerGameMode)API.LayerManager.GetLayer("MultiplayerGameMode")).CurrentLevelParams.Difficulty);
            bob.Send("wait 1");
            // Bob reads index 0 of his session's players and must get Ann's avatar there.
            bob.Post(() => avatar = ((CRemotePlayerProperties)SessionManager.Session.GetPlayerByIndex(0).CustomData).AvatarDescription);

            string host = GameRun.Screen(ann.Screen(), "OnlineMatchSetupMenu");
            string client = GameRun.Screen(bob.Screen(), "OnlineMatchSetupMenu");
            // Bob leaves with back and confirms with A; the order checked below closes the game
            // mode before the multiplayer menu opens.
            bob.Send("back", "button A");
            bob.Expect("open MultiplayerMenu");
            ann.Send("wait 1");

            Assert.Contains("label Player1Name: Ann\n    panel Player1IconBusy\n    label Player2Name: Bob\n    panel Player2IconReady\n", racing);
            Assert.Contains("label RaceInProgress: A race is in progress", racing);
            Assert.Contains("spinner Arena: Catacombs\n    spinner Difficulty: Hard\n  > button StartMatch \"Start Match\"\n    button Invite \"Invite Friends\"\n", host);
            Assert.Contains("label Player1Name: Ann\n    panel Player1IconReady\n    label Player2Name: Bob\n    panel Player2IconReady\n", host);
            Assert.Contains("spinner Arena: Catacombs (disabled)", client);
            Assert.Contains("button StartMatch \"Start Match\" (disabled)", client);
            Assert.DoesNotContain("RaceInProgress", client);
            Assert.Equal("tall pale wanderer", avatar);
            Assert.Equal(3, difficulty);
            Assert.Contains("open QuitSessionDialog\nclose QuitSessionDialog\nclose MultiplayerGameMode\nopen MultiplayerMenu\nclose OnlineMatchSetupMenu\n", bob.Output);
            // Ann's second player slot must be empty once Bob has left.
            Assert.Contains("label Player2Name: \n", GameRun.Screen(ann.Screen(), "OnlineMatchSetupMenu"));
            ann.Stop();
            bob.Stop();
        }

        //---- Online level ---

        [Fact]
        public void AnOnlineLevelSharesMovesRelicsTheBotDeathAndResults()
        {
            GameRun ann = Player("Ann");
            GameRun bob = Player("Bob");
            Host(ann);
            Join(bob);
            StartMatch(ann, bob);
            // Bob strafes and walks to a relic; Ann's counter dropping to 2 shows the pickup is
            // shared.
            bob.Send("key D down", "wait 0.75", "key D up", "key W down");
            bob.Expect("sound PickItem");
            ann.Expect("PlayerDisplay.Message: 2 relics to find");
            string seen = ann.Screen();
            // The larger limit given here and below covers the time the bot needs, in real time,
            // to reach and kill Bob.
            bob.Expect("TransitionScreen.Text: You are a ghost now.", 60);
            ann.Expect("notification: Bob is dead");
            bob.Send("wait 4.5");
            bob.Sync();
            // After Bob has been a ghost for 4.5 s, Ann's view must still show his character in
            // Playing 2.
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
            // Bob's score may be 1 or 2, while Ann's must be 0.
            Assert.Matches("label Name2: Bob\n    label Score2: [12]\n", results);
            ann.Stop();
            bob.Stop();
        }

        //---- Session changes ---

        [Fact]
        public void WhenTheHostLeavesTheNextPlayerHostsAndWhenTheSessionEndsTheDialogOpens()
        {
            GameRun ann = Player("Ann");
            GameRun bob = Player("Bob");
            Host(ann);
            Join(bob);
            StartMatch(ann, bob);
            // Stopping Ann's run removes the host; Bob must be told, become host and return to
            // match setup with Crypt and Medium, the values shown below.
            ann.Stop();

            bob.Expect("notification: Ann has left the session");
            bob.Expect("notification: You are the new host");
            bob.Expect("open OnlineMatchSetupMenu");
            string setup = GameRun.Screen(bob.Screen(), "OnlineMatchSetupMenu");
            // Ends Bob's session mid-test; Dispose is called again after the test.
            mServer.Dispose();
            bob.Expect("open SessionDisconnectedDialog");

            Assert.Contains("spinner Arena: Crypt\n    spinner Difficulty: Medium\n  > button StartMatch \"Start Match\"\n", setup);
            Assert.Contains("label Player1Name: Bob\n    panel Player1IconReady\n    label Player2Name: \n", setup);
            bob.Stop();
        }

        //---- Invitations ---

        [Fact]
        public void AcceptingAnInvitationJoinsTheInvitedSession()
        {
            GameRun ann = Player("Ann");
            GameRun bob = Player("Bob");
            // With no pending invitation, invite only logs that none is there.
            bob.Send("invite");
            bob.Expect("invite: no invitation");
            Host(ann);
            ann.Send("press Invite");
            ann.Expect("invite dialog: One");
            // Synced so that Ann's invitation exists before Bob accepts it from the main menu.
            ann.Sync();

            bob.Send("invite");

            // Accepting goes through the sessions screen into the game mode and the match setup,
            // where Bob fills slot 2.
            bob.Expect("close MainMenu\nopen SessionsScreen");
            bob.Expect("open MultiplayerGameMode\nopen OnlineMatchSetupMenu");
            Assert.Contains("label Player2Name: Bob", GameRun.Screen(bob.Screen(), "OnlineMatchSetupMenu"));
            ann.Stop();
            bob.Stop();
        }
    
        //---- Rules that online play rests on ---

        [Fact]
        public void OnlyTheHostStartsAndOnlyWhenEveryoneIsReadyAskingWhenAlone()
        {
            GameRun ann = Player("Ann");
            GameRun bob = Player("Bob");
            Host(ann);
            ann.Send("press StartMatch");
            ann.Expect("open NotEnoughPlayersDialog");
            ann.Send("back");
            ann.Expect("close NotEnoughPlayersDialog");
            Join(bob);
            // Bob's local players are marked not ready, and his own StartMatch press as a client
            // must start nothing.
            bob.Post(() => SessionManager.Session.LocalPlayersReady = false);
            bob.Send("press StartMatch", "wait 0.5");
            bob.Sync();
            ann.Send("press StartMatch");
            // With Bob not ready, the host's StartMatch opens PlayersNotReadyDialog.
            ann.Expect("open PlayersNotReadyDialog");
            ann.Send("back", "wait 0.5");
            ann.Sync();

            // No LoadingScreen in either log means no level was started.
            Assert.DoesNotContain("LoadingScreen", ann.Output + bob.Output);
            ann.Stop();
            bob.Stop();
        }

        [Fact]
        public void TheHostSendsTheSetupToNewcomersAloneAndToEveryoneAtTheStart()
        {
            string[] setups = new string[5];
            // Joins Catacombs' player spawn point index and the game mode's random seed, read on
            // whichever run posts it.
            Func<string> setup = () => CDatabase.Singleton.GetArenaParams("Catacombs").PlayerSpawnPointIndex + "/" +
                ((CMultiplayerGameMode)API.LayerManager.GetLayer("MultiplayerGameMode")).LevelRandomSeed;
            GameRun ann = Player("Ann");
            GameRun bob = Player("Bob");
            GameRun cid = Player("Cid");
            Host(ann);
            Join(bob);
            // Ann changes the arena before Cid joins; setups[0] must equal setups[1], so sending
            // the setup to Cid does not change Bob's.
            ann.Send("spin Arena 1", "wait 0.5");
            ann.Sync();
            bob.Send("wait 0.5");
            bob.Post(() => setups[0] = setup());
            bob.Sync();
            Join(cid);
            cid.Send("wait 0.5");
            string cidSetup = GameRun.Screen(cid.Screen(), "OnlineMatchSetupMenu");
            bob.Post(() => setups[1] = setup());
            StartMatch(ann, bob, cid);
            // After the start, all three runs must hold the same setup.
            ann.Post(() => setups[2] = setup());
            bob.Post(() => setups[3] = setup());
            cid.Post(() => setups[4] = setup());
            ann.Sync();
            bob.Sync();
            cid.Sync();

            Assert.Contains("spinner Arena: Catacombs (disabled)", cidSetup);
            Assert.Equal(setups[0], setups[1]);
            Assert.Equal(setups[2], setups[3]);
            Assert.Equal(setups[2], setups[4]);
            ann.Stop();
            bob.Stop();
            cid.Stop();
        }

        [Fact]
        public void EnduranceFallsWithTheDistanceToLivingRemotePlayers()
        {
            // Moves every B player spawn point of the first arena to Z = -150, so the players
            // start far apart.
            Action<JsonObject> far = action =>
            {
                for (int row = 1; row <= 4; row++)
                {
                    action["Arenas"][0]["SpawnPoints"]["PlayerSpawnPoint" + row + "B"]["Position"] = new JsonArray(0.0, 0.0, -150.0);
                }
            };
            GameRun ann = Player("Ann", null, far);
            GameRun bob = Player("Bob", null, far);
            Host(ann);
            Join(bob);
            StartMatch(ann, bob);

            // Both players must hear the heartbeat within the short limit, which the test relies
            // on the distance to cause.
            ann.Expect("sound HeartBeat", 5);
            bob.Expect("sound HeartBeat", 5);
            ann.Stop();
            bob.Stop();
        }
    
        [Fact]
        public void PlayersWhoMeetAddEachOthersLocalScoresToTheirGlobalTables()
        {
            System.Collections.Generic.List<string> global = new System.Collections.Generic.List<string>();
            GameRun ann = Player("Ann");
            GameRun bob = Player("Bob");
            // Ann stores a local score of 4321 before hosting; once Bob has joined, the table he
            // reads with true as the third argument must hold exactly that entry.
            ann.Post(() => Engine.Games.API.ScoreBoardManager.InsertLocalScore(1, 1, "Ann", 4321));
            Host(ann);
            Join(bob);
            bob.Send("wait 0.5");
            bob.Post(() => global.AddRange(Engine.Db.CScoreTables.Current.Get(1, 1, true).ConvertAll(e => e.Name + " " + e.Score)));
            bob.Sync();

            Assert.Equal(new[] { "Ann 4321" }, global);
            ann.Stop();
            bob.Stop();
        }
    }
}

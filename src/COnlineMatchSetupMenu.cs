/*
 * Extends the match-setup menu for online play, keeping the peers' menus in agreement through
 * session messages. Only the host may pick the arena and start; its choices go out as level-setup
 * messages carrying the arena index, spawn point and random seed, and a start-match message
 * follows. Every peer drains its first local player's message queue on each Update and applies
 * level-setup, character-setup and start messages as they arrive. A timer refreshes the player
 * list and checks for an ended session once more than 800 ms have accumulated, and local players
 * are marked ready while the menu is open.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Engine;
using Engine.Input;
using Engine.Gui;
using Engine.Online;
using Engine.Games.Action;
using Engine.Games;


namespace AvatarHorror
{
    public class COnlineMatchSetupMenu : CMatchSetupMenu
    {
        /// <summary>
        /// ReceiveMessages switches on these codes, so they must stay distinct from each other and
        /// from CMultiplayerGameMode's lost-connection code 305.
        /// </summary>
        const Int32 LevelSetupMessageCode = 300;
        const Int32 CharacterSetupMessageCode = 301;
        const Int32 StartMatchMessageCode = 302;

        /// <summary>
        /// Accumulates elapsed time between player-list refreshes; it is cleared on open and after
        /// each refresh.
        /// </summary>
        TTime mRefreshTimer;

        public COnlineMatchSetupMenu(CLayerParams param)
            : base(param)
        {
        }

        ISession Session
        {
            get { return Engine.Online.API.SessionManager.Session; }
        }


        protected override void OnOpen(Object param)
        {
            ISession session = Session;
            Boolean isHost = (session != null && session.IsHost);
            Boolean isXboxLive = (session != null && session.IsXboxLive);

            RegisterButtonCallback("Invite", OnInvite);
            // Starting and arena choice are enabled only for the host; clients follow the host's
            // messages instead.
            EnableButton("StartMatch", isHost);
            EnableButton("Arena", isHost);
            // Invites are available only in Xbox Live sessions.
            EnableButton("Invite", isXboxLive);

            HideWindow("RaceInProgress", true);

            if (session != null)
            {
                // Local players count as ready while this menu is open; OnClose clears the flag.
                session.LocalPlayersReady = true;
            }

            // The base registers the StartMatch and spinner callbacks and binds the game mode
            // before the list is refreshed.
            base.OnOpen(param);

            RefreshPlayersList();
            mRefreshTimer.Clear();
         }

        public void OnHostChanged()
        {
            // Enable menu buttons in case we just became the new host.
            EnableButton("StartMatch", true);
            EnableButton("Arena", true);
        }

        protected override void OnClose(Boolean closingAllLayers)
        {
            RegisterButtonCallback("Invite", null);

            base.OnClose(closingAllLayers);

            ISession session = Session;
            if (session != null)
            {
                session.LocalPlayersReady = false;
            }
        }

        protected override void OnCancel(TAction action, EControllerId controllerId)
        {
            // Cancel asks for confirmation instead of closing; only the dialog's confirm callback
            // leaves the session.
            Engine.Gui.API.LayerManager.OpenLayer("QuitSessionDialog", new CDialogParams(OnConfirmQuitSession, null));
        }

        void OnInvite()
        {
            ISession session = Session;
            IController controller = Engine.Input.API.ControllerManager.GetActiveController(0);
            // The invite dialog is shown for the controller in the first active slot.
            if (session != null && session.IsXboxLive && controller != null)
            {
                CPlatform.ShowInviteDialog(controller.PlayerIndex);
            }
        }

        public void OnSessionEnded()
        {
            // An ended session takes the same path as a confirmed quit: cancel the setup, close
            // the menu and disconnect.
            OnConfirmQuitSession();
        }

        public void RefreshPlayersList()
        {
            // Update the list of connected players.
            Boolean playerItemFound = true;
            Int32 playerIndex = 0;
            // Walks slots Player1, Player2 and so on until a slot has no name label, so the slot
            // count comes from the menu layout: with labels Player1Name to Player4Name, the loop
            // stops when index 4 finds no Player5Name.
            while (playerItemFound == true)
            {
                playerItemFound = false;

                String playerName = "Player" + (playerIndex + 1).ToString();

                CLabel nameTextItem = GetWindow(playerName + "Name") as CLabel;
                if (nameTextItem != null)
                {
                    playerItemFound = true;

                    String iconReadyString = playerName + "IconReady";
                    String iconBusyString = playerName + "IconBusy";

                    // Hide the player's name and ready/clock icons in case the player is not in the list anymore.
                    HideWindow(iconReadyString, true);
                    HideWindow(iconBusyString, true);
                    nameTextItem.Text = null;

                    ISession session = Session;
                    // Slots at or past AllPlayersCount stay blank; a filled slot shows the ready
                    // icon if its player is ready and the busy icon otherwise.
                    if (session != null && playerIndex < session.AllPlayersCount)
                    {
                        IPlayer player = session.GetPlayerByIndex(playerIndex);

                        if (player != null)
                        {
                            nameTextItem.Text = new System.Text.StringBuilder(player.Name);
                            HideWindow(player.IsReady ? iconReadyString : iconBusyString, false);
                        }
                    }
                }

                playerIndex++;
            }
        }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);

            // Messages are handled every frame, ahead of the periodic refresh below.
            ReceiveMessages();

            UpdateRaceInProgressDisplay();

            // Refresh the in-session players every so often.
            mRefreshTimer += elapsed;
            // For example, with 16 ms frames the refresh fires on the 51st frame, when the total
            // reaches 816; at 800 it does not.
            if (mRefreshTimer.Milliseconds > 800)
            {
                mRefreshTimer.Clear();
                RefreshPlayersList();

                ISession session = Session;
                // An ended session is also polled here, so the menu goes through OnSessionEnded on
                // the next refresh.
                if (session != null && session.HasEnded)
                {
                    OnSessionEnded();
                }
            }
        }

        void UpdateRaceInProgressDisplay()
        {
            ISession session = Session;
            // The band shows only while a game is running in the session.
            Boolean hide = (session == null || !session.IsPlaying);

            // Display/Hide the band highlighting that some players are busy (in the menu or playing).
            HideWindow("RaceInProgress", hide);
        }

        protected override void OnStartMatch()
        {
            ISession session = Session;
            if (session != null)
            {
                // A host starts only when all players are ready and more than one is present; with
                // just the host, a dialog lets it confirm starting alone.
                if (session.IsHost)
                {
                    // Is everyone ready?
                    if (session.AreAllPlayersReady)
                    {
                        // Are there enough players?
                        if (session.AllPlayersCount > 1)
                        {
                            OnConfirmStartMatch();
                        }
                        else
                        {
                            Engine.Gui.API.LayerManager.OpenLayer("NotEnoughPlayersDialog", new CDialogParams(OnConfirmStartMatch, null));
                        }
                    }
                    else
                    {
                        Engine.Gui.API.LayerManager.OpenLayer("PlayersNotReadyDialog", null);
                    }
                }
                else
                {
                    // On a client, OnConfirmStartMatch skips the session branch and only starts
                    // the local level; clients reach this when the host's start message arrives.
                    OnConfirmStartMatch();
                }
            }
        }

        void OnConfirmStartMatch()
        {
            ISession session = Session;
            if (session != null && session.IsHost)
            {
                // The level setup goes out first, so the arena, spawn index and seed are sent
                // ahead of the start-match message.
                SendLevelSetupMessage(null);

                // Broadcast start-match message to all of the players of the session.
                session.SendMessageToAllPlayers(0, new CMessage(StartMatchMessageCode, true, true, false));

                // Start in-game session.
                session.StartGame();
            }

            // Host and client alike then start the level locally and close this menu.
            base.OnStartMatch();
        }

        void OnConfirmQuitSession()
        {
            // Calls the base cancel directly, skipping this class's confirmation dialog, so the
            // game mode's setup is cancelled and the layer closes before disconnecting.
            base.OnCancel(new TAction(), EControllerId.Controller1);

            Engine.Online.API.SessionManager.Disconnect();
        }

        protected override void OnArenaSelection(CSpinner spinner, Int32 spinnerValue)
        {
            base.OnArenaSelection(spinner, spinnerValue);

            // SendLevelSetupMessage does nothing unless this peer hosts, so only the host's arena
            // changes are broadcast.
            SendLevelSetupMessage(null);
        }

        Boolean ReceiveMessages()
        {
            ISession session = Session;
            if (session != null)
            {
                IPlayer localPlayer = session.FirstLocalPlayer;
                if (localPlayer != null)
                {
                    // The whole queue is drained in one call; messages with any other code, such
                    // as 305, are read and discarded.
                    while (localPlayer.MessagesAvailable)
                    {
                        CMessage message = localPlayer.RetrieveMessage();
                        if (message != null)
                        {
                            switch (message.Code)
                            {
                                case StartMatchMessageCode:
                                    // On a peer that is not the host, a start message leads
                                    // straight to starting the level.
                                    OnStartMatch();
                                    break;
                                case LevelSetupMessageCode:
                                    OnLevelSetupMessage(message as CLevelSetupMessage);
                                    break;
                                case CharacterSetupMessageCode:
                                    OnCharacterSetupMessage(message as CCharacterSetupMessage);
                                    break;
                            }
                        }
                    }
                }

                return true;
            }

            return false;
        }

        void OnLevelSetupMessage(CLevelSetupMessage msg)
        {
            if (msg != null)
            {
                SetSpinnerValue("Arena", msg.ArenaIndex);
                // Calls the base handler rather than this class's override, so applying a received
                // setup does not broadcast it again.
                base.OnArenaSelection(GetWindow("Arena") as CSpinner, msg.ArenaIndex);

                // The spawn index and seed come from the host's message, so every peer matches the
                // host.
                UpdateArenaParams(msg.PlayerSpawnPointIndex);

                LevelRandomSeed = msg.LevelRandomSeed;
            }
        }

        public void SendLevelSetupMessage(IPlayer destPlayer)
        {
            ISession session = Session;
            if (session != null && session.IsHost)
            {
                CLevelSetupMessage msg = new CLevelSetupMessage();

                msg.ArenaIndex = GetSpinnerValue("Arena");
                // Each call draws a new spawn index and seed, with bounds 4 and 1000, and applies
                // the same values locally after sending, so the host uses what it last sent.
                msg.PlayerSpawnPointIndex = CMath.GetRandomInt(4);
                msg.LevelRandomSeed = CMath.GetRandomInt(1000);
                
                if (destPlayer != null)
                {
                    session.SendMessageToPlayer(0, msg, destPlayer);
                }
                else
                {
                    session.SendMessageToAllPlayers(0, msg);
                }

                UpdateArenaParams(msg.PlayerSpawnPointIndex);

                LevelRandomSeed = msg.LevelRandomSeed;
            }
        }

        void UpdateArenaParams(Int32 spawnPointIndex)
        {
            CArenaParams arenaParams = GetArenaParams();
            if (arenaParams != null)
            {
                // Stores the spawn index on the current level's arena params; nothing changes if
                // none are found.
                arenaParams.PlayerSpawnPointIndex = spawnPointIndex;
            }
        }

        void OnCharacterSetupMessage(CCharacterSetupMessage msg)
        {
            if (msg != null)
            {
                ISession session = Engine.Online.API.SessionManager.Session;
                IPlayer player = (session != null) ? session.GetPlayerById(msg.PlayerId) : null;

                if (player != null)
                {
                    // Only players given CRemotePlayerProperties on joining accept the avatar
                    // description; others are ignored.
                    CRemotePlayerProperties playerProp = (player.CustomData as CRemotePlayerProperties);
                    if (playerProp != null)
                    {
                        playerProp.AvatarDescription = msg.AvatarDescription;
                    }
                }
            }
        }

        public void SendCharacterSetupMessage(IPlayer destPlayer)
        {
            ISession session = Session;
            IController controller = Engine.Input.API.ControllerManager.GetActiveController(0);
            // Requires an active controller in the first slot and a CProfileData profile;
            // otherwise nothing is sent.
            if (session != null && controller != null)
            {
                CProfileData profileData = controller.ProfileData as CProfileData;
                IPlayer localPlayer = session.FirstLocalPlayer;

                if (profileData != null && localPlayer != null)
                {
                    CCharacterSetupMessage msg = new CCharacterSetupMessage();

                    // The sender is identified by its first local player's id, which the receiver
                    // uses to look up the player.
                    msg.PlayerId = localPlayer.Id;
                    msg.AvatarDescription = controller.Avatar;

                    if (destPlayer != null)
                    {
                        session.SendMessageToPlayer(0, msg, destPlayer);
                    }
                    else
                    {
                        session.SendMessageToAllPlayers(0, msg);
                    }
                }
            }
        }
    }
}

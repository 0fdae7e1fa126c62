/*
 * Runs the action game mode inside an online session, reacting to session events and keeping the
 * online match-setup menu in step with them. Opening records whether this peer hosts and opens the
 * setup menu with this mode as its parameter. Quitting a level tells the session, closes the
 * level's overlay layers and, unless every layer is closing, reopens that menu. Join, leave,
 * host-change and end events refresh the menu's player list, exchange setup messages, post
 * notifications and quit the level where needed. The session and the menu are both looked up on
 * each access, so either can be null at any point.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Engine;
using Engine.Input;
using Engine.Graphics;
using Engine.Physics;
using Engine.Sound;
using Engine.Gui;
using Engine.Games;
using Engine.Games.Action;
using Engine.Online;
using Engine.Asset;


namespace AvatarHorror
{
    public class CMultiplayerGameMode : CGameMode, ISessionEventHandler
    {
        /// <summary>
        /// This code is broadcast by a client that quits while a game is in progress.
        /// </summary>
        const Int32 PlayerLostOnlineConnectionMessageCode = 305;

        public CMultiplayerGameMode(CLayerParams param)
            : base(param)
        {
            IsOnlineMode = true;

            ParentMenuName = "MultiplayerMenu";
        }

        protected override IFreeCamera FreeCamera
        {
            get { return Engine.Graphics.API.CameraManager.GetCamera<IFreeCamera>("Free"); }
        }

        ISession Session
        {
            get { return Engine.Online.API.SessionManager.Session; }
        }

        COnlineMatchSetupMenu MatchSetupMenu
        {
            get { return Engine.Gui.API.LayerManager.GetLayer("OnlineMatchSetupMenu") as COnlineMatchSetupMenu; }
        }

        CNotificationWindow GetNotificationWindow()
        {
            // Uses the level's own notification layer when level params exist, and the online
            // notification window otherwise.
            String notificationWindowName = (CurrentLevelParams != null ? CurrentLevelParams.NotificationLayerName : "OnlineNotificationWindow");
            return Engine.Gui.API.LayerManager.GetLayer(notificationWindowName) as CNotificationWindow;
        }

        protected override void OnOpen(Object param)
        {
            base.OnOpen(param);

            ISession session = Session;
            // Host status is captured at open; OnHostChanged sets it to true later if this peer
            // takes over.
            IsOnlineHost = (session != null && session.IsHost);

            // Passing this makes the menu's OnOpen treat this mode as its IGameMode.
            Engine.Gui.API.LayerManager.OpenLayer(MatchSetupMenu, this);
        }

        protected override void OnClose(Boolean closingAllLayers)
        {
            base.OnClose(closingAllLayers);
        }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);
        }

        public override void QuitLevel(Boolean closingAllLayers)
        {
            // Send message and disconnect if host or only a client.
            ISession session = Session;
            if (session != null)
            {
                // A host ends the game for everyone, while a client that is still playing only
                // broadcasts the lost-connection code; a client that is not playing sends nothing.
                if (session.IsHost)
                {
                    session.EndGame();
                }
                else if (session.IsPlaying)
                {
                    session.SendMessageToAllPlayers(0, new CMessage(PlayerLostOnlineConnectionMessageCode, true, false, true));
                }
            }

            // The session is notified before base.QuitLevel tears the level down.
            base.QuitLevel(closingAllLayers);

            // Close all level-related layers.
            Engine.Gui.API.LayerManager.CloseLayer(GetNotificationWindow());
            Engine.Gui.API.LayerManager.CloseLayer("BlackScreen");

            // When all layers are closing, the setup menu is not reopened.
            if (!closingAllLayers)
            {
                // Reopen the match-setup menu.
                Engine.Gui.API.LayerManager.OpenLayer(MatchSetupMenu, this);
            }
        }

        public void OnPlayerJoinedSession(IPlayer player, ISession session)
        {
            if (player != null)
            {
                if (!player.IsLocal)
                {
                    // Only remote players get CRemotePlayerProperties; character-setup messages
                    // later fill in their avatar description, and players without it are skipped
                    // by that handler.
                    player.CustomData = new CRemotePlayerProperties();
                }

                COnlineMatchSetupMenu matchSetupMenu = MatchSetupMenu;
                if (matchSetupMenu != null)
                {
                    matchSetupMenu.RefreshPlayersList();

                    if (session != null)
                    {
                        // The host sends the current level setup only to a newly joined remote
                        // player, not to itself.
                        if (session.IsHost && !player.IsLocal)
                        {
                            matchSetupMenu.SendLevelSetupMessage(player);
                        }
                        // Exchange character setup info with new player and vice-versa.
                        matchSetupMenu.SendCharacterSetupMessage(player.IsLocal ? null : player);
                    }
                }

                CNotificationWindow notificationWindow = GetNotificationWindow();
                if (notificationWindow != null && notificationWindow.IsOpen)
                {
                    notificationWindow.AddNotification(player.Name + " has joined the session", 3000);
                }
            }
        }

        public void OnPlayerLeftSession(IPlayer player, ISession session)
        {
            COnlineMatchSetupMenu matchSetupMenu = MatchSetupMenu;
            if (matchSetupMenu != null)
            {
                matchSetupMenu.RefreshPlayersList();
            }

            if (player != null)
            {
                // The leaving player's character is removed by name.
                RemoveCharacter(player.Name);
            }

            CNotificationWindow notificationWindow = GetNotificationWindow();
            if (player != null && notificationWindow != null && notificationWindow.IsOpen)
            {
                notificationWindow.AddNotification(player.Name + " has left the session", 3000);
            }
        }

        public void OnGameStarted(ISession session)
        {
        }

        public void OnGameEnded(ISession session)
        {
            if (session != null)
            {
                // Ready is restored when a game ends; only clients quit the level here, while the
                // host keeps it.
                session.LocalPlayersReady = true;
                if (!session.IsHost)
                {
                    QuitLevel(false);
                }
            }
        }

        public void OnSessionEnded(ISession session)
        {
            // The disconnect dialog opens first; the setup menu then closes through its quit path,
            // which also disconnects, and any active level is quit.
            Engine.Gui.API.LayerManager.OpenLayer("SessionDisconnectedDialog", null);

            // Close the level.
            COnlineMatchSetupMenu matchSetupMenu = MatchSetupMenu;
            if (matchSetupMenu != null && matchSetupMenu.IsOpen)
            {
                matchSetupMenu.OnSessionEnded();
            }
            if (LevelActive)
            {
                QuitLevel(false);
            }
        }

        public void OnSessionUpdate(TTime elapsed, ISession session)
        {
        }

        public void OnHostChanged(ISession session)
        {
            if (session != null)
            {
                if (session.IsHost)
                {
                    IsOnlineHost = true;
                    COnlineMatchSetupMenu matchSetupMenu = MatchSetupMenu;
                    if (matchSetupMenu != null)
                    {
                        matchSetupMenu.OnHostChanged();
                    }
                    CNotificationWindow notificationWindow = GetNotificationWindow();
                    if (notificationWindow != null && notificationWindow.IsOpen)
                    {
                        notificationWindow.AddNotification("You are the new host", 3000);
                    }
                }

                // The level is quit on every host change, whether or not this peer became the
                // host.
                QuitLevel(false);
            }
        }

        public void OnJoinInvited()
        {
        }
    }
}

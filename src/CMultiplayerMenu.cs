/*
 * Multiplayer menu with two routes to the "SessionsScreen" layer, "XboxLive" and "SystemLink",
 * both disabled in the demo. Each route closes this menu and opens the sessions screen with
 * XboxLive set to true or false; the "XboxLive" route first checks that the active controller may
 * play online. Focus callbacks show the help text of the focused button and, in the demo, the
 * "FullVersion" note. Opening the menu also starts scoreboard sharing.
 */
using Engine;
using Engine.Games;
using Engine.Games.API;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Online.API;

namespace AvatarHorror
{
    public class CMultiplayerMenu : CMenu
    {
        //---- Public methods ---

        public CMultiplayerMenu(CLayerParams param)
            : base(param)
        {
        }

        //---- Protected methods ---

        protected override void OnOpen(object param)
        {
            // Register callbacks
            RegisterButtonCallback("XboxLive", OnPlayXboxLive);
            RegisterButtonCallback("SystemLink", OnPlaySystemLink);
            RegisterFocusCallback("XboxLive", OnXboxLiveFocus);
            RegisterFocusCallback("SystemLink", OnSystemLinkFocus);

            // Online play is disabled in the demo
            EnableButton("XboxLive", !CPlatform.IsDemoVersion);
            EnableButton("SystemLink", !CPlatform.IsDemoVersion);
            // Help windows and the note start hidden and appear only through the focus callbacks.
            HideWindow("XboxLiveHelp", true);
            HideWindow("SystemLinkHelp", true);
            HideWindow("FullVersion", true);

            base.OnOpen(null);

            // Send my scoreboard data to online players
            ScoreBoardManager.StartSharing();
        }

        protected override void OnClose(bool closingAllLayers)
        {
            // Every callback registered in OnOpen is cleared here.
            base.RegisterButtonCallback("XboxLive", null);
            base.RegisterButtonCallback("SystemLink", null);
            base.RegisterFocusCallback("XboxLive", null);
            base.RegisterFocusCallback("SystemLink", null);

            base.OnClose(closingAllLayers);
        }

        //--- Private methods ---

        private void OnPlayXboxLive()
        {
            // Extra checks for Xbox Live (Silver accounts...)
            IController controller = ControllerManager.GetActiveController(0);
            if (controller != null && controller.CanPlayOnline)
            {
                // This menu closes only once the check passes; when online play is refused, the
                // menu stays open and the refusal dialog is opened instead.
                CloseThisLayer();

                // Open the sessions screen
                CSessionsMenu.COpenParams sessionParams = new CSessionsMenu.COpenParams() { XboxLive = true, JoinInvitedSession = false };
                LayerManager.OpenLayer("SessionsScreen", sessionParams);
            }
            else
            {
                LayerManager.OpenLayer("OnlinePlayNotAllowedDialog", null);
            }
        }

        private void OnPlaySystemLink()
        {
            CloseThisLayer();

            // Open the sessions screen
            CSessionsMenu.COpenParams sessionParams = new CSessionsMenu.COpenParams() { XboxLive = false, JoinInvitedSession = false };
            LayerManager.OpenLayer("SessionsScreen", sessionParams);
        }

        private void OnXboxLiveFocus(bool gain)
        {
            HideWindow("XboxLiveHelp", !gain);
            // The note is visible only while a button has focus in the demo; gaining focus in the
            // full version keeps it hidden.
            HideWindow("FullVersion", !gain || !CPlatform.IsDemoVersion);
        }

        private void OnSystemLinkFocus(bool gain)
        {
            HideWindow("SystemLinkHelp", !gain);
            HideWindow("FullVersion", !gain || !CPlatform.IsDemoVersion);
        }
    }
}

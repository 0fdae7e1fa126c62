// Stand-in for the game's engine: the sessions screen, which lists, hosts and joins the sessions
// of the session server.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;

using Engine.Games.Action;
using Engine.Gui;
using Engine.Gui.Toolkit;
using Engine.Input;
using Engine.Online;
using Engine.Online.API;

namespace Engine.Games
{
    /// <summary>
    /// Lists the server's sessions of one kind in the rows Session1, Session2... A on a row or
    /// Join joins the focused session; Host or X hosts one; Refresh or Y lists them again.
    /// </summary>
    public class CSessionsMenu : CListMenu
    {
        public class COpenParams
        {
            public bool XboxLive { get; set; }
            public bool JoinInvitedSession { get; set; }
        }

        private List<CSessionInfo> mSessions = new List<CSessionInfo>();
        private bool mXboxLive;
        private int mSelected;

        public CSessionsMenu(CLayerParams param) : base(param, "Session")
        {
            CActionGroup group = new CActionGroup();
            group.AddAction(new TAction(TAction.EDescriptor.ButtonDown, Buttons.X, (a, c) => Host()));
            AddInputActionGroup(group);
        }

        protected string XboxLiveTitleLabel { get; set; }
        protected string SystemLinkTitleLabel { get; set; }
        protected string StatusLabel { get; set; }
        protected string SessionInfoFormat { get; set; }
        protected int MaxPlayers { get; set; }
        protected int MaxLocalPlayers { get; set; }
        protected bool AllowHostMigration { get; set; }

        /// <summary>
        /// Whether a session is there to be focused and joined.
        /// </summary>
        protected bool ShowFocus { get { return mSessions.Count > 0; } }

        internal override int ItemCount { get { return mSessions.Count; } }

        protected virtual ISessionEventHandler SessionEventHandler { get { return null; } }
        protected virtual void OpenOnlineGameModeLayer() { }
        protected virtual void OpenVersionMismatchDialog(bool olderVersion) { }
        protected virtual void ShowButtons(bool show) { }

        protected internal override void OnOpen(object param)
        {
            COpenParams openParams = param as COpenParams ?? new COpenParams();
            mXboxLive = openParams.XboxLive;
            HideWindow(XboxLiveTitleLabel, !mXboxLive);
            HideWindow(SystemLinkTitleLabel, mXboxLive);
            RegisterButtonCallback("Host", Host);
            RegisterButtonCallback("Join", () => Join(mSelected));
            RegisterButtonCallback("Refresh", Refresh);
            RegisterButtonCallback("Back", () => OnCancel(new TAction(), EControllerId.Controller1));
            for (int row = 1; row <= RowCount; row++)
            {
                int shown = row - 1;
                RegisterButtonCallback("Session" + row, () => Join(Offset + shown));
                RegisterFocusCallback("Session" + row, gain => mSelected = gain ? Offset + shown : mSelected);
            }
            Refresh();
            base.OnOpen(param);
            if (openParams.JoinInvitedSession)
            {
                Join(mSessions.FindIndex(s => s.Id == SessionManager.InvitedSessionId));
            }
        }

        protected internal override void OnYButtonPressed(TAction action, EControllerId controllerId)
        {
            Refresh();
        }

        internal override void ShowRow(int row, int index)
        {
            CButton button = (CButton)GetWindow("Session" + row);
            button.Visible = index < mSessions.Count;
            if (button.Visible)
            {
                CSessionInfo info = mSessions[index];
                button.Text = string.Format(SessionInfoFormat, info.HostName, info.Players, info.MaxPlayers, info.Version, info.Playing ? "Playing" : "Open");
            }
        }

        private void Refresh()
        {
            List<CSessionInfo> sessions = SessionManager.ListSessions(mXboxLive);
            mSessions = sessions ?? new List<CSessionInfo>();
            mSelected = 0;
            ChangeLabelText(StatusLabel, sessions == null ? "The session server cannot be reached." :
                mSessions.Count == 0 ? "No sessions found." : mSessions.Count + " session(s) found.");
            ShowList();
            ShowButtons(true);
        }

        private void Host()
        {
            Enter(SessionManager.Host(mXboxLive, MaxPlayers, AllowHostMigration, SessionEventHandler));
        }

        /// <summary>
        /// Joins a listed session; a host of another version gets the version dialog instead.
        /// </summary>
        private void Join(int index)
        {
            if (index < 0 || index >= mSessions.Count)
            {
                return;
            }
            CSessionInfo info = mSessions[index];
            int compare = CompareVersions(info.Version, CGameParams.Current.Version);
            if (compare != 0)
            {
                OpenVersionMismatchDialog(compare < 0);
                return;
            }
            Enter(SessionManager.Join(info.Id, SessionEventHandler));
        }

        private void Enter(string error)
        {
            if (error != null)
            {
                ChangeLabelText(StatusLabel, error);
                return;
            }
            CloseThisLayer();
            OpenOnlineGameModeLayer();
        }

        private static int CompareVersions(string a, string b)
        {
            Version va;
            Version vb;
            return Version.TryParse(a, out va) && Version.TryParse(b, out vb) ? va.CompareTo(vb) : string.CompareOrdinal(a, b);
        }
    }
}

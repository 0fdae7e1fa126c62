// Stand-in for the game's engine: the sessions screen, which lists, hosts and joins sessions of
// the session server.
using Engine.Gui;
using Engine.Online;

namespace Engine.Games
{
    public class CSessionsMenu : CMenu
    {
        public class COpenParams
        {
            public bool XboxLive { get; set; }
            public bool JoinInvitedSession { get; set; }
        }

        public CSessionsMenu(CLayerParams param) : base(param)
        {
        }

        protected TTime ScrollingDelay { get; set; }
        protected string XboxLiveTitleLabel { get; set; }
        protected string SystemLinkTitleLabel { get; set; }
        protected string StatusLabel { get; set; }
        protected string SessionInfoFormat { get; set; }
        protected int MaxPlayers { get; set; }
        protected int MaxLocalPlayers { get; set; }
        protected bool AllowHostMigration { get; set; }
        protected bool ShowFocus { get; private set; }

        protected virtual ISessionEventHandler SessionEventHandler { get { return null; } }
        protected virtual void OpenOnlineGameModeLayer() { }
        protected virtual void OpenVersionMismatchDialog(bool olderVersion) { }
        protected virtual void ShowUpArrow(bool show) { }
        protected virtual void ShowDownArrow(bool show) { }
        protected virtual void ShowButtons(bool show) { }
    }
}

/*
 * Responds to an accepted online invitation by closing every open GUI layer and opening the
 * sessions screen with parameters set to join the invited session.
 */
using System.Linq.Expressions;
using Engine.Online;
using Engine;

namespace AvatarHorror
{
    #region CInvitationHandler

    public class CInvitationHandler : IInvitationHandler
    {
        #region Construction

        public CInvitationHandler()
        {
        }

        #endregion

        #region OnInvitationAccepted

        public void OnInvitationAccepted()
        {
            Engine.Gui.API.LayerManager.CloseAllLayers();
            Engine.Games.CSessionsMenu.COpenParams menuParams = new Engine.Games.CSessionsMenu.COpenParams();
            menuParams.XboxLive = true;
            menuParams.JoinInvitedSession = true;
            Engine.Gui.API.LayerManager.OpenLayer( "SessionsScreen", menuParams );
        }

        #endregion
    }

    #endregion
}

/*
 * Pause menu that pauses the level through an IGameMode passed to OnOpen and unpauses it on close.
 * The game mode is held only while the menu is open; any other parameter leaves it null, and the
 * menu then opens without pausing and its Quit button only closes the menu.
 */
using Engine;
using Engine.Games.Action;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;

namespace AvatarHorror
{
    public class CPauseMenu : CMenu
    {
        //--- Input data ---
        private IGameMode mGameMode;

		//---- Public methods ---

        public CPauseMenu(CLayerParams param)
            : base(param)
        {
            mGameMode = null;
        }

        //---- Protected methods ---

        protected override void OnOpen(object param)
        {
            mGameMode = param as IGameMode;
            if (mGameMode != null)
            {
                mGameMode.PauseLevel(true);
            }

            RegisterButtonCallback("Quit", OnQuit);

            base.OnOpen(null);
        }

        protected override void OnClose(bool closingAllLayers)
        {
            RegisterButtonCallback("Quit", null);
            if (mGameMode != null)
            {
                mGameMode.PauseLevel(false);
            }

            // Cleared so that a later open without a game mode cannot unpause or quit a level from
            // an earlier open.
            mGameMode = null;
            base.OnClose(closingAllLayers);
        }

        //---- Private methods ---

        private void OnQuit()
        {
            if (mGameMode != null)
            {
                mGameMode.PauseLevel(false);
                mGameMode.QuitLevel(false);
            }

            CloseThisLayer();
        }
    }
}

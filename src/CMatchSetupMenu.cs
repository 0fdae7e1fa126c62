/*
 * Drives the level-setup menu shown before a match. It binds the start button and the arena and
 * difficulty spinners to handlers that forward each choice to the game mode passed in when the
 * layer opens. That game mode reference is held from open to close and every handler checks it for
 * null, so opening with a parameter that is not an IGameMode leaves the menu inert. Cancelling or
 * starting closes the layer after telling the game mode.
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
    public class CMatchSetupMenu : CMenu
    {
        IGameMode mGameMode;

        public CMatchSetupMenu(CLayerParams param)
            : base(param)
        {
            mGameMode = null;
        }

        protected override void OnOpen(Object param)
        {
            RegisterButtonCallback("StartMatch", OnStartMatch);
            RegisterSpinnerCallback("Arena", OnArenaSelection);
            RegisterSpinnerCallback("Difficulty", OnDifficultySelection);

            // The open parameter is expected to be the owning game mode; CMultiplayerGameMode
            // passes itself when it opens the online variant.
            mGameMode = param as IGameMode;
            if (mGameMode != null)
            {
                HideWindow("SinglePlayerTitle", mGameMode.IsOnlineMode);
                HideWindow("OnlineMultiplayerTitle", !mGameMode.IsOnlineMode);
            }

            // The full-version notice starts hidden and is shown only when an arena selection
            // turns out to be locked.
            HideWindow("FullVersion", true);

            base.OnOpen(null);
        }

        protected override void OnClose(Boolean closingAllLayers)
        {
            // Passing null unregisters each callback, so the closed layer's handlers are no longer
            // invoked.
            RegisterButtonCallback("StartMatch", null);
            RegisterSpinnerCallback("Arena", null);
            RegisterSpinnerCallback("Difficulty", null);

            mGameMode = null;

            base.OnClose(closingAllLayers);
        }

        protected override void OnCancel(TAction action, EControllerId controllerId)
        {
            base.OnCancel(action, controllerId);

            if (mGameMode != null)
            {
                mGameMode.OnCancelLevelSetup();
            }

            CloseThisLayer();
        }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);
        }

        protected virtual void OnStartMatch()
        {
            if (mGameMode != null)
            {
                mGameMode.StartLevel();
            }

            // The start callback is cleared before closing so that a second press cannot start the
            // level again.
            RegisterButtonCallback("StartMatch", null);

            CloseThisLayer();
        }

        protected virtual void OnArenaSelection(CSpinner spinner, Int32 spinnerValue)
        {
            if (mGameMode != null)
            {
                mGameMode.SelectLevel(spinnerValue);

                CArenaParams arenaParams = CDatabase.Singleton.GetArenaParams(mGameMode.CurrentLevelParams.ArenaName);
                if (arenaParams != null)
                {
                    // An arena is locked only in the demo version when it is not marked available
                    // in the demo; for example, demo with AvailableInDemo false gives locked,
                    // which shows both panels.
                    Boolean isArenaLocked = (!arenaParams.AvailableInDemo && CPlatform.IsDemoVersion);
                    HideWindow("LockedPanel", !isArenaLocked);
                    HideWindow("FullVersion", !isArenaLocked);
                }
            }
        }

        void OnDifficultySelection(CSpinner spinner, Int32 spinnerValue)
        {
            if (mGameMode != null)
            {
                mGameMode.CurrentLevelParams.Difficulty = spinnerValue;
            }
        }

        protected CArenaParams GetArenaParams()
        {
            if (mGameMode == null)
            {
                return null;
            }

            return CDatabase.Singleton.GetArenaParams(mGameMode.CurrentLevelParams.ArenaName);
        }

        protected Int32 LevelRandomSeed
        {
            // Reads as 0 and ignores writes while no game mode is attached.
            get { return mGameMode == null ? 0 : mGameMode.LevelRandomSeed; }
            set { if (mGameMode != null) mGameMode.LevelRandomSeed = value; }
        }
    }
}

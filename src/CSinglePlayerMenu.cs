/*
 * Single-player menu that starts a level by closing itself and opening "SinglePlayerGameMode" with
 * a level index: Easy 0, Medium 1, Hard 2. The demo version shows only a "Demo" button and
 * disables the three difficulty buttons; the full version hides "Demo". Focus callbacks reveal the
 * help text of the focused button and, in the demo, the "FullVersion" note. A purchase switches
 * the open menu to the full-version layout.
 */
using Engine;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;

namespace AvatarHorror
{
    public class CSinglePlayerMenu : CMenu
    {
        //---- Public methods ---

        public CSinglePlayerMenu(CLayerParams param)
            : base(param)
        {
        }

        //---- Protected methods ---

        protected override void OnOpen(object param)
        {
            // Register callbacks
            bool demo = CPlatform.IsDemoVersion;
            // Demo reuses OnPlayMedium, so the demo plays level index 1.
            RegisterButtonCallback("Demo", OnPlayMedium);
            RegisterButtonCallback("Easy", OnPlayEasy);
            RegisterButtonCallback("Medium", OnPlayMedium);
            RegisterButtonCallback("Hard", OnPlayHard);
            RegisterFocusCallback("Demo", OnDemoFocus);
            RegisterFocusCallback("Easy", OnEasyFocus);
            RegisterFocusCallback("Medium", OnMediumFocus);
            RegisterFocusCallback("Hard", OnHardFocus);
            HideWindow("DemoHelp", true);
            HideWindow("EasyHelp", true);
            HideWindow("MediumHelp", true);
            HideWindow("HardHelp", true);
            // Help windows and the note start hidden and appear only through the focus callbacks.
            HideWindow("FullVersion", true);
            HideWindow("Demo", !demo);
            EnableButton("Demo", demo);
            EnableButton("Easy", !demo);
            EnableButton("Medium", !demo);
            EnableButton("Hard", !demo);

            // Open layer
            base.OnOpen(null);
        }

        protected override void OnClose(bool closingAllLayers)
        {
            // Unegister callbacks
            RegisterFocusCallback("Demo", null);
            RegisterFocusCallback("Easy", null);
            RegisterFocusCallback("Medium", null);
            RegisterFocusCallback("Hard", null);
            RegisterButtonCallback("Demo", null);
            RegisterButtonCallback("Easy", null);
            RegisterButtonCallback("Medium", null);
            RegisterButtonCallback("Hard", null);

            base.OnClose(closingAllLayers);
        }

        //--- Private methods ---

        private void OnPlayEasy()
        {
            // This menu closes before the game mode layer opens; OnPlayMedium and OnPlayHard
            // follow the same order.
            CloseThisLayer();

            // Open the game mode layer
            CSinglePlayerGameMode.COpenParams openParams = new CSinglePlayerGameMode.COpenParams() { LevelIndex = 0 };
            LayerManager.OpenLayer("SinglePlayerGameMode", openParams);
        }

        private void OnPlayMedium()
        {
            CloseThisLayer();

            // Open the game mode layer
            CSinglePlayerGameMode.COpenParams openParams = new CSinglePlayerGameMode.COpenParams() { LevelIndex = 1 };
            LayerManager.OpenLayer("SinglePlayerGameMode", openParams);
        }

        private void OnPlayHard()
        {
            CloseThisLayer();

            // Open the game mode layer
            CSinglePlayerGameMode.COpenParams openParams = new CSinglePlayerGameMode.COpenParams() { LevelIndex = 2 };
            LayerManager.OpenLayer("SinglePlayerGameMode", openParams);
        }

        /// <summary>
        /// Unlike the difficulty buttons, focusing Demo never shows the FullVersion note.
        /// </summary>
        private void OnDemoFocus(bool gain)
        {
            HideWindow("DemoHelp", !gain);
        }

        private void OnEasyFocus(bool gain)
        {
            HideWindow("EasyHelp", !gain);
            // The note appears only when focus is gained in the demo; in the full version it stays
            // hidden.
            HideWindow("FullVersion", !gain || !CPlatform.IsDemoVersion);
        }

        private void OnMediumFocus(bool gain)
        {
            HideWindow("MediumHelp", !gain);
            HideWindow("FullVersion", !gain || !CPlatform.IsDemoVersion);
        }

        private void OnHardFocus(bool gain)
        {
            HideWindow("HardHelp", !gain);
            HideWindow("FullVersion", !gain || !CPlatform.IsDemoVersion);
        }

        protected override void OnGamePurchased()
        {
            base.OnGamePurchased();

            // Focus is cleared before Demo is hidden and disabled, and reset only after Easy,
            // Medium and Hard are enabled, so the reset runs with the full-version layout in
            // place.
            ClearFocus();

            // Remove demo button and enable all difficulty buttons
            HideWindow("Demo", true);
            HideWindow("FullVersion", true);
            EnableButton("Demo", false);
            EnableButton("Easy", true);
            EnableButton("Medium", true);
            EnableButton("Hard", true);

            ResetFocus();

            // Purchased confirmation
            LayerManager.OpenLayer("PurchaseConfirmationDialog", null);
        }
    }
}

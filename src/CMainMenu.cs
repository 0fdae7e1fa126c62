/*
 * Main menu that shows an "Unlock" button only in the demo version. The button opens the platform
 * marketplace when the active controller can purchase, and a refusal dialog otherwise; after a
 * purchase the button is hidden again and a confirmation is shown.
 */
using Engine;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;

namespace AvatarHorror
{
    public class CMainMenu : CMenu
    {
		//---- Public methods ---

        public CMainMenu(CLayerParams param)
            : base(param)
        {
        }

        //---- Protected methods ---

        protected override void OnOpen(object param)
        {
            // Register callbacks
            RegisterButtonCallback("Unlock", OnUnlock);
            // Callback and visibility are set before base.OnOpen, so the layer opens with the
            // button already in its final state.
            HideWindow("Unlock", !CPlatform.IsDemoVersion);

            // Open layer
            base.OnOpen(null);
        }

        protected override void OnClose(bool closingAllLayers)
        {
            // Unegister callbacks
            RegisterButtonCallback("Unlock", null);
            base.OnClose(closingAllLayers);
        }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);
        }

        //--- Private methods ---

        private void OnUnlock()
        {
            // Extra checks for Xbox Live (Silver accounts...)
            IController controller = ControllerManager.GetActiveController(0);
            // A missing controller is treated the same as one that cannot purchase.
            if (controller != null && controller.CanPurchase)
            {
                // Normal PC and Xbox marketplace
                CPlatform.ShowMarketplaceDialog(controller.PlayerIndex);
            }
            else
            {
                LayerManager.OpenLayer("PurchaseNotAllowedDialog", null);
            }
        }

        protected override void OnGamePurchased()
        {
            // Remove Unlock button
            base.OnGamePurchased();
            HideWindow("Unlock", true);
            // Focus is cleared and reset after hiding, so it moves off the now hidden Unlock
            // button.
            ClearFocus();
            ResetFocus();

            // Purchased confirmation
            LayerManager.OpenLayer("PurchaseConfirmationDialog", null);
        }
    }
}

/*
 * Engine loading screen that also opens the "BlackScreen" layer when it opens; closing the loading
 * screen leaves that layer open, and CGameLevel closes it on entering the waiting state.
 */
using Engine;
using Engine.Games;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Rendering;

namespace AvatarHorror
{
    public class CLoadingScreen : Engine.Games.CLoadingScreen
    {
        //---- Public methods ---

        public CLoadingScreen(CLayerParams param)
            : base(param)
        {
        }

        //---- Protected methods ---

        protected override void OnOpen(object param)
        {
            base.OnOpen(param);

            // Show layer underneath
            LayerManager.OpenLayer("BlackScreen", null);
        }

        protected override void OnClose(bool closingAllLayers)
        {
            base.OnClose(closingAllLayers);
        }
    }
}

// Stand-in for the game's engine: what is on the screen, printed by the screen command: every
// open layer with its visible windows and, during a level, its characters.
using System.Linq;

using Engine.Games.Action;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Gui.Toolkit;
using Engine.Processes;

namespace Engine.Screens
{
    internal static class CScreenDump
    {
        public static void Print()
        {
            foreach (CLayer layer in LayerManager.Stack.Open.ToList())
            {
                CGameContext.Print("[" + layer.Name + "]");
                CWindow focus = layer is CMenu ? ((CMenu)layer).FocusedWindow : null;
                foreach (CWindow window in layer.Windows.Where(w => w.Visible))
                {
                    string text = window is CButton ? " \"" + ((CButton)window).Text + "\"" :
                        window is CLabel ? ": " + ((CLabel)window).TextString :
                        window is CSpinner ? ": " + ((CSpinner)window).CurrentItem : "";
                    CGameContext.Print((window == focus ? "  > " : "    ") + window.Kind + " " + window.Name + text + (window.Enabled ? "" : " (disabled)"));
                }
                CGameMode gameMode = layer as CGameMode;
                if (gameMode != null && gameMode.Level != null)
                {
                    foreach (CCharacter character in gameMode.Level.Characters)
                    {
                        CGameContext.Print(string.Format("    character {0} {1} {2} {3} {4}", character.Name, character.Position,
                            character.AnimationName, character.IsPlaying ? "Playing" : character.IsFinished ? "Finished" : "Waiting",
                            character.SubStateId));
                    }
                }
            }
        }
    }
}

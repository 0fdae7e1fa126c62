// Stand-in for the game's engine: draws the layers on the console. Each frame it prints the
// labels of open layers whose text changed.
using Engine.Gui;
using Engine.Processes;

namespace Engine.Rendering
{
    internal static class CConsoleRenderer
    {
        public static void Render(CLayerStack stack)
        {
            foreach (CLayer layer in stack.Open.ToArray())
            {
                foreach (CWindow window in layer.Windows)
                {
                    CLabel label = window as CLabel;
                    if (label != null && label.Visible && label.TextString != label.PrintedText)
                    {
                        label.PrintedText = label.TextString;
                        CGameContext.Print(layer.Name + "." + label.Name + ": " + label.TextString);
                    }
                }
            }
        }
    }
}

// Stand-in for the game's engine: reads the command script, one command a line, on its own
// thread, so the game goes on running frames while it waits.
using System.IO;
using System.Threading;

using Engine.Device;

namespace Engine.Scripts
{
    internal static class CScriptReader
    {
        public static void Start(TextReader input, CConsole console)
        {
            Thread thread = new Thread(() =>
            {
                string line;
                while ((line = input.ReadLine()) != null)
                {
                    console.Send(line);
                }
                console.EndInput();
            });
            thread.IsBackground = true;
            thread.Name = "Command reader";
            thread.Start();
        }
    }
}

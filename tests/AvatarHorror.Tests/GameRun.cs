using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;

using Engine.Device;

namespace AvatarHorror.Tests
{
    /// <summary>
    /// Runs the game as Program.Main starts it, on its own thread, with a console of the test's:
    /// its own copy of the parameter files and profile folder, and frames run only for commands.
    /// </summary>
    internal sealed class GameRun
    {
        private static readonly MethodInfo sMain = typeof(CMainMenu).Assembly.EntryPoint;
        private readonly StringWriter mOutput = new StringWriter();
        private readonly Thread mThread;
        private int mRead;

        public GameRun(Action<JsonObject> editGameParams = null, bool paced = false)
        {
            ContentFolder = Path.Combine(Path.GetTempPath(), "AvatarHorrorTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ContentFolder);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Content")))
            {
                File.Copy(file, Path.Combine(ContentFolder, Path.GetFileName(file)));
            }
            EditGameParams(game =>
            {
                game["ProfileFolder"] = Path.Combine(ContentFolder, "Profiles");
                if (editGameParams != null)
                {
                    editGameParams(game);
                }
            });
            Console = new CConsole(null, mOutput, paced) { ContentFolder = ContentFolder };
            mThread = new Thread(() =>
            {
                CConsole.Current = Console;
                sMain.Invoke(null, new object[] { new string[0] });
            }) { IsBackground = true };
        }

        public string ContentFolder { get; private set; }
        public CConsole Console { get; private set; }
        public string Output { get { return mOutput.ToString(); } }

        /// <summary>
        /// Puts the first player's four spawn points of every arena at the origin, so a level
        /// starts the same way whichever the game picks.
        /// </summary>
        public GameRun PinSpawnPoints()
        {
            Edit("ActionGameParams", action =>
            {
                foreach (JsonNode arena in action["Arenas"].AsArray())
                {
                    for (int row = 1; row <= 4; row++)
                    {
                        arena["SpawnPoints"]["PlayerSpawnPoint" + row + "A"]["Position"] = new JsonArray(0.0, 0.0, 0.0);
                    }
                }
            });
            return this;
        }

        public void EditGameParams(Action<JsonObject> edit)
        {
            Edit("GameParams", edit);
        }

        public void Edit(string name, Action<JsonObject> edit)
        {
            string path = Path.Combine(ContentFolder, name + ".json");
            JsonObject game = JsonNode.Parse(File.ReadAllText(path)).AsObject();
            edit(game);
            File.WriteAllText(path, game.ToJsonString());
        }

        /// <summary>
        /// Plays the commands to the end of input and returns all that the game printed.
        /// </summary>
        public string Play(params string[] commands)
        {
            Send(commands);
            Console.EndInput();
            mThread.Start();
            if (!mThread.Join(TimeSpan.FromMinutes(2)))
            {
                throw new TimeoutException("The game did not end:\n" + Output);
            }
            return Output;
        }

        public void Send(params string[] commands)
        {
            foreach (string command in commands)
            {
                Console.Send(command);
            }
        }

        /// <summary>
        /// Runs a call on the game's thread once the commands sent before it have run.
        /// </summary>
        public void Post(Action call)
        {
            Console.Post(call);
        }

        /// <summary>
        /// Starts the game; Send and Post then drive it.
        /// </summary>
        public void Start()
        {
            mThread.Start();
        }

        /// <summary>
        /// Waits until the output holds the text after what was expected before, and returns
        /// the output from there to the end of the text.
        /// </summary>
        public string Expect(string text, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                string output = Output;
                int index = output.IndexOf(text, mRead, StringComparison.Ordinal);
                if (index >= 0)
                {
                    string seen = output.Substring(mRead, index + text.Length - mRead);
                    mRead = index + text.Length;
                    return seen;
                }
                Thread.Sleep(20);
            }
            throw new TimeoutException("No \"" + text + "\" in:\n" + Output.Substring(mRead));
        }

        /// <summary>
        /// Waits until the commands sent so far have run.
        /// </summary>
        public void Sync()
        {
            ManualResetEventSlim done = new ManualResetEventSlim();
            Post(done.Set);
            if (!done.Wait(TimeSpan.FromSeconds(60)))
            {
                throw new TimeoutException("The game did not run its commands:\n" + Output);
            }
        }

        /// <summary>
        /// What the screen command prints now.
        /// </summary>
        public string Screen()
        {
            Sync();
            int start = Output.Length;
            Send("screen");
            Sync();
            return Output.Substring(start);
        }

        /// <summary>
        /// The last screen of a layer in the output.
        /// </summary>
        public static string Screen(string output, string layer)
        {
            int start = output.LastIndexOf("[" + layer + "]");
            int end = output.IndexOf("\n[", start + 1);
            return end < 0 ? output.Substring(start) : output.Substring(start, end - start);
        }

        /// <summary>
        /// The position of a character in the last screen of the output.
        /// </summary>
        public static Engine.TVector3 Position(string output, string name)
        {
            string line = output.Substring(output.LastIndexOf("character " + name + " ("));
            string[] xyz = line.Substring(line.IndexOf('(') + 1, line.IndexOf(')') - line.IndexOf('(') - 1).Split(", ");
            return new Engine.TVector3(float.Parse(xyz[0], CultureInfo.InvariantCulture), float.Parse(xyz[1], CultureInfo.InvariantCulture), float.Parse(xyz[2], CultureInfo.InvariantCulture));
        }

        public void Stop()
        {
            Console.Send("quit");
            mThread.Join(TimeSpan.FromSeconds(30));
        }
    }
}

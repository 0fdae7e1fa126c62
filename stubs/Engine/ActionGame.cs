// Stand-in for the game's engine: the console host of the action game. It loads the parameter
// files, creates the classes they name, and runs frames at a fixed 1/30 s step with the console's
// commands between them.
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Threading;

using Engine.Asset;
using Engine.Commands;
using Engine.Device;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Online;
using Engine.Processes;
using Engine.Profiles;
using Engine.Reflection;
using Engine.Rendering;

namespace Engine.Games.Action
{
    public class CActionGame : IDisposable
    {
        internal static readonly TTime FrameTime = TTime.FromSeconds(1f / 30f);

        private readonly Stopwatch mClock = new Stopwatch();
        private long mFrames;

        public CActionGame(string gameParamsName, string actionGameParamsName)
        {
            CGameContext.Begin();
            JsonElement game = CContent.Load(gameParamsName);
            JsonElement action = CContent.Load(actionGameParamsName);
            CGameParams settings = CGameParams.Current;
            settings.Version = game.Str("Version");
            settings.FirstLayer = game.Str("FirstLayer");
            settings.SessionServer = game.Str("SessionServer");
            settings.ProfileFolder = game.Str("ProfileFolder");
            CDatabase database = CDatabase.Singleton;
            database.Load(action);
            CSignIn.SignIn(game.Get("Profile"), database.ProfileDataClass);
            settings.VoicePlayer = CTypeRegistry.Create<IVoicePlayer>(database.VoicePlayerClass);
            settings.InvitationHandler = CTypeRegistry.Create<IInvitationHandler>(database.InvitationHandlerClass);
            foreach (JsonElement layout in game.List("Layers"))
            {
                CLayerParams param = new CLayerParams(layout);
                LayerManager.Add(CTypeRegistry.Create<CLayer>(param.ClassName, param));
            }
        }

        /// <summary>
        /// Opens the first layer and runs until quit or the end of input.
        /// </summary>
        public void Run()
        {
            CConsole console = CConsole.Current;
            CCommandInterpreter commands = new CCommandInterpreter();
            mClock.Start();
            LayerManager.OpenLayer(CGameParams.Current.FirstLayer, null);
            RunFrame();
            while (true)
            {
                object item;
                if (commands.PendingFrames > 0)
                {
                    commands.PendingFrames--;
                }
                else if (!console.TryTake(!console.Paced, out item))
                {
                    if (console.InputEnded)
                    {
                        return;
                    }
                }
                else if (item is System.Action)
                {
                    ((System.Action)item)();
                    continue;
                }
                else if (!commands.Execute((string)item))
                {
                    return;
                }
                RunFrame();
                commands.AfterFrame();
            }
        }

        public void Dispose()
        {
            Engine.Online.API.SessionManager.Disconnect();
        }

        /// <summary>
        /// One frame: session events, input to the top input layer, the open layers' updates and
        /// the labels that changed. Paced, it then waits for the frame's time.
        /// </summary>
        private void RunFrame()
        {
            Engine.Online.API.SessionManager.Update(FrameTime);
            CInputDevice device = CGameContext.Current.Get<CInputDevice>();
            CLayerStack stack = LayerManager.Stack;
            CLayer input = stack.InputLayer;
            device.AssignOwners(input);
            foreach (Engine.Input.CActionGroup group in input != null ? input.ActionGroups.ToList() : Enumerable.Empty<Engine.Input.CActionGroup>())
            {
                group.Dispatch(device, input, () => stack.InputLayer == input);
            }
            while (stack.Deferred.Count > 0)
            {
                System.Action action = stack.Deferred[0];
                stack.Deferred.RemoveAt(0);
                action();
            }
            foreach (CLayer layer in stack.Open.ToList())
            {
                if (layer.IsOpen)
                {
                    layer.Update(FrameTime);
                }
            }
            CConsoleRenderer.Render(stack);
            device.EndFrame();
            mFrames++;
            if (CConsole.Current.Paced)
            {
                long wait = (long)(mFrames * FrameTime.FloatSeconds * 1000) - mClock.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
            }
        }
    }

    /// <summary>
    /// The exception screen: shows what went wrong, and returns at the next line of input.
    /// </summary>
    public class CExceptionHandler : IDisposable
    {
        private readonly Exception mException;

        public CExceptionHandler(Exception exception, string fontName)
        {
            mException = exception;
        }

        public void Run()
        {
            CGameContext.Print("EXCEPTION " + mException.GetType().FullName + ": " + mException.Message);
            object item;
            CConsole.Current.TryTake(true, out item);
        }

        public void Dispose()
        {
        }
    }
}

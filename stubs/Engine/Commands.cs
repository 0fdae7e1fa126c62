// Stand-in for the game's engine: the console commands, which stand in for the controller,
// keyboard and mouse, and for the Xbox guide's invitations.
using System;
using System.Globalization;
using Microsoft.Xna.Framework.Input;

using Engine.Device;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Processes;
using Engine.Screens;

namespace Engine.Commands
{
    internal sealed class CCommandInterpreter
    {
        private Action mAfterFrame;

        /// <summary>
        /// Frames to run before the next command.
        /// </summary>
        public int PendingFrames { get; set; }

        private static CInputDevice Device { get { return CGameContext.Current.Get<CInputDevice>(); } }

        /// <summary>
        /// Runs one command line; false when the game is to quit.
        /// </summary>
        public bool Execute(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return true;
            }
            CMenu menu = LayerManager.Stack.InputLayer as CMenu;
            string argument = words.Length > 1 ? words[1] : null;
            switch (words[0])
            {
                case "quit":
                    return false;
                case "press":
                    if (menu != null && menu.Focus(argument))
                    {
                        menu.OnAccept(new Engine.Input.TAction(), Engine.Input.EControllerId.Controller1);
                    }
                    break;
                case "focus":
                    if (menu != null)
                    {
                        menu.Focus(argument);
                    }
                    break;
                case "spin":
                    if (menu != null && words.Length > 2)
                    {
                        menu.Spin(argument, int.Parse(words[2], CultureInfo.InvariantCulture));
                    }
                    break;
                case "back":
                    Press(Keys.Escape, null);
                    break;
                case "button":
                    Press(Parse<Buttons>(argument), words.Length > 2 ? words[2] : null);
                    break;
                case "key":
                    Press(Parse<Keys>(argument), words.Length > 2 ? words[2] : null);
                    break;
                case "stick":
                    Device.SetStick(argument == "right" ? 1 : 0, new TVector2(Number(words[2]), Number(words[3])));
                    break;
                case "mouse":
                    Device.AddMouseMove(new TVector2(Number(words[1]), Number(words[2])));
                    break;
                case "wait":
                    PendingFrames = (int)Math.Round(Number(argument) / Engine.Games.Action.CActionGame.FrameTime.FloatSeconds);
                    break;
                case "screen":
                    CScreenDump.Print();
                    break;
                case "invite":
                    Engine.Online.API.SessionManager.AcceptInvitation();
                    break;
                default:
                    CGameContext.Print("unknown command: " + line);
                    break;
            }
            return true;
        }

        /// <summary>
        /// Runs after each frame: a key or button pressed without down or up is released.
        /// </summary>
        public void AfterFrame()
        {
            Action action = mAfterFrame;
            mAfterFrame = null;
            if (action != null)
            {
                action();
            }
        }

        private void Press(object keyOrButton, string how)
        {
            Device.SetDown(keyOrButton, how != "up");
            if (how == null)
            {
                mAfterFrame = () =>
                {
                    Device.SetDown(keyOrButton, false);
                    PendingFrames = 1;
                };
            }
        }

        private static T Parse<T>(string name) where T : struct
        {
            T value;
            if (!Enum.TryParse(name, true, out value))
            {
                throw new FormatException("No " + typeof(T).Name + " called " + name);
            }
            return value;
        }

        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}

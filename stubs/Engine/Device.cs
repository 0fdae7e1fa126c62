// Stand-in for the game's engine: the console is this host's screen, speakers and controller.
// Commands come in one a line; the game prints what it shows and plays.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Input;

using Engine.Scripts;

namespace Engine.Device
{
    /// <summary>
    /// The console of the game on this thread. By default it reads standard input and writes
    /// standard output, paced to real time. A test makes its own before it starts a game on a
    /// thread, then sends lines, posts calls to run between frames, and reads the output.
    /// </summary>
    public sealed class CConsole
    {
        [ThreadStatic]
        private static CConsole tCurrent;

        private readonly BlockingCollection<object> mInput = new BlockingCollection<object>();
        private readonly TextWriter mOutput;

        public CConsole(TextReader input, TextWriter output, bool paced)
        {
            mOutput = TextWriter.Synchronized(output);
            Paced = paced;
            if (input != null)
            {
                CScriptReader.Start(input, this);
            }
        }

        public static CConsole Current
        {
            get { return tCurrent ?? (tCurrent = new CConsole(Console.In, Console.Out, true)); }
            set { tCurrent = value; }
        }

        /// <summary>
        /// Frames follow real time at 30 a second; unpaced, they run only for commands and waits.
        /// </summary>
        public bool Paced { get; private set; }

        /// <summary>
        /// Where the parameter files are, instead of the Content folder beside the program.
        /// </summary>
        public string ContentFolder { get; set; }

        public void Send(string line) { mInput.Add(line); }
        public void Post(Action call) { mInput.Add(call); }
        public void EndInput() { mInput.CompleteAdding(); }

        public void WriteLine(string line)
        {
            mOutput.WriteLine(line);
            mOutput.Flush();
        }

        /// <summary>
        /// The next line or posted call. False at the end of input, or when nothing is waiting and
        /// block is false (then item is null).
        /// </summary>
        internal bool TryTake(bool block, out object item)
        {
            try
            {
                return mInput.TryTake(out item, block ? -1 : 0);
            }
            catch (InvalidOperationException)
            {
                item = null;
                return false;
            }
        }

        internal bool InputEnded { get { return mInput.IsCompleted; } }
    }

    /// <summary>
    /// Keys, buttons, sticks and mouse as the commands set them, with what changed since the
    /// last frame. A release reaches only the layer that had the input when the key went down.
    /// </summary>
    internal sealed class CInputDevice
    {
        private readonly HashSet<object> mHeld = new HashSet<object>();
        private readonly HashSet<object> mLastHeld = new HashSet<object>();
        private readonly Dictionary<object, object> mOwner = new Dictionary<object, object>();
        private TVector2[] mSticks = new TVector2[2];
        private bool[] mStickChanged = new bool[2];

        public TVector2 MouseMove { get; private set; }
        public bool MouseMoved { get; private set; }

        public void SetDown(object keyOrButton, bool down)
        {
            if (down)
            {
                mHeld.Add(keyOrButton);
            }
            else
            {
                mHeld.Remove(keyOrButton);
            }
        }

        public void SetStick(int index, TVector2 value)
        {
            mSticks[index] = value;
            mStickChanged[index] = true;
        }

        public void AddMouseMove(TVector2 move)
        {
            MouseMove = new TVector2(MouseMove.X + move.X, MouseMove.Y + move.Y);
            MouseMoved = true;
        }

        /// <summary>
        /// Records which layer gets the keys that went down this frame.
        /// </summary>
        public void AssignOwners(object inputLayer)
        {
            foreach (object key in mHeld)
            {
                if (!mLastHeld.Contains(key))
                {
                    mOwner[key] = inputLayer;
                }
            }
        }

        public bool IsDown(object key, object layer) { return mHeld.Contains(key) && !mLastHeld.Contains(key) && Owns(key, layer); }
        public bool IsHeld(object key, object layer) { return mHeld.Contains(key) && Owns(key, layer); }
        public bool IsUp(object key, object layer) { return !mHeld.Contains(key) && mLastHeld.Contains(key) && Owns(key, layer); }

        public bool StickMoved(int index, out TVector2 value)
        {
            value = mSticks[index];
            return mStickChanged[index] || value.X != 0f || value.Y != 0f;
        }

        public void EndFrame()
        {
            mLastHeld.Clear();
            mLastHeld.UnionWith(mHeld);
            mStickChanged = new bool[2];
            MouseMove = new TVector2();
            MouseMoved = false;
        }

        private bool Owns(object key, object layer)
        {
            object owner;
            return mOwner.TryGetValue(key, out owner) && owner == layer;
        }
    }
}

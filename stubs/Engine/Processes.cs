// Stand-in for the game's engine: the state of each game. A test may run several games, each on
// its own thread, so every manager keeps its state here rather than in plain statics.
using System;
using System.Collections.Generic;

using Engine.Device;

namespace Engine.Processes
{
    internal sealed class CGameContext
    {
        [ThreadStatic]
        private static CGameContext tCurrent;

        private readonly Dictionary<Type, object> mParts = new Dictionary<Type, object>();

        public static CGameContext Current
        {
            get { return tCurrent ?? (tCurrent = new CGameContext()); }
        }

        /// <summary>
        /// Starts a new game on this thread with empty managers.
        /// </summary>
        public static void Begin()
        {
            tCurrent = new CGameContext();
        }

        public static void Print(string line)
        {
            CConsole.Current.WriteLine(line);
        }

        public Random Random { get; set; } = new Random();
        public bool Purchased { get; set; }

        /// <summary>
        /// The game's one instance of a manager's state, made on first use.
        /// </summary>
        public T Get<T>() where T : class, new()
        {
            object part;
            if (!mParts.TryGetValue(typeof(T), out part))
            {
                part = new T();
                mParts[typeof(T)] = part;
            }
            return (T)part;
        }
    }
}

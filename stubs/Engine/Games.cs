// Stand-in for the game's engine: the engine's own screens (loading, scoreboard, sessions) and
// the score tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Xna.Framework.Input;

using Engine.Db;
using Engine.Games.Action;
using Engine.Gui;
using Engine.Input;
using Engine.Online;
using Engine.Processes;

namespace Engine.Games
{
    public class CLoadingScreen : CLayer
    {
        public CLoadingScreen(CLayerParams param) : base(param)
        {
        }
    }

    /// <summary>
    /// A menu that shows a list in the rows of its layout (a prefix and 1, 2...). Up and down
    /// scroll, one row per ScrollingDelay while held, and the arrows tell when more lie beyond.
    /// </summary>
    public abstract class CListMenu : CMenu
    {
        private readonly string mRowPrefix;
        private TTime mHeldTime;

        protected CListMenu(CLayerParams param, string rowPrefix) : base(param)
        {
            mRowPrefix = rowPrefix;
            CActionGroup group = new CActionGroup();
            group.AddAction(new TAction(TAction.EDescriptor.KeyDown, Keys.Up, (a, c) => Scroll(-1)));
            group.AddAction(new TAction(TAction.EDescriptor.KeyDown, Keys.Down, (a, c) => Scroll(1)));
            group.AddAction(new TAction(TAction.EDescriptor.KeyHold, Keys.Up, (a, c) => HoldScroll(-1)));
            group.AddAction(new TAction(TAction.EDescriptor.KeyHold, Keys.Down, (a, c) => HoldScroll(1)));
            group.AddAction(new TAction(TAction.EDescriptor.ButtonDown, Buttons.DPadUp, (a, c) => Scroll(-1)));
            group.AddAction(new TAction(TAction.EDescriptor.ButtonDown, Buttons.DPadDown, (a, c) => Scroll(1)));
            AddInputActionGroup(group);
        }

        protected TTime ScrollingDelay { get; set; }

        internal int Offset { get; private set; }

        internal int RowCount
        {
            get
            {
                int rows = 0;
                while (GetWindow(mRowPrefix + (rows + 1)) != null)
                {
                    rows++;
                }
                return rows;
            }
        }

        internal abstract int ItemCount { get; }

        /// <summary>
        /// Fills row i (from 1) with the item at that index, or clears it.
        /// </summary>
        internal abstract void ShowRow(int row, int index);

        protected virtual void ShowUpArrow(bool show) { }
        protected virtual void ShowDownArrow(bool show) { }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);
            mHeldTime += elapsed;
        }

        /// <summary>
        /// Shows the list from the top.
        /// </summary>
        internal void ShowList()
        {
            Offset = 0;
            Scroll(0);
        }

        private void HoldScroll(int step)
        {
            if (mHeldTime >= ScrollingDelay)
            {
                Scroll(step);
            }
        }

        private void Scroll(int step)
        {
            mHeldTime.Clear();
            int rows = RowCount;
            Offset = Math.Max(0, Math.Min(Offset + step, ItemCount - rows));
            for (int i = 1; i <= rows; i++)
            {
                ShowRow(i, Offset + i - 1);
            }
            ShowUpArrow(Offset > 0);
            ShowDownArrow(Offset + rows < ItemCount);
        }
    }

    /// <summary>
    /// Lists the scores of the single-player stage, best first, in the rows Row1, Row2... of its
    /// layout; Y may toggle the local and global tables.
    /// </summary>
    public class CScoreBoardLayer : CListMenu
    {
        private bool mShowingGlobal;
        private List<CScoreEntry> mScores = new List<CScoreEntry>();

        public CScoreBoardLayer(CLayerParams param) : base(param, "Row")
        {
        }

        protected string ScoreDisplayFormat { get; set; }
        protected string TimeDisplayFormat { get; set; }
        protected string ScoreBoardDescriptionLabel { get; set; }

        internal override int ItemCount { get { return mScores.Count; } }

        protected internal override void OnOpen(object param)
        {
            base.OnOpen(param);
            mShowingGlobal = true;
            ToggleLocalGlobal();
        }

        protected void ToggleLocalGlobal()
        {
            mShowingGlobal = !mShowingGlobal;
            CLevelParams level = CDatabase.Singleton.GetLevelParams(1, 0);
            mScores = CScoreTables.Current.Get(1, level.StageId, mShowingGlobal);
            if (ScoreBoardDescriptionLabel != null)
            {
                ChangeLabelText(ScoreBoardDescriptionLabel, level.Description);
            }
            UpdateTitle(mShowingGlobal);
            ShowList();
        }

        protected virtual void UpdateTitle(bool showingGlobal) { }

        internal override void ShowRow(int row, int index)
        {
            ChangeLabelText("Row" + row, index < mScores.Count ?
                string.Format(ScoreDisplayFormat, index + 1, mScores[index].Name, mScores[index].Score) : "");
        }
    }
}

namespace Engine.Games.API
{
    public static class ScoreBoardManager
    {
        public static void InsertLocalScore(int gameModeId, int stageId, string name, int score)
        {
            CScoreTables.Current.Insert(gameModeId, stageId, false, name, score);
        }

        public static void InsertGlobalScore(int gameModeId, int stageId, string name, int score)
        {
            CScoreTables.Current.Insert(gameModeId, stageId, true, name, score);
        }

        /// <summary>
        /// Sends this game's local scores to the players that it meets in a session.
        /// </summary>
        public static void StartSharing()
        {
            CScoreTables.Current.Sharing = true;
        }
    }
}

namespace Engine.Db
{
    internal sealed class CScoreEntry
    {
        public string Name { get; set; }
        public int Score { get; set; }
    }

    /// <summary>
    /// The local and global score tables of each game mode and stage, best first, kept in a file
    /// in the profile folder.
    /// </summary>
    internal sealed class CScoreTables
    {
        private const int MaxEntries = 50;
        private Dictionary<string, List<CScoreEntry>> mTables;

        public static CScoreTables Current
        {
            get { return CGameContext.Current.Get<CScoreTables>(); }
        }

        public bool Sharing { get; set; }

        private static string FilePath { get { return Engine.Storage.CStorageFolder.GetPath("Scores.json"); } }

        public List<CScoreEntry> Get(int gameModeId, int stageId, bool global)
        {
            List<CScoreEntry> table;
            return Tables.TryGetValue(Key(gameModeId, stageId, global), out table) ? table : new List<CScoreEntry>();
        }

        public void Insert(int gameModeId, int stageId, bool global, string name, int score)
        {
            string key = Key(gameModeId, stageId, global);
            List<CScoreEntry> table;
            if (!Tables.TryGetValue(key, out table))
            {
                table = Tables[key] = new List<CScoreEntry>();
            }
            if (global && table.Exists(e => e.Name == name && e.Score == score))
            {
                return;
            }
            table.Add(new CScoreEntry { Name = name, Score = score });
            table.Sort((a, b) => b.Score.CompareTo(a.Score));
            table.RemoveRange(Math.Min(table.Count, MaxEntries), Math.Max(0, table.Count - MaxEntries));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(mTables));
        }

        private Dictionary<string, List<CScoreEntry>> Tables
        {
            get
            {
                if (mTables == null)
                {
                    mTables = File.Exists(FilePath) ?
                        JsonSerializer.Deserialize<Dictionary<string, List<CScoreEntry>>>(File.ReadAllText(FilePath)) :
                        new Dictionary<string, List<CScoreEntry>>();
                }
                return mTables;
            }
        }

        /// <summary>
        /// Every local score, with its game mode and stage.
        /// </summary>
        public List<Tuple<int, int, CScoreEntry>> LocalScores()
        {
            return Tables.Where(t => t.Key.StartsWith("local/")).SelectMany(t => t.Value.Select(e =>
                Tuple.Create(int.Parse(t.Key.Split('/')[1]), int.Parse(t.Key.Split('/')[2]), e))).ToList();
        }

        private static string Key(int gameModeId, int stageId, bool global)
        {
            return string.Format("{0}/{1}/{2}", global ? "global" : "local", gameModeId, stageId);
        }
    }
}

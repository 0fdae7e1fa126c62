/*
 * Fills the level results dialog from a CLevelResults passed to OnOpen. It opens the epilogue when
 * the objective was met, shows either the completed or the game-over caption, and fills labels for
 * one player, or for up to four numbered player rows in online games. Any other parameter type
 * leaves the dialog with its layout defaults. ShowLabel is the shared step that toggles a label's
 * visibility and sets its text.
 */
using System;
using System.Text;
using Engine.Audio;
using Engine.Audio.API;
using Engine.Games.Action;
using Engine.Gui;
using Engine.Gui.API;

namespace AvatarHorror
{
    public class CLevelResultsDialog : CDialog
    {
        //---- Public methods ---
        
        public CLevelResultsDialog(CLayerParams param)
            : base(param)
        {
        }

        //---- Protected methods ---

        protected override void OnOpen(object param)
        {
            // The base receives null; the results are handled only in this method.
            base.OnOpen(null);

            // Results data
            CLevelResults results = param as CLevelResults;
            if (results != null)
            {
                // If objective achieved then show the epilogue
                if (results.ObjectiveAchieved)
                {
                    LayerManager.OpenLayer("Epilogue", null);
                }

                // Show results
                if (results.GameModeId == (int)EGameMode.Online) // Multi-Player?
                {
                    ShowMultiplayerResults(results);
                }
                else
                {
                    ShowSinglePlayerResults(results);
                }

                PlaySounds(results);
            }
        }

        protected override void OnClose(bool closingAllLayers)
        {
            base.OnClose(closingAllLayers);
        }

        //---- Private methods ---

        private void PlaySounds(CLevelResults results)
        {
        }

        /// <summary>
        /// When show is false, the window is hidden by the label's name and its text is left
        /// unchanged; a null label is skipped, so a window missing from the layout does not throw.
        /// </summary>
        private void ShowLabel(CLabel label, bool show, string text)
        {
            if (label != null)
            {
                HideWindow(label.Name, !show);
                if (show)
                {
                    label.Text = new StringBuilder(text);
                }
            }
        }

        private void ShowSinglePlayerResults(CLevelResults results)
        {
            // Exactly one caption is visible: LevelCompleted when the objective was achieved,
            // GameOver otherwise.
            bool showCompleted = results.ObjectiveAchieved;

            // Show description
            ChangeLabelText("Description", new StringBuilder(results.LevelDescription));

            // Select the text to show
            HideWindow("LevelCompleted", !showCompleted);
            HideWindow("GameOver", showCompleted);

            // Get window references
            CLabel levelName = GetWindow("Name") as CLabel;
            CLabel levelScore = GetWindow("Score") as CLabel;
            CLabel levelTime = GetWindow("Time") as CLabel;

            // Only the first entry is shown; if it is not valid, the three labels keep whatever
            // the layout had.
            CLevelResults.TEntry entry = results.GetEntry(0);
            if (entry.Valid)
            {
                // Format time as 00m 00s
                int minutes, seconds, milliseconds;
                entry.mTime.GetAsStopWatch(out minutes, out seconds, out milliseconds);

                // Populate labels
                ShowLabel(levelName, true, entry.mPlayerName);
                ShowLabel(levelScore, true, String.Format("Relics found: {0} / {1}", entry.mScore, entry.mMaxScore));
                // Seconds are padded to two digits and minutes are not: 1 minute 5 seconds shows
                // as "1m 05s". Milliseconds are read but not displayed.
                ShowLabel(levelTime, true, String.Format("  Total time: {0}m {1:D2}s", minutes, seconds));
            }
        }

        private void ShowMultiplayerResults(CLevelResults results)
        {
            bool showCompleted = results.ObjectiveAchieved;

            // Show description
            ChangeLabelText("Description", new StringBuilder(results.LevelDescription));

            // Select the text to show
            HideWindow("LevelCompleted", !showCompleted);
            HideWindow("GameOver", showCompleted);

            // The layout has four numbered rows, Name1 to Time4; rows beyond NumEntries are
            // hidden, and entries after the fourth are not shown.
            for (int i = 0; i < 4; i++)
            {
                // Get window references
                CLabel levelName = GetWindow("Name" + (i + 1).ToString()) as CLabel;
                CLabel levelScore = GetWindow("Score" + (i + 1).ToString()) as CLabel;
                CLabel levelTime = GetWindow("Time" + (i + 1).ToString()) as CLabel;

                if (i < results.NumEntries)
                {
                    CLevelResults.TEntry entry = results.GetEntry(i);

                    // Format time as 00m 00s
                    int minutes, seconds, milliseconds;
                    entry.mTime.GetAsStopWatch(out minutes, out seconds, out milliseconds);

                    // Populate results
                    ShowLabel(levelName, true, entry.mPlayerName);
                    // Multiplayer rows show the bare score, without the maximum shown in the
                    // single-player "Relics found" line.
                    ShowLabel(levelScore, true, String.Format("{0}", entry.mScore));
                    ShowLabel(levelTime, true, String.Format("{0}m {1:D2}s", minutes, seconds));
                }
                else
                {
                    ShowLabel(levelName, false, null);
                    ShowLabel(levelScore, false, null);
                    ShowLabel(levelTime, false, null);
                }
            }
        }
    }
}

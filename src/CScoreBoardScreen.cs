/*
 * Configures a scoreboard layer: scrolling speed, column formats for score and time rows, and the
 * description label. It maps the base layer's arrow and title callbacks onto named windows, uses
 * the Y button to switch between local and global boards, and forces a garbage collection when
 * closing.
 */
using System;

using Microsoft.Xna.Framework;

using Engine;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Physics;
using Engine.Physics.API;
using Engine.Profiles;
using Engine.Profiles.API;

using Engine.Games;
using Engine.Games.Action;

namespace AvatarHorror
{

	public class CScoreBoardScreen : CScoreBoardLayer
	{
		public CScoreBoardScreen (Engine.Gui.CLayerParams param)
			: base (param)
		{
			ScrollingDelay = TTime.FromMilliseconds (70);

			// Rank is right-aligned in 3 characters, name left-aligned in 16, and score
			// right-aligned in 9.
			ScoreDisplayFormat = @"{0,3}   {1,-16}   {2,9}";
			TimeDisplayFormat = @"{0,3}   {1,-16}   {2}";

			ScoreBoardDescriptionLabel = "Description";
		}

		protected override void OnOpen (object param)
		{
			base.OnOpen (param);
		}

		protected override void OnClose (bool closingAllLayers)
		{
			base.OnClose (closingAllLayers);
			// A full garbage collection is forced once the base close has finished.
			System.GC.Collect ();
		}

		public override void Update (TTime elapsed)
		{
			base.Update (elapsed);
		}

		protected override void OnAccept (TAction action, EControllerId controllerId)
		{
			// Accept runs the base cancel handling rather than the base accept handling.
			base.OnCancel (action, controllerId);
		}

		protected override void OnYButtonPressed (TAction action, EControllerId controllerId)
		{
			base.OnYButtonPressed (action, controllerId);
			ToggleLocalGlobal ();
		}

		protected override void ShowUpArrow (bool show)
		{
			HideWindow ("UpArrow", !show);
		}

		protected override void ShowDownArrow (bool show)
		{
			HideWindow ("DownArrow", !show);
		}

		protected override void UpdateTitle (bool showingGlobal)
		{
			// Each title and toggle pair is driven by one flag, so exactly one title and one
			// toggle hint are visible at a time.
			HideWindow ("GlobalTitle", !showingGlobal);
			HideWindow ("LocalTitle", showingGlobal);
			HideWindow ("ToggleLocal", !showingGlobal);
			HideWindow ("ToggleGlobal", showingGlobal);
		}

	}

}

/*
 * Runs a single-player level: opening the layer selects a level from the open parameters and
 * starts it, quitting the level closes the layer, and closing it also closes the "BlackScreen"
 * layer.
 */
using Engine;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input.API;
using Engine.Profiles;
using Engine.Profiles.API;

using Engine.Games.Action;

namespace AvatarHorror
{
	public class CSinglePlayerGameMode : CGameMode
	{
		public class COpenParams
		{
			public int LevelIndex { get; set; }
		};

		public CSinglePlayerGameMode (CLayerParams param)
			: base (param)
		{
			ParentMenuName = "MainMenu";
		}

		protected override void OnOpen (object param)
		{
			base.OnOpen (param);

			// A missing parameter, or one of another type, falls back to level 0.
			COpenParams cparam = param as COpenParams;
			int levelIndex = (cparam != null) ? cparam.LevelIndex : 0;
			// The level must be selected before StartLevel.
			SelectLevel (levelIndex);
			StartLevel ();
		}

		protected override void OnClose (bool closingAllLayers)
		{
			base.OnClose (closingAllLayers);

			// Close the black screen layer
			API.LayerManager.CloseLayer ("BlackScreen");
		}

		public override void Update (TTime elapsed)
		{
			base.Update (elapsed);
		}

		public override void QuitLevel (bool closingAllLayers)
		{
			base.QuitLevel (closingAllLayers);
			// After the base quit, the layer closes itself, which in turn runs OnClose.
			CloseThisLayer ();
		}

	}

}

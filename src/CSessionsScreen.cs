/*
 * Configures a session browser for up to 4 players, one of them local, with host migration
 * allowed. It names its title and status labels and a row format, hands session events to the
 * "MultiplayerGameMode" layer, and opens that layer or a version-mismatch dialog when the base
 * menu asks. It also maps button and arrow visibility onto named windows.
 */
using Engine;
using Engine.Games;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Online;
using Engine.Online.API;

namespace AvatarHorror
{
	public class CSessionsScreen : CSessionsMenu
	{
		public CSessionsScreen (Engine.Gui.CLayerParams param)
			: base (param)
		{
			ScrollingDelay = TTime.FromMilliseconds (150);

			XboxLiveTitleLabel = "XboxLiveTitle";
			SystemLinkTitleLabel = "SystemLinkTitle";
			StatusLabel = "Status";

			// The first column, the session name, is left-aligned in 16 characters; the others are
			// right-aligned.
			SessionInfoFormat = @"{0,-16}    {1,1}/{2,1}  {3,4}   {4,7}";
			MaxPlayers = 4;
			MaxLocalPlayers = 1;
			AllowHostMigration = true;
		}

		protected override void OnOpen (object param)
		{
			base.OnOpen (param);
		}

		protected override void OnClose (bool closingAllLayers)
		{
			base.OnClose (closingAllLayers);
		}

		public override void Update (TTime elapsed)
		{
			base.Update (elapsed);
		}

		protected override ISessionEventHandler SessionEventHandler
		{
			// The result is null when the layer is absent or is not a CMultiplayerGameMode.
			get { return API.LayerManager.GetLayer ("MultiplayerGameMode") as CMultiplayerGameMode; }
		}

		protected override void OpenOnlineGameModeLayer ()
		{
			API.LayerManager.OpenLayer ("MultiplayerGameMode", null);
		}

		protected override void OpenVersionMismatchDialog (bool olderVersion)
		{
			// An older version opens "OlderVersionDialog"; otherwise "NewerVersionDialog" opens.
			API.LayerManager.OpenLayer (olderVersion ? "OlderVersionDialog" : "NewerVersionDialog", null);
		}

		protected override void ShowUpArrow (bool show)
		{
			HideWindow ("UpArrow", !show);
		}

		protected override void ShowDownArrow (bool show)
		{
			HideWindow ("DownArrow", !show);
		}

		protected override void ShowButtons (bool show)
		{
			// Join and the ABXY hint need both show and ShowFocus, while the BXY hint needs show
			// without ShowFocus. So when show is true, exactly one of the two hint sets appears.
			HideWindow ("Join", !show || !ShowFocus);
			HideWindow ("Back", !show);
			HideWindow ("Host", !show);
			HideWindow ("Refresh", !show);
			HideWindow ("ABXYButtons", !show || !ShowFocus);
			HideWindow ("BXYButtons", !show || ShowFocus);
		}

	}

}

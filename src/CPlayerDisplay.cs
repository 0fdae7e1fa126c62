/*
 * Drives the player's on-screen messages: it starts with the panel, message and purchase windows
 * hidden, then shows relic-count messages on request and reports whether the purchase window is
 * visible. One reused StringBuilder holds the message text for each call.
 */
using System.Text;

using Microsoft.Xna.Framework;

using Engine;
using Engine.Graphics;
using Engine.Graphics.API;
using Engine.Gui;
using Engine.Input;

using Engine.Games.Action;

namespace AvatarHorror
{
	public class CPlayerDisplay : CCharacterDisplayLayer
	{
		private StringBuilder mMessageText;

		public CPlayerDisplay (CLayerParams param)
			: base (param)
		{
			mMessageText = new StringBuilder ();
		}

		protected override void OnOpen (object param)
		{
			base.OnOpen (param);
			// A zero TTime is passed so each window is hidden at once when the layer opens.
			ShowWindow ("Panel", false, new TTime ());
			ShowWindow ("Message", false, new TTime ());
			ShowWindow ("Purchase", false, new TTime ());
		}

		protected override void OnClose (bool closingAllLayers)
		{
			base.OnClose (closingAllLayers);
		}

		public override void Update (TTime elapsed)
		{
			base.Update (elapsed);
		}

		public void ShowItemCounter (bool firstTime, int items)
		{
			// Clearing the shared builder first keeps text from an earlier call from being
			// appended to.
			mMessageText.Length = 0;
			// On the first call the message is shown whatever the count, even zero; for example,
			// items 5 gives "Find the 5 relics".
			if (firstTime)
			{
				mMessageText.AppendFormat ("Find the {0} relics", items);
				ChangeLabelText ("Message", mMessageText);
				ShowWindow ("Message", true, TTime.FromMilliseconds (7000));
				ShowWindow ("Panel", true, TTime.FromMilliseconds (7000));
			}
			else
			{
				// Later calls show nothing when the count is zero or negative, so an empty message
				// is never displayed.
				if (items > 0)
				{
					if (items > 1)
					{
						mMessageText.AppendFormat ("{0} relics to find", items);
					}
					else if (items == 1)
					{
						mMessageText.Append ("One last relic left");
					}
					// For example, items 3 gives "3 relics to find" and items 1 gives "One last
					// relic left", each shown with its panel for 7000 ms.
					ChangeLabelText ("Message", mMessageText);
					ShowWindow ("Message", true, TTime.FromMilliseconds (7000));
					ShowWindow ("Panel", true, TTime.FromMilliseconds (7000));
				}
			}
		}

		public bool PurchaseWindowOpen
		{
			get
			{
				Engine.Gui.CWindow window = GetWindow ("Purchase");
				// A missing window counts as closed.
				return window != null ? window.Visible : false;
			}
		}

	}

}

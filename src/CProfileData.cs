/*
 * Stores two integer profile settings, an X-axis inversion flag and the level reached, and writes
 * and reads them as raw Int32 values in a fixed order.
 */
using System.IO;

using Engine.Games.Action;

namespace AvatarHorror
{

	public class CProfileData : CCommonProfileData
	{
		public int InvertXAxis { get; set; }
		public int LevelReached { get; set; }

		public CProfileData (string userName)
			: base (userName)
		{
			InvertXAxis = 0;
			LevelReached = 0;
		}

		/// <summary>
		/// Only a stored value of exactly 1 counts as inverted.
		/// </summary>
		public bool XAxisInverted { get { return InvertXAxis == 1; } }
		
		protected override void SaveData (BinaryWriter writer)
		{
			if (writer != null)
			{
				writer.Write (InvertXAxis);
				writer.Write (LevelReached);
			}
		}

		protected override void LoadData (BinaryReader reader)
		{
			if (reader != null)
			{
				// The reads must keep the order used in SaveData, or the two values swap.
				InvertXAxis = reader.ReadInt32 ();
				LevelReached = reader.ReadInt32 ();
			}
		}

	}

}

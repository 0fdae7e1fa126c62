/*
 * Chooses starting transforms for characters by looking up named spawn-point bones in the arena's
 * scenery model. A 4x4 name table is indexed by a style row and the character index; online games
 * take the row from the arena, other games pick it at random. Remote characters, out-of-range
 * indices and failed bone lookups all get the identity transform.
 */
using Engine;
using Engine.Games;
using Engine.Games.Action;

namespace AvatarHorror
{
    public class CGameCharacterManager : CCharacterManager
    {
        //---- Private data ---

        private readonly string[,] mDummyNames;

        //---- Public methods ---
        
        public CGameCharacterManager(CLevelParams param)
            : base(param)
        {
            // Rows are styles and columns are character slots, so each style offers named spawn
            // points for at most four characters.
            mDummyNames = new string[,] {
                { "PlayerSpawnPoint1A", "PlayerSpawnPoint1B", "PlayerSpawnPoint1C", "PlayerSpawnPoint1D" },
                { "PlayerSpawnPoint2A", "PlayerSpawnPoint2B", "PlayerSpawnPoint2C", "PlayerSpawnPoint2D" },
                { "PlayerSpawnPoint3A", "PlayerSpawnPoint3B", "PlayerSpawnPoint3C", "PlayerSpawnPoint3D" },
                { "PlayerSpawnPoint4A", "PlayerSpawnPoint4B", "PlayerSpawnPoint4C", "PlayerSpawnPoint4D" }
            };

            UpdateSharedDataWhenCapsuleDisabled = false;
        }

        protected override TMatrix GetStartingPosition(CCharacterParams characterParams, int index, int numCharacters, CArena arena)
        {
            TMatrix startingTransform = TMatrix.Identity;
            // Remote characters are not placed here and keep the identity transform.
            if (arena != null && characterParams.Owner != CCharacterParams.EOwner.Remote)
            {
                // The random value is used directly as a row index; the bounds check below rejects
                // anything outside 0 to 3.
                int style = (characterParams.GameModeId == (int)EGameMode.Online ? 
                    arena.PlayerSpawnPointIndex : CMath.GetRandomInt(4));
                // Example: index 2 with style 1 selects "PlayerSpawnPoint2C"; an index of 4 or
                // more fails this check and the character gets the identity transform.
                if (index >= 0 && index < mDummyNames.GetLength(1) && style >= 0 && style < mDummyNames.GetLength(0))
                {
                    // Bone? (Find next spawn point name)
                    TMatrix dummyTransform = TMatrix.Identity;
                    if (arena.GetSceneryModelBoneTransform(mDummyNames[style, index], ref dummyTransform))
                    {
                        // Get position and yaw angle
                        TVector3 position = dummyTransform.Translation;
                        TVector3 direction = dummyTransform.Forward;
                        // Zeroing Y before normalizing keeps only the heading, so a tilted spawn
                        // bone still gives an upright starting transform.
                        direction.Y = 0;  //Keep it flat on the floor

                        // Set starting position
                        startingTransform = TMatrix.CreateWorld(position, direction.GetNormalized());
                    }
                }
            }

            return startingTransform;
        }
    }
}

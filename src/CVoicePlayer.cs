/*
 * Implements IVoicePlayer by passing each sample name, and the pan value where one is given,
 * straight to SoundPlayer.PlaySound; it holds no state of its own.
 */
using Engine.Audio.API;
using Engine.Games.Action;

namespace AvatarHorror
{
    public class CVoicePlayer : IVoicePlayer
    {
        //--- Public methods ---

        public CVoicePlayer()
        {
        }

        //--- Implements IVoicePlayer ---

        public void Play(string sampleName)
        {
            SoundPlayer.PlaySound(sampleName);
        }

        public void Play(string sampleName, float pan)
        {
            SoundPlayer.PlaySound(sampleName, pan);
        }
    }
}

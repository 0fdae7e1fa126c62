/*
 * Plays the chase music through one sound source, ramping its volume in Update by mIncrement per
 * second. FadeIn fades the global music player out over one second and marks the music as playing.
 * FadeOut sets a four-second ramp down and can fade the global music back in over the same time;
 * Update stops the sound once the volume reaches zero. IsPlaying reflects the last call, not
 * whether the sound is still audible.
 */
using Engine;
using Engine.Logic;
using Engine.Audio;

namespace AvatarHorror
{
    #region CChaseMusicPlayer Entity

    public class CChaseMusicPlayer : CEntity
    {
        #region Fields

        private CSource mSound = null;
        /// <summary>
        /// Volume change per second: positive ramps up, negative ramps down, zero holds.
        /// </summary>
        private float mIncrement = 0f;

        #endregion

        #region Construction

        public CChaseMusicPlayer( int entityId, CSource sound ) : base( entityId )
        {
            mSound = sound;
            mIncrement = 0f;
            IsPlaying = false;
            if ( sound != null )
            {
                // Starts silent, so nothing is heard before FadeIn.
                sound.Volume = 0f;
            }
        }

        public override void Release()
        {
            base.Release();
            if ( mSound != null )
            {
                mSound.Stop();
                mSound = null;
            }
        }

        #endregion

        #region Update

        public override void Update( TTime elapsed )
        {
            base.Update( elapsed );

            if ( mSound != null )
            {
                if ( mIncrement > 0f )
                {
                    // For example, a rate of -0.25 over a 0.5 s frame lowers the volume by 0.125;
                    // from 1, it reaches 0 after 4 s.
                    float volume = mSound.Volume + ( mIncrement * elapsed.FloatSeconds );
                    mSound.Volume = volume;
                    if ( volume >= 1f )
                    {
                        mIncrement = 0f;
                    }
                }
                else if ( mIncrement < 0f )
                {
                    float volume = mSound.Volume + ( mIncrement * elapsed.FloatSeconds );
                    mSound.Volume = volume;
                    if ( volume <= 0f )
                    {
                        mIncrement = 0f;
                        mSound.Stop();
                    }
                }
            }
        }

        #endregion

        #region FadeIn

        public void FadeIn()
        {
            mIncrement = 1f / 1f;

            Engine.Audio.API.MusicPlayer.FadeOut( TTime.FromSeconds( 1f / mIncrement ), false );
            IsPlaying = true;

            // A stopped sound starts at full volume with no ramp; a sound still fading out ramps
            // back up at 1 per second instead.
            if ( mSound != null && mSound.IsStopped )
            {
                mSound.Volume = 1f;
                mSound.Play();
                mIncrement = 0f;
            }
        }

        #endregion

        #region FadeOut

        public void FadeOut( bool fadeInAmbientMusic )
        {
            mIncrement = -1f / 4f;

            if ( fadeInAmbientMusic )
            {
                // -1 / mIncrement gives 4 seconds, matching the chase music's own fade.
                Engine.Audio.API.MusicPlayer.FadeIn( TTime.FromSeconds( -1f / mIncrement ) );
            }
            IsPlaying = false;
        }

        public bool IsPlaying
        {
            get;
            private set;
        }

        #endregion
    }

    #endregion
}

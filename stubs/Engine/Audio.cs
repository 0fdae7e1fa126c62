// Stand-in for the game's engine: sound sources and the music and sound players. There is no
// audio device: what plays is printed.
using System.Collections.Generic;

using Engine.Processes;
using Engine.Sound;

namespace Engine
{
    /// <summary>
    /// A sound that a character plays. It lasts the length that the templates give its sample.
    /// </summary>
    public class CSource
    {
        private readonly float mLength;
        private TTime mPlayTime;
        private bool mPlaying;

        internal CSource(string sampleName)
        {
            Name = sampleName;
            mLength = CSoundBank.GetLength(sampleName);
            Volume = 1f;
        }

        public float Volume { get; set; }
        public bool IsStopped { get { return !mPlaying; } }

        /// <summary>
        /// How long the source has been silent.
        /// </summary>
        public TTime StoppedTime { get; private set; }

        internal string Name { get; private set; }

        public void Play()
        {
            CGameContext.Print("sound " + Name);
            mPlaying = true;
            mPlayTime = new TTime();
        }

        public void Play3D(TVector3 position)
        {
            Play();
        }

        public void Stop()
        {
            if (mPlaying)
            {
                mPlaying = false;
                StoppedTime = new TTime();
            }
        }

        internal void Update(TTime elapsed)
        {
            if (mPlaying)
            {
                mPlayTime += elapsed;
                if (mPlayTime.FloatSeconds >= mLength)
                {
                    Stop();
                }
            }
            else
            {
                StoppedTime += elapsed;
            }
        }
    }
}

namespace Engine.Audio.API
{
    public static class SoundPlayer
    {
        public static void PlaySound(string sampleName)
        {
            CGameContext.Print("sound " + sampleName);
        }

        public static void PlaySound(string sampleName, float pan)
        {
            PlaySound(sampleName);
        }

        internal static float Volume
        {
            get { return CGameContext.Current.Get<CSoundBank>().SoundVolume; }
            set { CGameContext.Current.Get<CSoundBank>().SoundVolume = CSoundBank.Report("sound", CGameContext.Current.Get<CSoundBank>().SoundVolume, value); }
        }
    }

    public static class MusicPlayer
    {
        public static void FadeIn(TTime time)
        {
            CGameContext.Print("music fades in over " + time);
        }

        public static void FadeOut(TTime time, bool pause)
        {
            CGameContext.Print("music fades out over " + time);
        }

        internal static float Volume
        {
            get { return CGameContext.Current.Get<CSoundBank>().MusicVolume; }
            set { CGameContext.Current.Get<CSoundBank>().MusicVolume = CSoundBank.Report("music", CGameContext.Current.Get<CSoundBank>().MusicVolume, value); }
        }
    }
}

namespace Engine.Sound
{
    /// <summary>
    /// The lengths of the samples, from the character templates, and the players' volumes.
    /// </summary>
    internal sealed class CSoundBank
    {
        public readonly Dictionary<string, float> Lengths = new Dictionary<string, float>();
        public float MusicVolume = 1f;
        public float SoundVolume = 1f;

        public static float GetLength(string sampleName)
        {
            float length;
            return CGameContext.Current.Get<CSoundBank>().Lengths.TryGetValue(sampleName, out length) ? length : 1f;
        }

        public static float Report(string player, float old, float value)
        {
            if (value != old)
            {
                CGameContext.Print(string.Format("{0} volume {1:0.0}", player, value));
            }
            return value;
        }
    }
}

// Stand-in for the game's engine: a character's main animation and its timed events, from the
// lengths and event times that the character templates give.
using System.Collections.Generic;

namespace Engine.Animation
{
    public delegate void AnimationEventHandler(int eventIndex);

    public interface IBoneModifier
    {
        void SetBoneRotation(int boneIndex, TAngle3 rotation);
    }

    internal sealed class CBoneModifier : IBoneModifier
    {
        public readonly Dictionary<int, TAngle3> Rotations = new Dictionary<int, TAngle3>();

        public void SetBoneRotation(int boneIndex, TAngle3 rotation)
        {
            Rotations[boneIndex] = rotation;
        }
    }

    internal sealed class CAnimationParams
    {
        public int Id;
        public string Name;
        public float Length;
        public float[] Events;
    }

    /// <summary>
    /// Plays one animation at a time. Event i calls the i-th handler registered for the
    /// animation when the play time passes it. A non-looping animation stops after its length.
    /// </summary>
    internal sealed class CAnimator
    {
        private readonly Dictionary<int, CAnimationParams> mAnimations;
        private readonly Dictionary<int, AnimationEventHandler[]> mHandlers = new Dictionary<int, AnimationEventHandler[]>();
        private float mTime;
        private bool mLoop;
        private int mStarts;

        public CAnimator(Dictionary<int, CAnimationParams> animations)
        {
            mAnimations = animations;
            IsStopped = true;
            Speed = 1f;
        }

        public int CurrentId { get; private set; }
        public bool IsStopped { get; private set; }
        public float Speed { get; set; }

        public string CurrentName
        {
            get
            {
                CAnimationParams animation;
                return mAnimations.TryGetValue(CurrentId, out animation) ? animation.Name : "-";
            }
        }

        public float TimeRelative
        {
            get
            {
                CAnimationParams animation;
                return mAnimations.TryGetValue(CurrentId, out animation) && animation.Length > 0f ? mTime / animation.Length : 1f;
            }
        }

        public void SetHandlers(int id, AnimationEventHandler[] handlers)
        {
            mHandlers[id] = handlers;
        }

        /// <summary>
        /// Starts the animation; one that is already playing carries on.
        /// </summary>
        public void Play(int id, bool loop)
        {
            mLoop = loop;
            if (id == CurrentId && !IsStopped)
            {
                return;
            }
            if (mAnimations.ContainsKey(id))
            {
                CurrentId = id;
                mTime = 0f;
                Speed = 1f;
                IsStopped = false;
                mStarts++;
            }
        }

        public void Update(TTime elapsed)
        {
            CAnimationParams animation;
            if (IsStopped || !mAnimations.TryGetValue(CurrentId, out animation))
            {
                return;
            }
            float from = mTime;
            mTime += elapsed.FloatSeconds * Speed;
            int starts = mStarts;
            AnimationEventHandler[] handlers;
            mHandlers.TryGetValue(CurrentId, out handlers);
            for (int i = 0; i < animation.Events.Length && handlers != null && starts == mStarts; i++)
            {
                float time = animation.Events[i];
                if (time >= from && time < mTime && i < handlers.Length && handlers[i] != null)
                {
                    handlers[i](i);
                }
            }
            if (starts == mStarts && mTime >= animation.Length)
            {
                if (mLoop && animation.Length > 0f)
                {
                    mTime -= animation.Length;
                }
                else
                {
                    mTime = animation.Length;
                    IsStopped = true;
                }
            }
        }
    }
}

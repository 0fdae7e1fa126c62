/*
 * Extends the engine character with what this game needs: online role flags worked out at
 * construction, the time spent in the playing state captured when that state ends, and helpers for
 * positional sound, head height, a fixed arm pose and placing the flashlight on a hand bone. Most
 * lifecycle overrides only forward to the base class; the playing-state enter and leave hooks are
 * the ones that add behaviour. FlashLight starts null here, so PlaceTorchOnHand does nothing until
 * something assigns it.
 */
using Engine;
using Engine.Animation;
using Engine.Audio;
using Engine.Games.Action;
using Engine.Online;
using Engine.Online.API;

namespace AvatarHorror
{
    public class CGameCharacter : CCharacter
    {
        //--- Properties ---
        
        public bool InCameraFrustum { get; set; }

        /// <summary>
        /// Null after construction; PlaceTorchOnHand skips all work while it stays null.
        /// </summary>
        protected CFlashLight FlashLight { get; set; }

        // Online Multiplayer mode?
        protected bool PlayingOnline { get; private set; }
        /// <summary>
        /// Host and client are both false outside online mode, and also both false in online mode
        /// when no session exists, so neither flag is simply the negation of the other.
        /// </summary>
        protected bool PlayingOnlineAsHost { get; private set; }
        protected bool PlayingOnlineAsClient { get; private set; }

        //Additional time information
        protected TTime LevelTime { get; private set; }

        //--- Public methods ---

        public CGameCharacter(CCharacterParams param)
            : base(param)
        {
            // The role flags below come from this session at construction time; a null session
            // leaves host and client false even when PlayingOnline is true.
            ISession session = SessionManager.Session;

            FlashLight = null;

            // Online mode
            PlayingOnline = param.GameModeId == (int)EGameMode.Online;
            PlayingOnlineAsHost = PlayingOnline && session != null && session.IsHost;
            PlayingOnlineAsClient = PlayingOnline && session != null && !session.IsHost;

            // Starts as a fresh TTime and is replaced by the playing-state loop time in
            // OnLeavePlayingState.
            LevelTime = new TTime();
        }

        public override void Release()
        {
            base.Release();
        }

        //--- Protected methods ---

        protected override void Restart()
        {
            base.Restart();
        }

        protected override void InitCameras()
        {
            base.InitCameras();
        }

        protected override void EnableDisplay(bool enable)
        {
            base.EnableDisplay(enable);
        }

        public override void Update(TTime elapsed)
        {
            base.Update(elapsed);
        }

        protected override void OnPause(bool pause)
        {
            base.OnPause(pause);
        }

        protected override void OnEnterPlayingState()
        {
            base.OnEnterPlayingState();

            // Set after base.OnEnterPlayingState returns, so this value holds once the playing
            // state starts, whatever the base set during its own entry.
            DefaultAnimationEnabled = false;
        }

        protected override int OnLoopPlayingState(TTime elapsed)
        {
            int nextState = base.OnLoopPlayingState(elapsed);
            return nextState;
        }

        protected override void OnLeavePlayingState()
        {
            // The loop time is read after the base leave hook has run, while the state machine
            // still reports the time spent in the playing state.
            base.OnLeavePlayingState();
            //Keep track of how long it took to finish the level
            LevelTime = StateMachine.CurrentStateLoopTime;
        }

        protected override void OnEnterFinishedState()
        {
            base.OnEnterFinishedState();
        }

        protected override int OnLoopFinishedState(TTime elapsed)
        {
            int nextState = base.OnLoopFinishedState(elapsed);
            return nextState;
        }

        /// <summary>
        /// Plays only when the source exists, is stopped, and its StoppedTime is at least
        /// stoppedTime; a sound that is still playing is never restarted. FallAnimationEventHandler
        /// passes default(TTime) as the threshold.
        /// </summary>
        protected void PlaySound3D(ESoundId id, TTime stoppedTime, TVector3 position)
        {
            CSource source = GetSoundSource((int)id);
            if (source != null && source.IsStopped && source.StoppedTime >= stoppedTime)
            {
                source.Play3D(position);
            }
        }

        /// <summary>
        /// Virtual and empty here, so any reaction comes from overrides; CGameLevel calls it on the
        /// local character with the bot's HeadPosition when a PlayerFrozen message arrives.
        /// </summary>
        public virtual void Freeze(TVector3 lookAtTarget)
        {
        }

        /// <summary>
        /// Derived from the capsule: the character position raised by three quarters of
        /// CapsuleHeight, with X and Z unchanged. Example: Position.Y = 0 and CapsuleHeight = 2
        /// give Y = 1.5.
        /// </summary>
        public TVector3 HeadPosition
        {
            get
            {
                TVector3 headOffset = Position;
                headOffset.Y += CapsuleHeight * 0.75f;
                return headOffset;
            }
        }

        /// <summary>
        /// Writes the same fixed radian rotations to a set of bones on every call, and resets one
        /// of them to a zero rotation. If no bone modifier is available, nothing is changed.
        /// </summary>
        protected void StretchArm()
        {
            IBoneModifier boneModifier = GetBoneModifier();
            if (boneModifier != null)
            {
                boneModifier.SetBoneRotation(22, new TAngle3(1f, 0f, 0f, TAngle.EUnits.Radians));
                boneModifier.SetBoneRotation(28, new TAngle3());
                boneModifier.SetBoneRotation(36, new TAngle3(0f, -1.6f, 0f, TAngle.EUnits.Radians));
                boneModifier.SetBoneRotation(56, new TAngle3(0f, 0f, 1.3f, TAngle.EUnits.Radians));
                boneModifier.SetBoneRotation(57, new TAngle3(0f, 0f, 1.3f, TAngle.EUnits.Radians));
                boneModifier.SetBoneRotation(58, new TAngle3(0f, 0f, 1.3f, TAngle.EUnits.Radians));
                boneModifier.SetBoneRotation(59, new TAngle3(0f, 0f, 1f, TAngle.EUnits.Radians));
                boneModifier.SetBoneRotation(50, new TAngle3(0f, 0f, 0.4f, TAngle.EUnits.Radians));
            }
        }

        /// <summary>
        /// Hands the transform of bone 48 to the flashlight; if the bone lookup fails, the
        /// flashlight is not updated and keeps its previous placement.
        /// </summary>
        protected void PlaceTorchOnHand()
        {
            if (FlashLight != null)
            {
                TMatrix handTransform = TMatrix.Identity;
                if (GetBoneTransform(48, ref handTransform))
                {
                    FlashLight.Update(ref handTransform);
                }
            }
        }

        /// <summary>
        /// Event 0 disables the collision capsule, and event 1 plays the fall sound at the
        /// character's current position; any other index is ignored.
        /// </summary>
        protected void FallAnimationEventHandler(int eventIndex)
        {
            if (eventIndex == 0)
            {
                CapsuleEnabled = false;
            }
            else if (eventIndex == 1)
            {
                PlaySound3D(ESoundId.Fall, default(TTime), Position);
            }
        }
    }
}

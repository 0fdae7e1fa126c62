/*
 * Shared id enums for triggers, sounds, animations and aiming sensitivity; the bot uses the sound
 * and animation ids as registration keys.
 */
using Engine;
using Engine.Audio;
using Engine.Logic;
using Engine.Device;
using Engine.Games;
using Engine.Games.Action;
using Engine.Online;
using Engine.Animation;
using Engine.Physics;
using Engine.Shaders;
using Engine.Net;

namespace AvatarHorror
{
    #region Enumerations

    public enum ETriggerId
    {
        Relic = 1,
        Demo,
    }

    public enum ESoundId
    {
        FootStep = 1,
        Attack,
        RoarOnAttack,
        RoarOnChase,
        /// <summary>
        /// Numbering jumps to 6 here, so Fall is 7 and ChaseMusic is 8; 5 has no name.
        /// </summary>
        HeartBeat = 6,
        Fall,
        ChaseMusic,
    }

    #endregion
    
    #region Character Animation Sequences

    public enum EAnimationId
    {
        Idle = 1,
        Walk,
        Run,
        Attack,
        Hit,
        Roar,
        Fall,
    }

    #endregion

    #region Aiming and Sensitivity

    public enum EAimingSensitivity
    {
        /// <summary>
        /// Starts at 0, so Medium is the default value.
        /// </summary>
        Medium,
        High,
        Low,
    }

    #endregion
}

// Stand-in for the game's engine: characters. Each runs a state machine (Playing, Finished) and a
// sub-state machine of the game's own, moves by its velocity, plays its template's animations and
// sounds, and sends and receives its messages when the game is online.
using System.Collections.Generic;
using System.Linq;

using Engine.Animation;
using Engine.Audio.API;
using Engine.Gui;
using Engine.Input;
using Engine.Logic;
using Engine.Online;
using Engine.Physics.API;

namespace Engine.Games.Action
{
    public enum EGameCharacterState
    {
        Playing,
        Finished,
    }

    /// <summary>
    /// What every character knows of every character, refreshed each frame.
    /// </summary>
    public struct TSharedCharacterData
    {
        public int mEntityId;
        public bool mIsLocal;
        public bool mIsRemote;
        public bool mIsDead;
        public TVector3 mPosition;
        public TVector3 mVisualPosition;
        public float mCapsuleHeight;
        public float mLevelProgress;
    }

    public class CCharacterParams
    {
        public enum EOwner
        {
            Local,
            Remote,
            Bot,
        }

        public EOwner Owner { get; internal set; }
        public int GameModeId { get; internal set; }
        public int LocalIndex { get; internal set; }
        public int OnlineId { get; internal set; }
        public CCharacterTemplate Template { get; internal set; }
        public CPropertyParser CustomLevelProperties { get; internal set; }
        public CArray<TSharedCharacterData> SharedData { get; internal set; }
        public int LevelDifficulty { get; internal set; }
        public bool PublishScores { get; internal set; }
        public int StageId { get; internal set; }
        public CBotParams BotParams { get { return Template.BotParams; } }

        internal string Name { get; set; }
        internal int EntityId { get; set; }
        internal EControllerId ControllerId { get; set; }
        internal CLevel Level { get; set; }
    }

    public class CCharacter : CEntity
    {
        private readonly CAnimator mAnimator;
        private readonly Dictionary<int, CSource> mSources = new Dictionary<int, CSource>();
        private readonly CBoneModifier mBones = new CBoneModifier();
        private readonly Queue<CMessage> mMessages = new Queue<CMessage>();
        private readonly CPositionMessage mPositionMessage = new CPositionMessage();
        private int mDefaultAnimationId;

        public CCharacter(CCharacterParams param) : base(param.EntityId)
        {
            CharacterParams = param;
            CharacterTemplate = param.Template;
            Name = param.Name;
            ControllerId = param.ControllerId;
            mAnimator = new CAnimator(param.Template.Animations);
            mDefaultAnimationId = param.Template.Animations.Keys.FirstOrDefault();
            StateMachine = new Engine.Logic.CStateMachine();
            StateMachine.AddState(new TState((int)EGameCharacterState.Playing, OnEnterPlayingState, OnLoopPlayingState, OnLeavePlayingState));
            StateMachine.AddState(new TState((int)EGameCharacterState.Finished, OnEnterFinishedState, OnLoopFinishedState, null));
            SubStateMachine = new Engine.Logic.CStateMachine();
            PathFinder = new CPathFinder();
            BotGuide = param.Owner == CCharacterParams.EOwner.Bot ? new CBotGuide() : null;
            ForwardVector = new TVector3(0f, 0f, 1f);
            CapsuleEnabled = true;
            Visible = true;
            Enabled = true;
            DefaultAnimationEnabled = true;
            if (param.Owner == CCharacterParams.EOwner.Local)
            {
                Display = Engine.Gui.API.LayerManager.GetLayer(CDatabase.Singleton.PlayerDisplayName) as CDisplay;
            }
            Engine.Logic.API.World.Add(this);
        }

        //---- Properties ---

        public string Name { get; private set; }
        public EControllerId ControllerId { get; private set; }
        public TVector3 Position { get; set; }
        public TVector3 ForwardVector { get; set; }
        public TVector3 LinearVelocity { get; set; }
        public bool Visible { get; set; }
        public bool Enabled { get; set; }
        public bool CapsuleEnabled { get; set; }
        public bool IsPlaying { get { return StateMachine.CurrentStateId == (int)EGameCharacterState.Playing; } }
        public bool IsFinished { get { return StateMachine.CurrentStateId == (int)EGameCharacterState.Finished; } }
        public bool FullDamage { get { return Damage >= CharacterTemplate.FullDamage; } }
        public float CapsuleHeight { get { return CharacterTemplate.CapsuleHeight; } }
        public float CapsuleRadius { get { return CharacterTemplate.CapsuleRadius; } }

        /// <summary>
        /// Yaw of the forward vector.
        /// </summary>
        public TAngle Orientation
        {
            get { return ForwardVector.AngleXZ; }
            set { ForwardVector = value.GetDirectionXZ(); }
        }

        protected CCharacterParams CharacterParams { get; private set; }
        protected CCharacterTemplate CharacterTemplate { get; private set; }
        protected Engine.Logic.CStateMachine StateMachine { get; private set; }
        protected Engine.Logic.CStateMachine SubStateMachine { get; private set; }
        protected CPathFinder PathFinder { get; private set; }
        protected IBotGuide BotGuide { get; private set; }
        protected CDisplay Display { get; private set; }
        protected TTime ElapsedTime { get; private set; }
        protected bool InterpolateModelPosition { get; set; }
        protected bool DefaultAnimationEnabled { get; set; }
        protected int CurrentAnimationId { get { return mAnimator.CurrentId; } }
        protected bool MainAnimationIsStopped { get { return mAnimator.IsStopped; } }
        protected float MainAnimationTimeRelative { get { return mAnimator.TimeRelative; } }

        internal int Damage { get; private set; }
        internal TVector3 VisualPosition { get; private set; }
        internal string AnimationName { get { return mAnimator.CurrentName; } }
        internal CCharacterParams Params { get { return CharacterParams; } }
        internal int SubStateId { get { return SubStateMachine.CurrentStateId; } }

        //---- Frame ---

        public override void Release()
        {
            base.Release();
            Engine.Logic.API.World.Remove(this);
        }

        public override void Update(TTime elapsed)
        {
            ElapsedTime = elapsed;
            if (!Enabled)
            {
                return;
            }
            StateMachine.Update(elapsed);
            Move(elapsed);
            mAnimator.Update(elapsed);
            if (DefaultAnimationEnabled && mAnimator.IsStopped)
            {
                mAnimator.Play(mDefaultAnimationId, true);
            }
            foreach (CSource source in mSources.Values)
            {
                source.Update(elapsed);
            }
            VisualPosition = InterpolateModelPosition ? VisualPosition.Lerp(Position, System.Math.Min(1f, elapsed.FloatSeconds * 10f)) : Position;
            base.Update(elapsed);
        }

        /// <summary>
        /// Moves by the velocity unless an enabled box that collides with characters is in the way.
        /// </summary>
        private void Move(TTime elapsed)
        {
            TVector3 start = Position;
            TVector3 next = start + LinearVelocity * elapsed.FloatSeconds;
            if (!CapsuleEnabled || !Simulator.State.Blocks(next, CapsuleHeight, CapsuleRadius))
            {
                Position = next;
            }
            PathFinder.Track((Position - start).Length, LinearVelocity.LengthSq > 0f, elapsed);
        }

        internal void BeginPlaying()
        {
            InitCameras();
            EnableDisplay(true);
            StateMachine.Begin((int)EGameCharacterState.Playing);
        }

        internal void Finish()
        {
            StateMachine.ChangeState((int)EGameCharacterState.Finished);
        }

        internal void QueueMessage(CMessage message)
        {
            mMessages.Enqueue(message);
        }

        //---- Game hooks ---

        protected internal virtual void Restart() { }
        protected internal virtual void InitCameras() { }
        protected internal virtual void EnableDisplay(bool enable) { }
        protected internal virtual void OnPause(bool pause) { }
        protected virtual void OnEnterPlayingState() { }

        /// <summary>
        /// Runs the sub-state machine; the character finishes once its objective is achieved.
        /// </summary>
        protected virtual int OnLoopPlayingState(TTime elapsed)
        {
            SubStateMachine.Update(elapsed);
            return (int)(ObjectiveAchieved ? EGameCharacterState.Finished : EGameCharacterState.Playing);
        }

        protected virtual void OnLeavePlayingState() { }
        protected virtual void OnEnterFinishedState() { }

        protected virtual int OnLoopFinishedState(TTime elapsed)
        {
            return (int)EGameCharacterState.Finished;
        }

        protected internal virtual void OnTrigger(CTrigger trigger) { }
        protected virtual void OnIncreasedDamage(int points) { }
        protected internal virtual bool ObjectiveAchieved { get { return false; } }
        protected internal virtual float LevelProgress { get { return 0f; } }
        protected internal virtual CLevelResults.TEntry GetLevelResults(bool success) { return new CLevelResults.TEntry(); }
        protected internal virtual void StoreLevelResultsInProfile(int levelIndex, bool success) { }
        protected internal virtual void SubmitScores(bool success) { }

        /// <summary>
        /// A position message from this character's player moves it, turns it, and sets its
        /// animation and damage.
        /// </summary>
        protected virtual void OnMessageReceived(CMessage msg, ISession session)
        {
            CPositionMessage position = msg as CPositionMessage;
            if (position != null && msg.Code == CPositionMessage.CharacterCode)
            {
                position.AddDelay();
                Position = position.Position;
                LinearVelocity = position.LinearVelocity;
                Orientation = position.Orientation;
                mAnimator.Play(position.AnimationId, false);
                Damage = position.Damage;
            }
        }

        //---- Damage ---

        public void IncreaseDamage(int points, bool notify)
        {
            Damage += points;
            if (notify)
            {
                OnIncreasedDamage(points);
            }
        }

        //---- Animations, sounds and bones ---

        protected void PreloadAnimation(int animationId)
        {
            // There are no animation assets to load; the template's lengths and events are ready.
        }

        protected void RegisterAnimationEventHandlers(int animationId, params AnimationEventHandler[] handlers)
        {
            mAnimator.SetHandlers(animationId, handlers);
        }

        protected void PlayAnimation(int animationId, bool loop)
        {
            mAnimator.Play(animationId, loop);
        }

        protected void SetAnimationSpeed(float speed)
        {
            mAnimator.Speed = speed;
        }

        protected void AddSoundSource(int sourceId, string sampleName)
        {
            mSources[sourceId] = new CSource(sampleName);
        }

        protected CSource GetSoundSource(int sourceId)
        {
            CSource source;
            return mSources.TryGetValue(sourceId, out source) ? source : null;
        }

        protected IBoneModifier GetBoneModifier()
        {
            return mBones;
        }

        /// <summary>
        /// A placeholder skeleton: every bone sits at the character's placement.
        /// </summary>
        protected bool GetBoneTransform(int boneIndex, ref TMatrix transform)
        {
            transform = TMatrix.CreateWorld(Position, ForwardVector);
            return true;
        }

        //---- Movement ---

        protected void ResetLinearVelocity()
        {
            LinearVelocity = new TVector3();
        }

        /// <summary>
        /// Goes on to the route's next node once the character is within distance of the current one.
        /// </summary>
        protected void AdvanceBotGuide(TTime elapsed, float distance)
        {
            CBotGuide guide = BotGuide as CBotGuide;
            if (guide != null && CPathFinder.FlatDistance(Position, guide.Position) <= distance)
            {
                guide.Next();
            }
        }

        //---- Messages ---

        protected void SendPositionMessageToAllPlayers(TTime elapsed)
        {
            mPositionMessage.UpdateTimer(elapsed);
            ISession session = Engine.Online.API.SessionManager.Session;
            if (mPositionMessage.TimeToSend)
            {
                mPositionMessage.ClearTimer();
                if (session != null && session.IsPlaying)
                {
                    mPositionMessage.Position = Position;
                    mPositionMessage.LinearVelocity = LinearVelocity;
                    mPositionMessage.Orientation = Orientation;
                    mPositionMessage.AnimationId = CurrentAnimationId;
                    mPositionMessage.Damage = Damage;
                    session.SendMessageToAllPlayers(CharacterParams.LocalIndex, mPositionMessage);
                }
            }
        }

        protected void SendTriggerMessageToAllPlayers(CTrigger trigger)
        {
            SendMessageToAllPlayers(new CTriggerMessage { TriggerIndex = CharacterParams.Level.IndexOf(trigger) });
        }

        protected void SendMessageToAllPlayers(CMessage message)
        {
            ISession session = Engine.Online.API.SessionManager.Session;
            if (session != null)
            {
                session.SendMessageToAllPlayers(CharacterParams.LocalIndex, message);
            }
        }

        protected void SendMessageToPlayer(CMessage message, int onlineId)
        {
            ISession session = Engine.Online.API.SessionManager.Session;
            IPlayer player = session != null ? session.GetPlayerById(onlineId) : null;
            if (player != null)
            {
                session.SendMessageToPlayer(CharacterParams.LocalIndex, message, player);
            }
        }

        /// <summary>
        /// Handles the messages that the level passed on from this character's player.
        /// </summary>
        protected void ReceiveMessages()
        {
            while (mMessages.Count > 0)
            {
                OnMessageReceived(mMessages.Dequeue(), Engine.Online.API.SessionManager.Session);
            }
        }

        protected void ShowOnlineNotification(string text, TTime time)
        {
            string layerName = CharacterParams.Level.LevelParams.NotificationLayerName;
            CNotificationWindow window = layerName != null ? Engine.Gui.API.LayerManager.GetLayer(layerName) as CNotificationWindow : null;
            if (window != null && window.IsOpen)
            {
                window.AddNotification(text, time.Milliseconds);
            }
        }
    }

    //---- Bot helpers ---

    /// <summary>
    /// Walks in a straight line from StartPoint to EndPoint, on the flat.
    /// </summary>
    public class CPathFinder
    {
        public float StuckDistance { get; set; }
        public TVector3 StartPoint { get; set; }
        public TVector3 EndPoint { get; set; }
        public TTime StuckTimer { get; private set; }

        public bool ValidWalkDirection { get { return FlatDistance(StartPoint, EndPoint) > 0.001f; } }

        public TVector3 WalkDirection
        {
            get
            {
                TVector3 direction = EndPoint - StartPoint;
                direction.Y = 0f;
                return direction.GetNormalized();
            }
        }

        public bool EndPointReached(float distance)
        {
            return FlatDistance(StartPoint, EndPoint) <= distance;
        }

        public void ClearStuckTimer()
        {
            StuckTimer = new TTime();
        }

        /// <summary>
        /// The timer grows while a walking character moves less than StuckDistance in a frame.
        /// </summary>
        internal void Track(float moved, bool walking, TTime elapsed)
        {
            if (walking && moved < StuckDistance)
            {
                StuckTimer += elapsed;
            }
            else if (walking)
            {
                ClearStuckTimer();
            }
        }

        internal static float FlatDistance(TVector3 a, TVector3 b)
        {
            TVector3 d = b - a;
            d.Y = 0f;
            return d.Length;
        }
    }

    public interface IBotGuide
    {
        TVector3 Position { get; }
        void ResetToFirstNode();
        void SetSpline(CCharacterParams param);
    }

    /// <summary>
    /// Follows the arena's bot route node by node, and loops.
    /// </summary>
    internal sealed class CBotGuide : IBotGuide
    {
        private readonly List<TVector3> mNodes = new List<TVector3>();
        private int mIndex;

        public TVector3 Position { get { return mNodes.Count > 0 ? mNodes[mIndex] : new TVector3(); } }

        public void ResetToFirstNode()
        {
            mIndex = 0;
        }

        public void SetSpline(CCharacterParams param)
        {
            mNodes.Clear();
            mNodes.AddRange(param.Level.Route);
            mIndex = 0;
        }

        public void Next()
        {
            mIndex = mNodes.Count > 0 ? (mIndex + 1) % mNodes.Count : 0;
        }
    }

    /// <summary>
    /// Keeps positions at least the given distance apart, and gives them back last first.
    /// </summary>
    public class CPositionBuffer
    {
        private readonly List<TVector3> mPositions = new List<TVector3>();
        private readonly float mDistance;

        public CPositionBuffer(float distance)
        {
            mDistance = distance;
        }

        public void Clear()
        {
            mPositions.Clear();
        }

        public void StorePosition(TVector3 position)
        {
            if (mPositions.Count == 0 || (position - mPositions[mPositions.Count - 1]).Length >= mDistance)
            {
                mPositions.Add(position);
            }
        }

        public bool RetrievePosition(ref TVector3 position)
        {
            if (mPositions.Count == 0)
            {
                return false;
            }
            position = mPositions[mPositions.Count - 1];
            mPositions.RemoveAt(mPositions.Count - 1);
            return true;
        }
    }

    //---- Level pieces ---

    /// <summary>
    /// A trigger area of the arena: a circle on the floor, in a trigger group.
    /// </summary>
    public class CTrigger
    {
        internal CTrigger(int id, int group, TVector3 position, float radius)
        {
            Id = id;
            Group = group;
            Position = position;
            Radius = radius;
            Enabled = true;
            ModelTransform = TMatrix.CreateWorld(position, new TVector3(0f, 0f, 1f));
        }

        public int Id { get; private set; }
        public bool Enabled { get; private set; }
        public TMatrix ModelTransform { get; set; }

        internal int Group { get; private set; }
        internal TVector3 Position { get; private set; }
        internal float Radius { get; private set; }

        public void Disable()
        {
            Enabled = false;
        }

        internal bool Contains(TVector3 position)
        {
            return CPathFinder.FlatDistance(Position, position) <= Radius;
        }
    }

    public class CCharacterDisplayLayer : CDisplay
    {
        public CCharacterDisplayLayer(CLayerParams param) : base(param)
        {
        }
    }

    public interface IVoicePlayer
    {
        void Play(string sampleName);
        void Play(string sampleName, float pan);
    }

    public class CLevelResults
    {
        private readonly List<TEntry> mEntries = new List<TEntry>();

        public struct TEntry
        {
            public string mPlayerName;
            public int mScore;
            public int mMaxScore;
            public TTime mTime;

            public TEntry(string playerName)
            {
                mPlayerName = playerName;
                mScore = 0;
                mMaxScore = 0;
                mTime = new TTime();
            }

            public bool Valid { get { return mPlayerName != null; } }
        }

        internal CLevelResults(int gameModeId, string description, bool objectiveAchieved)
        {
            GameModeId = gameModeId;
            LevelDescription = description;
            ObjectiveAchieved = objectiveAchieved;
        }

        public int GameModeId { get; private set; }
        public string LevelDescription { get; private set; }
        public bool ObjectiveAchieved { get; private set; }
        public int NumEntries { get { return mEntries.Count; } }

        public TEntry GetEntry(int index)
        {
            return index >= 0 && index < mEntries.Count ? mEntries[index] : new TEntry();
        }

        internal void Add(TEntry entry)
        {
            mEntries.Add(entry);
        }
    }
}

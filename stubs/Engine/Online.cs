// Stand-in for the Xbox network: sessions, players and the messages they exchange. Each message
// class writes and reads its own fields; the receiver knows the class by the message's code.
using System;
using System.IO;

namespace Engine.Online
{
    public interface IPlayer
    {
        int Id { get; }
        string Name { get; }
        bool IsLocal { get; }
        bool IsReady { get; }
        object CustomData { get; set; }
        bool MessagesAvailable { get; }
        CMessage RetrieveMessage();
    }

    public interface ISession
    {
        bool IsHost { get; }
        bool IsPlaying { get; }
        bool IsXboxLive { get; }
        bool HasEnded { get; }
        bool LocalPlayersReady { set; }
        bool AreAllPlayersReady { get; }
        int AllPlayersCount { get; }
        IPlayer FirstLocalPlayer { get; }
        IPlayer GetPlayerByIndex(int index);
        IPlayer GetPlayerById(int id);
        void StartGame();
        void EndGame();
        void SendMessageToAllPlayers(int localPlayerIndex, CMessage message);
        void SendMessageToPlayer(int localPlayerIndex, CMessage message, IPlayer player);
    }

    public interface ISessionEventHandler
    {
        void OnPlayerJoinedSession(IPlayer player, ISession session);
        void OnPlayerLeftSession(IPlayer player, ISession session);
        void OnGameStarted(ISession session);
        void OnGameEnded(ISession session);
        void OnSessionEnded(ISession session);
        void OnSessionUpdate(TTime elapsed, ISession session);
        void OnHostChanged(ISession session);
        void OnJoinInvited();
    }

    public interface IInvitationHandler
    {
        void OnInvitationAccepted();
    }

    /// <summary>
    /// What a remote player told about itself.
    /// </summary>
    public class CRemotePlayerProperties
    {
        public string AvatarDescription { get; set; }
    }

    //---- Messages ---

    /// <summary>
    /// A message with a code. Over this host's connection every message arrives, in order.
    /// </summary>
    public class CMessage
    {
        public CMessage(int code, bool reliable, bool inOrder, bool broadcast)
        {
            Code = code;
        }

        public int Code { get; private set; }

        /// <summary>
        /// The id of the player who sent it.
        /// </summary>
        public int SenderId { get; internal set; }

        protected internal virtual void Write(BinaryWriter writer)
        {
        }

        protected internal virtual void Read(BinaryReader reader)
        {
        }
    }

    /// <summary>
    /// A character's position, velocity, orientation, animation and damage, sent ten times a second.
    /// </summary>
    public class CPositionMessage : CMessage
    {
        internal const int CharacterCode = 303;
        private static readonly TTime SendInterval = TTime.FromMilliseconds(100);
        private TTime mTimer;
        private long mSentTicks;

        public CPositionMessage() : this(CharacterCode) { }

        protected CPositionMessage(int code) : base(code, false, true, true) { }

        public TVector3 Position { get; set; }
        public TVector3 LinearVelocity { get; set; }
        public TAngle Orientation { get; set; }
        public int AnimationId { get; set; }
        public int Damage { get; set; }
        public bool CustomBool { get; set; }
        public bool TimeToSend { get { return mTimer >= SendInterval; } }

        public void UpdateTimer(TTime elapsed) { mTimer += elapsed; }
        public void ClearTimer() { mTimer.Clear(); }

        /// <summary>
        /// Moves the position on by the velocity for the time the message took to arrive.
        /// </summary>
        public void AddDelay()
        {
            float delay = (float)TimeSpan.FromTicks(Math.Max(0, DateTime.UtcNow.Ticks - mSentTicks)).TotalSeconds;
            Position = Position + LinearVelocity * Math.Min(delay, 1f);
        }

        protected internal override void Write(BinaryWriter writer)
        {
            writer.Write(DateTime.UtcNow.Ticks);
            WriteVector(writer, Position);
            WriteVector(writer, LinearVelocity);
            writer.Write(Orientation.Radians);
            writer.Write(AnimationId);
            writer.Write(Damage);
            writer.Write(CustomBool);
        }

        protected internal override void Read(BinaryReader reader)
        {
            mSentTicks = reader.ReadInt64();
            Position = ReadVector(reader);
            LinearVelocity = ReadVector(reader);
            Orientation = new TAngle(reader.ReadSingle());
            AnimationId = reader.ReadInt32();
            Damage = reader.ReadInt32();
            CustomBool = reader.ReadBoolean();
        }

        private static void WriteVector(BinaryWriter writer, TVector3 v)
        {
            writer.Write(v.X);
            writer.Write(v.Y);
            writer.Write(v.Z);
        }

        private static TVector3 ReadVector(BinaryReader reader)
        {
            return new TVector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
    }

    public class CBotPositionMessage : CPositionMessage
    {
        public CBotPositionMessage() : base(307) { }
    }

    public class CTriggerMessage : CMessage
    {
        public CTriggerMessage() : base(308, true, true, true) { }

        public int TriggerIndex { get; set; }

        protected internal override void Write(BinaryWriter writer) { writer.Write(TriggerIndex); }
        protected internal override void Read(BinaryReader reader) { TriggerIndex = reader.ReadInt32(); }
    }

    public class CPlayerDamageMessage : CMessage
    {
        public CPlayerDamageMessage() : base(309, true, true, false) { }

        public int DamagePoints { get; set; }

        protected internal override void Write(BinaryWriter writer) { writer.Write(DamagePoints); }
        protected internal override void Read(BinaryReader reader) { DamagePoints = reader.ReadInt32(); }
    }

    public class CLevelSetupMessage : CMessage
    {
        public CLevelSetupMessage() : base(300, true, true, false) { }

        public int ArenaIndex { get; set; }
        public int PlayerSpawnPointIndex { get; set; }
        public int LevelRandomSeed { get; set; }

        protected internal override void Write(BinaryWriter writer)
        {
            writer.Write(ArenaIndex);
            writer.Write(PlayerSpawnPointIndex);
            writer.Write(LevelRandomSeed);
        }

        protected internal override void Read(BinaryReader reader)
        {
            ArenaIndex = reader.ReadInt32();
            PlayerSpawnPointIndex = reader.ReadInt32();
            LevelRandomSeed = reader.ReadInt32();
        }
    }

    public class CCharacterSetupMessage : CMessage
    {
        public CCharacterSetupMessage() : base(301, true, true, false) { }

        public int PlayerId { get; set; }
        public string AvatarDescription { get; set; }

        protected internal override void Write(BinaryWriter writer)
        {
            writer.Write(PlayerId);
            writer.Write(AvatarDescription ?? "");
        }

        protected internal override void Read(BinaryReader reader)
        {
            PlayerId = reader.ReadInt32();
            AvatarDescription = reader.ReadString();
        }
    }
}

namespace Engine.Online.API
{
    public static class SessionManager
    {
        /// <summary>
        /// The session that this game hosts or has joined, if any.
        /// </summary>
        public static ISession Session { get { return null; } }

        public static void Disconnect()
        {
        }

        internal static void LeaveInvitation()
        {
        }

        internal static void AcceptInvitation()
        {
        }

        internal static void Update(TTime elapsed)
        {
        }
    }
}

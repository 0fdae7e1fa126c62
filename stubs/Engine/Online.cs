// Stand-in for the Xbox network: sessions, players and the messages they exchange. Each message
// class writes and reads its own fields; the receiver knows the class by the message's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Engine.Db;
using Engine.Games.Action;
using Engine.Net;
using Engine.Processes;
using Engine.Serialization;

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

    /// <summary>
    /// A game's local scores, sent to the players it meets when sharing is on.
    /// </summary>
    internal sealed class CScoresMessage : CMessage
    {
        public const int ScoresCode = 310;

        public CScoresMessage() : base(ScoresCode, true, true, false) { }

        public List<Tuple<int, int, CScoreEntry>> Scores { get; set; }

        protected internal override void Write(BinaryWriter writer)
        {
            writer.Write(Scores.Count);
            foreach (Tuple<int, int, CScoreEntry> score in Scores)
            {
                writer.Write(score.Item1);
                writer.Write(score.Item2);
                writer.Write(score.Item3.Name);
                writer.Write(score.Item3.Score);
            }
        }

        protected internal override void Read(BinaryReader reader)
        {
            Scores = Enumerable.Range(0, reader.ReadInt32()).Select(i => Tuple.Create(reader.ReadInt32(), reader.ReadInt32(),
                new CScoreEntry { Name = reader.ReadString(), Score = reader.ReadInt32() })).ToList();
        }
    }

    //---- Sessions ---

    internal sealed class CSessionInfo
    {
        public int Id;
        public string HostName;
        public string Version;
        public int Players;
        public int MaxPlayers;
        public bool Playing;
    }

    internal sealed class CPlayer : IPlayer
    {
        public readonly Queue<CMessage> Messages = new Queue<CMessage>();

        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsLocal { get; set; }
        public bool IsReady { get; set; }
        public object CustomData { get; set; }
        public bool MessagesAvailable { get { return Messages.Count > 0; } }

        public CMessage RetrieveMessage()
        {
            return Messages.Count > 0 ? Messages.Dequeue() : null;
        }
    }

    /// <summary>
    /// This game's copy of a session of the server, kept up to date by the server's events.
    /// </summary>
    internal sealed class CSession : ISession
    {
        private readonly CSessionConnection mConnection;

        public CSession(CSessionConnection connection, BinaryReader joined)
        {
            mConnection = connection;
            IsXboxLive = joined.ReadBoolean();
            LocalId = joined.ReadInt32();
            HostId = joined.ReadInt32();
            IsPlaying = joined.ReadBoolean();
            for (int i = joined.ReadInt32(); i > 0; i--)
            {
                int id = joined.ReadInt32();
                Players.Add(new CPlayer { Id = id, Name = joined.ReadString(), IsReady = joined.ReadBoolean(), IsLocal = id == LocalId });
            }
        }

        public readonly List<CPlayer> Players = new List<CPlayer>();
        public int LocalId { get; private set; }
        public int HostId { get; set; }
        public bool IsXboxLive { get; private set; }
        public bool IsPlaying { get; set; }
        public bool HasEnded { get; set; }
        public bool IsHost { get { return HostId == LocalId; } }
        public bool AreAllPlayersReady { get { return Players.All(p => p.IsReady); } }
        public int AllPlayersCount { get { return Players.Count; } }
        public IPlayer FirstLocalPlayer { get { return Players.Find(p => p.IsLocal); } }

        public bool LocalPlayersReady
        {
            set
            {
                Players.Find(p => p.IsLocal).IsReady = value;
                mConnection.Send(EFrame.Ready, w => w.Write(value));
            }
        }

        public IPlayer GetPlayerByIndex(int index) { return index >= 0 && index < Players.Count ? Players[index] : null; }
        public IPlayer GetPlayerById(int id) { return Players.Find(p => p.Id == id); }

        public void StartGame()
        {
            IsPlaying = true;
            mConnection.Send(EFrame.StartGame);
        }

        public void EndGame()
        {
            IsPlaying = false;
            mConnection.Send(EFrame.EndGame);
        }

        public void SendMessageToAllPlayers(int localPlayerIndex, CMessage message)
        {
            Send(message, -1);
        }

        public void SendMessageToPlayer(int localPlayerIndex, CMessage message, IPlayer player)
        {
            Send(message, player.Id);
        }

        private void Send(CMessage message, int playerId)
        {
            message.SenderId = LocalId;
            byte[] data = CMessageCodec.Encode(message);
            mConnection.Send(EFrame.Send, w =>
            {
                w.Write(playerId);
                w.Write(data.Length);
                w.Write(data);
            });
        }
    }

    internal sealed class CSessionState
    {
        public CSessionConnection Connection;
        public CSession Session;
        public ISessionEventHandler Handler;
        public readonly List<CPlayer> PendingJoins = new List<CPlayer>();
        public int InvitedSessionId = -1;
    }
}

namespace Engine.Online.API
{
    public static class SessionManager
    {
        private static CSessionState State
        {
            get { return CGameContext.Current.Get<CSessionState>(); }
        }

        /// <summary>
        /// The session that this game hosts or has joined, if any.
        /// </summary>
        public static ISession Session
        {
            get { return State.Session; }
        }

        /// <summary>
        /// Leaves the session and closes the connection to the server.
        /// </summary>
        public static void Disconnect()
        {
            CSessionState state = State;
            if (state.Connection != null)
            {
                state.Connection.Send(EFrame.Leave);
                state.Connection.Dispose();
            }
            state.Connection = null;
            state.Session = null;
            state.Handler = null;
            state.PendingJoins.Clear();
        }

        internal static int InvitedSessionId { get { return State.InvitedSessionId; } }

        /// <summary>
        /// The server's sessions of a kind; null when the server cannot be reached.
        /// </summary>
        internal static List<CSessionInfo> ListSessions(bool xboxLive)
        {
            BinaryReader reply = Request(EFrame.List, w => w.Write(xboxLive));
            if (reply == null)
            {
                return null;
            }
            return Enumerable.Range(0, reply.ReadInt32()).Select(i => new CSessionInfo
            {
                Id = reply.ReadInt32(),
                HostName = reply.ReadString(),
                Version = reply.ReadString(),
                Players = reply.ReadInt32(),
                MaxPlayers = reply.ReadInt32(),
                Playing = reply.ReadBoolean(),
            }).ToList();
        }

        internal static string Host(bool xboxLive, int maxPlayers, bool hostMigration, ISessionEventHandler handler)
        {
            return Enter(handler, EFrame.Host, w =>
            {
                w.Write(xboxLive);
                w.Write(CGameParams.Current.Version);
                w.Write(Gamertag);
                w.Write(maxPlayers);
                w.Write(hostMigration);
            });
        }

        internal static string Join(int sessionId, ISessionEventHandler handler)
        {
            return Enter(handler, EFrame.Join, w =>
            {
                w.Write(sessionId);
                w.Write(Gamertag);
            });
        }

        /// <summary>
        /// Leaves an invitation to this game's session on the server.
        /// </summary>
        internal static void LeaveInvitation()
        {
            if (State.Session != null)
            {
                State.Connection.Send(EFrame.Invite);
            }
        }

        /// <summary>
        /// Accepts the invitation that the server keeps, if any: the game's invitation handler
        /// takes it from there.
        /// </summary>
        internal static void AcceptInvitation()
        {
            BinaryReader reply = Request(EFrame.AcceptInvitation, null);
            int sessionId = reply != null ? reply.ReadInt32() : -1;
            if (sessionId < 0)
            {
                CGameContext.Print("invite: no invitation");
                return;
            }
            State.InvitedSessionId = sessionId;
            CGameParams.Current.InvitationHandler.OnInvitationAccepted();
        }

        /// <summary>
        /// Raises the server's events to the session's handler, in the frame loop.
        /// </summary>
        internal static void Update(TTime elapsed)
        {
            CSessionState state = State;
            CSession session = state.Session;
            if (session == null)
            {
                return;
            }
            while (state.PendingJoins.Count > 0 && state.Session == session)
            {
                CPlayer player = state.PendingJoins[0];
                state.PendingJoins.RemoveAt(0);
                Joined(state, player);
            }
            BinaryReader frame;
            while (state.Session == session && state.Connection.TryGetEvent(out frame))
            {
                EFrame kind = (EFrame)frame.ReadByte();
                int id = kind == EFrame.PlayerLeft || kind == EFrame.PlayerReady ? frame.ReadInt32() : -1;
                CPlayer player = session.Players.Find(p => p.Id == id);
                switch (kind)
                {
                    case EFrame.PlayerJoined:
                        player = new CPlayer { Id = frame.ReadInt32(), Name = frame.ReadString() };
                        session.Players.Add(player);
                        Joined(state, player);
                        break;
                    case EFrame.PlayerLeft:
                        if (player != null)
                        {
                            session.Players.Remove(player);
                            Raise(state, h => h.OnPlayerLeftSession(player, session));
                        }
                        break;
                    case EFrame.PlayerReady:
                        bool ready = frame.ReadBoolean();
                        if (player != null)
                        {
                            player.IsReady = ready;
                        }
                        break;
                    case EFrame.HostChanged:
                        session.HostId = frame.ReadInt32();
                        Raise(state, h => h.OnHostChanged(session));
                        break;
                    case EFrame.GameStarted:
                        session.IsPlaying = true;
                        Raise(state, h => h.OnGameStarted(session));
                        break;
                    case EFrame.GameEnded:
                        session.IsPlaying = false;
                        Raise(state, h => h.OnGameEnded(session));
                        break;
                    case EFrame.SessionEnded:
                        End(state, session);
                        break;
                    case EFrame.Message:
                        CMessage message = CMessageCodec.Decode(frame.ReadBytes(frame.ReadInt32()));
                        CScoresMessage scores = message as CScoresMessage;
                        if (scores != null)
                        {
                            scores.Scores.ForEach(s => CScoreTables.Current.Insert(s.Item1, s.Item2, true, s.Item3.Name, s.Item3.Score));
                        }
                        else
                        {
                            ((CPlayer)session.FirstLocalPlayer).Messages.Enqueue(message);
                        }
                        break;
                }
            }
            if (state.Session == session && state.Connection.Closed && !session.HasEnded)
            {
                End(state, session);
            }
            Raise(state, h => h.OnSessionUpdate(elapsed, session));
        }

        private static string Gamertag
        {
            get { return ((Engine.Input.CController)Engine.Input.API.ControllerManager.GetActiveController(0)).Gamertag; }
        }

        private static BinaryReader Request(EFrame kind, Action<BinaryWriter> fields)
        {
            CSessionState state = State;
            try
            {
                if (state.Connection == null || state.Connection.Closed)
                {
                    state.Connection = new CSessionConnection(CGameParams.Current.SessionServer);
                }
                BinaryReader reply = state.Connection.Request(kind, fields);
                if (reply != null)
                {
                    reply.ReadByte();
                }
                return reply;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return null;
            }
        }

        /// <summary>
        /// Hosts or joins; null on success, else why not. Every player of the session, this one
        /// included, is raised as joined in the next frame.
        /// </summary>
        private static string Enter(ISessionEventHandler handler, EFrame kind, Action<BinaryWriter> fields)
        {
            BinaryReader reply = Request(kind, fields);
            if (reply == null)
            {
                return "The session server cannot be reached.";
            }
            reply.BaseStream.Position = 0;
            if ((EFrame)reply.ReadByte() == EFrame.JoinFailed)
            {
                return reply.ReadString();
            }
            CSessionState state = State;
            state.Session = new CSession(state.Connection, reply);
            state.Handler = handler;
            state.PendingJoins.AddRange(state.Session.Players);
            return null;
        }

        private static void Joined(CSessionState state, CPlayer player)
        {
            if (!player.IsLocal && CScoreTables.Current.Sharing)
            {
                state.Session.SendMessageToPlayer(0, new CScoresMessage { Scores = CScoreTables.Current.LocalScores() }, player);
            }
            Raise(state, h => h.OnPlayerJoinedSession(player, state.Session));
        }

        private static void End(CSessionState state, CSession session)
        {
            session.HasEnded = true;
            Raise(state, h => h.OnSessionEnded(session));
        }

        private static void Raise(CSessionState state, Action<ISessionEventHandler> call)
        {
            if (state.Handler != null && state.Session != null)
            {
                call(state.Handler);
            }
        }
    }
}

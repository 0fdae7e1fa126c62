// Stand-in for the Xbox network: the session server and the game's connection to it. Frames on
// the wire are a length, a kind byte and the kind's fields.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Engine.Net
{
    internal enum EFrame : byte
    {
        // Requests to the server.
        List = 1,
        Host,
        Join,
        Leave,
        Ready,
        StartGame,
        EndGame,
        Send,
        Invite,
        AcceptInvitation,

        // Replies.
        Sessions = 20,
        Joined,
        JoinFailed,
        Invitation,

        // Events.
        PlayerJoined = 30,
        PlayerLeft,
        PlayerReady,
        HostChanged,
        GameStarted,
        GameEnded,
        SessionEnded,
        Message,
    }

    internal static class CFraming
    {
        public static byte[] Build(EFrame kind, Action<BinaryWriter> fields)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write((byte)kind);
                if (fields != null)
                {
                    fields(writer);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        public static void WriteFrame(Stream stream, byte[] data)
        {
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write(data.Length);
            writer.Write(data);
            writer.Flush();
        }

        public static BinaryReader ReadFrame(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            int length = reader.ReadInt32();
            return new BinaryReader(new MemoryStream(reader.ReadBytes(length)));
        }
    }

    /// <summary>
    /// Keeps the sessions of Xbox LIVE and System Link on a loopback port: their version, host,
    /// players with ready flags, and whether they play. It relays messages, tells the players of
    /// joins, leaves, starts, ends and host changes, and keeps invitations until accepted.
    /// </summary>
    public sealed class CSessionServer : IDisposable
    {
        private sealed class CClient
        {
            public TcpClient Socket;
            public CSession Session;
            public int PlayerId;
            public string Name;
            public bool Ready;
        }

        private sealed class CSession
        {
            public int Id;
            public bool XboxLive;
            public string Version;
            public int MaxPlayers;
            public bool HostMigration;
            public int HostId;
            public bool Playing;
            public readonly List<CClient> Players = new List<CClient>();
        }

        private readonly TcpListener mListener;
        private readonly object mLock = new object();
        private readonly List<CSession> mSessions = new List<CSession>();
        private readonly List<CClient> mClients = new List<CClient>();
        private readonly Queue<int> mInvitations = new Queue<int>();
        private readonly Action<string> mLog;
        private int mLastId;

        /// <summary>
        /// Listens on the loopback port; port 0 takes a free one.
        /// </summary>
        public CSessionServer(int port, Action<string> log = null)
        {
            mLog = log ?? (line => { });
            mListener = new TcpListener(IPAddress.Loopback, port);
            mListener.Start();
            Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
            Thread thread = new Thread(Accept) { IsBackground = true, Name = "Session server" };
            thread.Start();
        }

        public int Port { get; private set; }

        public void Dispose()
        {
            mListener.Stop();
            lock (mLock)
            {
                foreach (CClient client in mClients)
                {
                    client.Socket.Close();
                }
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    CClient client = new CClient { Socket = mListener.AcceptTcpClient() };
                    lock (mLock)
                    {
                        mClients.Add(client);
                    }
                    Thread thread = new Thread(() => Serve(client)) { IsBackground = true, Name = "Session client" };
                    thread.Start();
                }
            }
            catch (Exception)
            {
                // The listener stopped.
            }
        }

        private void Serve(CClient client)
        {
            try
            {
                while (true)
                {
                    BinaryReader frame = CFraming.ReadFrame(client.Socket.GetStream());
                    lock (mLock)
                    {
                        Handle(client, (EFrame)frame.ReadByte(), frame);
                    }
                }
            }
            catch (Exception)
            {
                // The client went away, or the server stopped.
            }
            lock (mLock)
            {
                Leave(client);
                mClients.Remove(client);
            }
        }

        private void Handle(CClient client, EFrame kind, BinaryReader frame)
        {
            CSession session = client.Session;
            switch (kind)
            {
                case EFrame.List:
                    bool xboxLive = frame.ReadBoolean();
                    List<CSession> sessions = mSessions.Where(s => s.XboxLive == xboxLive).ToList();
                    Write(client, EFrame.Sessions, w =>
                    {
                        w.Write(sessions.Count);
                        foreach (CSession s in sessions)
                        {
                            w.Write(s.Id);
                            w.Write(s.Players.Find(p => p.PlayerId == s.HostId).Name);
                            w.Write(s.Version);
                            w.Write(s.Players.Count);
                            w.Write(s.MaxPlayers);
                            w.Write(s.Playing);
                        }
                    });
                    break;
                case EFrame.Host:
                    Leave(client);
                    session = new CSession { Id = ++mLastId, XboxLive = frame.ReadBoolean(), Version = frame.ReadString() };
                    client.Name = frame.ReadString();
                    session.MaxPlayers = frame.ReadInt32();
                    session.HostMigration = frame.ReadBoolean();
                    client.PlayerId = ++mLastId;
                    session.HostId = client.PlayerId;
                    mSessions.Add(session);
                    AddPlayer(client, session);
                    mLog("session " + session.Id + " hosted by " + client.Name);
                    break;
                case EFrame.Join:
                    Leave(client);
                    int id = frame.ReadInt32();
                    client.Name = frame.ReadString();
                    session = mSessions.Find(s => s.Id == id);
                    if (session == null || session.Players.Count >= session.MaxPlayers)
                    {
                        Write(client, EFrame.JoinFailed, w => w.Write(session == null ? "The session has ended." : "The session is full."));
                        break;
                    }
                    client.PlayerId = ++mLastId;
                    Broadcast(session, null, EFrame.PlayerJoined, w => { w.Write(client.PlayerId); w.Write(client.Name); });
                    AddPlayer(client, session);
                    mLog(client.Name + " joined session " + session.Id);
                    break;
                case EFrame.Leave:
                    Leave(client);
                    break;
                case EFrame.Ready:
                    client.Ready = frame.ReadBoolean();
                    Broadcast(session, client, EFrame.PlayerReady, w => { w.Write(client.PlayerId); w.Write(client.Ready); });
                    break;
                case EFrame.StartGame:
                case EFrame.EndGame:
                    if (session != null && session.HostId == client.PlayerId)
                    {
                        session.Playing = kind == EFrame.StartGame;
                        Broadcast(session, null, session.Playing ? EFrame.GameStarted : EFrame.GameEnded, null);
                        mLog("session " + session.Id + (session.Playing ? " starts its game" : " ends its game"));
                    }
                    break;
                case EFrame.Send:
                    int to = frame.ReadInt32();
                    byte[] message = frame.ReadBytes(frame.ReadInt32());
                    foreach (CClient player in session != null ? session.Players.Where(p => p != client && (to < 0 || p.PlayerId == to)).ToList() : new List<CClient>())
                    {
                        Write(player, EFrame.Message, w => { w.Write(message.Length); w.Write(message); });
                    }
                    break;
                case EFrame.Invite:
                    if (session != null && session.XboxLive)
                    {
                        mInvitations.Enqueue(session.Id);
                    }
                    break;
                case EFrame.AcceptInvitation:
                    int invited = -1;
                    while (invited < 0 && mInvitations.Count > 0)
                    {
                        int candidate = mInvitations.Dequeue();
                        invited = mSessions.Exists(s => s.Id == candidate) ? candidate : -1;
                    }
                    Write(client, EFrame.Invitation, w => w.Write(invited));
                    break;
            }
        }

        private void AddPlayer(CClient client, CSession session)
        {
            client.Session = session;
            client.Ready = false;
            session.Players.Add(client);
            Write(client, EFrame.Joined, w =>
            {
                w.Write(session.XboxLive);
                w.Write(client.PlayerId);
                w.Write(session.HostId);
                w.Write(session.Playing);
                w.Write(session.Players.Count);
                foreach (CClient player in session.Players)
                {
                    w.Write(player.PlayerId);
                    w.Write(player.Name);
                    w.Write(player.Ready);
                }
            });
        }

        /// <summary>
        /// Takes the player out of its session. When the host leaves, the next player becomes
        /// host if the session allows it; otherwise the session ends.
        /// </summary>
        private void Leave(CClient client)
        {
            CSession session = client.Session;
            if (session == null)
            {
                return;
            }
            client.Session = null;
            session.Players.Remove(client);
            mLog(client.Name + " left session " + session.Id);
            Broadcast(session, null, EFrame.PlayerLeft, w => w.Write(client.PlayerId));
            if (session.Players.Count > 0 && session.HostId == client.PlayerId && session.HostMigration)
            {
                session.HostId = session.Players[0].PlayerId;
                Broadcast(session, null, EFrame.HostChanged, w => w.Write(session.HostId));
            }
            else if (session.Players.Count == 0 || session.HostId == client.PlayerId)
            {
                Broadcast(session, null, EFrame.SessionEnded, null);
                session.Players.ForEach(p => p.Session = null);
                mSessions.Remove(session);
                mLog("session " + session.Id + " ended");
            }
        }

        private void Broadcast(CSession session, CClient except, EFrame kind, Action<BinaryWriter> fields)
        {
            foreach (CClient player in session != null ? session.Players.Where(p => p != except).ToList() : new List<CClient>())
            {
                Write(player, kind, fields);
            }
        }

        private static void Write(CClient client, EFrame kind, Action<BinaryWriter> fields)
        {
            try
            {
                CFraming.WriteFrame(client.Socket.GetStream(), CFraming.Build(kind, fields));
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// The game's connection to the session server. Replies wait for the request; events are
    /// kept until the frame loop takes them.
    /// </summary>
    internal sealed class CSessionConnection : IDisposable
    {
        private readonly TcpClient mSocket = new TcpClient();
        private readonly BlockingCollection<BinaryReader> mReplies = new BlockingCollection<BinaryReader>();
        private readonly ConcurrentQueue<BinaryReader> mEvents = new ConcurrentQueue<BinaryReader>();
        private readonly object mWriteLock = new object();

        public CSessionConnection(string address)
        {
            int colon = address.LastIndexOf(':');
            mSocket.Connect(address.Substring(0, colon), int.Parse(address.Substring(colon + 1)));
            Thread thread = new Thread(Receive) { IsBackground = true, Name = "Session connection" };
            thread.Start();
        }

        public bool Closed { get; private set; }

        public void Send(EFrame kind, Action<BinaryWriter> fields = null)
        {
            try
            {
                lock (mWriteLock)
                {
                    CFraming.WriteFrame(mSocket.GetStream(), CFraming.Build(kind, fields));
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
                Closed = true;
            }
        }

        /// <summary>
        /// Sends a request and waits for its reply; null when none comes.
        /// </summary>
        public BinaryReader Request(EFrame kind, Action<BinaryWriter> fields)
        {
            BinaryReader reply;
            Send(kind, fields);
            return mReplies.TryTake(out reply, 5000) ? reply : null;
        }

        public bool TryGetEvent(out BinaryReader frame)
        {
            return mEvents.TryDequeue(out frame);
        }

        public void Dispose()
        {
            mSocket.Close();
        }

        private void Receive()
        {
            try
            {
                while (true)
                {
                    BinaryReader frame = CFraming.ReadFrame(mSocket.GetStream());
                    EFrame kind = (EFrame)frame.ReadByte();
                    frame.BaseStream.Position = 0;
                    if (kind < EFrame.PlayerJoined)
                    {
                        mReplies.Add(frame);
                    }
                    else
                    {
                        mEvents.Enqueue(frame);
                    }
                }
            }
            catch (Exception)
            {
                // The server went away, or this game closed the connection.
                Closed = true;
            }
        }
    }
}

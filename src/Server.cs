/*
 * Accepts TCP chat connections, gives each one a User and a reader thread, and relays messages and
 * descriptions to all connected users. AcceptUsers registers each connection in xUsers and
 * xStreams under the lock on xUsers, and ReadUser then reads that user's packets through ChatIO.
 * Every outgoing packet goes through SendBytes, which adds the 0xFF terminator and writes on the
 * user's stored stream. BanUser sends a Disconnect action, records the user as banned and calls
 * DropUser. Called repeatedly, PingAndUpdate drops users that missed the previous ping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ChatLibrary
{
    public class Server
    {
        #region Private Variables
        /// <summary>
        /// Every access to xUsers, xBanned, xStreams and xUnanswered locks xUsers, so this list
        /// also serves as their shared lock.
        /// </summary>
        private List<User> xUsers;
        private List<User> xBanned;
        private TcpListener xServer;
        private int xPort;
        /// <summary>
        /// Keyed by User reference, since User does not override Equals; DropUser closes the stream
        /// and removes its entry.
        /// </summary>
        private Dictionary<User, NetworkStream> xStreams;
        /// <summary>
        /// Holds users pinged by the last PingAndUpdate that have not yet replied.
        /// </summary>
        private List<User> xUnanswered;
        #endregion
        #region Public Properties
        public User[] Users
        {
            get
            {
                lock (xUsers)
                    return xUsers.ToArray();
            }
        }
        public User[] Banned
        {
            get
            {
                lock (xUsers)
                    return xBanned.ToArray();
            }
        }
        #endregion
        #region Constructor/Deconstructor
        public Server(int Port)
        {
            xUsers = new List<User>();
            xBanned = new List<User>();
            // Listens on every local address at the given port; Start throws if the port is
            // already in use.
            xServer = new TcpListener(Port);
            xPort = Port;
            xStreams = new Dictionary<User, NetworkStream>();
            xUnanswered = new List<User>();
            xServer.Start();
            Thread AcceptThread = new Thread(AcceptUsers);
            // Background threads do not keep the process alive once the host's foreground threads
            // end.
            AcceptThread.IsBackground = true;
            AcceptThread.Start();
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Each connection becomes a User named by its remote end point; one from a banned
        /// address is closed at once.
        /// </summary>
        private void AcceptUsers()
        {
            while (true)
            {
                Socket Connection = xServer.AcceptSocket();
                IPEndPoint Remote = (IPEndPoint)Connection.RemoteEndPoint;
                // The name is the remote address and port as text, in the form address:port.
                User NewUser = new User(Remote.ToString(), Remote.Address);
                // The stream owns the socket, so closing the stream in DropUser also closes the
                // socket.
                NetworkStream Stream = new NetworkStream(Connection, true);
                lock (xUsers)
                {
                    // Bans match on address only, so a banned host is refused whatever port it
                    // connects from.
                    if (xBanned.Any(u => Equals(u.Address, Remote.Address)))
                    {
                        Connection.Close();
                        continue;
                    }
                    xStreams.Add(NewUser, Stream);
                    xUsers.Add(NewUser);
                }
                // NewUser and Stream are declared inside the loop, so each lambda captures its own
                // connection.
                Thread UserThread = new Thread(() => ReadUser(NewUser, new ChatIO(Stream)));
                UserThread.IsBackground = true;
                UserThread.Start();
            }
        }
        /// <summary>
        /// Messages and descriptions go on to every user, the sender too; a ping answer marks its
        /// user as answering. Ends quietly when the connection ends.
        /// </summary>
        private void ReadUser(User Instance, ChatIO Input)
        {
            try
            {
                byte[] Data = Input.ReadToNull();
                while (Data != null)
                {
                    // Empty packets and unknown codes are skipped.
                    if (Data.Length > 0)
                        switch ((Codes)Data[0])
                        {
                            case Codes.Ping:
                                lock (xUsers)
                                    xUnanswered.Remove(Instance);
                                break;
                            case Codes.Message:
                            case Codes.Description:
                                // Relays the packet as received, without its terminator; SendBytes
                                // adds the terminator back.
                                SendBytes(Data);
                                break;
                        }
                    Data = Input.ReadToNull();
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            return;
        }
        /// <summary>
        /// Closes the user's connection and removes it from Users.
        /// </summary>
        private void DropUser(User Instance)
        {
            lock (xUsers)
            {
                if (xStreams.ContainsKey(Instance))
                    xStreams[Instance].Close();
                xStreams.Remove(Instance);
                xUsers.Remove(Instance);
                xUnanswered.Remove(Instance);
            }
            return;
        }
        public void SendAction(Action ActionCode, byte[] ExtraData, User Instance)
        {
            List<byte> Data = new List<byte>();
            Data.Add((byte)Codes.Action);
            Data.Add((byte)ActionCode);
            if (ExtraData != null)
                Data.AddRange(ExtraData);
            // ExtraData goes unchanged after the two header bytes.
            SendBytes(Data.ToArray(), Instance);
            return;
        }
        public void SendBytes(byte[] Data)
        {
            // Users is a snapshot taken under the lock, so the sends run without holding it; a
            // user dropped in the meantime is skipped by the stream lookup.
            foreach (User u in Users)
                SendBytes(Data, u);
            return;
        }
        /// <summary>
        /// Sends over the user's own connection; a broken or closed connection is skipped.
        /// </summary>
        public void SendBytes(byte[] Data, User Instance)
        {
            if (Instance == null)
                return;
            List<byte> xData = Data.ToList();
            xData.Add((byte)0xFF);
            Data = xData.ToArray();
            NetworkStream Output;
            // Only the lookup holds the shared lock; the write runs outside it, so a slow client
            // does not block other threads that need the lists.
            lock (xUsers)
                if (!xStreams.TryGetValue(Instance, out Output))
                    return;
            try
            {
                // Locking the stream keeps packets from concurrent senders, such as a broadcast
                // and a SendAction, from interleaving on the wire.
                lock (Output)
                    new ChatIO(Output).WriteBytes(Data);
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            return;
        }
        #endregion
        #region Public Methods
        public void BanUserByName(string Name, string Reason)
        {
            BanUser(GetUserByName(Name), Reason);
            return;
        }
        public void BanUserByIP(IPAddress IP, string Reason)
        {
            BanUser(GetUserByIP(IP), Reason);
            return;
        }
        public void BanUser(User BanInstance, string Reason)
        {
            if (BanInstance == null)
                return;
            // A null or empty reason sends Disconnect with no text, which the client reports as an
            // empty reason.
            byte[] MessageArray = new byte[0];
            if (Reason != null && Reason != "")
                MessageArray = Encoding.ASCII.GetBytes(Reason.ToCharArray());
            // Sent before DropUser closes the stream, so the reason can reach the client.
            SendAction(Action.Disconnect, MessageArray , BanInstance);
            lock (xUsers)
                xBanned.Add(BanInstance);
            DropUser(BanInstance);
            return;
        }
        public User GetUserByName(string Name)
        {
            // Compares case-insensitively through ToLower and returns the first match, or null.
            foreach (User u in Users)
                if (u.UserName.ToLower() == Name.ToLower())
                    return u;
            return null;
        }
        public User GetUserByIP(IPAddress IP)
        {
            // The static Equals accepts a null IP; the method returns the first user from that
            // address, or null.
            foreach (User u in Users)
                if (Equals(IP, u.Address))
                    return u;
            return null;
        }
        /// <summary>
        /// Drops every user that has not answered the previous call's ping, then pings the rest.
        /// </summary>
        public void PingAndUpdate()
        {
            User[] Silent;
            // The first call finds nobody to drop. Say users A and B are pinged and only A
            // answers: the next call drops B and pings A again.
            lock (xUsers)
                Silent = xUnanswered.ToArray();
            foreach (User u in Silent)
                DropUser(u);
            lock (xUsers)
                xUnanswered.AddRange(xUsers);
            SendBytes(new byte[] { (byte)Codes.Ping });
            return;
        }
        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace ChatLibrary
{
    /// <summary>
    /// Keeps the connected and banned lists and frames every outgoing packet with a trailing 0xFF
    /// byte, which the client reads as the end of a packet.
    /// </summary>
    public class Server
    {
        #region Private Variables
        private List<User> xUsers;
        private List<User> xBanned;
        private TcpListener xServer;
        private int xPort;
        #endregion
        #region Public Properties
        /// <summary>
        /// Returns a copy, so callers cannot add to or remove from the live list.
        /// </summary>
        public User[] Users
        {
            get
            {
                return xUsers.ToArray();
            }
        }
        public User[] Banned
        {
            get
            {
                return xBanned.ToArray();
            }
        }
        #endregion
        #region Constructor/Deconstructor
        public Server(int Port)
        {
            xUsers = new List<User>();
            xBanned = new List<User>();
            xServer = new TcpListener(Port);
            xPort = Port;
        }
        #endregion
        #region Private Methods
        /// <summary>
        /// Packet layout: Codes.Action, then the action code, then any extra bytes. A null
        /// ExtraData sends just the two code bytes.
        /// </summary>
        public void SendAction(Action ActionCode, byte[] ExtraData, User Instance)
        {
            List<byte> Data = new List<byte>();
            Data.Add((byte)Codes.Action);
            Data.Add((byte)ActionCode);
            if (ExtraData != null)
                Data.AddRange(ExtraData);
            SendBytes(Data.ToArray(), Instance);
            return;
        }
        public void SendBytes(byte[] Data)
        {
            List<byte> xData = Data.ToList();
            // The 0xFF terminator marks where the packet ends, so any payload byte equal to 0xFF
            // would split the packet early.
            xData.Add((byte)0xFF);
            Data = xData.ToArray();
            xServer.Server.Send(Data);
            return;
        }
        public void SendBytes(byte[] Data, User Instance)
        {
            if (Instance == null)
                return;
            List<byte> xData = Data.ToList();
            xData.Add((byte)0xFF);
            Data = xData.ToArray();
            xServer.Server.SendTo(Data,
                new IPEndPoint(Instance.Address, xPort));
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
        /// <summary>
        /// The disconnect notice is sent before the user is moved to the banned list. A null user
        /// does nothing, so a failed name or IP lookup is silently ignored.
        /// </summary>
        public void BanUser(User BanInstance, string Reason)
        {
            if (BanInstance == null)
                return;
            byte[] MessageArray = new byte[0];
            // A null or empty reason sends a disconnect with no text, which the client reports as
            // an empty string.
            if (Reason != null && Reason != "")
                MessageArray = Encoding.ASCII.GetBytes(Reason.ToCharArray());
            SendAction(Action.Disconnect, MessageArray , BanInstance);
            xUsers.Remove(BanInstance);
            xBanned.Add(BanInstance);
            return;
        }
        /// <summary>
        /// The match ignores case, and the first matching user wins. A null Name throws.
        /// </summary>
        public User GetUserByName(string Name)
        {
            foreach (User u in xUsers)
                if (u.UserName.ToLower() == Name.ToLower())
                    return u;
            return null;
        }
        public User GetUserByIP(IPAddress IP)
        {
            foreach (User u in xUsers)
                if (Equals(IP, u.Address))
                    return u;
            return null;
        }
        public void PingAndUpdate()
        {

        }
        #endregion
    }
}

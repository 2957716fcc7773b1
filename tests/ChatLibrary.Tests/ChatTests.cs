/*
 * Runs integration tests that start a real Server on a free loopback port for each test-class
 * instance and connect real Clients or raw TcpClients to it. A connection counts as established
 * once Server.Users grows by one. Each Client's events are recorded as strings such as "message
 * hi" and polled with a bounded wait. The tests cover user naming, broadcast of messages and
 * descriptions, targeted and null-targeted sends, an abruptly reset connection, popups, bans by
 * name and address, lookups and pinging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ChatLibrary.Tests
{
    /// <summary>
    /// A real Server and real Clients on 127.0.0.1. Each client event is raised on a thread of its
    /// own, in any order, so events are recorded and waited for with a bounded timeout.
    /// </summary>
    public class ChatTests
    {
        #region Private Variables
        private int xPort;
        private Server xServer;
        #endregion
        #region Constructor/Deconstructor
        public ChatTests()
        {
            // Binding port 0 lets the system pick a free port. The listener is stopped right away
            // so that the Server can bind the same port.
            TcpListener Free = new TcpListener(IPAddress.Loopback, 0);
            Free.Start();
            xPort = ((IPEndPoint)Free.LocalEndpoint).Port;
            Free.Stop();
            xServer = new Server(xPort);
        }
        #endregion
        #region Private Methods
        private class Recorder
        {
            public Client Instance;
            public User Joined;
            private List<string> xEvents = new List<string>();
            public Recorder(Client Connected)
            {
                Instance = Connected;
                Instance.WhenMessaged += Message => Add("message " + Message);
                Instance.WhenDescripted += Description => Add("description " + Description);
                Instance.WhenActioned += ThisAction => Add("action " + ThisAction);
                Instance.WhenDisconnected += Reason => Add("disconnected " + Reason);
            }
            private void Add(string Event)
            {
                // Handlers run on other threads while the test thread reads through Has, so both
                // sides take the same lock.
                lock (xEvents)
                    xEvents.Add(Event);
                return;
            }
            public bool Has(string Event)
            {
                lock (xEvents)
                    return xEvents.Contains(Event);
            }
            /// <summary>
            /// Got waits up to the deadline, while Has checks only once. The negative asserts call
            /// Has after Got has seen a later event, so absence at that point means the event did
            /// not arrive.
            /// </summary>
            public bool Got(string Event)
            {
                return WaitFor(() => Has(Event));
            }
        }
        private static bool WaitFor(Func<bool> Condition)
        {
            // Polls every 20 ms and gives up after 10 seconds, returning false so the calling
            // Assert.True fails.
            DateTime Deadline = DateTime.Now.AddSeconds(10);
            while (!Condition())
            {
                if (DateTime.Now > Deadline)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }
        private User Join(System.Action Connecting)
        {
            // Waits for exactly one more user and then takes the last one, which relies on the new
            // user being appended and on only one connection being in flight.
            int Before = xServer.Users.Length;
            Connecting();
            Assert.True(WaitFor(() => xServer.Users.Length == Before + 1));
            return xServer.Users.Last();
        }
        private Recorder Connect()
        {
            Recorder Joining = null;
            // The Recorder is assigned inside the lambda, so it exists once Join returns, and its
            // Joined field is filled in afterwards.
            User Joined = Join(() => Joining = new Recorder(new Client(IPAddress.Loopback, xPort)));
            Joining.Joined = Joined;
            return Joining;
        }
        private void ConnectSilent(TcpClient Silent)
        {
            // A raw TcpClient that never sends or answers anything still counts as a user once
            // connected.
            Join(() => Silent.Connect(IPAddress.Loopback, xPort));
            return;
        }
        private static byte[] MessagePacket(string Text)
        {
            // Builds the packet as one Codes.Message byte followed by the ASCII text, which a
            // Client reports as "message " plus the text.
            return new byte[] { (byte)Codes.Message }.Concat(Encoding.ASCII.GetBytes(Text)).ToArray();
        }
        #endregion
        #region Public Methods
        [Fact]
        public void EachConnectionIsAUserNamedByItsEndPoint()
        {
            User Joined = Connect().Joined;
            Assert.Equal(IPAddress.Loopback, Joined.Address);
            Assert.Matches(@"^127\.0\.0\.1:\d+$", Joined.UserName);
        }
        [Fact]
        public void MessageReachesEveryClientTheSenderToo()
        {
            Recorder First = Connect();
            Recorder Second = Connect();
            // Null and empty messages go first. The test asserts only that "hi" then arrives at
            // both clients, the sender included.
            First.Instance.SendMessage(null);
            First.Instance.SendMessage("");
            First.Instance.SendMessage("hi");
            Assert.True(First.Got("message hi"));
            Assert.True(Second.Got("message hi"));
        }
        [Fact]
        public void DescriptionsAndBackslashMessagesReachEveryClient()
        {
            Recorder First = Connect();
            Recorder Second = Connect();
            First.Instance.SendDescription(null);
            First.Instance.SendDescription("");
            First.Instance.SendDescription("away");
            // The C# literal is two backslashes followed by "back". It is expected to arrive as
            // the description "back" and never as a message.
            Second.Instance.SendMessage("\\\\back");
            foreach (Recorder Each in new Recorder[] { First, Second })
            {
                Assert.True(Each.Got("description away"));
                Assert.True(Each.Got("description back"));
            }
            Assert.False(First.Has("message \\\\back"));
        }
        [Fact]
        public void SendBytesReachesOneUserOrEveryUser()
        {
            Recorder First = Connect();
            Recorder Second = Connect();
            // A null target is expected to reach nobody, while the overload without a target
            // reaches every user.
            xServer.SendBytes(MessagePacket("lost"), null);
            xServer.SendBytes(MessagePacket("one"), First.Joined);
            xServer.SendBytes(MessagePacket("all"));
            Assert.True(First.Got("message one"));
            Assert.True(First.Got("message all"));
            Assert.True(Second.Got("message all"));
            Assert.False(Second.Has("message one"));
            Assert.False(First.Has("message lost"));
        }
        [Fact]
        public void BrokenConnectionThrowsNothingOutOfTheServer()
        {
            TcpClient Broken = new TcpClient();
            ConnectSilent(Broken);
            Recorder Live = Connect();
            // A zero-timeout linger makes Close reset the connection instead of closing it
            // gracefully. The five broadcasts 50 ms apart give the server writes to that dead
            // socket, and the live client must still receive the last one.
            Broken.Client.LingerState = new LingerOption(true, 0);
            Broken.Close();
            for (int i = 0; i < 5; i++)
            {
                xServer.SendBytes(MessagePacket("ping " + i));
                Thread.Sleep(50);
            }
            Assert.True(Live.Got("message ping 4"));
        }
        [Fact]
        public void PopupShowsAMessageBoxWithItsTextAndNoneWithoutText()
        {
            Recorder Target = Connect();
            // Popup data of null is expected to raise the action event without opening any form.
            xServer.SendAction(Action.PopupMessage, null, Target.Joined);
            Assert.True(Target.Got("action PopupMessage"));
            xServer.SendAction(Action.PopupMessage, Encoding.ASCII.GetBytes("hello"), Target.Joined);
            Assert.True(WaitFor(() => Application.OpenForms.Count > 0));
            // The pause lets a second box appear, if one would, before Assert.Single checks that
            // only one is open.
            Thread.Sleep(300);
            Form Box = Application.OpenForms[0];
            Assert.Single(Application.OpenForms);
            // Reads a non-public instance field named msgbox_text by reflection. If GetField finds
            // no such field, the resulting null makes the test throw.
            Assert.Contains("hello", Box.GetType().GetField("msgbox_text",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Box).ToString());
            // Close is marshalled to the thread that owns the form.
            Box.Invoke(new MethodInvoker(Box.Close));
        }
        [Fact]
        public void BanByNameDisconnectsThatClientAndTheOtherChatsOn()
        {
            Recorder Banned = Connect();
            Recorder Other = Connect();
            // An unknown name leaves both users connected.
            xServer.BanUserByName("nobody", "unknown");
            Assert.Equal(2, xServer.Users.Length);
            // The upper-cased name checks that name matching ignores case. The client should see a
            // Disconnect action and then the disconnect event carrying the reason.
            xServer.BanUserByName(Banned.Joined.UserName.ToUpper(), "too loud");
            Assert.True(Banned.Got("action Disconnect"));
            Assert.True(Banned.Got("disconnected too loud"));
            Assert.Equal(new User[] { Other.Joined }, xServer.Users);
            Assert.Equal(new User[] { Banned.Joined }, xServer.Banned);
            Other.Instance.SendMessage("still here");
            Assert.True(Other.Got("message still here"));
            Assert.False(Banned.Has("message still here"));
        }
        [Fact]
        public void BanByAddressSendsEmptyReasonAndRefusesThatAddressAfter()
        {
            Recorder Banned = Connect();
            // IPv6 loopback does not match a user connected from 127.0.0.1.
            xServer.BanUserByIP(IPAddress.IPv6Loopback, "unknown");
            Assert.Single(xServer.Users);
            xServer.BanUserByIP(IPAddress.Loopback, "");
            // The trailing space is the recorded form of the empty reason.
            Assert.True(Banned.Got("disconnected "));
            Assert.Empty(xServer.Users);
            Client Again = new Client(IPAddress.Loopback, xPort);
            // The server closes the new connection at once; the client then closes its own.
            Assert.True(WaitFor(() =>
            {
                // Sends are repeated until one throws ObjectDisposedException, which shows that
                // the client has closed itself.
                try
                {
                    Again.SendMessage("back");
                    return false;
                }
                catch (ObjectDisposedException)
                {
                    return true;
                }
            }));
            Assert.Empty(xServer.Users);
        }
        [Fact]
        public void LookUpsIgnoreCaseAndTakeTheFirstMatch()
        {
            User First = Connect().Joined;
            User Second = Connect().Joined;
            Assert.Same(Second, xServer.GetUserByName(Second.UserName.ToUpper()));
            Assert.Null(xServer.GetUserByName("nobody"));
            Assert.Same(First, xServer.GetUserByIP(IPAddress.Loopback));
            Assert.Null(xServer.GetUserByIP(IPAddress.IPv6Loopback));
        }
        [Fact]
        public void PingAndUpdateKeepsAnsweringClientsAndDropsSilentOnes()
        {
            TcpClient Silent = new TcpClient();
            ConnectSilent(Silent);
            Recorder Live = Connect();
            // Three pings one second apart. The Client answers automatically, while the raw socket
            // never does and is expected to be dropped.
            for (int i = 0; i < 3; i++)
            {
                xServer.PingAndUpdate();
                Thread.Sleep(1000);
            }
            Assert.Equal(new User[] { Live.Joined }, xServer.Users);
            Silent.Close();
        }
        #endregion
    }
}

/*
 * Connects to a chat server over TCP and exchanges packets that start with a Codes byte and end
 * with a 0xFF byte. Once connected, the constructor starts a thread in ReadStream. That thread
 * reads packets through ChatIO and hands each one to ParseInput on a thread of its own. ParseInput
 * answers pings, shows popups and raises the message, description, action and disconnect events,
 * so every handler runs on a worker thread and never on the UI thread. SendMessage and
 * SendDescription encode text as ASCII and pass it to SendData, which adds the terminator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace ChatLibrary
{
    public class Client
    {
        #region Private Variables
        private TcpClient xConnection;
        private ChatIO xStream;
        #endregion
        #region Public Delegates
        public delegate void OnMessage(string Message);
        public delegate void OnDescription(string Description);
        public delegate void OnDisconnect(string Reason);
        public delegate void OnAction(Action ThisAction);
        #endregion
        #region Public Events
        public event OnMessage WhenMessaged;
        public event OnDescription WhenDescripted;
        public event OnDisconnect WhenDisconnected;
        public event OnAction WhenActioned;
        #endregion
        #region Constructor/Deconstructor
        public Client(IPAddress xAddress, int xPort)
        {
            IPEndPoint Destination = new IPEndPoint(xAddress, xPort);
            xConnection = new TcpClient();
            xConnection.Connect(Destination);
            if (xConnection.Connected)
            {
                xStream = new ChatIO(xConnection.GetStream());
                // The reader is not a background thread, so it keeps the process alive until the
                // connection ends or Close is called.
                Thread StreamThread = new Thread(ReadStream);
                StreamThread.Start();
            }
        }
        #endregion
        #region Private Methods
        private void SendData(byte[] Data)
        {
            // Adds the 0xFF terminator that ReadToNull on the other side splits on; ASCII text
            // never produces 0xFF, so a text body cannot end a packet early.
            List<byte> xData = Data.ToList();
            xData.Add((byte)0xFF);
            Data = xData.ToArray();
            xStream.WriteBytes(Data);
            return;
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Closes the connection when the caller is done with it; the reader thread then ends.
        /// </summary>
        public void Close()
        {
            xConnection.Close();
            return;
        }
        public void SendMessage(string xMessage)
        {
            // Null or empty text sends nothing.
            if (xMessage == null || xMessage == "")
                return;
            // Text starting with two backslashes is sent as a description without them: \\away
            // sends the description "away", while a bare \\ leaves an empty string, which
            // SendDescription drops.
            if (xMessage.Length > 1 && xMessage[0] == '\\' && xMessage[1] == '\\')
            {
                SendDescription(xMessage.Substring(2, xMessage.Length - 2));
                return;
            }
            List<byte> LocalData = new List<byte>();
            LocalData.Add((byte)Codes.Message);
            // Encoding.ASCII turns each character outside ASCII into '?'.
            LocalData.AddRange(Encoding.ASCII.GetBytes(xMessage.ToCharArray()));
            SendData(LocalData.ToArray());
            return;
        }
        public void SendDescription(string Description)
        {
            if (Description == null || Description == "")
                return;
            List<byte> LocalData = new List<byte>();
            LocalData.Add((byte)Codes.Description);
            LocalData.AddRange(Encoding.ASCII.GetBytes(Description.ToCharArray()));
            SendData(LocalData.ToArray());
            return;
        }
        public void ParseInput(object xData)
        {
            // Takes object so that it can be a ParameterizedThreadStart target; the argument must
            // be a byte[] or null.
            byte[] Data = (byte[])xData;
            if (Data == null || Data.Length == 0)
                return;
            // A code that no case matches is ignored.
            switch ((Codes)Data[0])
            {
                case Codes.Ping:
                    // The reply is two bytes, the Ping code 0 followed by 1; the server takes any
                    // packet whose first byte is Ping as the answer.
                    byte[] Buffer = new byte[2];
                    Buffer[1] = 1;
                    // Send failures are ignored because the reader thread, Close or a Disconnect
                    // may already have closed the connection.
                    try
                    {
                        this.SendData(Buffer);
                    }
                    catch (IOException)
                    {
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    return;
                case Codes.Action:
                    if (Data.Length < 2)
                        return;
                    // WhenActioned is raised for every action byte before it is handled, even one
                    // the switch does not know.
                    if (WhenActioned != null)
                        WhenActioned((Action)Data[1]);
                    switch ((Action)Data[1])
                    {
                        case Action.PopupMessage:
                            if (Data.Length == 2)
                                return;
                            // MessageBox.Show blocks only this packet's thread until the box is
                            // dismissed; other packets are still parsed on their own threads.
                            MessageBox.Show(Encoding.ASCII.GetString(Data, 2, (Data.Length - 2)));
                            return;
                        case Action.Disconnect:
                            // The connection closes before WhenDisconnected is raised; the reason
                            // is the bytes after the action code, or "" when there are none.
                            xConnection.Close();
                            if (Data.Length == 2)
                            {
                                if (WhenDisconnected != null)
                                    WhenDisconnected("");
                                return;
                            }
                            if (WhenDisconnected != null)
                                WhenDisconnected(Encoding.ASCII.GetString(Data, 2, (Data.Length - 2)));
                            return;
                    }
                    return;
                case Codes.Message:
                    // A lone code byte carries no text and raises nothing.
                    if (Data.Length == 1)
                        return;
                    if (WhenMessaged != null)
                        WhenMessaged(Encoding.ASCII.GetString(Data, 1, (Data.Length - 1)));
                    return;
                case Codes.Description:
                    if (Data.Length == 1)
                        return;
                    if (WhenDescripted != null)
                        WhenDescripted(Encoding.ASCII.GetString(Data, 1, (Data.Length - 1)));
                    return;
            }
        }
        /// <summary>
        /// Ends quietly when the stream ends or when the connection is closed, by the Disconnect
        /// handler or by the other side.
        /// </summary>
        private void ReadStream()
        {
            byte[] Packet;
            try
            {
                while (true)
                {
                    // Spins while a seekable stream has no more data. Application.DoEvents pumps
                    // messages on this worker thread, not the UI thread.
                    while (xStream.IsAtEnd)
                        Application.DoEvents();
                    Packet = xStream.ReadToNull();
                    // Null means the other side closed the connection before the first byte of a
                    // new packet.
                    if (Packet == null)
                        break;
                    // Each packet gets its own thread, so packets can be handled at the same time
                    // and their events can fire out of arrival order.
                    Thread local = new Thread(this.ParseInput);
                    local.Start(Packet);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            // Reached on every way out of the loop, so the connection closes even when the other
            // side ended it.
            xConnection.Close();
            return;
        }
        #endregion
    }
}

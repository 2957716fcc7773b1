using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace ChatLibrary
{
    class ChatIO
    {
        #region Private Variables
        private Stream xStream;
        #endregion
        #region Contructor/Deconstructor
        public ChatIO(Stream Instance)
        {
            if (Instance == null)
                throw new Exception();
            xStream = Instance;
        }
        #endregion
        #region Public Methods
        public void WriteBytes(byte[] buffer)
        {
            xStream.Write(buffer, 0, buffer.Length);
            xStream.Flush();
            return;
        }
        /// <summary>
        /// Reads one packet up to the 0xFF terminator, or up to the end of the stream, and drops
        /// the terminator. At end of stream ReadByte returns -1, which the cast turns into 0xFF.
        /// Returns null when the stream has already ended.
        /// </summary>
        public byte[] ReadToNull()
        {
            List<byte> buffer = new List<byte>();
            int First = xStream.ReadByte();
            if (First == -1)
                return null;
            buffer.Add((byte)First);
            while (buffer[buffer.Count - 1] != 0xFF && !IsAtEnd)
                buffer.Add((byte)xStream.ReadByte());
            if (buffer[buffer.Count - 1] == 0xFF)
                buffer.RemoveAt(buffer.Count - 1);
            return buffer.ToArray();
        }
        #endregion
        #region Public Properties
        /// <summary>
        /// A stream that cannot seek, such as a connection, is never at its end: ReadByte waits
        /// for its next byte.
        /// </summary>
        public bool IsAtEnd
        {
            get
            {
                return xStream.CanSeek && xStream.Position == xStream.Length;
            }
        }
        #endregion
    }
}

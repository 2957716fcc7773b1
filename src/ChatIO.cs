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
        /// </summary>
        public byte[] ReadToNull()
        {
            List<byte> buffer = new List<byte>();
            buffer.Add((byte)xStream.ReadByte());
            while (buffer[buffer.Count - 1] != 0xFF &&
                xStream.Length != xStream.Position)
                buffer.Add((byte)xStream.ReadByte());
            if (buffer[buffer.Count - 1] == 0xFF)
                buffer.RemoveAt(buffer.Count - 1);
            return buffer.ToArray();
        }
        #endregion
        #region Public Properties
        public bool IsAtEnd
        {
            get
            {
                // Length and Position throw on streams that cannot seek.
                return xStream.Position == xStream.Length;
            }
        }
        #endregion
    }
}

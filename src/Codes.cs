/*
 * Byte values for a packet's first byte, and for the byte after Codes.Action.
 */
using System;

namespace ChatLibrary
{
    public enum Action : byte
    {
        Disconnect = 0x00,
        PopupMessage = 0x01
    }
    public enum Codes : byte
    {
        Ping = 0x00,
        Action = 0x01,
        Message = 0x02,
        Description= 0x03
    }
}

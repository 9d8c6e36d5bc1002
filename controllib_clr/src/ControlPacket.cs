using System.Runtime.InteropServices;

namespace controllib_clr
{
    /// <summary>
    /// The native control packet, 512 bytes. It has no fields here: its header and payloads are read
    /// by byte offset, as laid out in controllib.h.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 512)]
    public struct ControlPacket
    {
    }
}

/*
 * Reads a tube-info packet: row, col and sec as ints at bytes 28 to 36, a float length at byte 40
 * and a comment string at byte 44. The pn sent by sendTubeInfo sits in the header that
 * ControlPacketCLR reads.
 */
using System;

namespace controllib_clr
{
    public class TubeID
    {
	public int row;
	public int col;
	public int sec;
	public float length;
	public string comment;

	public unsafe TubeID(ControlPacket *pack)
	{
	    row = *(int*)((byte*)pack + 28);
	    col = *(int*)((byte*)pack + 32);
	    sec = *(int*)((byte*)pack + 36);
	    length = *(float*)((byte*)pack + 40);
	    comment = packet_string(pack, 44);
	}

	private static unsafe string packet_string(ControlPacket *pack, int offset)
	{
	    sbyte *start = (sbyte*)((byte*)pack + offset);
	    int max = sizeof(ControlPacket) - offset;
	    int len = 0;
	    while (len < max && start[len] != 0)
		len++;
	    return new String(start, 0, len);
	}
    }
}

/*
 * Reads an operator record from a native packet: an int number at byte 28, then two 0-terminated
 * strings at bytes 32 and 64, with each scan bounded only by the struct end.
 */
using System;

namespace controllib_clr
{
    public class Operator
    {
	public int num;
	public string id;
	public string level;

	public unsafe Operator(ControlPacket *pack)
	{
	    num = *(int*)((byte*)pack + 28);
	    id = packet_string(pack, 32);
	    level = packet_string(pack, 64);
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

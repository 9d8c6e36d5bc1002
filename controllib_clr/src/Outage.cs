/*
 * Builds an outage record from a native packet, with the name string at byte 28 and the date
 * string at byte 60, each read up to its first 0 byte.
 */
using System;

namespace controllib_clr
{
    public class Outage
    {
	public string name;
	public string date;

	public unsafe Outage(ControlPacket *pack)
	{
	    name = packet_string(pack, 28);
	    date = packet_string(pack, 60);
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

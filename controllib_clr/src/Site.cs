/*
 * Builds a site record from the code string at byte 28 and the comp string at byte 60 of a native
 * packet, the same pair that sendSite passes out.
 */
using System;

namespace controllib_clr
{
    public class Site
    {
	public string code;
	public string comp;

	public unsafe Site(ControlPacket *pack)
	{
	    code = packet_string(pack, 28);
	    comp = packet_string(pack, 60);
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

/*
 * Decodes a report-entry packet: four ints for cal, row, col and sec at bytes 28, 32, 36 and 40,
 * then four 0-terminated strings at bytes 44, 56, 64 and 96.
 */
using System;

namespace controllib_clr
{
    public class ReportEntry
    {
	public int cal;
	public int row;
	public int col;
	public int sec;
	public string code;
	public string oper_type;
	public string oper_id;
	public string path;

	public unsafe ReportEntry(ControlPacket *pack)
	{
	    cal = *(int*)((byte*)pack + 28);
	    row = *(int*)((byte*)pack + 32);
	    col = *(int*)((byte*)pack + 36);
	    sec = *(int*)((byte*)pack + 40);
	    code = packet_string(pack, 44);
	    oper_type = packet_string(pack, 56);
	    oper_id = packet_string(pack, 64);
	    path = packet_string(pack, 96);
	}

	/// <summary>
	/// Each string relies on a 0 byte inside its own field, since the scan stops only at the struct
	/// end.
	/// </summary>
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

/*
 * Turns a native ControlPacket into a managed object. It first reads the common header: the type
 * as a 16-bit value at byte 14, pn as a 16-bit value at byte 18, and the name and error and
 * warning flags from native helpers. It then fills only the fields that the packet type carries,
 * reading type-specific data from byte 28 onward. Any field the type does not set keeps its
 * default of -1, 0, null or an empty string.
 */
using System;

namespace controllib_clr
{
    public class ControlPacketCLR
    {
	public ControlPacketType type;
	public string type_name;
	public bool is_error;
	public bool is_warning;
	public int pn;
	public int leg;
	public int cal_num;
	public int onoff;
	public int acq_dir;
	public int enabled;
	public int is_std_run;
	public TubeID tube;
	public ReportEntry rept;
	public Outage outage;
	public Site site;
	public string path;
	public string probe_sn;
	public string tester_config;
	public string message;

	public unsafe ControlPacketCLR(ControlPacket *pack)
	{
	    // The packet stores the type as a short, so it is widened to int before the enum cast.
	    type = (ControlPacketType)(*(short*)((byte*)pack + 14));
	    type_name = new String(NativeMethods.cp_type_name(pack));
	    is_error = NativeMethods.packet_is_err(pack);
	    is_warning = NativeMethods.packet_is_warning(pack);
	    pn = *(short*)((byte*)pack + 18);
	    leg = -1;
	    cal_num = -1;
	    onoff = 0;
	    acq_dir = 0;
	    enabled = 0;
	    is_std_run = 0;
	    tube = null;
	    rept = null;
	    outage = null;
	    site = null;
	    message = null;
	    path = "";
	    probe_sn = "";
	    tester_config = "";

	    // Types with no case here, such as CP_ACCEPT or CP_PING_REQ, match nothing and keep every
	    // default, just as the break-only cases do.
	    switch (type) {
		case ControlPacketType.CP_REPORT_ENTRY: rept = new ReportEntry(pack); break;
		case ControlPacketType.CP_SITE: site = new Site(pack); break;
		case ControlPacketType.CP_LEG: leg = *(int*)((byte*)pack + 28); break;
		case ControlPacketType.CP_OUTAGE: outage = new Outage(pack); break;
		case ControlPacketType.CP_PROBE_SN: probe_sn = packet_string(pack, 28); break;
		case ControlPacketType.CP_TESTER_CONFIG: tester_config = packet_string(pack, 28); break;
		case ControlPacketType.CP_OPER_INFO: break;
		case ControlPacketType.CP_OPEN_CAL: break;
		case ControlPacketType.CP_CREATE_CAL: break;
		case ControlPacketType.CP_CLOSE_CAL: break;
		case ControlPacketType.CP_CURRENT_CAL: cal_num = *(int*)((byte*)pack + 28); break;
		case ControlPacketType.CP_TUBE_INFO: tube = new TubeID(pack); break;
		case ControlPacketType.CP_PROBE_ENABLED: enabled = *(int*)((byte*)pack + 28); break;
		case ControlPacketType.CP_TESTER_ONOFF: onoff = *(int*)((byte*)pack + 28); break;
		case ControlPacketType.CP_TESTERS_ONOFF: onoff = *(int*)((byte*)pack + 28); break;
		case ControlPacketType.CP_ACQ_DIR: acq_dir = *(int*)((byte*)pack + 28); break;
		case ControlPacketType.CP_ACQ_SPEED: break;
		case ControlPacketType.CP_START_ACQ_DATA: is_std_run = *(int*)((byte*)pack + 28); break;
		case ControlPacketType.CP_STOP_ACQ_DATA: break;
		case ControlPacketType.CP_START_AUTO_ACQ: is_std_run = *(int*)((byte*)pack + 28); break;
		case ControlPacketType.CP_ABORT_AUTO_ACQ: break;
		case ControlPacketType.CP_ACQ_STARTED: break;
		case ControlPacketType.CP_ACQ_COMPLETE: path = packet_string(pack, 28); break;
		case ControlPacketType.CP_ACQ_ABORTED: break;
		case ControlPacketType.CP_INQUIRE_ALL: break;
		case ControlPacketType.CP_MESSAGE: message = packet_string(pack, 28); break;
	    }

	    // Every type except CP_MESSAGE takes the native type string as its message, so message is
	    // never null once the constructor returns.
	    if (message == null)
		message = new String(NativeMethods.cp_type_string(pack));
	}

	/// <summary>
	/// Scans for a 0 byte from offset but stops at the end of the ControlPacket struct. For
	/// example, bytes 'A', 'B', 0 at offset 28 give length 2 and the string "AB", while a field
	/// with no 0 byte runs to the struct end.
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

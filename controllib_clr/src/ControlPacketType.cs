/*
 * Numbers the control packet kinds 0 through 31, and ControlPacketCLR casts the 16-bit type it
 * reads straight to this enum. NUM_CP_TYPE, 32, counts the kinds rather than naming one.
 */
namespace controllib_clr
{
    public enum ControlPacketType : int
    {
	CP_NO_PACKET = 0,
	CP_ACCEPT = 1,
	CP_CLOSE = 2,
	CP_REPORT_ENTRY = 3,
	CP_SITE = 4,
	CP_LEG = 5,
	CP_OUTAGE = 6,
	CP_PROBE_SN = 7,
	CP_TESTER_CONFIG = 8,
	CP_OPER_INFO = 9,
	CP_OPEN_CAL = 10,
	CP_CLOSE_CAL = 11,
	CP_CREATE_CAL = 12,
	CP_CURRENT_CAL = 13,
	CP_TUBE_INFO = 14,
	CP_PROBE_ENABLED = 15,
	CP_TESTER_ONOFF = 16,
	CP_TESTERS_ONOFF = 17,
	CP_ACQ_DIR = 18,
	CP_ACQ_SPEED = 19,
	CP_START_ACQ_DATA = 20,
	CP_STOP_ACQ_DATA = 21,
	CP_START_AUTO_ACQ = 22,
	CP_ABORT_AUTO_ACQ = 23,
	CP_ACQ_STARTED = 24,
	CP_ACQ_COMPLETE = 25,
	CP_ACQ_ABORTED = 26,
	CP_INQUIRE_ALL = 27,
	CP_MESSAGE = 28,
	CP_SUCCESS = 29,
	CP_PING_REQ = 30,
	CP_PING_REPLY = 31,
	NUM_CP_TYPE = 32
    }
}

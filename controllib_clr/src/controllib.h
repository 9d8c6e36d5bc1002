/*
 * controllib: the native layer of controllib_clr. A controller talks to the inspection software
 * over TCP with fixed-size control packets, in native byte order.
 */
#ifndef CONTROLLIB_H
#define CONTROLLIB_H

#include <pthread.h>
#include <stdatomic.h>
#include <stdbool.h>
#include <stdint.h>

#define CP_MAGIC 0x50435645	/* 'EVCP' */
#define CP_VERSION 1
#define CP_FLAG_ERROR 1
#define CP_FLAG_WARNING 2
#define EVC_PORT 5150

/* Each type with its name and description; the numbers are those of ControlPacketType.cs. */
#define CP_TYPES(X) \
	X(NO_PACKET, "No packet") X(ACCEPT, "Connection accepted") X(CLOSE, "Close connection") \
	X(REPORT_ENTRY, "Report entry") X(SITE, "Site") X(LEG, "Leg") X(OUTAGE, "Outage") \
	X(PROBE_SN, "Probe serial number") X(TESTER_CONFIG, "Tester configuration") \
	X(OPER_INFO, "Operator information") X(OPEN_CAL, "Open calibration") \
	X(CLOSE_CAL, "Close calibration") X(CREATE_CAL, "Create calibration") \
	X(CURRENT_CAL, "Current calibration") X(TUBE_INFO, "Tube information") \
	X(PROBE_ENABLED, "Probe enabled") X(TESTER_ONOFF, "Tester on/off") \
	X(TESTERS_ONOFF, "Testers on/off") X(ACQ_DIR, "Acquisition direction") \
	X(ACQ_SPEED, "Acquisition speed") X(START_ACQ_DATA, "Start data acquisition") \
	X(STOP_ACQ_DATA, "Stop data acquisition") X(START_AUTO_ACQ, "Start auto acquisition") \
	X(ABORT_AUTO_ACQ, "Abort auto acquisition") X(ACQ_STARTED, "Acquisition started") \
	X(ACQ_COMPLETE, "Acquisition complete") X(ACQ_ABORTED, "Acquisition aborted") \
	X(INQUIRE_ALL, "Inquire all") X(MESSAGE, "Message") X(SUCCESS, "Success") \
	X(PING_REQ, "Ping request") X(PING_REPLY, "Ping reply")
#define CP_ENUM(name, text) CP_##name,
enum { CP_TYPES(CP_ENUM) NUM_CP_TYPE };

/* 512 bytes on the wire: a 28-byte header, then the payload of the packet's type. */
typedef struct ControlPacket {
	uint32_t magic;
	uint32_t size;
	uint32_t seq;
	uint16_t version;
	int16_t type;
	uint16_t flags;
	int16_t pn;
	uint32_t time;
	uint32_t reserved;
	union {
		struct { char code[32], comp[452]; } site;
		struct { char name[32], date[452]; } outage;
		struct { int32_t row, col, sec; float length; char comment[468]; } tube;
		struct { int32_t cal, row, col, sec; char code[12], oper_type[8], oper_id[32], path[416]; } rept;
		struct { int32_t num; char id[32], level[448]; } oper;
		int32_t value;
		char str[484];
	} u;
} ControlPacket;
_Static_assert(sizeof(ControlPacket) == 512, "a control packet is 512 bytes");

typedef void (*evc_callback)(ControlPacket *pack);

typedef struct EddyVisionController {
	int sock;
	atomic_bool connected;
	uint32_t seq;
	pthread_t thread;
} EddyVisionController;

/* Begins with its controller, so that a proxy pointer serves as a controller pointer. */
typedef struct EddyVisionControllerProxy {
	EddyVisionController evc;
	evc_callback recv, send, notify;
} EddyVisionControllerProxy;

EddyVisionControllerProxy *evc_cookie_new(evc_callback recv, evc_callback send, evc_callback notify);
void evc_cookie_free(EddyVisionControllerProxy *proxy);
bool evc_connect(EddyVisionController *evc);
bool evc_disconnect(EddyVisionController *evc);
bool evc_is_connected(EddyVisionController *evc);
bool evc_send_packet(EddyVisionController *evc, ControlPacket *pack);
void evc_send_site(EddyVisionController *evc, const char *code, const char *comp);
void evc_send_tube_info(EddyVisionController *evc, int row, int col, int sec, int pn, float length, const char *comment);
void evc_send_tester_config(EddyVisionController *evc, int tester, const char *config);
void evc_send_inquire_all(EddyVisionController *evc);
void evc_send_leg(EddyVisionController *evc, int leg);
void evc_send_probe_enabled(EddyVisionController *evc, int pn, bool enabled);
void evc_send_close_cal(EddyVisionController *evc, int pn);
void evc_send_open_cal(EddyVisionController *evc, int pn, int cal_num);
void evc_send_create_cal(EddyVisionController *evc, int pn, int cal_num);
void evc_send_testers_onoff(EddyVisionController *evc, bool onoff);
void evc_send_start_acq_data(EddyVisionController *evc, bool is_std_run);
void evc_send_stop_acq_data(EddyVisionController *evc);
void evc_send_start_auto_acq(EddyVisionController *evc, bool is_std_run);
void evc_send_abort_auto_acq(EddyVisionController *evc);
/* Fills the header fields that the sender owns: magic, size, seq, version and time. */
void cp_stamp(ControlPacket *pack, uint32_t seq);
/* Reads one whole packet; false when the connection ends first. */
bool cp_recv(int sock, ControlPacket *pack);
const char *cp_type_name(const ControlPacket *pack);
const char *cp_type_string(const ControlPacket *pack);
bool packet_is_err(const ControlPacket *pack);
bool packet_is_warning(const ControlPacket *pack);

#endif

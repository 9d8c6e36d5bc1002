/*
 * controllib: the controller's connection to the inspection software, its packets and their
 * names. Received packets go to recv on the reader thread; every packet sent goes to send, and
 * the library's own notices go to notify as CP_MESSAGE packets.
 */
#include "controllib.h"

#include <arpa/inet.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define PROXY(evc) ((EddyVisionControllerProxy *)(evc))
#define CP_NAME(name, text) #name,
#define CP_TEXT(name, text) text,

static const char *type_names[] = { CP_TYPES(CP_NAME) };
static const char *type_strings[] = { CP_TYPES(CP_TEXT) };

static void cp_init(ControlPacket *pack, int type, int pn)
{
	memset(pack, 0, sizeof(*pack));
	pack->type = type;
	pack->pn = pn;
}

static void evc_notice(EddyVisionController *evc, int flags, const char *format, ...)
{
	ControlPacket pack;
	va_list args;

	cp_init(&pack, CP_MESSAGE, 0);
	pack.flags = flags;
	va_start(args, format);
	vsnprintf(pack.u.str, sizeof(pack.u.str), format, args);
	va_end(args);
	PROXY(evc)->notify(&pack);
}

void cp_stamp(ControlPacket *pack, uint32_t seq)
{
	pack->magic = CP_MAGIC;
	pack->size = sizeof(*pack);
	pack->seq = seq;
	pack->version = CP_VERSION;
	pack->time = (uint32_t)time(NULL);
}

bool cp_recv(int sock, ControlPacket *pack)
{
	size_t got = 0;
	ssize_t n;

	while (got < sizeof(*pack) && (n = recv(sock, (char *)pack + got, sizeof(*pack) - got, 0)) > 0)
		got += n;
	return (got == sizeof(*pack));
}

/* Reads whole packets until the connection ends; a peer's close is noticed, our own is not. */
static void *evc_reader(void *arg)
{
	EddyVisionController *evc = arg;
	ControlPacket pack;

	while (cp_recv(evc->sock, &pack))
		PROXY(evc)->recv(&pack);
	if (atomic_exchange(&evc->connected, false))
		evc_notice(evc, 0, "Connection closed by the peer");
	return (NULL);
}

/* Ends the reader thread and closes the socket, whoever closed the connection. */
static void evc_close(EddyVisionController *evc)
{
	if (evc->sock < 0)
		return;
	atomic_store(&evc->connected, false);
	shutdown(evc->sock, SHUT_RDWR);
	pthread_join(evc->thread, NULL);
	close(evc->sock);
	evc->sock = -1;
}

EddyVisionControllerProxy *evc_cookie_new(evc_callback recv, evc_callback send, evc_callback notify)
{
	EddyVisionControllerProxy *proxy = calloc(1, sizeof(*proxy));

	proxy->evc.sock = -1;
	proxy->recv = recv;
	proxy->send = send;
	proxy->notify = notify;
	return (proxy);
}

void evc_cookie_free(EddyVisionControllerProxy *proxy)
{
	evc_disconnect(&proxy->evc);
	free(proxy);
}

bool evc_connect(EddyVisionController *evc)
{
	struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(EVC_PORT) };

	evc_close(evc);
	addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	evc->sock = socket(AF_INET, SOCK_STREAM, 0);
	if (evc->sock < 0 || connect(evc->sock, (struct sockaddr *)&addr, sizeof(addr)) < 0) {
		evc_notice(evc, CP_FLAG_ERROR, "Connection to localhost:%d failed: %s", EVC_PORT, strerror(errno));
		if (evc->sock >= 0)
			close(evc->sock);
		evc->sock = -1;
		return (false);
	}
	atomic_store(&evc->connected, true);
	pthread_create(&evc->thread, NULL, evc_reader, evc);
	evc_notice(evc, 0, "Connected to localhost:%d", EVC_PORT);
	return (true);
}

bool evc_disconnect(EddyVisionController *evc)
{
	bool ret = atomic_load(&evc->connected);
	ControlPacket pack;

	if (ret) {
		cp_init(&pack, CP_CLOSE, 0);
		evc_send_packet(evc, &pack);
	}
	evc_close(evc);
	return (ret);
}

bool evc_is_connected(EddyVisionController *evc)
{
	return (atomic_load(&evc->connected));
}

bool evc_send_packet(EddyVisionController *evc, ControlPacket *pack)
{
	bool ret;

	cp_stamp(pack, ++evc->seq);
	ret = atomic_load(&evc->connected)
		&& send(evc->sock, pack, sizeof(*pack), MSG_NOSIGNAL) == sizeof(*pack);
	if (!ret)
		pack->flags |= CP_FLAG_ERROR;
	PROXY(evc)->send(pack);
	return (ret);
}

static void evc_send_int(EddyVisionController *evc, int type, int pn, int value)
{
	ControlPacket pack;

	cp_init(&pack, type, pn);
	pack.u.value = value;
	evc_send_packet(evc, &pack);
}

void evc_send_site(EddyVisionController *evc, const char *code, const char *comp)
{
	ControlPacket pack;

	cp_init(&pack, CP_SITE, 0);
	snprintf(pack.u.site.code, sizeof(pack.u.site.code), "%s", code);
	snprintf(pack.u.site.comp, sizeof(pack.u.site.comp), "%s", comp);
	evc_send_packet(evc, &pack);
}

void evc_send_tube_info(EddyVisionController *evc, int row, int col, int sec, int pn, float length, const char *comment)
{
	ControlPacket pack;

	cp_init(&pack, CP_TUBE_INFO, pn);
	pack.u.tube.row = row;
	pack.u.tube.col = col;
	pack.u.tube.sec = sec;
	pack.u.tube.length = length;
	snprintf(pack.u.tube.comment, sizeof(pack.u.tube.comment), "%s", comment);
	evc_send_packet(evc, &pack);
}

void evc_send_tester_config(EddyVisionController *evc, int tester, const char *config)
{
	ControlPacket pack;

	cp_init(&pack, CP_TESTER_CONFIG, tester);
	snprintf(pack.u.str, sizeof(pack.u.str), "%s", config);
	evc_send_packet(evc, &pack);
}

void evc_send_inquire_all(EddyVisionController *evc) { evc_send_int(evc, CP_INQUIRE_ALL, 0, 0); }
void evc_send_leg(EddyVisionController *evc, int leg) { evc_send_int(evc, CP_LEG, 0, leg); }
void evc_send_probe_enabled(EddyVisionController *evc, int pn, bool enabled) { evc_send_int(evc, CP_PROBE_ENABLED, pn, enabled); }
void evc_send_close_cal(EddyVisionController *evc, int pn) { evc_send_int(evc, CP_CLOSE_CAL, pn, 0); }
void evc_send_open_cal(EddyVisionController *evc, int pn, int cal_num) { evc_send_int(evc, CP_OPEN_CAL, pn, cal_num); }
void evc_send_create_cal(EddyVisionController *evc, int pn, int cal_num) { evc_send_int(evc, CP_CREATE_CAL, pn, cal_num); }
void evc_send_testers_onoff(EddyVisionController *evc, bool onoff) { evc_send_int(evc, CP_TESTERS_ONOFF, 0, onoff); }
void evc_send_start_acq_data(EddyVisionController *evc, bool is_std_run) { evc_send_int(evc, CP_START_ACQ_DATA, 0, is_std_run); }
void evc_send_stop_acq_data(EddyVisionController *evc) { evc_send_int(evc, CP_STOP_ACQ_DATA, 0, 0); }
void evc_send_start_auto_acq(EddyVisionController *evc, bool is_std_run) { evc_send_int(evc, CP_START_AUTO_ACQ, 0, is_std_run); }
void evc_send_abort_auto_acq(EddyVisionController *evc) { evc_send_int(evc, CP_ABORT_AUTO_ACQ, 0, 0); }

const char *cp_type_name(const ControlPacket *pack)
{
	return (pack->type >= 0 && pack->type < NUM_CP_TYPE ? type_names[pack->type] : "UNKNOWN");
}

const char *cp_type_string(const ControlPacket *pack)
{
	return (pack->type >= 0 && pack->type < NUM_CP_TYPE ? type_strings[pack->type] : "Unknown packet type");
}

bool packet_is_err(const ControlPacket *pack)
{
	return ((pack->flags & CP_FLAG_ERROR) != 0);
}

bool packet_is_warning(const ControlPacket *pack)
{
	return ((pack->flags & CP_FLAG_WARNING) != 0);
}

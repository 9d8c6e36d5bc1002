/*
 * Stand-in for the inspection software, not the software itself: it listens on the library's
 * port on localhost, serves one controller at a time until it is killed, keeps what it is sent
 * and answers from that. Usage: inspection_peer OUTAGE_NAME OUTAGE_DATE PROBE_SN OPERATOR_ID
 */
#include "controllib.h"

#include <arpa/inet.h>
#include <stdio.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

static char **arg;
static int sock, seq, cal_num = -1, cals[64], num_cals;
static ControlPacket kept[NUM_CP_TYPE];	/* the last packet of each type that is kept */
#define SITE kept[CP_SITE].u.site
#define TUBE kept[CP_TUBE_INFO].u.tube

static void answer(ControlPacket *pack, int type, int flags)
{
	cp_stamp(pack, ++seq);
	pack->type = type;
	pack->flags = flags;
	send(sock, pack, sizeof(*pack), MSG_NOSIGNAL);
}

static void answer_new(int type, int flags, const char *text)
{
	ControlPacket pack = { 0 };

	snprintf(pack.u.str, sizeof(pack.u.str), "%s", text);
	answer(&pack, type, flags);
}

static void data_path(char *path, size_t size)
{
	snprintf(path, size, "%.32s_%.32s/R%dC%dS%d.dat", SITE.code, SITE.comp, TUBE.row, TUBE.col, TUBE.sec);
}

static bool created(int num)
{
	for (int i = 0; i < num_cals; i++)
		if (cals[i] == num)
			return (true);
	return (false);
}

/* Answers one packet; false when the controller closes. */
static bool serve(ControlPacket *pack)
{
	ControlPacket out = { 0 };
	char text[128];

	switch (pack->type) {
	case CP_OPEN_CAL:
		if (!created(pack->u.value)) {
			answer(pack, CP_OPEN_CAL, CP_FLAG_ERROR);
			break;
		}
		cal_num = pack->u.value;
		answer(pack, CP_SUCCESS, 0);
		break;
	case CP_CREATE_CAL:
		if (!created(pack->u.value) && num_cals < 64)
			cals[num_cals++] = pack->u.value;
		cal_num = pack->u.value;
		answer(pack, CP_SUCCESS, 0);
		break;
	case CP_CLOSE_CAL:
		answer(pack, cal_num < 0 ? CP_CLOSE_CAL : CP_SUCCESS, cal_num < 0 ? CP_FLAG_WARNING : 0);
		cal_num = -1;
		break;
	case CP_SITE: case CP_LEG: case CP_TUBE_INFO: case CP_TESTER_CONFIG: case CP_PROBE_ENABLED: case CP_TESTERS_ONOFF:
		kept[pack->type] = *pack;
		answer(pack, CP_SUCCESS, 0);
		break;
	case CP_INQUIRE_ALL:
		answer(&kept[CP_SITE], CP_SITE, 0);
		snprintf(out.u.outage.name, sizeof(out.u.outage.name), "%s", arg[1]);
		snprintf(out.u.outage.date, sizeof(out.u.outage.date), "%s", arg[2]);
		answer(&out, CP_OUTAGE, 0);
		answer(&kept[CP_LEG], CP_LEG, 0);
		answer_new(CP_PROBE_SN, 0, arg[3]);
		answer(&kept[CP_TESTER_CONFIG], CP_TESTER_CONFIG, 0);
		out.u.value = cal_num;
		answer(&out, CP_CURRENT_CAL, 0);
		answer(&kept[CP_TUBE_INFO], CP_TUBE_INFO, 0);
		answer(&kept[CP_PROBE_ENABLED], CP_PROBE_ENABLED, 0);
		answer(&kept[CP_TESTERS_ONOFF], CP_TESTERS_ONOFF, 0);
		break;
	case CP_START_ACQ_DATA:
		answer(pack, CP_ACQ_STARTED, 0);
		break;
	case CP_START_AUTO_ACQ:
		answer(pack, CP_ACQ_STARTED, 0);
		out.u.rept.cal = cal_num;
		out.u.rept.row = TUBE.row;
		out.u.rept.col = TUBE.col;
		out.u.rept.sec = TUBE.sec;
		strcpy(out.u.rept.code, "NDD");
		strcpy(out.u.rept.oper_type, "AUTO");
		snprintf(out.u.rept.oper_id, sizeof(out.u.rept.oper_id), "%s", arg[4]);
		data_path(out.u.rept.path, sizeof(out.u.rept.path));
		answer(&out, CP_REPORT_ENTRY, 0);
		/* fall through: the auto acquisition completes at once */
	case CP_STOP_ACQ_DATA:
		data_path(text, sizeof(text));
		answer_new(CP_ACQ_COMPLETE, 0, text);
		break;
	case CP_ABORT_AUTO_ACQ:
		answer(pack, CP_ACQ_ABORTED, 0);
		break;
	case CP_PING_REQ:
		answer(pack, CP_PING_REPLY, 0);
		break;
	case CP_CLOSE:
		return (false);
	default:
		snprintf(text, sizeof(text), "Packet type %d (%s) is not handled", pack->type, cp_type_name(pack));
		answer_new(CP_MESSAGE, CP_FLAG_WARNING, text);
	}
	return (true);
}

int main(int argc, char **argv)
{
	struct sockaddr_in addr = { .sin_family = AF_INET, .sin_port = htons(EVC_PORT) };
	int listener = socket(AF_INET, SOCK_STREAM, 0), on = 1;
	ControlPacket pack;

	if (argc != 5) {
		fprintf(stderr, "usage: %s OUTAGE_NAME OUTAGE_DATE PROBE_SN OPERATOR_ID\n", argv[0]);
		return (2);
	}
	arg = argv;
	addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
	setsockopt(listener, SOL_SOCKET, SO_REUSEADDR, &on, sizeof(on));
	if (bind(listener, (struct sockaddr *)&addr, sizeof(addr)) < 0 || listen(listener, 1) < 0) {
		perror("inspection_peer");
		return (1);
	}
	printf("inspection_peer: listening on localhost:%d\n", EVC_PORT);
	fflush(stdout);
	while ((sock = accept(listener, NULL, NULL)) >= 0) {
		answer_new(CP_ACCEPT, 0, "");
		while (cp_recv(sock, &pack) && serve(&pack))
			;
		close(sock);
	}
	return (0);
}

/*
 * Tests the managed controller wrapper end to end against a separately built peer process that
 * listens on a local port. Each test starts the peer, connects, sends commands, and then polls the
 * lists that the receive, send and notify handlers fill. Each list is locked both by the handler
 * that appends to it and by the reader polling it. Dispose frees the controller and kills the
 * peer, so every test begins with a fresh controller and no listener. One test also runs the demo
 * program, typing a line each time an expected prompt appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using controllib_clr;
using Xunit;

// The tests share the peer's port, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace controllib_tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose afterwards, so every field below
    /// lives for one test only.
    /// </summary>
    public class ControllerTests : IDisposable
    {
	/// <summary>
	/// Resolves four directories above the test binary's folder; the peer and demo executables are
	/// found relative to it.
	/// </summary>
	static readonly string root = Path.Combine(AppContext.BaseDirectory, "../../../../");
	/// <summary>
	/// Stays null until start_peer runs; error_paths connects before any peer exists.
	/// </summary>
	Process peer;
	EddyVisionControllerCLR evc = new EddyVisionControllerCLR();
	List<ControlPacketCLR> recv = new List<ControlPacketCLR>();
	List<ControlPacketCLR> sent = new List<ControlPacketCLR>();
	List<ControlPacketCLR> notes = new List<ControlPacketCLR>();

	public ControllerTests()
	{
	    // The handlers may run on a thread other than the test's, so each one takes the same list
	    // lock that wait_for uses when it reads.
	    evc.addRecvHandler(pack => { lock (recv) recv.Add(pack); });
	    evc.addSendHandler(pack => { lock (sent) sent.Add(pack); });
	    evc.addNotifyHandler(pack => { lock (notes) notes.Add(pack); });
	}

	void start_peer()
	{
	    // Standard output is redirected so start_peer can block on the peer's first line, ensuring
	    // no test connects before the peer reports it is listening.
	    var info = new ProcessStartInfo(root + "build/inspection_peer") { RedirectStandardOutput = true };
	    // These arguments come back later as the outage name and date, the probe serial number and
	    // the report's operator id.
	    foreach (string arg in new[] { "Spring 2026", "2026-04-01", "SN-1042", "OP17" })
		info.ArgumentList.Add(arg);
	    peer = Process.Start(info);
	    Assert.Contains("listening", peer.StandardOutput.ReadLine());
	}

	static void wait_until(Func<bool> done)
	{
	    // Polls at most 500 times at 20 ms each, about ten seconds, then asserts once more, so a
	    // timeout fails the test instead of returning quietly.
	    for (int i = 0; i < 500 && !done(); i++)
		Thread.Sleep(20);
	    Assert.True(done());
	}

	/// <summary>
	/// Waits for the count-th packet of the type in the list and returns it.
	/// </summary>
	static ControlPacketCLR wait_for(List<ControlPacketCLR> list, ControlPacketType type, int count = 1)
	{
	    // The lambda fills found with a snapshot taken under the lock. Indexing is safe only
	    // because wait_until has asserted the length; with count 2 it returns found[1], the second
	    // matching packet.
	    ControlPacketCLR[] found = null;
	    wait_until(() => { lock (list) found = list.Where(p => p.type == type).ToArray(); return (found.Length >= count); });
	    return (found[count - 1]);
	}

	/// <summary>
	/// Runs after every test, including failed ones, so a peer is never left holding the port.
	/// </summary>
	public void Dispose()
	{
	    evc.Dispose();
	    if (peer != null) {
		peer.Kill();
		peer.WaitForExit();
	    }
	}

	[Fact]
	public void connection_and_handlers()
	{
	    start_peer();
	    Assert.True(evc.connectToEddyVision());
	    Assert.True(evc.isConnected());
	    // The accept packet arrives asynchronously, so it is awaited rather than checked as soon
	    // as connect returns.
	    wait_for(recv, ControlPacketType.CP_ACCEPT);
	    Assert.Equal("Connected to localhost:5150", wait_for(notes, ControlPacketType.CP_MESSAGE).message);
	    Assert.True(evc.disconnectFromEddyVision());
	    Assert.False(evc.isConnected());
	    Assert.False(evc.disconnectFromEddyVision());

	    // A second controller with no handlers connects and is disposed while evc is down. evc
	    // then reconnects, and the second CP_ACCEPT in recv shows the peer accepted it again.
	    var first = new EddyVisionControllerCLR();
	    Assert.True(first.connectToEddyVision());
	    first.Dispose();
	    Assert.True(evc.connectToEddyVision());
	    wait_for(recv, ControlPacketType.CP_ACCEPT, 2);
	}

	[Fact]
	public void setup_commands_round_trip()
	{
	    start_peer();
	    evc.connectToEddyVision();
	    evc.sendSite("DAV", "B");
	    evc.sendTubeInfo(4, 20, 9765432, 2, 117.37f, "Hello");
	    evc.sendLeg(3);
	    evc.sendTesterConfig(1, "bobbin");
	    evc.sendProbeEnabled(2, true);
	    evc.sendTestersOnoff(true);
	    // Inquire-all makes the peer report its state, including the outage and probe serial
	    // packets checked below.
	    evc.sendInquireAll();

	    ControlPacketCLR site = wait_for(recv, ControlPacketType.CP_SITE);
	    Assert.Equal(("DAV", "B"), (site.site.code, site.site.comp));
	    ControlPacketCLR tube = wait_for(recv, ControlPacketType.CP_TUBE_INFO);
	    Assert.Equal((4, 20, 9765432, 2, 117.37f, "Hello"), (tube.tube.row, tube.tube.col, tube.tube.sec, tube.pn, tube.tube.length, tube.tube.comment));
	    Assert.Equal(3, wait_for(recv, ControlPacketType.CP_LEG).leg);
	    ControlPacketCLR config = wait_for(recv, ControlPacketType.CP_TESTER_CONFIG);
	    Assert.Equal((1, "bobbin"), (config.pn, config.tester_config));
	    ControlPacketCLR enabled = wait_for(recv, ControlPacketType.CP_PROBE_ENABLED);
	    Assert.Equal((2, 1), (enabled.pn, enabled.enabled));
	    Assert.Equal(1, wait_for(recv, ControlPacketType.CP_TESTERS_ONOFF).onoff);
	    ControlPacketCLR outage = wait_for(recv, ControlPacketType.CP_OUTAGE);
	    Assert.Equal(("Spring 2026", "2026-04-01"), (outage.outage.name, outage.outage.date));
	    Assert.Equal("SN-1042", wait_for(recv, ControlPacketType.CP_PROBE_SN).probe_sn);
	    // The send handler records packets in the order they were issued, so the names must match
	    // the calls above exactly.
	    lock (sent)
		Assert.Equal(new[] { "SITE", "TUBE_INFO", "LEG", "TESTER_CONFIG", "PROBE_ENABLED", "TESTERS_ONOFF", "INQUIRE_ALL" },
			     sent.Select(p => p.type_name));
	    Assert.Equal("Tube information", tube.message);
	}

	[Fact]
	public void calibration_and_acquisition()
	{
	    start_peer();
	    evc.connectToEddyVision();
	    evc.sendSite("DAV", "B");
	    evc.sendTubeInfo(0, 20, 9765432, 0, 117.37f, "Hello");
	    evc.sendCreateCal(0, 5);
	    evc.sendCreateCal(0, 6);
	    evc.sendOpenCal(0, 5);
	    evc.sendInquireAll();
	    // Calibration 6 was created after 5, but 5 was opened last, so it is the current one.
	    Assert.Equal(5, wait_for(recv, ControlPacketType.CP_CURRENT_CAL).cal_num);

	    evc.sendStartAutoAcq(true);
	    wait_for(recv, ControlPacketType.CP_ACQ_STARTED);
	    // The entry combines earlier setup into a path: site DAV and B with row 0, column 20 and
	    // section 9765432 give DAV_B/R0C20S9765432.dat.
	    ReportEntry rept = wait_for(recv, ControlPacketType.CP_REPORT_ENTRY).rept;
	    Assert.Equal((5, 0, 20, 9765432, "NDD", "AUTO", "OP17", "DAV_B/R0C20S9765432.dat"),
			 (rept.cal, rept.row, rept.col, rept.sec, rept.code, rept.oper_type, rept.oper_id, rept.path));
	    Assert.Equal("DAV_B/R0C20S9765432.dat", wait_for(recv, ControlPacketType.CP_ACQ_COMPLETE).path);
	    // The true passed to sendStartAutoAcq shows up as 1 on the sent packet.
	    Assert.Equal(1, wait_for(sent, ControlPacketType.CP_START_AUTO_ACQ).is_std_run);

	    evc.sendStartAcqData(false);
	    // Count 2, because the first ACQ_STARTED came from the auto acquisition.
	    wait_for(recv, ControlPacketType.CP_ACQ_STARTED, 2);
	    Assert.Equal(0, wait_for(sent, ControlPacketType.CP_START_ACQ_DATA).is_std_run);
	    evc.sendStopAcqData();
	    wait_for(recv, ControlPacketType.CP_ACQ_COMPLETE, 2);
	    evc.sendAbortAutoAcq();
	    wait_for(recv, ControlPacketType.CP_ACQ_ABORTED);

	    evc.sendCloseCal(0);
	    evc.sendInquireAll();
	    // Once the calibration is closed, the current calibration reads -1.
	    Assert.Equal(-1, wait_for(recv, ControlPacketType.CP_CURRENT_CAL, 2).cal_num);
	}

	[Fact]
	public unsafe void error_paths()
	{
	    // No peer is running yet, so connecting fails and only a notify message flagged as an
	    // error reports it.
	    Assert.False(evc.connectToEddyVision());
	    ControlPacketCLR note = wait_for(notes, ControlPacketType.CP_MESSAGE);
	    Assert.True(note.is_error);
	    Assert.StartsWith("Connection to localhost:5150 failed", note.message);

	    ControlPacket pack = new ControlPacket();
	    *(short*)((byte*)&pack + 14) = (short)ControlPacketType.CP_PING_REQ;
	    // Without a connection, sendPacket returns false, yet the send handler still receives the
	    // packet, marked as an error.
	    Assert.False(evc.sendPacket(&pack));
	    Assert.True(wait_for(sent, ControlPacketType.CP_PING_REQ).is_error);

	    start_peer();
	    evc.connectToEddyVision();
	    // Calibration 9 was never created, so opening it yields an error reply. Closing with
	    // nothing open yields only a warning.
	    evc.sendOpenCal(0, 9);
	    Assert.True(wait_for(recv, ControlPacketType.CP_OPEN_CAL).is_error);
	    evc.sendCloseCal(0);
	    ControlPacketCLR close = wait_for(recv, ControlPacketType.CP_CLOSE_CAL);
	    Assert.True(close.is_warning && !close.is_error);

	    peer.Kill();
	    // The third message follows the failed connect and the successful one, and reports that
	    // the peer dropped the link.
	    Assert.Equal("Connection closed by the peer", wait_for(notes, ControlPacketType.CP_MESSAGE, 3).message);
	    Assert.False(evc.isConnected());
	    // Disposed here and again by the class: the second Dispose() frees nothing.
	    evc.Dispose();
	}

	[Fact]
	public unsafe void callers_own_packet()
	{
	    start_peer();
	    evc.connectToEddyVision();
	    ControlPacket pack = new ControlPacket();
	    byte *p = (byte*)&pack;
	    *(short*)(p + 14) = (short)ControlPacketType.CP_PING_REQ;
	    // The packet lives on the stack with only its type set; the peer answers a ping request
	    // with a ping reply.
	    Assert.True(evc.sendPacket(&pack));
	    wait_for(recv, ControlPacketType.CP_PING_REPLY);

	    *(short*)(p + 14) = (short)ControlPacketType.CP_OPER_INFO;
	    *(int*)(p + 28) = 7;
	    "OP17"u8.CopyTo(new Span<byte>(p + 32, 32));
	    "Level II"u8.CopyTo(new Span<byte>(p + 64, 32));
	    // Operator reads the number and the two 32-byte strings straight from the raw packet, so
	    // the tuple checks that the bytes written above land in those fields.
	    Operator oper = new Operator(&pack);
	    Assert.Equal((7, "OP17", "Level II"), (oper.num, oper.id, oper.level));
	}

	[Fact]
	public void demo_program()
	{
	    start_peer();
	    var info = new ProcessStartInfo(root + "controllib_demo_cs/bin/Debug/net10.0/controllib_demo_cs") {
		RedirectStandardInput = true, RedirectStandardOutput = true };
	    // The demo must already be built; only its output is inspected here.
	    Process demo = Process.Start(info);
	    var output = new System.Text.StringBuilder();
	    demo.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
	    demo.BeginOutputReadLine();
	    // Each prompt is awaited before a key is written, so no input reaches the demo before it
	    // asks; the last wait is for the RECV[25] line.
	    foreach (string wait in new[] { "Turn tester on", "Send tester config", "Turn tester off", "Start auto acquire", "RECV[25]" }) {
		wait_until(() => { lock (output) return (output.ToString().Contains(wait)); });
		demo.StandardInput.WriteLine("k");
	    }
	    // Gives the demo ten seconds to exit after the final key.
	    Assert.True(demo.WaitForExit(10000));
	    string text = output.ToString();
	    // The lines check the demo's formatting: a padded packet index, then the type name padded
	    // to a fixed width, then the fields.
	    Assert.Contains("RECV[14] TUBE_INFO       : row = 0 col = 20 sec = 9765432 length = 117.37 comment = 'Hello'", text);
	    Assert.Contains("RECV[ 3] REPORT_ENTRY    : cal = -1 row = 0 col = 20 sec = 9765432 code = 'NDD' path = 'DAV_B/R0C20S9765432.dat'", text);
	    Assert.Contains("RECV[25] ACQ_COMPLETE    : path = 'DAV_B/R0C20S9765432.dat'", text);
	}
    }
}

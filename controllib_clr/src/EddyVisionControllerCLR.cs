/*
 * Wraps a native controller handle so managed code can connect, send typed requests and receive
 * packets as events. The constructor builds three delegates that turn each native packet into a
 * ControlPacketCLR and raise the matching event. It passes them to evc_cookie_new, whose returned
 * handle every later native call uses. The events are private, so handlers attach only through the
 * add methods, and Dispose releases the handle once.
 */
using System;
using System.Runtime.InteropServices;

namespace controllib_clr
{
    public delegate void EvcRecvHandler(ControlPacketCLR pack);
    public delegate void EvcSendHandler(ControlPacketCLR pack);
    public delegate void EvcNotifyHandler(ControlPacketCLR pack);

    public class EddyVisionControllerCLR : IDisposable
    {
	/// <summary>
	/// Handle returned by evc_cookie_new. Every evc_ call receives it as an EddyVisionController*,
	/// and free_memory resets it to null.
	/// </summary>
	private unsafe EddyVisionControllerProxy *evc;
	event EvcRecvHandler OnRecv;
	event EvcSendHandler OnSend;
	event EvcNotifyHandler OnNotify;
	// The native side holds these callbacks, so they are kept here to outlive it.
	private EvcPacketCallback recv_callback;
	private EvcPacketCallback send_callback;
	private EvcPacketCallback notify_callback;

	public unsafe EddyVisionControllerCLR()
	{
	    // The delegates are built before evc_cookie_new runs because the native side receives them
	    // in that call. Each one copies the packet's fields into a managed object before any
	    // handler sees them.
	    recv_callback = pack => callRecv(new ControlPacketCLR(pack));
	    send_callback = pack => callSend(new ControlPacketCLR(pack));
	    notify_callback = pack => callNotify(new ControlPacketCLR(pack));
	    evc = NativeMethods.evc_cookie_new(recv_callback, send_callback, notify_callback);
	}

	private unsafe void free_memory()
	{
	    // The null check and the reset turn a second Dispose into a no-op instead of a second
	    // free.
	    if (evc != null) {
		NativeMethods.evc_cookie_free(evc);
		evc = null;
	    }
	}

	/// <summary>
	/// Handlers combine with +=, so adding the same delegate twice makes it run twice for each
	/// packet.
	/// </summary>
	public void addRecvHandler(EvcRecvHandler new_handler)
	{
	    this.OnRecv += new_handler;
	}

	public void addSendHandler(EvcSendHandler new_handler)
	{
	    this.OnSend += new_handler;
	}

	public void addNotifyHandler(EvcNotifyHandler new_handler)
	{
	    this.OnNotify += new_handler;
	}

	public void callRecv(ControlPacketCLR pack)
	{
	    // Copying the event to a local first means the null test and the call use the same
	    // delegate list, even if another thread subscribes in between.
	    EvcRecvHandler handler = this.OnRecv;
	    if (handler != null)
		handler(pack);
	}

	public void callSend(ControlPacketCLR pack)
	{
	    EvcSendHandler handler = this.OnSend;
	    if (handler != null)
		handler(pack);
	}

	public void callNotify(ControlPacketCLR pack)
	{
	    EvcNotifyHandler handler = this.OnNotify;
	    if (handler != null)
		handler(pack);
	}

	/// <summary>
	/// MarshalAs marks the bool as a one-byte value at the interop boundary, and the same holds for
	/// the other bool returns and parameters.
	/// </summary>
	[return: MarshalAsAttribute(UnmanagedType.U1)]
	public unsafe bool connectToEddyVision()
	{
	    bool ret = NativeMethods.evc_connect((EddyVisionController*)evc);
	    return (ret);
	}

	[return: MarshalAsAttribute(UnmanagedType.U1)]
	public unsafe bool disconnectFromEddyVision()
	{
	    bool ret = NativeMethods.evc_disconnect((EddyVisionController*)evc);
	    return (ret);
	}

	[return: MarshalAsAttribute(UnmanagedType.U1)]
	public unsafe bool isConnected()
	{
	    bool ret = NativeMethods.evc_is_connected((EddyVisionController*)evc);
	    return (ret);
	}

	/// <summary>
	/// Forwards a caller-owned native packet unchanged, whereas the typed send methods below pass
	/// plain fields to their native calls.
	/// </summary>
	[return: MarshalAsAttribute(UnmanagedType.U1)]
	public unsafe bool sendPacket(ControlPacket *pack)
	{
	    bool ret = NativeMethods.evc_send_packet((EddyVisionController*)evc, pack);
	    return (ret);
	}

	public unsafe void sendSite(string code, string comp)
	{
	    NativeMethods.evc_send_site((EddyVisionController*)evc, code, comp);
	}

	public unsafe void sendTubeInfo(int row, int col, int sec, int pn, float length, string comment)
	{
	    NativeMethods.evc_send_tube_info((EddyVisionController*)evc, row, col, sec, pn, length, comment);
	}

	public unsafe void sendTesterConfig(int tester, string config)
	{
	    NativeMethods.evc_send_tester_config((EddyVisionController*)evc, tester, config);
	}

	public unsafe void sendInquireAll()
	{
	    NativeMethods.evc_send_inquire_all((EddyVisionController*)evc);
	}

	public unsafe void sendLeg(int leg)
	{
	    NativeMethods.evc_send_leg((EddyVisionController*)evc, leg);
	}

	/// <summary>
	/// ControlPacketCLR reads the enabled value of a received packet back as an int at byte 28.
	/// </summary>
	public unsafe void sendProbeEnabled(int pn, [MarshalAsAttribute(UnmanagedType.U1)] bool enabled)
	{
	    NativeMethods.evc_send_probe_enabled((EddyVisionController*)evc, pn, enabled);
	}

	public unsafe void sendCloseCal(int pn)
	{
	    NativeMethods.evc_send_close_cal((EddyVisionController*)evc, pn);
	}

	public unsafe void sendOpenCal(int pn, int cal_num)
	{
	    NativeMethods.evc_send_open_cal((EddyVisionController*)evc, pn, cal_num);
	}

	public unsafe void sendCreateCal(int pn, int cal_num)
	{
	    NativeMethods.evc_send_create_cal((EddyVisionController*)evc, pn, cal_num);
	}

	public unsafe void sendTestersOnoff([MarshalAsAttribute(UnmanagedType.U1)] bool onoff)
	{
	    NativeMethods.evc_send_testers_onoff((EddyVisionController*)evc, onoff);
	}

	public unsafe void sendStartAcqData([MarshalAsAttribute(UnmanagedType.U1)] bool is_std_run)
	{
	    NativeMethods.evc_send_start_acq_data((EddyVisionController*)evc, is_std_run);
	}

	public unsafe void sendStopAcqData()
	{
	    NativeMethods.evc_send_stop_acq_data((EddyVisionController*)evc);
	}

	public unsafe void sendStartAutoAcq([MarshalAsAttribute(UnmanagedType.U1)] bool is_std_run)
	{
	    NativeMethods.evc_send_start_auto_acq((EddyVisionController*)evc, is_std_run);
	}

	public unsafe void sendAbortAutoAcq()
	{
	    NativeMethods.evc_send_abort_auto_acq((EddyVisionController*)evc);
	}

	/// <summary>
	/// Only the disposing path frees the handle, so a call with false leaves it untouched.
	/// </summary>
	protected virtual void Dispose([MarshalAsAttribute(UnmanagedType.U1)] bool disposing)
	{
	    if (disposing) {
		free_memory();
	    }
	}

	public void Dispose()
	{
	    Dispose(true);
	    // Tells the runtime that any finalizer on this object need not run after an explicit
	    // Dispose.
	    GC.SuppressFinalize(this);
	}
    }
}

/*
 * Declares the entry points of the native controllib library that the managed wrapper calls.
 * evc_cookie_new registers three packet callbacks (received, sent and notify) and returns a proxy
 * pointer, which evc_cookie_free releases. The connection calls take a controller pointer and
 * return a one-byte success flag. The evc_send_ functions transmit specific commands. The cp_ and
 * packet_ helpers inspect a packet given by pointer. The controller and proxy structs have no
 * fields, so they serve only as pointer targets.
 */
using System.Runtime.InteropServices;

namespace controllib_clr
{
    /// <summary>
    /// The native controller and its proxy are opaque, only ever handled by pointer.
    /// </summary>
    internal struct EddyVisionController
    {
    }

    /// <summary>
    /// Also empty, but a distinct type, so the compiler rejects a proxy pointer where a controller
    /// pointer is expected, and the reverse.
    /// </summary>
    internal struct EddyVisionControllerProxy
    {
    }

    /// <summary>
    /// A delegate passed to native code is marshaled as a function pointer. The managed side must
    /// keep the delegate referenced while the proxy can still call it, or the garbage collector may
    /// reclaim it.
    /// </summary>
    internal unsafe delegate void EvcPacketCallback(ControlPacket *pack);

    /// <summary>
    /// The functions of the native library, libcontrollib.so. Each bool is one byte, as in C.
    /// </summary>
    internal static unsafe class NativeMethods
    {
	/// <summary>
	/// Returns the proxy that evc_cookie_free takes back. The three delegates are the only way
	/// packets reach managed code.
	/// </summary>
	[DllImport("controllib")]
	public static extern EddyVisionControllerProxy *evc_cookie_new(EvcPacketCallback recv, EvcPacketCallback send, EvcPacketCallback notify);

	[DllImport("controllib")]
	public static extern void evc_cookie_free(EddyVisionControllerProxy *proxy);

	[DllImport("controllib")]
	[return: MarshalAs(UnmanagedType.U1)]
	public static extern bool evc_connect(EddyVisionController *evc);

	/// <summary>
	/// Returns false when there was no link to close; the tests expect a second disconnect in a row
	/// to fail.
	/// </summary>
	[DllImport("controllib")]
	[return: MarshalAs(UnmanagedType.U1)]
	public static extern bool evc_disconnect(EddyVisionController *evc);

	[DllImport("controllib")]
	[return: MarshalAs(UnmanagedType.U1)]
	public static extern bool evc_is_connected(EddyVisionController *evc);

	/// <summary>
	/// The tests pass a pointer to a packet on the caller's stack and still see it reported to the
	/// send callback when this returns false.
	/// </summary>
	[DllImport("controllib")]
	[return: MarshalAs(UnmanagedType.U1)]
	public static extern bool evc_send_packet(EddyVisionController *evc, ControlPacket *pack);

	[DllImport("controllib")]
	public static extern void evc_send_site(EddyVisionController *evc, string code, string comp);

	[DllImport("controllib")]
	public static extern void evc_send_tube_info(EddyVisionController *evc, int row, int col, int sec, int pn, float length, string comment);

	[DllImport("controllib")]
	public static extern void evc_send_tester_config(EddyVisionController *evc, int tester, string config);

	[DllImport("controllib")]
	public static extern void evc_send_inquire_all(EddyVisionController *evc);

	[DllImport("controllib")]
	public static extern void evc_send_leg(EddyVisionController *evc, int leg);

	[DllImport("controllib")]
	public static extern void evc_send_probe_enabled(EddyVisionController *evc, int pn, [MarshalAs(UnmanagedType.U1)] bool enabled);

	[DllImport("controllib")]
	public static extern void evc_send_close_cal(EddyVisionController *evc, int pn);

	[DllImport("controllib")]
	public static extern void evc_send_open_cal(EddyVisionController *evc, int pn, int cal_num);

	[DllImport("controllib")]
	public static extern void evc_send_create_cal(EddyVisionController *evc, int pn, int cal_num);

	[DllImport("controllib")]
	public static extern void evc_send_testers_onoff(EddyVisionController *evc, [MarshalAs(UnmanagedType.U1)] bool onoff);

	[DllImport("controllib")]
	public static extern void evc_send_start_acq_data(EddyVisionController *evc, [MarshalAs(UnmanagedType.U1)] bool is_std_run);

	[DllImport("controllib")]
	public static extern void evc_send_stop_acq_data(EddyVisionController *evc);

	[DllImport("controllib")]
	public static extern void evc_send_start_auto_acq(EddyVisionController *evc, [MarshalAs(UnmanagedType.U1)] bool is_std_run);

	[DllImport("controllib")]
	public static extern void evc_send_abort_auto_acq(EddyVisionController *evc);

	/// <summary>
	/// Typed sbyte* so the marshaler neither copies nor frees the string; the caller reads the
	/// null-terminated text itself.
	/// </summary>
	[DllImport("controllib")]
	public static extern sbyte *cp_type_name(ControlPacket *pack);

	[DllImport("controllib")]
	public static extern sbyte *cp_type_string(ControlPacket *pack);

	/// <summary>
	/// Error and warning are separate flags: the tests expect a close-cal reply that is a warning
	/// without being an error.
	/// </summary>
	[DllImport("controllib")]
	[return: MarshalAs(UnmanagedType.U1)]
	public static extern bool packet_is_err(ControlPacket *pack);

	[DllImport("controllib")]
	[return: MarshalAs(UnmanagedType.U1)]
	public static extern bool packet_is_warning(ControlPacket *pack);
    }
}

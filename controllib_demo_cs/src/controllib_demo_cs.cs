/*
 * A console program registers three handler methods of UserClass with an EddyVisionControllerCLR
 * and then connects. It sends a site, tube details and an inquiry. It then steps through tester
 * on, tester config, tester off and auto acquire, calling Getch with a prompt before each step.
 * Each handler writes one tagged line per packet: RECV, SEND or NOTE, then the packet type number,
 * the type name and its data.
 */
using System;
using System.Runtime.InteropServices;
using controllib_clr;

namespace controllib_demo_cs
{
    public class UserClass
    {
        public UserClass ()
        {
        }

        /// <summary>
        /// Runs for each packet received from the inspection software; only tube, report entry and
        /// acquisition complete packets print their fields, every other type prints its message text.
        /// </summary>
        public void recvHandler( ControlPacketCLR pack )
        {
            // The format pads the type number to two columns and the type name to sixteen, left
            // aligned, so the fields line up; type 5 prints as "RECV[ 5] " followed by the name.
            Console.Write( "RECV[{0,2}] {1,-16}: ", (int) pack.type, pack.type_name );
            // The error marker only adds a prefix, and the packet's fields are still printed by
            // the switch below.
            if (pack.is_error)
                Console.Write( "*** ERROR *** " );

            switch (pack.type)
            {
                case ControlPacketType.CP_TUBE_INFO:
                    Console.Write( "row = {0} col = {1} sec = {2} length = {3} comment = '{4}'\n",
                                    pack.tube.row, pack.tube.col, pack.tube.sec, pack.tube.length,
                                    pack.tube.comment );
                    break;
                case ControlPacketType.CP_REPORT_ENTRY:
                    Console.Write( "cal = {0} row = {1} col = {2} sec = {3} code = '{4}' path = '{5}'\n",
                                   pack.rept.cal, pack.rept.row, pack.rept.col, pack.rept.sec, pack.rept.code,
                                   pack.rept.path );
                    break;
                case ControlPacketType.CP_ACQ_COMPLETE:
                    Console.Write( "path = '{0}'\n", pack.path );
                    break;
                // Any type without its own case, including error packets, falls back to the
                // message text.
                default:
                    Console.Write( "{0}\n", pack.message );
                    break;
            }
        }

        /// <summary>
        /// The error flag is written as True or False after the message.
        /// </summary>
        public void sendHandler( ControlPacketCLR pack )
        {
            Console.Write( "SEND[{0,2}] {1,-16}: {2} {3}\n", (int) pack.type, pack.type_name, pack.message, pack.is_error );
        }

        public void notifyHandler( ControlPacketCLR pack )
        {
            Console.Write( "NOTE[{0,2}] {1,-16}: {2} {3}\n", (int) pack.type, pack.type_name, pack.message, pack.is_error );
        }
    }

    class Program
    {
        /// <summary>
        /// Both functions come from the native jevex.dll; Main calls SetupConsole first, before any
        /// handler can write to the console.
        /// </summary>
        [DllImport("jevex.dll")]
        public static extern void SetupConsole();

        [DllImport("jevex.dll")]
        public static extern char Getch( string prompt );

        static void Main( string[] args )
        {
            SetupConsole();

            // The handlers are added before connectToEddyVision, so they are in place for every
            // later send.
            EddyVisionControllerCLR controller = new EddyVisionControllerCLR();
            UserClass contr_handlers = new UserClass();
            controller.addRecvHandler( new EvcRecvHandler( contr_handlers.recvHandler ) );
            controller.addSendHandler( new EvcSendHandler( contr_handlers.sendHandler ) );
            controller.addNotifyHandler( new EvcNotifyHandler( contr_handlers.notifyHandler ) );
            controller.connectToEddyVision();

            controller.sendSite( "DAV", "B" );

            int tube_row = 0;
            int tube_col = 20;
            int tube_sec = 9765432;
            int pn = 0;
            float tube_length = 117.37f;
            controller.sendTubeInfo( tube_row, tube_col, tube_sec, pn, tube_length, "Hello" );

            controller.sendInquireAll();

            Getch( "Turn tester on" );
            controller.sendTestersOnoff( true );

            Getch( "Send tester config" );
            int tester = 0;
            string config = "bobbin";
            controller.sendTesterConfig( tester, config );
            controller.sendTestersOnoff( true );

            Getch( "Turn tester off" );
            controller.sendTestersOnoff( false );

            Getch( "Start auto acquire" );
            controller.sendStartAutoAcq( false );

            // A last Getch with an empty prompt comes before Main returns.
            Getch( "" );
        }
    }
}

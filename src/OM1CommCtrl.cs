/*
 * Drives a serial link to two devices addressed as ocmOptimaM1 and ocmSRMA200 by exchanging fixed
 * headers, and keeps the last status word each one reported. A synchronous command sets
 * m_ExpectedEcho, sends under m_SyncCommandLock and blocks on m_Semaphore.
 * serialPort1_DataReceived runs on the port's worker thread, parses the matching echo into m_Echo
 * and signals; the sending thread then applies the echo through SetDeviceState. Unsolicited
 * headers addressed to id 0x2a, and the ocnPcException headers built by CreatePcException, are
 * queued in m_ReceiverCollection and announced through OM1Command with empty arguments, so
 * subscribers drain them with GetNextOptimaEvent. A supervisor thread polls embroidery progress
 * every 200 ms. In demo mode DemoEngine takes the place of the port and is fed by DemoSend and a
 * timer.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;

using System.IO.Ports;
using System.Runtime.InteropServices;

using static EcOnPc.OptimaCommands;

namespace EcOnPc
{
    public class OM1CommCtrl : UserControl
    {
        /// <summary>
        /// System millisecond tick counter. Differences are taken in UInt32 arithmetic, so a
        /// counter that wraps between two readings still gives the right elapsed time for spans
        /// shorter than the wrap period.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern UInt32 GetTickCount();

        #region edited-away-code
        /// <summary>
        /// Stamped with the tick count when a synchronous send starts and again when its echo
        /// arrives. ZeitSinceLastSuccessfullComm measures from this value.
        /// </summary>
        UInt32 zeitMessung;
        
       
        #endregion

        /***************************************************************************
        * definitions, structures
        ***************************************************************************/
        #region definitions, structures
        
        private static ManualResetEvent m_Semaphore = new ManualResetEvent(true);
        /// <summary>
        /// Serialises the whole send-and-wait of a synchronous command in SendCommand, so only one
        /// command at a time resets and waits on m_Semaphore and consumes m_Echo.
        /// </summary>
        private readonly object m_SyncCommandLock = new object();

        // copied from windows CE SDK serial.h
        private struct DCB
        {
            public UInt32 DCBlength;
            UInt32 BaudRate;
            UInt32 fBinary; /* Binary Mode (skip EOF check)    */
            UInt32 fParity; /* Enable parity checking          */
            UInt32 fOutxCtsFlow; /* CTS handshaking on output       */
            UInt32 fOutxDsrFlow; /* DSR handshaking on output       */
            UInt32 fDtrControl; /* DTR Flow control                */
            UInt32 fDsrSensitivity; /* DSR Sensitivity                 */
            UInt32 fTXContinueOnXoff; /* Continue TX when Xoff sent */
            UInt32 fOutX; /* Enable output X-ON/X-OFF        */
            UInt32 fInX; /* Enable input X-ON/X-OFF         */
            UInt32 fErrorChar; /* Enable Err Replacement          */
            UInt32 fNull; /* Enable Null stripping           */
            UInt32 fRtsControl; /* Rts Flow control                */
            UInt32 fAbortOnError; /* Abort all I/O on Error        */
            UInt32 fDummy2; /* Reserved                        */
            ushort wReserved;   /* Not currently used              */
            ushort XonLim;   /* Transmit X-ON threshold         */
            ushort XoffLim;   /* Transmit X-OFF threshold        */
            Byte ByteSize;   /* Number of bits/byte, 4-8        */
            Byte Parity;   /* 0-4=None,Odd,Even,Mark,Space    */
            Byte StopBits;   /* 0,1,2 = 1, 1.5, 2               */
            Byte XonChar;   /* Tx and Rx X-ON character        */
            Byte XoffChar;   /* Tx and Rx X-OFF character       */
            Byte ErrorChar;   /* Error replacement char          */
            Byte EofChar;   /* End of Input character          */
            Byte EvtChar;   /* Received Event character        */
            ushort wReserved1;   /* Reserved; Do Not Use            */
        }; // dcb_t;
        [DllImport("Kernel32.dll")]
        private static extern uint GetCommState(IntPtr handle, ref DCB dcb);


        [DllImport("Kernel32.dll")]
        private static extern uint CloseHandle(IntPtr handle);

        /// <summary>
        /// OM1GetRelocationPosition only tells lowerThreadBobbinChange apart from the rest. origin,
        /// hoopChange and backToOrigin all use the hoop-change offsets.
        /// </summary>
        public enum HoopRelocationType
        {
            origin = 0,
            hoopChange = 1,
            lowerThreadBobbinChange = 2,
            backToOrigin = 3
        }

        #endregion

        /***************************************************************************
        * public section - events
        ***************************************************************************/
        #region public section - events
        EventHandler m_OM1CommandHandler;
        // event provided by this class to send out a byte received on the port
        public event EventHandler OM1Command
        {
            // Subscribing and unsubscribing lock on the control itself, the same monitor that
            // guards every Add and RemoveAt on m_ReceiverCollection.
            add
            {
                lock (this)
                {
                    m_OM1CommandHandler += value;
                }
            }
            remove
            {
                lock (this)
                {
                    m_OM1CommandHandler -= value;
                }
            }
        }

        /// <summary>
        /// Runs on whichever thread queued the entry: the port's worker thread for received
        /// headers, the UI thread for demo-timer requests, or any thread that calls
        /// CreatePcException. Every call here passes empty arguments, so handlers fetch the actual
        /// data with GetNextOptimaEvent and must marshal UI work themselves.
        /// </summary>
        protected virtual void OnOM1Command(EventArgs e)
        {
            if (m_OM1CommandHandler != null)
            {
                m_OM1CommandHandler(this, e);
            }
        }
        #endregion
        
       
        /***************************************************************************
        * public section - properties
        ***************************************************************************/
        #region public section - properties

        
        /// <summary>
        /// in World-Coordinates [1/10 mm] als int
        /// </summary>
        public Coordinate XYPosAbsolute
        {
            // The position is valid only after a Y position message completes the pair. An X
            // message on its own clears the flag, so a read between the two throws. In free-arm
            // mode the stored value is shifted by (-350, +800), e.g. a stored (100, -200) is
            // returned as (-250, 600).
            get
            {
                if (!m_XYPosAbsoluteValid)
                {
                    // feep feep - niente XYPosAbsolute
                    throw new EmptyAccessException("m_XYPosAbsolute not valid");
                }
                if (this.OM1GetFreeArmMode() == TFreiarmCode.mcFreiarm)
                {
                    return m_XYPosAbsolute + new Coordinate(-350, +800);
                }
                return m_XYPosAbsolute;
            }
        }
        /// <summary>
        /// in Dwordeinheiten
        /// </summary>
        private UInt32 m_StitchIndex;

        /// <summary>
        /// Last color index. It comes from the single data byte of an ocnSendSRMColor reply or from
        /// the demo engine after each demo send.
        /// </summary>
        private UInt32 m_ColorIndex;

        /// <summary>
        /// Written by the supervisor thread from the receiver buffer, by DemoSend, and by the
        /// ProgressCounter getter in demo mode. ProgressCounter returns it as is outside demo mode.
        /// </summary>
        private int m_LocalProgressCounter;
        /// <summary>
        /// in Dwordeinheiten
        /// </summary>
        public int ProgressCounter
        {
            get
            {
                // In demo mode the counter is pulled fresh from the demo engine on every read,
                // instead of waiting for the supervisor thread.
                if (Demo)
                {
                    m_LocalProgressCounter = m_DemoEngine.ProgressCounter;
                }
                return m_LocalProgressCounter;
            }
        }
        
        /// <summary>
        /// Set when an ocnSetMainDriveBrake message is applied. It is cleared by ocnStartMainDrive
        /// or ocnReleaseMainDriveBrake, and when GetNextOptimaEvent dequeues entries with command
        /// id 0x6b, 0x6d or 0x6f.
        /// </summary>
        private bool m_EmbroideryStopForHoopMoving = false;
        public bool OM1EmbroideryStopForHoopMoving
        {
            get { return m_EmbroideryStopForHoopMoving; }
        }
        /// <summary>
        /// Cleared after a successful OM1SRMVerifyHoop. It is set again when the foot status
        /// changes to up, when the attached hoop maps to a nonzero mega-hoop section, or when a
        /// synchronous command fails. OM1PreconditionForHoopCheck rejects a lowered foot only while
        /// this is true.
        /// </summary>
        bool m_HoopChangePossible = true;
        public bool OM1HoopChangePossible
        {
            get { return m_HoopChangePossible; }
        }

        /// <summary>
        /// Running byte total. Each header SendCommand builds adds one header size, even in demo
        /// mode and even when the write fails afterwards; each complete fragment transfer adds its
        /// payload.
        /// </summary>
        private int m_SendCounter;

        /// <summary>
        /// Both version strings stay "demo" until an ocnSendVersion reply from the matching sender
        /// rewrites them in SetDeviceState.
        /// </summary>
        private string m_VersionNM = "demo";
        private string m_VersionEM = "demo";

        /// <summary>
        /// Runs SupervisionOfSyncComm in an endless loop. It starts in the constructor and ends
        /// only through Stop or Dispose.
        /// </summary>
        private Thread m_Supervisor;

        public string VersionNM
        {
            get { return m_VersionNM; }
        }
        public string VersionEM
        {
            get { return m_VersionEM; }
        }

        /// <summary>
        /// Set from outside the class. ComToEsOKEx treats any value other than FirmDownDone as no
        /// link, so OM1UpdateStatus and all precondition checks fail until it is set.
        /// </summary>
        private TConnectionStatus m_ConnectionStatus;
        public TConnectionStatus ConnectionStatus
        {
            get { return m_ConnectionStatus; }
            set { m_ConnectionStatus = value; }
        }

        /// <summary>
        /// Each command to ocmOptimaM1 overwrites this flag with its own result, so it reflects
        /// only the latest NM exchange. m_ComOKToSRM does the same for every ocmSRMA200 command,
        /// including asynchronous ones.
        /// </summary>
        private bool m_ComOKToNM = false;//Nähmaschine
        private bool m_ComOKToSRM = false;//Stickrahmen
        /// <summary>
        /// Starts true, so the first available progress value is reported whatever it is. Brake and
        /// reset messages set it again to force one extra report.
        /// </summary>
        bool forceProgress = true;

        /// <summary>
        /// Milliseconds since zeitMessung. SendCommand restamps that value when a synchronous send
        /// starts and again when its echo arrives, so while a command is pending the count runs
        /// from the send.
        /// </summary>
        public UInt32 ZeitSinceLastSuccessfullComm()
        {
            return GetTickCount()-zeitMessung;
        }
        /// <summary>
        /// Set by OM1CloseAndSetHandsOffFlag. While it is set, both OM1Open overloads return false
        /// without touching the port, until OM1EnableComm clears it.
        /// </summary>
        private bool m_HandsOffFromComm = false;
        
        public bool HandsOffFromComm
        {
            get { return m_HandsOffFromComm; }
        }

        /// <summary>
        /// The flag itself lives in the demo engine. SendCommand, SendExpFragment,
        /// DemoTimer_Elapsed and the status setters branch on it to bypass the port.
        /// </summary>
        public bool Demo
        {
            get { return m_DemoEngine.Demo; }
            set { m_DemoEngine.Demo = value; }
        }

        #endregion

        /***************************************************************************
        * construction / destruction
        ***************************************************************************/
        #region construction / call back from serial port / destruction

        public OM1CommCtrl()
        {
            // The logger must exist before InitializeComponent. The demo engine must exist before
            // the demo timer handler or the Demo property reads it.
            m_LogOutput = new Logger("LogOutput");
            InitializeComponent();
            m_DemoEngine = new DemoEngine();
            // clear device state
            m_NMState = 0x0002;
            m_ESState = 0x800f;
            m_HoopCode = THoopCode.hcUndef;
            m_KorrValue = new Coordinate(0, 0);
            m_XYPosAbsolute = new Coordinate(0, 0);
            m_ReceiverCollection = new OptimaCmdCollection();
            m_ReceiverBuffer = new ReceiverBuffer();
            // The supervisor only polls the receiver buffer, so it needs no open port and starts
            // here, before any OM1Open.
            m_Supervisor = new Thread(SupervisionOfSyncComm);
            m_Supervisor.Start();
            // Yields the rest of the time slice so the new thread gets a chance to start.
            Thread.Sleep(0);
        }
        /******************************************************************************************
        * Function:
        * Dispose for OM1CommCtrl.cs
        * Purpose:
        * Closes the com port.
        ****************************************************************************************/
		private bool disposed = false;
        /// <summary>
        /// Stops the supervisor thread, closes and releases the port, and wakes any blocked
        /// synchronous sender before the component container and the base class are disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
			// The flag turns a second call into a no-op, so the thread and the port are released
			// only once.
			if (disposed)
				return;
			disposed = true;
            // Any exception from aborting, closing or logging is swallowed, so component and base
            // disposal below still run.
            try
            {
                if (m_Supervisor != null)
                {
                    m_Supervisor.Abort();
                }

                if (serialPort1.IsOpen)
                {
                    serialPort1.Close();
                }
                // last action
                m_Semaphore.Set();
                m_LogOutput.WriteLogLineEx("Close / Dispose");
                serialPort1.Dispose();
                serialPort1 = null;
            }
            catch (Exception)
            {

            }
            
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Ends only the supervision thread. The port and the demo timer keep running.
        /// </summary>
        public void Stop()
        {
            if (m_Supervisor != null)
            {
                m_Supervisor.Abort();
            }
        }
        /// <summary>
        /// Creates the demo timer and the serial port inside the component container so Dispose
        /// releases them. The timer is enabled from construction at its default interval and
        /// marshalled to this control's thread through SynchronizingObject; its handler returns at
        /// once outside demo mode. The port defaults to COM11 at 19200 baud with 16000-byte
        /// buffers, and its DataReceived handler runs on a worker thread.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.DemoTimer = new System.Timers.Timer();
            this.components.Add(this.DemoTimer);
            this.serialPort1 = new SerialPort(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.DemoTimer)).BeginInit();
            this.SuspendLayout();
            // 
            // DemoTimer
            // 
            this.DemoTimer.Enabled = true;
            this.DemoTimer.SynchronizingObject = this;
            this.DemoTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.DemoTimer_Elapsed);
            // 
            // serialPort1
            // 
            this.serialPort1.BaudRate = 19200;
            this.serialPort1.PortName = "COM11";
            this.serialPort1.ReadBufferSize = 16000;
            this.serialPort1.WriteBufferSize = 16000;
            this.serialPort1.DataReceived += new SerialDataReceivedEventHandler(this.serialPort1_DataReceived);
            
           
            // 
            // OM1CommCtrl
            // 
            this.Name = "OM1CommCtrl";
            this.Size = new System.Drawing.Size(208, 208);
            ((System.ComponentModel.ISupportInitialize)(this.DemoTimer)).EndInit();
            this.ResumeLayout(false);

        }

        /// <summary>
        /// A port cannot be renamed while open, so a different name first closes the current port.
        /// In demo mode the name is stored but nothing is opened, and true is returned. Otherwise
        /// the result is whether the port ended up open, e.g. false for a name that cannot be
        /// opened.
        /// </summary>
        public bool OM1Open(string com)
        {
            //aborts communication if "dummy" because of missign com-port
            if (m_HandsOffFromComm == true)
            {
                return false;
            }
            if (serialPort1.PortName != com)
            {
                OM1Close();
                serialPort1.PortName = com;
            }
            if (m_DemoEngine.Demo == true)
            {
                return true;
            }
            return OM1Open();
        }
        /// <summary>
        /// Only clears the hands-off flag. The port stays closed until OM1Open is called again.
        /// </summary>
        public void OM1EnableComm()
        {
            m_HandsOffFromComm = false;
        }

        /// <summary>
        /// An already open port is left alone and reports true. An exception from Open is logged by
        /// its message, the port is closed if it was left open, and the actual open state is
        /// returned instead of rethrowing.
        /// </summary>
        public bool OM1Open()
        {
            //aborts communication if "dummy" because of missign com-port
            if (m_HandsOffFromComm == true)
            {
                return false;
            }

            try
            {
                if (!serialPort1.IsOpen)
                {
                    serialPort1.Open();
                    m_LogOutput.WriteLogLineEx("Open");
                }
            }
            catch (Exception exception)
            {
                m_LogOutput.WriteError(exception.Message, 0);
                if (serialPort1.IsOpen)
                {
                    serialPort1.Close();
                }
                return serialPort1.IsOpen;
            }
            return serialPort1.IsOpen;
        }

        /// <summary>
        /// converts a numeric string into an int (C++ function atoi ()
        /// </summary>
        /// <param name="str">the string with numeric string</param>
        /// <returns>cpp atoi stop mode</returns>
        public static int StringToInt(string str)
        {

            int retvalue = 0;
            int factor = 1;
            bool numFound = false;
            // Parses roughly like atoi. Characters before the first digit or minus sign are
            // skipped, one leading minus flips the sign, digits accumulate, and the first
            // non-digit after that ends the scan. For "ab-12x3", a and b are skipped, '-' sets the
            // factor to -1, 1 and 2 make 12, and 'x' stops the scan, giving -12. For "5-3" the
            // minus comes after a digit and stops the scan, giving 5. An empty string, or one with
            // no digits, gives 0.
            for (int strIndex = 0; strIndex < str.Length; strIndex++)
            {
                char actCharacter = str[strIndex];
                if (actCharacter == '-' && numFound == false)
                {
                    factor = -1;
                    numFound = true;
                    continue;
                }
                // GetNumericValue returns -1 for non-numeric characters, which sends them to the
                // skip-or-stop branch below.
                int num = (int)Char.GetNumericValue(actCharacter);
                if (num >= 0)
                {
                    retvalue = retvalue * 10;
                    retvalue += num;
                    numFound = true;
                }
                else
                {

                    if (numFound == true)
                    {
                        break;
                    }
                }
            }
            retvalue *= factor;
            return retvalue;
        }




        /// <summary>
        /// Returns whether the port is still open after the close, so false means it is now closed
        /// or was already closed.
        /// </summary>
        public bool OM1Close()
        {
            bool retVal = serialPort1.IsOpen;
            if (retVal == true)
            {
                serialPort1.Close();
                m_LogOutput.WriteLogLineEx("Close regular");
                retVal = serialPort1.IsOpen;
            }
            return retVal;
        }
        /// <summary>
        /// Does nothing when the port is already closed, and then leaves the hands-off flag
        /// untouched. Otherwise it blocks later OM1Open calls before closing, and swallows any
        /// error from the close.
        /// </summary>
        public void OM1CloseAndSetHandsOffFlag()
        {
            if (serialPort1.IsOpen == false)
            {
                return;
            }
            m_HandsOffFromComm = true;
            try
            {
                this.OM1Close();
            }
            catch (Exception)
            {
            }
            return;
        }
        public bool OM1GetCommState()
        {
            // provisional callout comm setting

            return true;
        }


        /// <summary>
        /// Synchronous status probe of ocmOptimaM1. The ocnSendDeviceState reply reaches
        /// SetDeviceState through SendCommand and replaces m_NMState. Like most commands here, the
        /// current PC state goes out as data, low byte first: an m_PCState of 0x0105 is sent as
        /// 0x05, 0x01.
        /// </summary>
        public bool  OM1OptimaAlive()
        {
            // The expected echo must be set before sending, because the receiver thread compares
            // each incoming header against it. If it were set afterwards, a fast reply would be
            // handled as an unsolicited message and the wait would time out.
            this.m_ExpectedEcho = TOptimaCmdId.ocnSendDeviceState;
            m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1,
                                          TOptimaCmdId.ocnGetDeviceState,
                                          (byte)this.m_PCState,
                                          (byte)(this.m_PCState >> 8),
                                          TReceiveMode.rmSync);
            return m_ComOKToNM;
        }


        /// <summary>
        /// The same probe sent to ocmSRMA200. Its ocnSendDeviceState reply comes from that sender,
        /// so SetDeviceState stores it in m_ESState.
        /// </summary>
        public bool OM1EmbroideryFrameAlive()
        {
            this.m_ExpectedEcho = TOptimaCmdId.ocnSendDeviceState;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                            TOptimaCmdId.ocnGetDeviceState,
                                            (byte)this.m_PCState,
                                            (byte)(this.m_PCState >> 8),
                                            TReceiveMode.rmSync);
            return m_ComOKToSRM;
        }

        /// <summary>
        /// Waits for ocnAckSRMtoOM1Mode, whose data bytes SetDeviceState logs and stores as the new
        /// m_ESState.
        /// </summary>
        public bool OM1SetSRMtoOM1Mode()
        {
            m_ExpectedEcho = TOptimaCmdId.ocnAckSRMtoOM1Mode;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnSetSRMtoOM1Mode,
                                       (byte)this.m_PCState,
                                       (byte)(this.m_PCState >> 8),
                                        TReceiveMode.rmSync);
            return m_ComOKToSRM;
        }

        /// <summary>
        /// Waits for ocnAckClrSRMtoOM1Mode, which also replaces m_ESState.
        /// </summary>
        public bool OM1ClrSRMtoOM1Mode()
        {
            m_ExpectedEcho = TOptimaCmdId.ocnAckClrSRMtoOM1Mode;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnClrSRMtoOM1Mode,
                                       (byte)this.m_PCState,
                                       (byte)(this.m_PCState >> 8),
                                        TReceiveMode.rmSync);
            return m_ComOKToSRM;
        }
        /// <summary>
        /// Waits for ocnAckStartSRM, which replaces m_ESState.
        /// </summary>
        public bool OM1StartSRM()
        {
            m_ExpectedEcho = TOptimaCmdId.ocnAckStartSRM;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnStartSRM,
                                       (byte)this.m_PCState,
                                       (byte)(this.m_PCState >> 8),
                                       TReceiveMode.rmSync);
            return m_ComOKToSRM;
        }
        /// <summary>
        /// Sends the stop up to three times, 100 ms apart, each time waiting for an
        /// ocnResetMainDrive echo, and logs if all three fail. It then refreshes the status, with
        /// one retry. When the NM transmit-off step inside OM1UpdateStatus succeeds, the frame
        /// probe that follows overwrites m_ComOKToSRM, so the returned value then reflects that
        /// probe rather than only the stop command.
        /// </summary>
        public bool OM1StopSRM()
        {
            // The echo is applied like an asynchronous reset. It forces a progress report and may
            // raise a thread-lost, SSU-pause or stop-after-8 exception from its status bits.
            this.m_ExpectedEcho = TOptimaCmdId.ocnResetMainDrive;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnStopSRM,
                                       (byte)this.m_PCState,
                                       (byte)(this.m_PCState >> 8),
                                       TReceiveMode.rmSync);
            if (!m_ComOKToSRM)
            {
                // recover to motor stop
                Thread.Sleep(100);
                this.m_ExpectedEcho = TOptimaCmdId.ocnResetMainDrive;
                m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                            TOptimaCmdId.ocnStopSRM,
                                            (byte)this.m_PCState,
                                            (byte)(this.m_PCState >> 8),
                                            TReceiveMode.rmSync);
                if (!m_ComOKToSRM)
                {
                    Thread.Sleep(100);
                    this.m_ExpectedEcho = TOptimaCmdId.ocnResetMainDrive;
                    m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                                TOptimaCmdId.ocnStopSRM,
                                                (byte)this.m_PCState,
                                                (byte)(this.m_PCState >> 8),
                                                TReceiveMode.rmSync);
                    if (!m_ComOKToSRM)
                    {
                        m_LogOutput.WriteError("failed to ocnResetMainDrive 3 mal", 3);
                    }
                }
            }
            // recover to new device state
            if (!this.OM1UpdateStatus())
            {
                // protect against throw execeptions
                Thread.Sleep(100);
                this.OM1UpdateStatus();
            }
            this.OM1IsTalking();

            return m_ComOKToSRM;
        }

        /// <summary>
        /// SendCommand waits up to 18 seconds for this command instead of the 2-second default. The
        /// ocnSendDeviceState reply refreshes m_ESState, including its calibration bits.
        /// </summary>
        public bool OM1SRMCalibrate()
        {
            this.m_ExpectedEcho = TOptimaCmdId.ocnSendDeviceState;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnSRMCalibrate,
                                       (byte)this.m_PCState,
                                       (byte)(this.m_PCState >> 8),
                                       TReceiveMode.rmSync);

            return m_ComOKToSRM;
        }

        /// <summary>
        /// Also waits up to 18 seconds. A successful check clears m_HoopChangePossible, so
        /// OM1PreconditionForHoopCheck then accepts a lowered foot until the foot rises, a
        /// mega-hoop section is seen, or a synchronous command fails.
        /// </summary>
        public bool OM1SRMVerifyHoop()
        {
            this.m_ExpectedEcho = TOptimaCmdId.ocnSendDeviceState;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnSRMVerifyHoop,
                                       (byte)this.m_PCState,
                                       (byte)(this.m_PCState >> 8),
                                       TReceiveMode.rmSync);
            if (m_ComOKToSRM)
            {
                //use for relocation thread
                m_HoopChangePossible = false;
            }
            return m_ComOKToSRM;
        }

        /// <summary>
        /// Only the low byte of colorIndex is sent, so 300 goes out as 44; the second data byte is
        /// zero.
        /// </summary>
        public bool OM1SetSRMColorIdx(UInt32 colorIndex)
        {
            this.m_ExpectedEcho = TOptimaCmdId.ocnAckSetSRMColor;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnSetSRMColor,
                                       (byte)colorIndex,
                                       (byte)0,
                                       TReceiveMode.rmSync);
            return m_ComOKToSRM;
        }
        /// <summary>
        /// Unlike the commands that carry state, the index goes out high byte first: 1000 is sent
        /// as 3, 232. Bits above the lowest 16 are dropped.
        /// </summary>
        public bool OM1SetSRMStitchIdx(UInt32 stitchIndex)
        {
            this.m_ExpectedEcho = TOptimaCmdId.ocnAckSetSRMStitchNb;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnSetSRMStitchNb,
                                       (byte)(stitchIndex >> 8),
                                       (byte)(stitchIndex),
                                       TReceiveMode.rmSync);
            return m_ComOKToSRM;
        }

        /// <summary>
        /// The ocnSendSRMColor reply stores its first data byte in m_ColorIndex through
        /// SetDeviceState.
        /// </summary>
        public bool OM1GetSRMColor()
        {
            this.m_ExpectedEcho = TOptimaCmdId.ocnSendSRMColor;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnGetSRMColor,
                                       (byte)this.m_PCState,
                                       (byte)(this.m_PCState >> 8),
                                       TReceiveMode.rmSync);
            return m_ComOKToSRM;
        }

        /// <summary>
        /// The ocnSendSRMStitch reply stores a 16-bit value, high byte first, in m_StitchIndex.
        /// </summary>
        public bool OM1GetSRMStitch()
        {
            this.m_ExpectedEcho = TOptimaCmdId.ocnSendSRMStitch;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnGetSRMStitch,
                                       (byte)this.m_PCState,
                                       (byte)(this.m_PCState >> 8),
                                       TReceiveMode.rmSync);
            return m_ComOKToSRM;

        }

        /// <summary>
        /// Each query gets one retry. colorIndex is written as soon as the color query succeeds, so
        /// a failed stitch query returns false with colorIndex already updated and stitchIndex
        /// unchanged. If the color query fails, both stay unchanged.
        /// </summary>
        public bool OM1GetSRMColorAndStitchIndex(ref UInt32 colorIndex, ref UInt32 stitchIndex)
        {
            bool retVal = OM1GetSRMColor();
            if (!retVal)
            {
                retVal = OM1GetSRMColor();
            }
            if (!retVal)
            {
                return retVal;
            }
            colorIndex = m_ColorIndex;

            retVal = OM1GetSRMStitch();
            if (!retVal)
            {
                retVal = OM1GetSRMStitch();
            }
            if (!retVal)
            {
                return retVal;
            }
            stitchIndex = m_StitchIndex;
            return m_ComOKToSRM;
        }
        //uses for motion in hoop-check
        public bool OM1MoveSRMHoopShort(sbyte xPos, sbyte yPos)
        {
            // Signed offsets go out as raw bytes, so -1 is sent as 0xFF. The call waits for
            // ocnPositionYReached, which completes and validates m_XYPosAbsolute. The default
            // 2-second timeout applies here, not the 7 seconds used for ocnMoveSRMHoopY.
            this.m_ExpectedEcho = TOptimaCmdId.ocnPositionYReached;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnMoveSRMHoop,
                                       (byte)xPos,
                                       (byte)yPos,
                                       TReceiveMode.rmSync);
            return m_ComOKToSRM;
        }

       //used for busy-check
        public bool OM1GetHoopPositionAbsolute(out Coordinate co)
        {
            // The ocnSendHoopPositionY reply completes the position pair. The out value goes
            // through XYPosAbsolute, including the free-arm offset, only when the pair is valid.
            // Otherwise the raw stored value is returned without the offset, which avoids the
            // getter's exception.
            this.m_ExpectedEcho = TOptimaCmdId.ocnSendHoopPositionY;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnGetHoopPosition,
                                       (byte)m_PCState,
                                       (byte)(m_PCState >> 8),
                                       TReceiveMode.rmSync);
            co = m_XYPosAbsoluteValid ? XYPosAbsolute : m_XYPosAbsolute;
            return m_ComOKToSRM;
        }
        public Coordinate OM1GetRelocationPosition(HoopRelocationType relocationType)
        {
            // Reads XYPosAbsolute, so it throws EmptyAccessException when no valid position is
            // held, and it includes the free-arm shift. A bobbin change keeps X and moves Y by
            // parkPositionYabsolute. Every other relocation type subtracts hoopChangePositionX and
            // hoopChangePositionY_Aurora.
            Int32 x, y;
            if (relocationType == HoopRelocationType.lowerThreadBobbinChange)
            {

                x = (this.XYPosAbsolute).X;
                y = (XYPosAbsolute).Y - parkPositionYabsolute;

            }
            else
            {
                
                x = (XYPosAbsolute).X - hoopChangePositionX;
                y = (XYPosAbsolute).Y - hoopChangePositionY_Aurora;
            }
            //must correct for freehand data received from OM1
            //uses the inherent correction in RelocationTask
            return new Coordinate(x, y);
        }
        public bool OM1MoveSRMHoop(Int16 xPos, Int16 yPos)
        {
            // X and Y are separate commands, each with the high byte first: -2 goes out as 0xFF,
            // 0xFE. Y is sent only if X was acknowledged with ocnAcqMoveSRMHoop, and its
            // ocnPositionYReached echo may take up to 7 seconds.
            this.m_ExpectedEcho = TOptimaCmdId.ocnAcqMoveSRMHoop;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnMoveSRMHoopX,
                                       (byte)(xPos >> 8),
                                       (byte)xPos,
                                       TReceiveMode.rmSync);
            if (m_ComOKToSRM)
            {
                this.m_ExpectedEcho = TOptimaCmdId.ocnPositionYReached;
                m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                           TOptimaCmdId.ocnMoveSRMHoopY,
                                           (byte)(yPos >> 8),
                                           (byte)yPos,
                                           TReceiveMode.rmSync);
            }
            return m_ComOKToSRM;
        }
        
        public bool OM1GaugeCenterOfHoop(sbyte xPos, sbyte yPos)
        {
            //sets relationship between Hoop Zero and World Zero - called i.e. after OM1MoveSrmHoop(0,0) - gauging point!
            m_LogOutput.WriteLogLine("SETZEN Korr-Wert: " + xPos.ToString() + " / " + yPos.ToString());
            // The ocnAckSetAbsolutPosition echo carries the new correction bytes. SetDeviceState
            // stores them as signed values in m_KorrValue before the second log line reads them.
            // If the command fails, the old value is logged.
            this.m_ExpectedEcho = TOptimaCmdId.ocnAckSetAbsolutPosition;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnSetAbsolutPosition,
                                       (byte)xPos,
                                       (byte)yPos,
                                       TReceiveMode.rmSync);
            m_LogOutput.WriteLogLine("Korrwert = " + m_KorrValue.X.ToString() + " / " + m_KorrValue.Y.ToString());

            return m_ComOKToSRM;
        }
        public bool OM1SetSRMKorrValues(sbyte xPos, sbyte yPos)
        {
            //sets relationship between Hoop Zero and World Zero
            this.m_ExpectedEcho = TOptimaCmdId.ocnAckSetSRMKorrValues;
            // SetDeviceState has no case for this acknowledgement, so m_KorrValue is not updated
            // here. OM1GetSRMKorrValues reads the correction back.
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnSetSRMKorrValues,
                                       (byte)xPos,
                                       (byte)yPos,
                                       TReceiveMode.rmSync);
            return m_ComOKToSRM;
        }
        public bool OM1GetSRMKorrValues(out Coordinate gaugeOffset)
        {
            //gets offset between Hoop Zero and World Zero
            this.m_ExpectedEcho = TOptimaCmdId.ocnSendSRMKorrValues;
            // gaugeOffset receives m_KorrValue even when the command fails. In that case it holds
            // the last stored correction, which is (0, 0) until one arrives.
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnGetSRMKorrValues,
                                       (byte)m_PCState,
                                       (byte)(m_PCState >> 8),
                                       TReceiveMode.rmSync);
            m_LogOutput.WriteLogLine("Korrwert = " + m_KorrValue.X.ToString() + " / " + m_KorrValue.Y.ToString());
            gaugeOffset = m_KorrValue;

            return m_ComOKToSRM;
        }
        public bool OM1ResetSRM()
        {
            this.m_ExpectedEcho = TOptimaCmdId.ocnAckResetSRM;
            // SetDeviceState has no case for ocnAckResetSRM, so only the success flag changes.
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                       TOptimaCmdId.ocnResetSRM,
                                       (byte)this.m_PCState,
                                       (byte)(this.m_PCState >> 8),
                                       TReceiveMode.rmSync);
            return m_ComOKToSRM;
        }
        public bool OM1ResetNM()
        {
            this.m_ExpectedEcho = TOptimaCmdId.ocnAckResetNM;
            // SetDeviceState has no case for ocnAckResetNM either, so only m_ComOKToNM changes.
            m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1,
                                       TOptimaCmdId.ocnResetNM,
                                       (byte)this.m_PCState,
                                       (byte)(this.m_PCState >> 8),
                                       TReceiveMode.rmSync);
            return m_ComOKToNM;
        }
        public bool OM1SendExpColorInfo(int nbOfColor)
        {
            // Asynchronous: SendCommand clears any pending echo and returns as soon as the header
            // is written, without waiting for a reply. Only the low byte of the count is sent.
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                        TOptimaCmdId.ocnSendExpColorInfo,
                                        (byte)nbOfColor,
                                        (byte)0,
                                        TReceiveMode.rmAsync);
            return m_ComOKToSRM;
        }

        public bool OM1SendDeviceState()
        {
            // Pushes the current PC state to the frame without waiting for a reply.
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                            TOptimaCmdId.ocnSendDeviceState,
                                            (byte)m_PCState,
                                            (byte)(m_PCState >> 8),
                                            TReceiveMode.rmAsync);
            return m_ComOKToSRM;
        }


        /// <summary>
        /// Sending the complete length of the sewing machine
        /// operating file expLenMessage
        /// </summary>
        /// <param name="nbOfStiches"> number of stitches contained in the operating file</param>
        /// <returns>true if command succeeded, </returns>
        public bool OM1SendExpLength(int nbOfStiches)
        {
            // Dividing by 256 gives the high byte: 1000 stitches go out as 3, 232. For a
            // non-negative count this matches a shift by 8; counts above 65535 lose their upper
            // bits.
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                        TOptimaCmdId.ocnSendExpLength,
                                        (byte)(nbOfStiches / 256),
                                        (byte)(nbOfStiches),
                                        TReceiveMode.rmAsync);
            return m_ComOKToSRM;
        }
        public bool OM1NMTransmitOff()
        {
            // The acknowledgement carries the NM status word, which SetDeviceState logs and
            // stores. OM1UpdateStatus relies on this to refresh m_NMState.
            this.m_ExpectedEcho = TOptimaCmdId.ocnAckNMTransmitOff;
            m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1,
                                            TOptimaCmdId.ocnNMTransmitOff,
                                            (byte)m_PCState,
                                            (byte)(m_PCState >> 8),
                                            TReceiveMode.rmSync);
            return m_ComOKToNM;
        }

        public bool OM1NMTransmitOn()
        {
            // The ocnAckNMTransmitOn acknowledgement also replaces m_NMState.
            this.m_ExpectedEcho = TOptimaCmdId.ocnAckNMTransmitOn;
            m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1,
                                            TOptimaCmdId.ocnNMTransmitOn,
                                            (byte)m_PCState,
                                            (byte)(m_PCState >> 8),
                                            TReceiveMode.rmSync);
            return m_ComOKToNM;
        }

        public bool OM1QrButtonPressed(TOptimaCmdId id, bool after8Stitches)
        {
            // only prepare it for DemoMode
            if (!m_DemoEngine.Demo)
            {
                return true;
            }
            // not by message, but directly
            if (after8Stitches)
            {
                m_ESState |= SRM_EXCEPTION_STOP_AFTER_8_STITCHES_MASK;
            }
            else
            {
                m_ESState &= ~SRM_EXCEPTION_STOP_AFTER_8_STITCHES_MASK;
            }
            m_DemoEngine.DemoESStatus = m_ESState;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                            id,
                                            (byte)m_PCState,
                                            (byte)(m_PCState >> 8),
                                            TReceiveMode.rmAsync);
            return m_ComOKToSRM;
        }

        public bool OM1SetNMtoOM1Mode()
        {
            // The ocnAckNMtoOM1Mode acknowledgement replaces m_NMState through LogNMStatusChange,
            // which may raise feed-dog, foot or start/stop events for bits that changed.
            this.m_ExpectedEcho = TOptimaCmdId.ocnAckNMtoOM1Mode;
            m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1,
                                        TOptimaCmdId.ocnSetNMtoOM1Mode,
                                        (byte)this.m_PCState,
                                        (byte)(this.m_PCState >> 8),
                                        TReceiveMode.rmSync);
            return m_ComOKToNM;
        }

        public bool OM1ClrNMtoOM1Mode()
        {
            // The clearing acknowledgement updates m_NMState in the same way.
            this.m_ExpectedEcho = TOptimaCmdId.ocnAckClrNMtoOM1Mode;
            m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1,
                                        TOptimaCmdId.ocnClrNMtoOM1Mode,
                                        (byte)this.m_PCState,
                                        (byte)(this.m_PCState >> 8),
                                        TReceiveMode.rmSync);
            return m_ComOKToNM;
        }

        public bool OM1LoadVersionNM()
        {
            // Both devices answer with ocnSendVersion. SetDeviceState tells them apart by SenderId
            // and writes VersionNM here.
            this.m_ExpectedEcho = TOptimaCmdId.ocnSendVersion;
            m_ComOKToNM = SendCommand(TOptimaM1ComMember.ocmOptimaM1,
                                        TOptimaCmdId.ocnGetVersion,
                                        (byte)this.m_PCState,
                                        (byte)(this.m_PCState >> 8),
                                        TReceiveMode.rmSync);
            return m_ComOKToNM;
        }
        public bool OM1LoadVersionSRM()
        {
            // The same request sent to ocmSRMA200. Its reply fills VersionEM.
            this.m_ExpectedEcho = TOptimaCmdId.ocnSendVersion;
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                        TOptimaCmdId.ocnGetVersion,
                                        (byte)this.m_PCState,
                                        (byte)(this.m_PCState >> 8),
                                        TReceiveMode.rmSync);
            return m_ComOKToSRM;
        }

        #endregion
		/***************************************************************************************
        * device state checking
        ***************************************************************************************/
        #region device state checking
        /// <summary>
        /// Status value
        /// </summary>
        public TCalibrationState OM1GetCalibrated()
        {
            // Any set bit of CALIBRATION_MASK in the frame status word counts as calibrated.
            // OM1GetHoopCode depends on this result.
            if ((m_ESState & CALIBRATION_MASK) != 0)
            {
                return TCalibrationState.pcCalibrated;
            }
            else
            {
                return TCalibrationState.pcUncal;
            }
        }

        /// <summary>
        /// All three conditions must hold: ConnectionStatus is FirmDownDone, and both stored link
        /// flags are true. Only stored flags are read; nothing is sent.
        /// </summary>
        public bool ComToEsOKEx()
        {
            if (m_ConnectionStatus != TConnectionStatus.FirmDownDone)
            {
                return false;
            }
            if (!m_ComOKToSRM)
            {
                return false;
            }
            if (!m_ComOKToNM)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Refreshes both status words. The transmit-off acknowledgement replaces m_NMState, and
        /// only if it succeeded does the frame probe replace m_ESState. The result comes from
        /// ComToEsOKEx, so it is false whenever either link flag is false or the connection status
        /// is not FirmDownDone.
        /// </summary>
        public bool OM1UpdateStatus()
        {
            if (OM1NMTransmitOff())
            {
                OM1EmbroideryFrameAlive();
            }
            if (!ComToEsOKEx())
            {
                return false;
            }
            return true;
        }
        
       
        /// <summary>
        /// first call back - caller must update first with OM1UpdateStatus
        /// </summary>
        /// <returns></returns>
        public bool OM1PreconditionForCalibration()
        {
            // The status is refreshed here before the checks. They run in order and stop at the
            // first failure, each raising one PC exception: foot status equal to zero, feed dog
            // up, then needle in the fabric.
            if (!OM1UpdateStatus())
            {
                return false;
            }
            if (OM1GetPresserFootStatus() == 0)//==mcFusUnten
            {
                CreatePcException(TPcExceptionType.exPressureFootInWrongPosition, (int)TPcExceptionParameter.props_2);
                return false;
            }
            if (OM1GetFeedDogStatus() == TTransporterState.tsUp) // 1: Klappe Oben- Transporter Freie Sicht Stoffklappe oben
            {
                CreatePcException(TPcExceptionType.exFeedDogUp, 0);
                return false;
            }
            if (OM1GetNeedlePosition() == TNeedlePosition.npImStoff)//Klappe Unten?
            {
                CreatePcException(TPcExceptionType.exNeedleDown, (int)TPcExceptionParameter.props_0);
                return false;
            } 
            return true;
        }
        /// <summary>
        /// called from generic part of calibration procedure, "official" hoop-check uses...
        /// </summary>
        /// <returns></returns>
        public bool OM1PreconditionForHoopCheck(bool forceHoopCheckWithLoweredPressureFoot, bool sendEvent)
        {       
            // The foot check is skipped when forceHoopCheckWithLoweredPressureFoot is true or
            // m_HoopChangePossible is false. Exceptions are raised only when sendEvent is true.
            // The feed-dog and needle checks apply in every case.
            if (!OM1UpdateStatus())
            {
                return false;
            }
            // any hoop will be attached - even a mini omt would be attached by a large hoop
            if (MegaHoop.GetMegaHoopSection(this.OM1GetHoopCode()) != 0)
            {
                m_HoopChangePossible = true;
            }
            if ((OM1GetPresserFootStatus() == 0 && m_HoopChangePossible) && !forceHoopCheckWithLoweredPressureFoot)
            {
                if (sendEvent)
                {
                    CreatePcException(TPcExceptionType.exPressureFootInWrongPosition, (int)TPcExceptionParameter.props_2);
                }
                return false;
            }
            if (OM1GetFeedDogStatus() == TTransporterState.tsUp)
            {
                if (sendEvent)
                {
                    CreatePcException(TPcExceptionType.exFeedDogUp, (int)TPcExceptionParameter.props_0);
                }
                return false;
            }
            if (OM1GetNeedlePosition() == TNeedlePosition.npImStoff)
            {
                if(sendEvent)
                {
                    CreatePcException(TPcExceptionType.exNeedleDown, (int)TPcExceptionParameter.props_0);
                }
                return false;
            }
            return true;
        }

        public bool OM1PreconditionForEmbroidering()
        {
            // Requires the foot down, the feed dog down and the needle free. The first failed
            // check raises its exception and returns false. The foot exception carries props_3,
            // where the calibration check uses props_2.
            if (OM1UpdateStatus() == false)
            {
                return false;
            }
            if (OM1GetPresserFootStatus() == TFootState.fsUp)
            {
                CreatePcException(TPcExceptionType.exPressureFootInWrongPosition, (int)TPcExceptionParameter.props_3);
                return false;
            }
            if (OM1GetFeedDogStatus() == TTransporterState.tsUp)
            {
                CreatePcException(TPcExceptionType.exFeedDogUp, (int)TPcExceptionParameter.props_0);
                return false;
            }
            if (OM1GetNeedlePosition() == TNeedlePosition.npImStoff)
            {
                CreatePcException(TPcExceptionType.exNeedleDown, (int)TPcExceptionParameter.props_0);
                return false;
            }
            return true;
        }

        // called in allone-dialog for movement calibration
        public TTransporterState OM1GetFeedDogStatus()
        {
            // Any bit of TRANSPORTER_MASK in the NM status word means the feed dog is up.
            if ((m_NMState & TRANSPORTER_MASK) != 0)
            {
                return TTransporterState.tsUp;
            }
            else
            {
                return TTransporterState.tsDown;
            }
        }
        public void OM1SetFeedDogStatus(TTransporterState status)
        {
            // Only demo mode changes the simulated status; on real hardware it comes from device
            // messages through SetDeviceState. The changed word is copied into the demo engine so
            // its later replies report it.
            if (!m_DemoEngine.Demo)
            {
                return;
            }
            // set bit 0 Klappe Up in NMState
            if (status == TTransporterState.tsUp)
            {
                m_NMState |= TRANSPORTER_MASK;
            }
            else
            {
                m_NMState &= ~TRANSPORTER_MASK;
            }
            m_DemoEngine.DemoNMStatus = m_NMState;
        }
        public TFootState OM1GetPresserFootStatus()
        {
            // Any bit of FOOT_MASK in the NM status word means the foot is up.
            if ((m_NMState & FOOT_MASK) != 0)
            {
                return TFootState.fsUp;
            }
            else
            {
                return TFootState.fsDown;
            }
        }
        public void OM1SetPresserFootStatus(TFootState state)
        {

            // Demo only. Unlike the feed-dog setter, this also queues exPressureFootUp or
            // exPressureFootDown directly, as LogNMStatusChange does for real status changes.
            if (!m_DemoEngine.Demo)
            {
                return;
            }
            // clr bit of Fuss Down in NMState
            if (state == TFootState.fsUp)
            {
                m_NMState |= FOOT_MASK;
                m_DemoEngine.DemoNMStatus = m_NMState;
                CreatePcException(TPcExceptionType.exPressureFootUp, (int)TPcExceptionParameter.props_0);
            }
            else
            {
                m_NMState &= ~FOOT_MASK;
                m_DemoEngine.DemoNMStatus = m_NMState;
                CreatePcException(TPcExceptionType.exPressureFootDown, (int)TPcExceptionParameter.props_0);
            }
        }
        public bool OM1UpperThreadIsBroken()
        {
            // In demo mode this reports a broken upper thread whatever the status word holds.
            // Otherwise it tests UPPERTHREAD_MASK in m_NMState.
            if (m_DemoEngine.Demo)
            {
                return true;
            }
            return ((m_NMState & UPPERTHREAD_MASK) != 0);
        }


        public TNeedlePosition OM1GetNeedlePosition()
        {
            // The needle state is read from the frame word m_ESState: any EFC_MASK bit means free,
            // no bit means in the fabric.
            if ((m_ESState & EFC_MASK) != 0)
            {
                return TNeedlePosition.npFrei;
            }
            else
            {
                return TNeedlePosition.npImStoff;
            }
        }

        public void OM1SetNeedlePosition(TNeedlePosition pos)
        {
            // Demo only. The new frame word is copied into the demo engine.
            if (!m_DemoEngine.Demo)
            {
                return;
            }
            // set bit 15 on free nedle
            if (pos == TNeedlePosition.npFrei)
            {
                m_ESState |= EFC_MASK;
            }
            else
            {
                m_ESState &= ~EFC_MASK;
            }
            m_DemoEngine.DemoESStatus = m_ESState;
        }

        public TFreiarmCode OM1GetFreeArmMode()
        {
            // Free-arm mode is a bit in m_ESState. XYPosAbsolute also uses it to apply its offset.
            if ((m_ESState & FREIARM_MASK) != 0)
            {
                return TFreiarmCode.mcFreiarm;
            }
            else
            {
                return TFreiarmCode.mcNormal;
            }
        }
        public bool OM1GetFreeArm()
        {
            if (OM1GetFreeArmMode() == TFreiarmCode.mcFreiarm)
            {
                return true;
            }
            return false;
        }
        public void OM1SetFreeArmMode(TFreiarmCode code)
        {
            // Demo only. Changing this bit also changes the offset XYPosAbsolute applies on its
            // next read.
            if (!m_DemoEngine.Demo)
                return;
            // set bit 7 on free arm
            if (code == TFreiarmCode.mcFreiarm)
            {
                m_ESState |= FREIARM_MASK;
            }
            else
            {
                m_ESState &= ~FREIARM_MASK;
            }
            m_DemoEngine.DemoESStatus = m_ESState;
        }

        public void OM1SetUpperThreadSupervision(TNoThreadSewing code)
        {
            // The PC state bits change in real and demo mode alike, and they reach the devices as
            // data bytes of later commands. ntsNo sets the disabled bit, which
            // OM1NoThreadSewingAllowed then reports as false.
            if (code == TNoThreadSewing.ntsNo)
            {
                m_PCState |= NO_THREAD_SEWING_DISABLED_MASK;
            }
            else
            {
                m_PCState &= ~NO_THREAD_SEWING_DISABLED_MASK;
            }
            m_DemoEngine.DemoPCStatus = m_PCState;
        }

        public bool OM1NoThreadSewingAllowed()
        {
            // The full mask must be set to count as disabled.
            if ((m_PCState & NO_THREAD_SEWING_DISABLED_MASK) == NO_THREAD_SEWING_DISABLED_MASK)
            {
                return false;
            }
            return true;
        }

        public void OM1Set8StitchStop(T8StitchStop code)
        {
            // ss8StitchStopDisabled sets the bit. OM18StitchStopEnabled reports true only while
            // the bit is clear.
            if (code == T8StitchStop.ss8StitchStopDisabled)
            {
                m_PCState |= STOP_AFTER_8_STITCHES_DISABLED_MASK;
            }
            else
            {
                m_PCState &= ~STOP_AFTER_8_STITCHES_DISABLED_MASK;
            }
            m_DemoEngine.DemoPCStatus = m_PCState;
        }
        public void OM1SetSingleColor(TSingleColor code)
        {
            // Sets or clears SINGLE_COLOR_MASK in the PC state and copies it to the demo engine.
            if (code == TSingleColor.scSingleColor)
            {
                m_PCState |= SINGLE_COLOR_MASK;
            }
            else
            {
                m_PCState &= ~SINGLE_COLOR_MASK;
            }
            m_DemoEngine.DemoPCStatus = m_PCState;
        }

        public bool OM18StitchStopEnabled()
        {
            if ((m_PCState & STOP_AFTER_8_STITCHES_DISABLED_MASK) == STOP_AFTER_8_STITCHES_DISABLED_MASK)
            {
                return false;
            }
            return true;
        }

        public void OM1StartStopPressed()
        {
            // Toggles START_STOP_MASK, so pressing twice restores the original state. Unlike the
            // other PC state setters, it does not copy the word to the demo engine.
            if ((m_PCState & START_STOP_MASK) == START_STOP_MASK)
            {
                m_PCState &= ~START_STOP_MASK;
            }
            else
            {
                m_PCState |= START_STOP_MASK;
            }
        }

        private bool SendPcStateToSrm()
        {
            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                            TOptimaCmdId.ocnSendDeviceState,
                                            (byte)this.m_PCState,
                                            (byte)(this.m_PCState >> 8),
                                            TReceiveMode.rmAsync);
            
            return m_ComOKToSRM;
        }

        /// <summary>
        /// The hoop bits are read only while calibrated; otherwise hcUndef is returned and
        /// recorded. A value outside the listed codes is logged and replaced by the last accepted
        /// code, and that code is written back into m_ESState so later reads agree.
        /// </summary>
        public THoopCode OM1GetHoopCode()
        {

            THoopCode code = THoopCode.hcUndef;
            if (this.OM1GetCalibrated() == TCalibrationState.pcCalibrated)
            {
                code = (THoopCode)(m_ESState & HOOP_MASK);

            }
            switch (code)
            {
                case THoopCode.hcNoHoop:
                case THoopCode.hcMiddleHoop:
                case THoopCode.hcMegaHoopLower:
                case THoopCode.hcMegaHoopMiddle:
                case THoopCode.hcMegaHoopUpper:
                case THoopCode.hcSmallHoop:
                case THoopCode.hcLargeHoop:
                case THoopCode.hcUndef:
                    // save for use of demo mode
                    m_HoopCode = code;
                    break;
                default:
                    m_LogOutput.WriteError("hoop code out of scope", (int)code);
                    // obtain the last known code!!
                    code = m_HoopCode;
                    // to be sure
                    m_ESState &= ~HOOP_MASK;
                    // save for use of demo mode
                    m_ESState |= (UInt32)m_HoopCode;
                    break;
            }
            return code;
        }

        public void OM1SetHoopCode(THoopCode code)
        {
            if (!m_DemoEngine.Demo)
                return;
            // Demo only. The old hoop bits are cleared first. The code is OR-ed in as it is, so it
            // must fit inside HOOP_MASK.
            m_ESState &= ~HOOP_MASK;
            m_ESState |= (UInt32)code;
            m_DemoEngine.DemoESStatus = m_ESState;
        }

        #endregion

        /***************************************************************************************
        * receiver
        ***************************************************************************************/
        #region receiver

        private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Returns early when the port has already been closed.
            if (!serialPort1.IsOpen)
            {
                return;
            }
            try
            {
                //throws exception
                int len = serialPort1.BytesToRead;
                // Only logs a backlog of 12000 bytes or more against the 16000-byte read buffer;
                // nothing is dropped here.
                if (len >= 12000)
                {
                    m_ReceiverBuffer.LogInput.WriteError(" = unprocessed", len);
                }
                // store the number of unprocessed bytes for resetting an error
                int actualBufferLen = len + m_ReceiverBuffer.UnprocessedLen;
                // Loops while the new bytes on the port and the bytes the receiver buffer still
                // holds add up to at least one header, so a partial header waits for the next
                // event. With a six-byte header, e.g. 4 new bytes plus 3 held bytes make 7, and
                // the loop runs.
                while (actualBufferLen >= Marshal.SizeOf(typeof(OptimaCmdHeader)))
                {
                    byte[] rxBuffer = new byte[len];
                    // Reads as many bytes as BytesToRead reported. Read may return fewer, and only
                    // the celem bytes actually read are parsed.
                    int celem = serialPort1.Read(rxBuffer, 0, rxBuffer.Length);
                    
                    for (int i = 0; i < celem; i++)
                    {
                        // read the serial buffer
                        byte b = rxBuffer[i];
                        // parse the byte
                        if (m_ReceiverBuffer.PutByte(b) == ReceiverBuffer.TBufferStatus.bsFull)
                        {
                            break;
                        }
                    }
                    // evaluate structure and dispatch commands to appropriate methods
                    ReceiverBuffer.TBufferStatus bufferStatus = ReceiverBuffer.TBufferStatus.bsFull;
                    // Starting from bsFull forces at least one evaluation. The loop then handles
                    // every complete frame and every run of garbage until the buffer reports
                    // clear.
                    while (bufferStatus != ReceiverBuffer.TBufferStatus.bsClear)
                    {
                        bufferStatus = m_ReceiverBuffer.EvaluateBufferStatus();
                        switch (bufferStatus)
                        {
                            case ReceiverBuffer.TBufferStatus.bsClear:
                                break;
                            case ReceiverBuffer.TBufferStatus.bsGarbage:
                                // Drops bytes the framing logic could not match, so the next
                                // evaluation can start at a fresh header.
                                m_ReceiverBuffer.ReleaseGarbage();
                                break;
                            case ReceiverBuffer.TBufferStatus.bsSixPackReady:
                                OptimaCmdHeader hdr = m_ReceiverBuffer.GetSixPack();
                                bool handled = false;
                                // A header not addressed to 42, the id SendCommand uses as its own
                                // SenderId, is kept only for the device-state and main-drive
                                // commands listed below. For any other command the break leaves
                                // this case without dispatching, and the frame is discarded.
                                if (hdr.ReceiverId != 42)
                                {
                                    switch ((TOptimaCmdId)hdr.CmdId)
                                    {
                                        case TOptimaCmdId.ocnGetDeviceState:
                                        case TOptimaCmdId.ocnSendDeviceState:
                                        case TOptimaCmdId.ocnStartMainDrive:
                                        case TOptimaCmdId.ocnResetMainDrive:
                                        case TOptimaCmdId.ocnSetMainDriveBrake:
                                        case TOptimaCmdId.ocnReleaseMainDriveBrake:
                                            handled = true;
                                            break;
                                        default:
                                            break;
                                    }
                                    if (!handled)
                                    {
                                        break;
                                    }
                                }
                                // Matching echo: the header is stored in m_Echo and the waiting
                                // sender is woken. The sender, not this thread, applies it with
                                // SetDeviceState. m_ExpectedEcho is cleared first, so a repeated
                                // echo is not taken twice. Headers addressed to ocmSRMA200 never
                                // count as echoes.
                                if ((int)m_ExpectedEcho == hdr.CmdId && hdr.ReceiverId != (byte)TOptimaM1ComMember.ocmSRMA200)
                                {
                                    // this is the expected command echo for a send command 
                                    //and can be handled by the receipt of a command
                                    m_ExpectedEcho = 0;
                                    m_Echo = hdr;
                                    m_SemaphoreSignaled = true;
                                    m_Semaphore.Set();
                                }
                                else if ((int)m_ExpectedEcho == 0)
                                {
                                    // normal asynchronous events
                                    this.SetDeviceState(ref hdr);
                                    // With no synchronous command pending, the header has already
                                    // updated the status. If it is addressed to 42 it is also
                                    // queued and OM1Command fires, except for ocnExpLengthRequest,
                                    // which is not queued.
                                    if (hdr.ReceiverId == 42)
                                    {
                                        switch (hdr.CmdId)
                                        {
                                            case (byte)TOptimaCmdId.ocnExpLengthRequest:
                                                break;
                                            default:
                                                lock (this)
                                                {
                                                    m_ReceiverCollection.Add(hdr);
                                                }
                                                EventArgs emptyEventArgs = new EventArgs();
                                                OnOM1Command(emptyEventArgs);
                                                break;
                                        }
                                    }
                                }
                                else
                                {
                                    // received a "asynchron" event while waiting for a "synchron" commadand response
                                    switch (hdr.CmdId)
                                    {
                                        // While a different echo is awaited, only these four
                                        // main-drive messages are applied. Every other header,
                                        // including events addressed to 42, is discarded rather
                                        // than queued.
                                        case (byte)TOptimaCmdId.ocnSetMainDriveBrake:
                                            this.SetDeviceState(ref hdr);
                                            break;
                                        case (byte)TOptimaCmdId.ocnStartMainDrive:
                                            this.SetDeviceState(ref hdr);
                                            break;
                                        case (byte)TOptimaCmdId.ocnReleaseMainDriveBrake:
                                            this.SetDeviceState(ref hdr);
                                            break;
                                        case (byte)TOptimaCmdId.ocnResetMainDrive:
                                            this.SetDeviceState(ref hdr);
                                            break;
                                        default:
                                            break;
                                    }
                                }
                                break;
                            default:
                                // Any status other than the three handled ones is turned into
                                // bsUndef, which is not clear, so the loop evaluates again.
                                bufferStatus = ReceiverBuffer.TBufferStatus.bsUndef;
                                break;
                        }
                        // Yields between evaluations so other threads, such as a sender woken from
                        // m_Semaphore, can run.
                        Thread.Sleep(0);
                    }
                    // Reads the count again so bytes that arrived during parsing are handled in
                    // this same event.
                    len = serialPort1.BytesToRead;

                    actualBufferLen = len + m_ReceiverBuffer.UnprocessedLen;
                }
                if ((actualBufferLen > 0) && (OM1GetCommState() == false))
                {
                    // error has occurred leave
                    m_LogOutput.WriteError("OM1CloseAndSetHandsOffFlag start from serialPort1_DataAvailable", 0);
                    OM1CloseAndSetHandsOffFlag();
                    CreatePcException(TPcExceptionType.exComFailed, (int)TPcExceptionParameter.props_0);
                }
            }
            catch (Exception)
            {
                // Any exception from the port or the parser is reported as exComFailed instead of
                // escaping the worker thread.
                CreatePcException(TPcExceptionType.exComFailed, (int)TPcExceptionParameter.props_0);
            }
        }

        

        public bool OM1IsTalking()
        {
            // Forwards the receiver buffer's own flag; nothing is sent.
            return (m_ReceiverBuffer.EmSmIsTalking);
        }

        internal static byte CalcChecksum(OptimaCmdHeader hdr)
        {
            // XOR of the five bytes other than the checksum itself. For ReceiverId 1, CmdId 2,
            // SenderId 0x2a and zero data bytes, 1^2 is 3 and 3^0x2a gives 0x29.
            return (byte)(hdr.ReceiverId ^ hdr.CmdId ^ hdr.SenderId ^ hdr.DataByte1 ^ hdr.DataByte2);
        }

        private void SetDeviceState(ref OptimaCmdHeader hdr)
        {
            // Status words arrive low byte first, with DataByte1 as the low byte. Positions and
            // stitch numbers below arrive high byte first. Data bytes 0x0f, 0x80 give rd = 0x800f.
            UInt64 rd = (UInt64)(hdr.DataByte2 * 256 + hdr.DataByte1);
            TOptimaCmdId cmd = (TOptimaCmdId)hdr.CmdId;
            switch (cmd)
            {
                case TOptimaCmdId.ocnAckNMTransmitOff:
                case TOptimaCmdId.ocnAckNMTransmitOn:
                case TOptimaCmdId.ocnAckNMtoOM1Mode:
                case TOptimaCmdId.ocnAckClrNMtoOM1Mode:
                case TOptimaCmdId.ocnNMException:
                    // LogNMStatusChange compares against the old m_NMState, so it runs before the
                    // word is replaced. It stores the word itself as well.
                    LogNMStatusChange(rd);
                    m_NMState = rd;
                    break;
                case TOptimaCmdId.ocnSendDeviceState:
                    // The same command id carries either device's status, so SenderId picks which
                    // word is replaced. Other senders are ignored.
                    if (hdr.SenderId == (byte)TOptimaM1ComMember.ocmOptimaM1)
                    {
                        LogNMStatusChange(rd);
                        m_NMState = rd;
                    }
                    else if (hdr.SenderId == (byte)TOptimaM1ComMember.ocmSRMA200)
                    {
                        LogSRMStatusChange(rd);
                        m_ESState = rd;
                    }
                    break;
                case TOptimaCmdId.ocnGetDeviceState:
                    if (hdr.SenderId == (byte)TOptimaM1ComMember.ocmSRMA200)
                    {
                        // A frame status request with the moving bit set, arriving after a reset
                        // flagged a section change, raises exSSSectionChange once and clears the
                        // static flag.
                        if (HoopSectionChangeException.ResetMainDriveForHoopSectionChange
                            && ((rd & MOVING_MASK) != 0))
                        {
                            this.CreatePcException(TPcExceptionType.exSSSectionChange, 0);
                            HoopSectionChangeException.ResetMainDriveForHoopSectionChange = false;
                        }
                        LogSRMStatusChange(rd);
                        m_ESState = rd;
                    }
                    break;
                case TOptimaCmdId.ocnSendVersion:
                    if (hdr.SenderId == (byte)TOptimaM1ComMember.ocmOptimaM1)
                    {
                        // Builds "V major.minor" with at least two minor digits: bytes 2 and 5
                        // give "V 2.05", bytes 2 and 12 give "V 2.12".
                        m_VersionNM = "V " + hdr.DataByte1.ToString() + ".";
                        if (hdr.DataByte2 < 10)
                        {
                            m_VersionNM = m_VersionNM + "0" + hdr.DataByte2.ToString();
                        }
                        else
                        {
                            m_VersionNM = m_VersionNM + hdr.DataByte2.ToString();
                        }
                    }
                    else if (hdr.SenderId == (byte)TOptimaM1ComMember.ocmSRMA200)
                    {
                        m_VersionEM = "V " + hdr.DataByte1.ToString() + ".";
                        if (hdr.DataByte2 < 10)
                        {
                            m_VersionEM = m_VersionEM + "0" + hdr.DataByte2.ToString();
                        }
                        else
                        {
                            m_VersionEM = m_VersionEM + hdr.DataByte2.ToString();
                        }
                    }
                    break;
                case TOptimaCmdId.ocnSendSRMKorrValues:
                case TOptimaCmdId.ocnAckSetAbsolutPosition:
                    // Correction bytes are read as signed, so 0xFE becomes -2.
                    m_KorrValue = new Coordinate( (SByte)hdr.DataByte1, (SByte)hdr.DataByte2);
                    break;

                case TOptimaCmdId.ocnPositionXReached:
                case TOptimaCmdId.ocnSendHoopPositionX:
                    // The value arrives high byte first with an offset of 10000, and is then
                    // halved. Raw 10400 gives (400+1)/2 = 200. Raw 9600 gives (-400+1)/2 = -199,
                    // because integer division truncates toward zero. Raw values above 32767 turn
                    // negative in the Int16 cast before the offset is applied.
                    Int16 positionX = (Int16)(hdr.DataByte1 * 256 + hdr.DataByte2);
                    // der Wert muss kompensiert werden 
                    positionX = (Int16)(((positionX - 10000) + 1) / 2);

                    // An X message starts a new pair: validity is cleared and Y is set to zero
                    // until the matching Y message arrives.
                    m_XYPosAbsoluteValid = false;
                    m_XYPosAbsolute = new Coordinate(positionX, 0);
                    break;
                case TOptimaCmdId.ocnPositionYReached:
                case TOptimaCmdId.ocnSendHoopPositionY:
                    Int16 positionY = (Int16)(hdr.DataByte1 * 256 + hdr.DataByte2);
                    // der Wert muss kompensiert werden 
                    positionY = (Int16)(((positionY - 10000) + 1) / 2);

                    // Y completes the pair and keeps the stored X; only from here on can
                    // XYPosAbsolute be read without throwing.
                    m_XYPosAbsolute = new Coordinate(m_XYPosAbsolute.X, positionY);
                    m_XYPosAbsoluteValid = true;
                    break;

                case TOptimaCmdId.ocnSendSRMColor:
                    // Only the first data byte is used for the color index.
                    m_ColorIndex = hdr.DataByte1;
                    break;
                case TOptimaCmdId.ocnSendSRMStitch:
                    // Stitch number, high byte first: bytes 3, 232 give 1000.
                    m_StitchIndex = (UInt32)(hdr.DataByte1 * 256 + hdr.DataByte2);
                    break;

                case TOptimaCmdId.ocnAckSRMtoOM1Mode:
                case TOptimaCmdId.ocnAckClrSRMtoOM1Mode:
                case TOptimaCmdId.ocnAckStartSRM:
                case TOptimaCmdId.ocnAckStopSRM:
                case TOptimaCmdId.ocnEmbroideryFinished:
                case TOptimaCmdId.ocnSRMException:
                case TOptimaCmdId.ocnAcqMoveSRMHoop:
                case TOptimaCmdId.ocnStopNM:
                    // These acknowledgements and events carry the frame status word, which
                    // replaces m_ESState after its changes are logged.
                    LogSRMStatusChange(rd);
                    m_ESState = rd;
                    break;

                case TOptimaCmdId.ocnStartMainDrive:
                case TOptimaCmdId.ocnReleaseMainDriveBrake:
                    // Motion resumed: raises exSSContinue and ends the hoop-moving stop before the
                    // status word is stored.
                    this.CreatePcException(TPcExceptionType.exSSContinue, 0);
                    m_EmbroideryStopForHoopMoving = false;
                    LogSRMStatusChange(rd);
                    m_ESState = rd;
                    break;
                case TOptimaCmdId.ocnSetMainDriveBrake:
                    // Brake: marks a stop for hoop moving, forces the next progress report and
                    // raises exSSPauseAutoContinue.
                    forceProgress = true;
                    m_EmbroideryStopForHoopMoving = true;
                    CreatePcException(TPcExceptionType.exSSPauseAutoContinue, 0);
                    LogSRMStatusChange(rd);
                    m_ESState = rd;
                    break;
                case TOptimaCmdId.ocnResetMainDrive:
                    // stop from SSU - pause
                    forceProgress = true;
                    LogSRMStatusChange(rd);
                    m_ESState = rd;
                    // Stop reasons are checked in priority order, and only the first one set acts:
                    // missing thread, section change, SSU, then stop after 8 stitches. A section
                    // change raises nothing yet; it arms the flag that the next frame
                    // ocnGetDeviceState with the moving bit consumes.
                    if ((rd & SRM_EXCEPTION_STOP_ABOUT_MISSING_THREAD_MASK) != 0)
                    {
                        this.CreatePcException(TPcExceptionType.exUpperthreadLost, 0);
                    }
                    else if ((rd & SRM_EXCEPTION_STOP_ABOUT_SECTION_CHANGE) != 0)
                    {
                        HoopSectionChangeException.ResetMainDriveForHoopSectionChange = true;
                    }
                    else if ((rd & SRM_EXCEPTION_STOP_ABOUT_SSU_MASK) != 0)
                    {
                        this.CreatePcException(TPcExceptionType.exSSPause, 0);
                    }
                    else if ((rd & SRM_EXCEPTION_STOP_AFTER_8_STITCHES_MASK) != 0)
                    {
                        this.CreatePcException(TPcExceptionType.exStopAfter8Stitches, 0);
                    }
                    else
                    {
                        m_ESState = rd;
                    }

                    break;
                default:
                    // ignore not handled
                    break;
            }
        }

        /// <summary>
        /// logging new state for trace
        /// </summary>
        /// <param name="newStatus"></param>
        private void LogNMStatusChange(UInt64 newStatus)
        {
            // XOR with the old word yields the bits that changed, so each event fires only on a
            // transition: old 0x0002 and new 0x0003 differ only in 0x0001. The new word is stored
            // at once, so the caller's later assignment changes nothing.
            UInt64 changes = m_NMState ^ newStatus;
            m_NMState = newStatus;
            if ((changes & TRANSPORTER_MASK) != 0)
            {
                if ((newStatus & TRANSPORTER_MASK) != 0)
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Transporter Up");
                    // Queues exFeedDogUp, and the branch below queues exFeedDogDown, so consumers
                    // learn of every feed-dog transition in either direction.
                    CreatePcException(TPcExceptionType.exFeedDogUp, (int)TPcExceptionParameter.props_0);

                }
                else
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Transporter Down");
                    CreatePcException(TPcExceptionType.exFeedDogDown, (int)TPcExceptionParameter.props_0);
                }
            }
            if ((changes & FOOT_MASK) != 0)
            {
                if ((newStatus & FOOT_MASK) != 0)
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Foot Up");
                    CreatePcException(TPcExceptionType.exPressureFootUp, (int)TPcExceptionParameter.props_0);
                    //enable "official" hoop check without foot lowering
                    m_HoopChangePossible = true;

                }
                else
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Foot Down");
                    CreatePcException(TPcExceptionType.exPressureFootDown, (int)TPcExceptionParameter.props_0);
                }
            }  
            if ((changes & MOTOR_MASK) != 0)
            {
                if ((newStatus & MOTOR_MASK) != 0)
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Motor Failed");
                }
                else
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Motor OK");
                }
            }
            if ((changes & SSU_MASK) != 0)
            {
                // start stop taste pressed
                if ((newStatus & SSU_MASK) != 0)
                {
                    // Only the press raises exSSButtonPressed; a release is only logged.
                    CreatePcException(TPcExceptionType.exSSButtonPressed, 0);
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Start / Stop pressed");
                }
                else
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Start / Stop released");
                }
            }
            if ((changes & EMBROIDERY_RUNNING_MASK) != 0)
            {
                if ((newStatus & EMBROIDERY_RUNNING_MASK) != 0)
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Embroidery Running");
                }
                else
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Embroidery Stopped");
                }
            }
            if ((changes & UPPERTHREAD_MASK) != 0)
            {
                if ((newStatus & UPPERTHREAD_MASK) != 0)
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Thread Missing");
                }
                else
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Thread OK");
                }
            }
            if ((changes & NM_EXCEPTION_MASK) != 0)
            {
                // state change
                UInt64 excp = (newStatus & NM_EXCEPTION_MASK) / NM_EXCEPTION_DIV;
                m_ReceiverBuffer.LogInput.WriteLogLine("Status NM: Exception " + excp.ToString());
            }
        }
        private void LogSRMStatusChange(UInt64 newStatus)
        {
            // Unlike the NM variant, this only compares. The caller stores the word afterwards, so
            // m_ESState must still hold the old value here.
            UInt64 changes = m_ESState ^ newStatus;
            if ((changes & HOOP_MASK) != 0)
            {
                m_ReceiverBuffer.LogInput.WriteLogLine("Status change SRM: Hoop= " + ((THoopCode)(newStatus & HOOP_MASK)).ToString());
            }

            if ((changes & XSENSOR_MASK) != 0)
            {
                if ((newStatus & XSENSOR_MASK) != 0)
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status change SRM: XSensor Failed");
                }
                else
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status change SRM: XSensor OK");
                }
            }
            if ((changes & YSENSOR_MASK) != 0)
            {
                if ((newStatus & YSENSOR_MASK) != 0)
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Y-Sensor Failed");
                }
                else
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Y-Sensor OK");
                }
            }
            if ((changes & MOVING_MASK) != 0)
            {
                if ((newStatus & MOVING_MASK) != 0)
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Move Finished");
                }
                else
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Move");
                }
            }
            if ((changes & FREIARM_MASK) != 0)
            {
                if ((newStatus & FREIARM_MASK) != 0)
                {
                    // A free-arm change is reported in both directions; the parameter props_1 or
                    // props_0 tells which way it went.
                    CreatePcException(TPcExceptionType.exFreeArmFlagChanged, (int)TPcExceptionParameter.props_1);
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Freihand");
                }
                else
                {
                    CreatePcException(TPcExceptionType.exFreeArmFlagChanged, (int)TPcExceptionParameter.props_0);
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Normal");
                }
            }
            if ((changes & CALIBRATION_MASK) != 0)
            {
                if ((newStatus & CALIBRATION_MASK) == CALIBRATION_MASK)
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Calibrated");
                }
                else
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Uncal");
                }
            }
            if ((changes & EFC_MASK) != 0)
            {
                if ((newStatus & EFC_MASK) != 0)
                {
                    // A needle change queues exNeedleUp or exNeedleDown, which the precondition
                    // checks do not depend on, since they read the status bit directly.
                    CreatePcException(TPcExceptionType.exNeedleUp, (int)TPcExceptionParameter.props_0);
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Nadel Frei");
                }
                else
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM: Nadel im Stoff");
                    CreatePcException(TPcExceptionType.exNeedleDown, (int)TPcExceptionParameter.props_0);
                }
            }
            // die Bits an 10,11,12 bei Änderung ignorieren, da sie einen "Impulscharakter haben"
            if ((newStatus & SRM_EXCEPTION_STOP_ABOUT_SECTION_CHANGE) != 0)
            {
                m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM Exception: Mega Hoop Section Change");
            }
            if ((newStatus & SRM_EXCEPTION_STOP_ABOUT_SSU_MASK) != 0)
            {
                m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM Exception: SSU Stop");
            }
            if ((newStatus & SRM_EXCEPTION_STOP_ABOUT_MISSING_THREAD_MASK) != 0)
            {
                m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM Exception: Stop wegen fehlendem Oberfaden");

            }
            if ((newStatus & SRM_EXCEPTION_STOP_AFTER_8_STITCHES_MASK) != 0)
            {
                m_ReceiverBuffer.LogInput.WriteLogLine("Status SRM Exception: Stop nach 8 Stichen");
            }
            // The SSU-button bit is logged only on change, unlike the four stop bits above, which
            // are logged whenever they are set.
            if ((changes & SRM_EXCEPTION_SSU_BUTTON_ACTIV_MASK) != 0)
            {
                if ((newStatus & SRM_EXCEPTION_SSU_BUTTON_ACTIV_MASK) != 0)
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("SSU Button sollte blinken");
                }
                else
                {
                    m_ReceiverBuffer.LogInput.WriteLogLine("SSU Button passiv");
                }
            }
        }

        #endregion
        /// <summary>
        /// rmSync waits for the echo named in m_ExpectedEcho; rmAsync writes and returns.
        /// </summary>
        public enum TReceiveMode
        {
            rmSync,
            rmAsync
        } ;
        #region send
        /// <summary>
        /// Builds and writes one header. In demo mode it hands the header to DemoSend and reports
        /// success. In asynchronous mode it clears any pending echo, writes, and returns whether
        /// the whole header went out. In synchronous mode it holds m_SyncCommandLock, resets the
        /// signal, writes, and waits 2 s by default, 7 s for ocnMoveSRMHoopY and 18 s for
        /// calibration or hoop verification. When the echo signals in time, it applies the reply
        /// through SetDeviceState and returns true.
        /// </summary>
        private bool SendCommand (TOptimaM1ComMember receiver, TOptimaCmdId cmd, byte byte1, byte byte2, TReceiveMode mode )
        {
            if (mode == TReceiveMode.rmAsync)
            {
                // reset echo to expect, because it may lasted too long until echo tooks place
                this.m_ExpectedEcho = 0;
            }
            OptimaCmdHeader hdr;
            hdr.ReceiverId = (byte)receiver;
            hdr.CmdId = (byte)cmd;
            hdr.DataByte1 = byte1;
            hdr.DataByte2 = byte2;
            // 0x2a is the id the receiver looks for, as ReceiverId 42, on messages meant for this
            // side. ocnStartMainDrive is sent with ocmOptimaM1 as its sender instead.
            hdr.SenderId = 0x2a;
            if (cmd == TOptimaCmdId.ocnStartMainDrive)
            {
                // tilt embroidering
                hdr.SenderId = (byte)TOptimaM1ComMember.ocmOptimaM1;
            }
            // A local struct must be fully assigned before it is passed by value to CalcChecksum,
            // so the checksum field is zeroed first; its value does not enter the XOR.
            hdr.CmdChecksum = 0;
            hdr.CmdChecksum = CalcChecksum(hdr);
            // DemoSend reads m_ReceiveMode later to decide whether a demo reply is the awaited
            // echo.
            m_ReceiveMode = mode;
            m_SendCounter += Marshal.SizeOf(typeof(OptimaCmdHeader));

            // bulk transfer sent buffer
            int sendResult = 0;
            if (m_DemoEngine.Demo == true)
            {
                // Demo replies are processed inside DemoSend before it returns, so no wait is
                // needed and true is always returned.
                this.DemoSend(hdr);
                return true;
            }
            if (!serialPort1.IsOpen)
            {
                return false;
            }

            byte[] buffer = new byte[Marshal.SizeOf(typeof(OptimaCmdHeader))];
            buffer[0] = hdr.ReceiverId;
            buffer[1] = hdr.CmdId;
            buffer[2] = hdr.SenderId;
            buffer[3] = hdr.DataByte1;
            buffer[4] = hdr.DataByte2;
            buffer[5] = hdr.CmdChecksum;
            if (m_ReceiveMode == TReceiveMode.rmSync)
            {
				lock (m_SyncCommandLock)
				{
                
                // Reset inside the lock and before sending, so a signal left from an earlier
                // command or from Dispose cannot satisfy this wait.
                m_SemaphoreSignaled = false;
                m_Semaphore.Reset();


                uint zeitPuffer = 0;
                
                zeitMessung = GetTickCount();
                // deliver okay only on final return
                sendResult = SendBufferSave(buffer, Marshal.SizeOf(typeof(OptimaCmdHeader)));

                m_LogOutput.WriteHeader(ref hdr, sendResult, "bytes sent sync");
                int timeout = 2000;
                if (cmd == TOptimaCmdId.ocnMoveSRMHoopY)
                {
                    timeout = 7000;
                }
                if (cmd == TOptimaCmdId.ocnSRMCalibrate || cmd == TOptimaCmdId.ocnSRMVerifyHoop)
                {
                    timeout = 18000;
                }
                if (sendResult == Marshal.SizeOf(typeof(OptimaCmdHeader)))
                {
                    TimeSpan ts = new TimeSpan(0, 0, 0, 0, timeout);
                    // Wait untill processing in serial receiver ready
                    if (m_Semaphore.WaitOne(ts, false))
                    {
                        // WaitOne also returns when Dispose sets the event. Only the flag written
                        // by the receiver marks a real echo.
                        if (m_SemaphoreSignaled == true)
                        {
                            this.SetDeviceState(ref m_Echo);
                            zeitPuffer = GetTickCount() - zeitMessung;
                            zeitMessung = GetTickCount();
                            m_LogOutput.WriteLog("Sync receive " +
                                                    m_Echo.CmdId.ToString() + " " +
                                                    zeitPuffer.ToString() +
                                                    "msec");
                            return true;
                        }
                        else
                        {
                            m_LogOutput.WriteError("m_SemaphoreSignaled not set", 0);
                        }
                    }
                }
                else if (sendResult > 0)
                {
                    m_LogOutput.WriteError("partly sent!", sendResult);
                }
                // Reached on a timeout, a partial write or a missing flag. The elapsed time is
                // logged together with the echo that was still expected.
                zeitPuffer = GetTickCount() - zeitMessung;
                m_LogOutput.WriteError("Sync command failed " +
                                        this.m_ExpectedEcho.ToString() + " " +
                                        zeitPuffer.ToString() +
                                        "msec",
                                        (int)cmd);

                if (OM1GetCommState() == false)
                {
                    // error has occurred, leave
                    this.OM1CloseAndSetHandsOffFlag();
                    CreatePcException(TPcExceptionType.exComFailed, (int)TPcExceptionParameter.props_0);
                    // enable supervision of hoop changeable
                    m_HoopChangePossible = true;
                }
				}
            }
            else
            {
                // Asynchronous sends neither lock nor wait; success only means the whole header
                // was written.
                sendResult = SendBufferSave(buffer, Marshal.SizeOf(typeof(OptimaCmdHeader)));
                if (sendResult == Marshal.SizeOf(typeof(OptimaCmdHeader)))
                {
                    m_LogOutput.WriteHeader(ref hdr, sendResult, "bytes sent ASYNC");
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Writes min(LEN, buffer.Length) bytes from the start of buffer: with four-byte elements,
        /// a 50-element tail in the 400-byte fragment buffer sends only its first 200 bytes.
        /// SerialPort.Write either writes everything or throws, so a normal pass runs once and
        /// returns the full count. A write exception raises exComFailed and returns 0. A 10 ms
        /// pause follows each successful write.
        /// </summary>
        private int SendBufferSave(byte[] buffer, int LEN)
        {
            // Test for send buffer overflow is not necisssary because the send buffer is known

            int len = buffer.Length;
            if (LEN < len)
            {
                len = LEN;
            }

            // store the number of empty bytes for resetting an error
            int bytesLeft = len;

            int writeOffset = 0;
            int celemLocal=0;
            int sendAttempts = 0;
            while (bytesLeft > 0)
            {
                sendAttempts++;
                try
                {
                    serialPort1.Write(buffer, writeOffset, bytesLeft);
                    celemLocal = bytesLeft;
                }
                catch (Exception)
                {
                    this.CreatePcException(TPcExceptionType.exComFailed, (int)TPcExceptionParameter.props_0);
                    celemLocal = 0;
                }
                if (celemLocal == 0)
                {
                    if (OM1GetCommState() == false)
                    {
                        m_LogOutput.WriteError("Failed to send buffer", celemLocal);
                        this.OM1CloseAndSetHandsOffFlag();
                        return celemLocal;
                    }
                    else
                    {
                        m_LogOutput.WriteError("No Bytes sent BUT NO ERROR detected", celemLocal);
                    }
                    break;
                }
                if (sendAttempts > 1)
                {
                    m_LogOutput.WriteError("mehrfach senden nötig", 0);
                }
                Thread.Sleep(10);
                bytesLeft = bytesLeft - celemLocal;
                writeOffset = writeOffset + celemLocal;
            }
            return celemLocal;
        }

        /// <summary>
        /// Announces the fragment with an asynchronous ocnSendExpFragment carrying the color index
        /// and packet number. It then streams the elements in chunks of at most 100, four bytes
        /// each (deltaX, deltaY, RPM, code), followed by a four-byte checksum. Success needs the
        /// exact total byte count. The write timeout is raised to 10 s for the transfer and dropped
        /// back to 1000 ms on both final exits.
        /// </summary>
        public bool SendExpFragment(ExpFragmentBuffer fragmentBuffer, int validElements, int clrIndex, int paket)
        {
            serialPort1.WriteTimeout = 10000;

            int sendResult = 0;
            byte[] dataBuffer = new byte[4 * 100];

            m_ComOKToSRM = SendCommand(TOptimaM1ComMember.ocmSRMA200,
                                        TOptimaCmdId.ocnSendExpFragment,
                                        (byte)clrIndex,
                                        (byte)paket,
                                            TReceiveMode.rmAsync);
            if (!m_ComOKToSRM)
            {
                return false;
            }
            Thread.Sleep(5);
            // A plain sum of every element byte, split into four bytes from low to high and sent
            // high byte first. A sum of 0x12345 gives ChecksumLest 0x45, ChecksumL 0x23, ChecksumH
            // 0x01 and ChecksumHest 0x00, transmitted as 00 01 23 45.
            UInt64 checksum = 0;
            for (int i = 0; i < validElements; i++)
            {
                checksum += fragmentBuffer.expFragment[i].deltaX;
                checksum += fragmentBuffer.expFragment[i].deltaY;
                checksum += fragmentBuffer.expFragment[i].RPM;
                checksum += fragmentBuffer.expFragment[i].code;
            }
            fragmentBuffer.expFragmentChecksum.ChecksumLest = (byte)checksum;
            checksum /= 256;
            fragmentBuffer.expFragmentChecksum.ChecksumL = (byte)checksum;
            checksum /= 256;
            fragmentBuffer.expFragmentChecksum.ChecksumH = (byte)checksum;
            checksum /= 256;
            fragmentBuffer.expFragmentChecksum.ChecksumHest = (byte)checksum;

            int sendCounter = 0;
            if (m_DemoEngine.Demo == true)
            {

                // The demo engine returns its own byte count, which must equal the full total
                // including the checksum for the method to succeed.
                sendCounter = m_DemoEngine.DemoSendExpFragment(ref fragmentBuffer, validElements);
            }
            else
            {
                // 250 elements go out as chunks of 100, 100 and 50. A short write stops the loop,
                // which leaves sendCounter below the target, so the checksum is skipped and the
                // method fails.
                for (int i = 0; i < validElements; i += 100)
                {
                    int celem = 100;
                    // control the not hapening case
                    if (validElements - i < celem)
                    {
                        celem = validElements - i;
                    }
                    for (int sendIndex = 0; sendIndex < celem; sendIndex++)
                    {
                        dataBuffer[sendIndex * 4] = fragmentBuffer.expFragment[i + sendIndex].deltaX;
                        dataBuffer[sendIndex * 4 + 1] = fragmentBuffer.expFragment[i + sendIndex].deltaY;
                        dataBuffer[sendIndex * 4 + 2] = fragmentBuffer.expFragment[i + sendIndex].RPM;
                        dataBuffer[sendIndex * 4 + 3] = fragmentBuffer.expFragment[i + sendIndex].code;
                    }

                    sendResult = SendBufferSave(dataBuffer, Marshal.SizeOf(typeof(ExpFragment)) * celem);

                    Thread.Sleep(1);
                    if (sendResult != (Marshal.SizeOf(typeof(ExpFragment)) * celem))
                    {
                        break;
                    }
                    sendCounter += sendResult;


                }
                // all stitches sent - append the checksum
                if (sendCounter == 
                    validElements * Marshal.SizeOf(typeof(ExpFragment)))
                {
                    Thread.Sleep(5);
                    // The checksum reuses the first four bytes of the data buffer, highest byte
                    // first.
                    dataBuffer[3] = fragmentBuffer.expFragmentChecksum.ChecksumLest;
                    dataBuffer[2] = fragmentBuffer.expFragmentChecksum.ChecksumL;
                    dataBuffer[1] = fragmentBuffer.expFragmentChecksum.ChecksumH;
                    dataBuffer[0] = fragmentBuffer.expFragmentChecksum.ChecksumHest;
                    sendResult = SendBufferSave(dataBuffer, Marshal.SizeOf(typeof(ExpFragmentChecksum)));
                    sendCounter += sendResult;
                }
            }
            // test for exit normally - leave because the buffer remained corrupted
            if (sendCounter ==
                validElements * Marshal.SizeOf(typeof(ExpFragment)) + Marshal.SizeOf(typeof(ExpFragmentChecksum)))
            {
                // Only a complete transfer adds to m_SendCounter and logs the fragment with its
                // checksum bytes.
                this.m_SendCounter += sendCounter;
                m_LogOutput.WriteFragment(fragmentBuffer, 
                                            validElements,
                                            fragmentBuffer.expFragmentChecksum.ChecksumLest,
                                            fragmentBuffer.expFragmentChecksum.ChecksumL,
                                            fragmentBuffer.expFragmentChecksum.ChecksumH,
                                            fragmentBuffer.expFragmentChecksum.ChecksumHest);
                this.serialPort1.WriteTimeout = 1000;
                return true;
            }
            else
            {
                m_LogOutput.WriteError("SendExpFragment failed ", sendCounter);
                this.serialPort1.WriteTimeout = 1000;
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when nothing is queued. Otherwise it removes entries from the front until it
        /// reaches one addressed to 0x2a, discards those before it, and returns that entry's
        /// command id and data bytes. Entries from CreatePcException return ocnPcException with the
        /// exception type in dat1 and its parameter in dat2.
        /// </summary>
        public TOptimaCmdId GetNextOptimaEvent(ref int dat1, ref int dat2)
        {
            if (m_ReceiverCollection.Count == 0)
            {
                return 0;
            }
            OptimaCmdHeader hdr;
            lock (this)
            {
                do
                {
                    hdr = m_ReceiverCollection[0];                    m_ReceiverCollection.RemoveAt(0);

                    // As they are dequeued, entries with these three command ids end the
                    // hoop-moving stop and are logged with the remaining queue length.
                    if (hdr.CmdId == 0x6b || hdr.CmdId == 0x6d || hdr.CmdId == 0x6f)
                    {
                        // warten auf verspätete Anforderung.. neuer Lenghtrequest
                        m_EmbroideryStopForHoopMoving = false;
                        m_LogOutput.WriteHeader(ref hdr, 
                                                m_ReceiverCollection.Count, 
                                                "exp len request GetNextOptimaEvent");
                    }
                }while(hdr.ReceiverId != 0x2a);
            }

            dat1 = hdr.DataByte1;
            dat2 = hdr.DataByte2;
            return (TOptimaCmdId)hdr.CmdId;
        }

        #endregion
        #region Supervising

        /// <summary>
        /// checking the watchdog information of Optima on each 200 ms
        /// The NM-Bit as well as the SRM-Bit-WD have to toggle on each sent message
        /// between two accepted messages, there is 500 +- 50 ms delay for the answer
        /// (should happen after 250 +- 150 ms)
        /// </summary>
        private void SupervisionOfSyncComm()
        {
            // Every 200 ms it copies the receiver buffer's progress counter when one is available.
            // It raises exEmbroideryProgress when the value is a multiple of five or a forced
            // report is pending: 10 is reported, while 11 is reported only if a brake or reset set
            // forceProgress.
            Thread.CurrentThread.Name = "SupervisionOfSyncComm";
            uint zeitMemory = GetTickCount();
            uint actualTime = zeitMemory;
            while (true)
            {
                Thread.Sleep(200); // just a monitoring callout....
                actualTime = GetTickCount();
                int actualCounterValue = 0;
                if (m_ReceiverBuffer.GetProgressCounter(ref actualCounterValue))
                {
                    m_LocalProgressCounter = actualCounterValue;
                    if (((actualCounterValue % 5) == 0) || (forceProgress == true))
                    {
                        forceProgress = false;
                        CreatePcException(TPcExceptionType.exEmbroideryProgress, actualCounterValue);
                    }
                }
                zeitMemory = actualTime;
            }
        }
        
        #endregion

        #region DemoMode
        /// <summary>
        /// hoops are moved with floating point values, this values must
        /// be transfered periodically, to get something like a motion
        /// for the drive of an embroidering hoop
        /// used in demo mode only
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DemoTimer_Elapsed(Object sender, System.Timers.ElapsedEventArgs e)
        {
            // Outside demo mode each tick returns at once.
            if (m_DemoEngine.Demo == false)
            {
                return;
            }
            // The timer is switched off while the engine runs and its requests are drained, so
            // ticks cannot overlap. It is switched on again only after the loop.
            DemoTimer.Enabled = false;

            // The engine advances by the timer interval in milliseconds.
            m_DemoEngine.DriveDemoEngine(this.DemoTimer.Interval);
            // emulate all commad request s sent to OM1 Firm SRM
            while (true)
            {
                OptimaCmdHeader hdr = new OptimaCmdHeader();
                if (m_DemoEngine.GetNextRequest(ref hdr) == false)
                {
                    // no event handle to handle - leave
                    break;
                }
                else
                {
                    // Each emulated request is queued under the same lock as real messages and
                    // announced separately.
                    lock (this)
                    {
                        m_ReceiverCollection.Add(hdr);
                    }

                    EventArgs emptyEventArgs = new EventArgs();
                    OnOM1Command(emptyEventArgs);
                }
            }
            DemoTimer.Enabled = true;
        }
        /// <summary>
        /// Passes the header to the demo engine and handles its reply like a received header; a
        /// reply that fails VerifyChecksum is ignored. A synchronous reply matching m_ExpectedEcho
        /// only updates status, as SendCommand does after an echo; any other reply updates status
        /// and is queued with an event. Position, stitch, color and progress are then copied from
        /// the engine whatever the reply was.
        /// </summary>
        private void DemoSend(OptimaCmdHeader hdr)
        {
            OptimaCmdHeader command = m_DemoEngine.DemoSendAndGetReply(hdr);

            if (ReceiverBuffer.VerifyChecksum(ref command))
            {
                if (m_ReceiveMode == TReceiveMode.rmSync &&
                    (int)m_ExpectedEcho == command.CmdId)
                {
                    m_ExpectedEcho = 0;
                    this.SetDeviceState(ref command);
                }
                else
                {
                    this.SetDeviceState(ref command);
                    lock (this)
                    {
                        m_ReceiverCollection.Add(command);
                    }

                    EventArgs emptyEventArgs = new EventArgs();
                    OnOM1Command(emptyEventArgs);
                }
            }
            this.m_XYPosAbsolute = m_DemoEngine.XYPosAbsolute;
            this.m_StitchIndex = m_DemoEngine.StitchIndex;
            this.m_ColorIndex = m_DemoEngine.ColorIndex;
            m_LocalProgressCounter = m_DemoEngine.ProgressCounter;
        }

        #endregion

        /// <summary>
        /// Queue of entries for the consumer, filled by the receiver, the demo code and
        /// CreatePcException and drained by GetNextOptimaEvent. Adds and removals happen under
        /// lock(this).
        /// </summary>
        private OptimaCmdCollection m_ReceiverCollection;

        private TReceiveMode m_ReceiveMode;

        /// <summary>
        /// Command id of the echo a synchronous send waits for. Zero means none is pending, which
        /// lets the receiver apply and queue headers normally.
        /// </summary>
        private TOptimaCmdId m_ExpectedEcho;
        /// <summary>
        /// Written by the receiver thread before it sets m_Semaphore, and read by the sender after
        /// the wait.
        /// </summary>
        private OptimaCmdHeader m_Echo;

        /// <summary>
        /// Status word reported by ocmOptimaM1, holding the transporter, foot, motor, SSU, running,
        /// thread and exception bits.
        /// </summary>
        private UInt64 m_NMState;
        /// <summary>
        /// Frame status word, holding the hoop code, calibration, needle, free-arm, moving, sensor
        /// and stop bits.
        /// </summary>
        private UInt64 m_ESState;
        /// <summary>
        /// PC state flags. Their low 16 bits go out as data bytes of most commands, low byte first.
        /// </summary>
        private UInt64 m_PCState;

        /// <summary>
        /// Last hoop code OM1GetHoopCode accepted; it is the fallback for out-of-range values.
        /// </summary>
        private THoopCode m_HoopCode;
        /// <summary>
        /// Signed correction pair from the frame, updated by the gauge acknowledgement and the
        /// correction-read reply.
        /// </summary>
        private Coordinate m_KorrValue;
        private Coordinate m_XYPosAbsolute;
        /// <summary>
        /// True only between a Y position message and the next X message; guards the XYPosAbsolute
        /// getter.
        /// </summary>
        private bool m_XYPosAbsoluteValid;

        private SerialPort serialPort1;
        private IContainer components;

        /// <summary>
        /// Internes logging mit com-port Ausgabe
        /// debuggen
        /// </summary>
// ReSharper disable InconsistentNaming
        private Logger m_LogOutput;
// ReSharper restore InconsistentNaming

        private DemoEngine m_DemoEngine;
        /// <summary>
        /// Turns incoming bytes into headers, and also supplies the progress counter, the talking
        /// flag and the input log.
        /// </summary>
        private ReceiverBuffer m_ReceiverBuffer;
        /// <summary>
        /// Drives the demo engine; its handler returns at once outside demo mode.
        /// </summary>
        private System.Timers.Timer DemoTimer;
        static private bool m_SemaphoreSignaled = false; // static because called from signal handler


        /// <summary>
        /// Reports PC-side conditions through the same queue as device messages. It builds an
        /// ocnPcException header addressed from and to 0x2a, with the exception type in DataByte1
        /// and the parameter in DataByte2, both cut to one byte, so a progress of 300 arrives as
        /// 44. It then queues the header and raises OM1Command on the calling thread.
        /// </summary>
        private void CreatePcException(TPcExceptionType exception, int par)
        {
            OptimaCmdHeader createdCommand = new OptimaCmdHeader();
            createdCommand.ReceiverId = 0x2a;
            createdCommand.SenderId = 0x2a;
            createdCommand.DataByte1 = (byte)exception;
            // used in calibration - no separate status handling
            createdCommand.DataByte2 = (byte)par;
            createdCommand.CmdId = (byte)TOptimaCmdId.ocnPcException;
            createdCommand.CmdChecksum = 0;
            createdCommand.CmdChecksum = CalcChecksum(createdCommand);
            lock (this)
            {
                m_ReceiverCollection.Add(createdCommand);
            }

            EventArgs emptyEventArgs = new EventArgs();
            OnOM1Command(emptyEventArgs);
        }
    }
}

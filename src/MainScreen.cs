/*
 * Windows Forms startup for the program. The constructor sets up logging, chooses demo mode when
 * no VCP interface is found, and adds a hidden OM1CommCtrl. It then runs the firmware download,
 * switches both units into OM1 mode, calibrates, reads the hoop, and loads the design named on the
 * command line. The attached hoop drives SetHoopPosition, painting draws the design in
 * millimetres, and every OM1 event is logged.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EcOnPc
{
    /// <summary>
    /// The main window: it connects the PC with the machine (or runs the demo machine),
    /// reads the attached hoop and shows the design named on the command line.
    /// </summary>
    public class MainScreen : Form
    {
        public Logger m_Logger;

        private OM1CommCtrl m_OM1CommCtrl;
        private HoopManager mHoopManager;
        private ExpDesign mExpDesign;

        public static DirectoryInfo WorkingFolder
        {
            // The folder of the executable assembly, not the current directory; logs are written
            // there.
            get { return new DirectoryInfo(Path.GetDirectoryName(typeof(MainScreen).Assembly.Location)); }
        }

        public HoopManager HoopManager
        {
            get { return mHoopManager; }
        }

        public MainScreen(string designFileName)
        {
            Text = "EcOnPc";
            ResizeRedraw = true;
            Logger.SetLoggerPath(WorkingFolder.FullName);
            m_Logger = new Logger("EcOnPc");
            m_Logger.EnableLog = true;

            FirmDown.RetrieveVcpInterface();
            // Any VCP status other than vsVcp, including not installed, runs the demo machine.
            bool demo = FirmDown.VcpStatus != TVcpStatus.vsVcp;

            m_OM1CommCtrl = new OM1CommCtrl();
            // The control is needed for communication only, so it is given no visible size.
            m_OM1CommCtrl.Size = new Size(0, 0);
            m_OM1CommCtrl.Demo = demo;
            m_OM1CommCtrl.OM1Command += new EventHandler(OM1CommCtrl_OM1Command);
            Controls.Add(m_OM1CommCtrl);

            FirmDownCtrl firmDownCtrl = new FirmDownCtrl(demo);
            // The connection status is marked only when the download succeeds.
            if (firmDownCtrl.DoFirmDown())
            {
                m_OM1CommCtrl.ConnectionStatus = TConnectionStatus.FirmDownDone;
            }
            // In demo mode no port is opened; otherwise the mode and version commands are sent
            // only if the port opens, while calibration below runs either way.
            if (demo || m_OM1CommCtrl.OM1Open(FirmDown.Comport))
            {
                m_OM1CommCtrl.OM1SetNMtoOM1Mode();
                m_OM1CommCtrl.OM1SetSRMtoOM1Mode();
                m_OM1CommCtrl.OM1LoadVersionNM();
                m_OM1CommCtrl.OM1LoadVersionSRM();
            }
            mHoopManager = new HoopManager();
            PerformCalibration();
            // The PositionManager is not kept in a field here.
            new PositionManager(this);

            if (designFileName != null)
            {
                try
                {
                    mExpDesign = LoadDesign(designFileName);
                    // A load error is shown in a message box, and the window still opens without a
                    // design.
                    Text = mExpDesign.DesignInfo.Title + " - " + mHoopManager.AttachedHoop.HoopName;
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.Message, "EcOnPc");
                }
            }
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Application.Run(new MainScreen(args.Length > 0 ? args[0] : null));
        }

        /// <summary>
        /// Reads a design's properties and the EXP file that they name, which lies beside them.
        /// </summary>
        public static ExpDesign LoadDesign(string fileName)
        {
            DesignPropertiesXmlWrapper properties = new DesignPropertiesXmlWrapper(fileName);
            properties.Close();
            DesignInformation designInfo = properties.GetDesignInformation;
            // The EXP name is resolved beside the properties file: "C:\d\rose.xml" naming
            // "rose.exp" gives "C:\d/rose.exp", which Windows path APIs accept.
            string expFileName = Path.GetDirectoryName(Path.GetFullPath(fileName)) + "/" + designInfo.FileName;
            return new ExpDesign(File.ReadAllBytes(expFileName), properties.GetExpColorList, designInfo);
        }

        public bool LoadCurrentHoopCode()
        {
            // If the status can't be read, false is returned and the attached hoop stays as it
            // was.
            if (!m_OM1CommCtrl.OM1UpdateStatus())
            {
                return false;
            }
            mHoopManager.SetAttachedHoop(m_OM1CommCtrl.OM1GetHoopCode(), m_OM1CommCtrl.OM1GetFreeArmMode());
            return true;
        }

        public bool PerformCalibration()
        {
            // The calibration result is not checked; the result of reading the hoop is returned.
            m_OM1CommCtrl.OM1SRMCalibrate();
            return LoadCurrentHoopCode();
        }

        /// <summary>
        /// Moves the frame so that the attached hoop's centre position becomes (x, y), or by (x, y).
        /// </summary>
        /// <returns>true if the frame got there</returns>
        public bool SetHoopPosition(int x, int y, bool relative)
        {
            Hoop hoop = mHoopManager.AttachedHoop;
            hoop.SetHoopPos(x, y, relative);
            Coordinate target = hoop.TranslateAbsoluteToCenterHoopCoordinate(hoop.CurrentPosition);
            if (m_OM1CommCtrl.OM1GetFreeArm())
            {
                // the frame does not know the free arm's offset that XYPosAbsolute adds
                target = target - new Coordinate(-350, 800);
            }
            // The casts to short wrap values outside -32768..32767.
            if (!m_OM1CommCtrl.OM1MoveSRMHoop((short)target.X, (short)target.Y))
            {
                return false;
            }
            // The hoop's position is then taken from what the frame reports, not from the
            // requested target.
            return hoop.SetCurrentPositionAbsolute(m_OM1CommCtrl.XYPosAbsolute, false);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Millimetre page units draw the design at its physical size.
            e.Graphics.PageUnit = GraphicsUnit.Millimeter;
            if (mExpDesign != null)
            {
                mExpDesign.Show(e.Graphics, ClientRectangle, 5);
            }
        }

        private void OM1CommCtrl_OM1Command(object sender, EventArgs e)
        {
            int dataByte1 = 0;
            int dataByte2 = 0;
            TOptimaCmdId cmd;
            // Drains every pending event until id 0 comes back, logging each as its name and both
            // data bytes.
            while ((cmd = m_OM1CommCtrl.GetNextOptimaEvent(ref dataByte1, ref dataByte2)) != 0)
            {
                m_Logger.WriteLogLine(cmd.ToString() + " " + dataByte1.ToString() + " " + dataByte2.ToString());
            }
        }
    }
}

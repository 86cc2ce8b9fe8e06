using System;
using System.IO;
using System.Windows.Forms;

namespace EcOnPc
{
    // SKELETON - to be written
    public class MainScreen : Form
    {
        public static DirectoryInfo WorkingFolder
        {
            get { return new DirectoryInfo(Path.GetDirectoryName(typeof(MainScreen).Assembly.Location)); }
        }
        public Logger m_Logger;
        public HoopManager HoopManager { get { return null; } }
        public bool SetHoopPosition(int x, int y, bool relative) { return false; }
        public bool LoadCurrentHoopCode() { return false; }
        public bool PerformCalibration() { return false; }
        [STAThread]
        public static void Main(string[] args) { }
    }
}

/*
 * Starts the main screen and checks what the start produces: demo mode with the sample design
 * drawn to scale and centred, machine events written to the log, and a log renewed on request.
 * Further tests cover hoop moves and mega hoop section changes reaching the link, and the firmware
 * download path once a VCP is registered. The tests share PositionManager's static state, and the
 * xUnit collection keeps them from running in parallel with one another. Screens live in using
 * blocks, and the firmware test removes the port it registers in a finally block.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EcOnPc.Tests
{
    // The start looks for the machine's port in the machine-wide registry,
    // which test.runsettings puts beside the tests.
    [Collection("PositionManager")]
    public class StartTests
    {
        /// <summary>
        /// Full path of the registry store; the driver script gets the same path, and the firmware
        /// test deletes its DynData folder afterwards.
        /// </summary>
        private static readonly string mRegistryStore = Path.GetFullPath(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH"));

        /// <summary>
        /// Single fails the test unless the screen holds exactly one link control among its direct
        /// controls.
        /// </summary>
        private static OM1CommCtrl Link(MainScreen screen)
        {
            return screen.Controls.OfType<OM1CommCtrl>().Single();
        }

        [Fact]
        public void StartShowsTheSampleDesignInDemoMode()
        {
            string sample = MainScreen.WorkingFolder.FullName + "/sample/sample.xml";
            using (MainScreen screen = new MainScreen(sample))
            {
                // Application.DoEvents lets the shown screen handle its pending messages before
                // the link and the picture are read.
                screen.Show();
                Application.DoEvents();
                OM1CommCtrl link = Link(screen);
                Assert.True(link.Demo);
                Assert.Equal(TConnectionStatus.FirmDownDone, link.ConnectionStatus);
                Assert.Equal(OptimaCommands.TCalibrationState.pcCalibrated, link.OM1GetCalibrated());
                Assert.Equal("House - LargeHoop", screen.Text);

                // the whole house (20 x 30 mm), centred, fills the window less the margin of 5 mm each side
                ExpDesign design = MainScreen.LoadDesign(sample);
                using (Bitmap bitmap = new Bitmap(screen.Width, screen.Height))
                {
                    screen.DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                    // Every design colour must appear in the picture; a colour with no pixels
                    // leaves Bounds with a width of zero or less.
                    Color[] colors = new Color[design.ExpColorList.Count];
                    for (int i = 0; i < colors.Length; i++)
                    {
                        colors[i] = design.ExpColorList[i].ColorVal;
                        Assert.True(Bounds(bitmap, colors[i]).Width > 0, "colour " + i);
                    }
                    Rectangle window = screen.ClientRectangle;
                    Rectangle house = Bounds(bitmap, colors);
                    // k is pixels per millimetre: the house plus a 5 mm margin each side spans 30
                    // × 40 mm, and the tighter dimension sets the scale. For example, a 600 × 600
                    // client area gives k = min(20, 15) = 15 and a house of 300 × 450 px, ±3 px.
                    float k = Math.Min(window.Width / 30f, window.Height / 40f);
                    Assert.InRange(house.Width, 20 * k - 3, 20 * k + 3);
                    Assert.InRange(house.Height, 30 * k - 3, 30 * k + 3);
                    // Left plus right, minus the window's left plus right, is twice the offset
                    // between the centres, so ±8 lets the house sit up to 4 px off centre.
                    Assert.InRange(house.Left + house.Right - window.Left - window.Right, -8, 8);
                    Assert.InRange(house.Top + house.Bottom - window.Top - window.Bottom, -8, 8);
                }

                // an event of the machine reaches the log
                link.OM1SetPresserFootStatus(OptimaCommands.TFootState.fsDown);
                // Concatenating an enum writes its name, so the log must end with ocnPcException
                // followed by the data values 2 and 0.
                Assert.EndsWith(TOptimaCmdId.ocnPcException + " 2 0", File.ReadAllText(MainScreen.WorkingFolder.FullName + "/EcOnPc.txt"));

                // a log that is renewed keeps every line written after its renewal
                string renewedLog = MainScreen.WorkingFolder.FullName + "/EcOnPcRenewed.txt";
                // The file is seeded first so the check can tell the earlier content was replaced
                // and not appended to.
                File.WriteAllText(renewedLog, "earlier run");
                Logger renewed = new Logger("EcOnPcRenewed");
                renewed.EnableLog = true;
                renewed.CreateNewFile = true;
                renewed.WriteLogLine("first");
                renewed.WriteLogLine("second");
                string text = File.ReadAllText(renewedLog);
                // The file text is the failure message, so a failing run shows what was written.
                Assert.True(!text.Contains("earlier run") && text.Contains("first") && text.Contains("second"), text);
            }
            using (MainScreen screen = new MainScreen(null))
            {
                Assert.Equal("EcOnPc", screen.Text);
            }
            string absent = MainScreen.WorkingFolder.FullName + "/sample/absent.xml";
            // LoadDesign on a missing file throws FileNotFoundException, and its message names the
            // path.
            Assert.Contains(absent, Assert.Throws<FileNotFoundException>(() => MainScreen.LoadDesign(absent)).Message);
        }

        // the smallest rectangle around the pixels of these colours
        private static Rectangle Bounds(Bitmap bitmap, params Color[] colors)
        {
            // The bounds start inverted, with left at the width and right at 0, so with no
            // matching pixel the result has a width and height of zero or less. Right and bottom
            // are exclusive, hence x + 1 and y + 1.
            int left = bitmap.Width, top = bitmap.Height, right = 0, bottom = 0;
            for (int x = 0; x < bitmap.Width; x++)
            {
                for (int y = 0; y < bitmap.Height; y++)
                {
                    int argb = bitmap.GetPixel(x, y).ToArgb();
                    if (Array.Exists(colors, c => c.ToArgb() == argb))
                    {
                        left = Math.Min(left, x);
                        top = Math.Min(top, y);
                        right = Math.Max(right, x + 1);
                        bottom = Math.Max(bottom, y + 1);
                    }
                }
            }
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        [Fact]
        public void HoopMovesAndSectionChangesGoThroughTheWindow()
        {
            using (MainScreen screen = new MainScreen(null))
            {
                OM1CommCtrl link = Link(screen);
                Hoop hoop = screen.HoopManager.AttachedHoop;
                Assert.Equal(OptimaCommands.THoopCode.hcLargeHoop, hoop.HoopCode);
                // The third argument chooses a relative move: (100, -200) + (10, 20) = (110,
                // -180). The link holds the same point translated to centre-of-hoop coordinates.
                Assert.True(screen.SetHoopPosition(100, -200, false));
                Assert.Equal(new Coordinate(100, -200), hoop.CurrentPosition);
                Assert.Equal(hoop.TranslateAbsoluteToCenterHoopCoordinate(new Coordinate(100, -200)), link.XYPosAbsolute);
                Assert.True(screen.SetHoopPosition(10, 20, true));
                Assert.Equal(new Coordinate(110, -180), hoop.CurrentPosition);

                // the frame reports the mega hoop's middle section
                link.OM1SetHoopCode(OptimaCommands.THoopCode.hcMegaHoopMiddle);
                // LoadCurrentHoopCode reads the frame's hoop code into the attached hoop, here a
                // MegaHoop.
                Assert.True(screen.LoadCurrentHoopCode());
                MegaHoop mega = (MegaHoop)screen.HoopManager.AttachedHoop;
                // The section change is prepared before it is evaluated, and the target (0, -1500)
                // is signalled through a HoopSectionChangeException naming the lower section.
                PositionManager.InitMegaHoopSectionChange();
                Coordinate lower = new Coordinate(0, -1500);
                HoopSectionChangeException change = Assert.Throws<HoopSectionChangeException>(() => PositionManager.EvaluateMegaHoopSectionChange(mega, lower));
                Assert.Equal(OptimaCommands.THoopCode.hcMegaHoopLower, change.HoopCode);

                // the hoop is set on its lower section
                link.OM1SetHoopCode(OptimaCommands.THoopCode.hcMegaHoopLower);
                // Processing the change also ends in the exception, whose flags say the section
                // change and the real hoop move are done; the attached hoop is then the lower
                // section at the target point.
                HoopSectionChangeException done = Assert.Throws<HoopSectionChangeException>(() => PositionManager.ProcessMegaHoopSectionChange(false));
                Assert.True(done.HoopSectionChangeDone);
                Assert.True(done.RealHoopMoveDone);
                Hoop lowerHoop = screen.HoopManager.AttachedHoop;
                Assert.Equal(OptimaCommands.THoopCode.hcMegaHoopLower, lowerHoop.HoopCode);
                Assert.Equal(lower, lowerHoop.CurrentPosition);
                Assert.Equal(lowerHoop.TranslateAbsoluteToCenterHoopCoordinate(lower), link.XYPosAbsolute);

                // back to where the hoop was before a relocation, and a new calibration
                PositionManager.PositionBeforeRelocation = new Coordinate(30, 40);
                PositionManager.HoopCodeBeforeRelocation = OptimaCommands.THoopCode.hcMegaHoopLower;
                Assert.True(PositionManager.SetHoopBackFromRelocation(OptimaCommands.THoopCode.hcMegaHoopLower));
                Assert.Equal(new Coordinate(30, 40), lowerHoop.CurrentPosition);
                link.OM1SetHoopCode(OptimaCommands.THoopCode.hcMiddleHoop);
                // PerformCalibration takes over the hoop code the frame reports, here the middle
                // hoop.
                Assert.True(screen.PerformCalibration());
                Assert.Equal(OptimaCommands.THoopCode.hcMiddleHoop, screen.HoopManager.AttachedHoop.HoopCode);

                // the small hoop on the free arm
                link.OM1SetHoopCode(OptimaCommands.THoopCode.hcSmallHoop);
                link.OM1SetFreeArmMode(OptimaCommands.TFreiarmCode.mcFreiarm);
                // The small hoop with the free arm set loads as the SmallHoopFreeArm hoop, and
                // absolute moves then work on it as on the others.
                Assert.True(screen.LoadCurrentHoopCode());
                Hoop freeArm = screen.HoopManager.AttachedHoop;
                Assert.Equal("SmallHoopFreeArm", freeArm.HoopName);
                Assert.True(screen.SetHoopPosition(20, -30, false));
                Assert.Equal(new Coordinate(20, -30), freeArm.CurrentPosition);
                Assert.Equal(freeArm.TranslateAbsoluteToCenterHoopCoordinate(new Coordinate(20, -30)), link.XYPosAbsolute);
            }
        }

        [Fact]
        public void FirmwareIsLoadedThroughTheVcpThatTheDriverRegistered()
        {
            // Before the driver script runs, no VCP is found and the download cannot connect.
            FirmDown.RetrieveVcpInterface();
            Assert.NotEqual(TVcpStatus.vsVcp, FirmDown.VcpStatus);
            Assert.Equal(TFirmDownStatus.fdNotConnected, FirmDown.FirmDownOpen());

            // The script runs in the working folder with the same registry path, so the COM5 it
            // registers is where RetrieveVcpInterface looks; exit code 0 is required.
            ProcessStartInfo driver = new ProcessStartInfo("sh", "../../../../stubs/ftdi-vcp.sh COM5")
                { UseShellExecute = false, WorkingDirectory = MainScreen.WorkingFolder.FullName };
            driver.EnvironmentVariables["MONO_REGISTRY_PATH"] = mRegistryStore;
            Process script = Process.Start(driver);
            script.WaitForExit();
            Assert.Equal(0, script.ExitCode);
            try
            {
                FirmDown.RetrieveVcpInterface();
                Assert.Equal(TVcpStatus.vsVcp, FirmDown.VcpStatus);
                Assert.Equal("COM5", FirmDown.Comport);
                // DoFirmDown completes with progress at 100 and no error status.
                Assert.True(new FirmDownCtrl(false).DoFirmDown());
                Assert.Equal(100, FirmDownCtrl.Progress);
                Assert.Equal(TFirmDownStatus.fdNoError, FirmDownCtrl.FirmDownStatus);

                // the start takes the download path; the port does not open here and the start goes on
                using (MainScreen screen = new MainScreen(null))
                {
                    // With a VCP present the screen leaves demo mode yet still reaches
                    // FirmDownDone; the port does not open, so hoop code and position reads return
                    // false.
                    Assert.False(Link(screen).Demo);
                    Assert.Equal(TConnectionStatus.FirmDownDone, Link(screen).ConnectionStatus);
                    Assert.False(screen.LoadCurrentHoopCode());
                    Coordinate position;
                    Assert.False(Link(screen).OM1GetHoopPositionAbsolute(out position));
                }
            }
            finally
            {
                // Deleting DynData removes the registration even when an assertion fails, so the
                // final checks and later tests start without a VCP.
                Directory.Delete(Path.Combine(mRegistryStore, "DynData"), true);
            }
            FirmDown.RetrieveVcpInterface();
            Assert.NotEqual(TVcpStatus.vsVcp, FirmDown.VcpStatus);
        }
    }
}

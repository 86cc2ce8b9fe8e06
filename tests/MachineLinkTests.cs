/*
 * Drives the OM1CommCtrl link in demo mode, the ReceiverBuffer that splits incoming bytes into
 * command headers, and the DemoEngine that simulates sewing, checking replies, queued events and
 * stitch progress. Each link test opens a shown form holding the control through OpenDemo, sends
 * commands, then reads state back or empties the event queue with Drain. Tests that sew let the
 * link run while Pump processes window messages, either polling a condition or waiting out a fixed
 * time. Header builds six-byte headers with a matching XOR checksum for the buffer and engine
 * tests, which need no form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static EcOnPc.OptimaCommands;

namespace EcOnPc.Tests
{
    public class MachineLinkTests
    {
        /// <summary>
        /// Returns a link placed on a shown form and switched to demo mode, with the connection
        /// marked FirmDownDone. The log path is set first so the link's logging has a folder. The
        /// caller owns the form and disposes it, which also disposes the control added to it.
        /// </summary>
        private static OM1CommCtrl OpenDemo(Form form)
        {
            Logger.SetLoggerPath(MainScreen.WorkingFolder.FullName);
            OM1CommCtrl om1 = new OM1CommCtrl();
            form.Controls.Add(om1);
            form.Show();
            om1.Demo = true;
            om1.ConnectionStatus = TConnectionStatus.FirmDownDone;
            return om1;
        }

        // the queued events as "cmd dat1 dat2"
        private static List<string> Drain(OM1CommCtrl om1)
        {
            List<string> events = new List<string>();
            int d1 = 0, d2 = 0;
            TOptimaCmdId id;
            // GetNextOptimaEvent returns 0 once the queue is empty, so the loop takes every queued
            // event, with d1 and d2 written by reference for each one; an empty list means nothing
            // was queued.
            while ((id = om1.GetNextOptimaEvent(ref d1, ref d2)) != 0)
            {
                events.Add((int)id + " " + d1 + " " + d2);
            }
            return events;
        }

        /// <summary>
        /// Waits up to ms milliseconds, 10 s by default, for done to turn true, giving the form's
        /// pending window messages a turn every 10 ms, which Thread.Sleep alone would not do. It
        /// never fails on timeout, so callers assert the outcome afterwards, and passing () =&gt;
        /// false simply waits the full time.
        /// </summary>
        private static void Pump(Func<bool> done, int ms = 10000)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < ms)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Fails the test if the link cannot report the hoop's absolute position, otherwise returns
        /// it.
        /// </summary>
        private static Coordinate HoopPosition(OM1CommCtrl om1)
        {
            Coordinate co;
            Assert.True(om1.OM1GetHoopPositionAbsolute(out co));
            return co;
        }

        [Fact]
        public void DemoLinkAnswersEveryCommandWithTheMachineState()
        {
            using (Form form = new Form())
            {
                OM1CommCtrl om1 = OpenDemo(form);
                Assert.True(om1.OM1OptimaAlive());
                Assert.True(om1.OM1EmbroideryFrameAlive());
                Assert.True(om1.OM1SetNMtoOM1Mode());
                Assert.True(om1.OM1SetSRMtoOM1Mode());
                Assert.True(om1.ComToEsOKEx());
                Assert.True(om1.OM1LoadVersionNM());
                Assert.True(om1.OM1LoadVersionSRM());
                Assert.Equal("V 3.05", om1.VersionNM);
                Assert.Equal("V 2.14", om1.VersionEM);

                // The demo starts uncalibrated, and OM1SRMCalibrate switches the state to
                // calibrated.
                Assert.Equal(TCalibrationState.pcUncal, om1.OM1GetCalibrated());
                Assert.True(om1.OM1SRMCalibrate());
                Assert.Equal(TCalibrationState.pcCalibrated, om1.OM1GetCalibrated());
                Assert.Equal(THoopCode.hcLargeHoop, om1.OM1GetHoopCode());
                Assert.Equal(TNeedlePosition.npFrei, om1.OM1GetNeedlePosition());
                Assert.Equal(TFootState.fsUp, om1.OM1GetPresserFootStatus());

                // The long move sets an absolute position and the short move adds to it: (-120 +
                // 5, 345 - 7) = (-115, 338).
                Assert.True(om1.OM1MoveSRMHoop(-120, 345));
                Assert.Equal(new Coordinate(-120, 345), HoopPosition(om1));
                Assert.True(om1.OM1MoveSRMHoopShort(5, -7));
                Assert.Equal(new Coordinate(-115, 338), HoopPosition(om1));

                uint color = 0, stitch = 0;
                Assert.True(om1.OM1SetSRMColorIdx(3));
                Assert.True(om1.OM1SetSRMStitchIdx(300));
                Assert.True(om1.OM1GetSRMColorAndStitchIndex(ref color, ref stitch));
                Assert.Equal(3u, color);
                Assert.Equal(300u, stitch);

                Coordinate korr;
                // OM1GaugeCenterOfHoop replaces the correction values just set, so the read-back
                // gives (2, -3), not (-4, 6) and not their sum (-2, 3).
                Assert.True(om1.OM1SetSRMKorrValues(-4, 6));
                Assert.True(om1.OM1GetSRMKorrValues(out korr));
                Assert.Equal(new Coordinate(-4, 6), korr);
                Assert.True(om1.OM1GaugeCenterOfHoop(2, -3));
                Assert.True(om1.OM1GetSRMKorrValues(out korr));
                Assert.Equal(new Coordinate(2, -3), korr);

                // Resetting both modules and stopping leaves the earlier calibration in place.
                Assert.True(om1.OM1ResetSRM());
                Assert.True(om1.OM1ResetNM());
                Assert.True(om1.OM1StopSRM());
                Assert.Equal(TCalibrationState.pcCalibrated, om1.OM1GetCalibrated());
                // every reply was the awaited echo: nothing queued
                Assert.Empty(Drain(om1));
            }
        }

        [Fact]
        public void MachineStateTakesTheSetValuesAndPreconditionsQueuePcExceptions()
        {
            using (Form form = new Form())
            {
                OM1CommCtrl om1 = OpenDemo(form);
                // fired counts raises of OM1Command; it ends at 4, one for each exception Drain
                // reads back below.
                int fired = 0;
                om1.OM1Command += (s, e) => fired++;

                // start: foot up, feed dog down, needle free
                Assert.True(om1.OM1PreconditionForCalibration());
                // With the foot still up the embroidering check fails.
                Assert.False(om1.OM1PreconditionForEmbroidering());

                // Raising the feed dog makes the calibration check fail, and the getter gives back
                // the set state.
                om1.OM1SetFeedDogStatus(TTransporterState.tsUp);
                Assert.False(om1.OM1PreconditionForCalibration());
                Assert.Equal(TTransporterState.tsUp, om1.OM1GetFeedDogStatus());

                om1.OM1SetFeedDogStatus(TTransporterState.tsDown);
                // With the needle in the fabric, OM1PreconditionForHoopCheck(false, true) fails.
                om1.OM1SetNeedlePosition(TNeedlePosition.npImStoff);
                Assert.False(om1.OM1PreconditionForHoopCheck(false, true));
                Assert.Equal(TNeedlePosition.npImStoff, om1.OM1GetNeedlePosition());

                om1.OM1SetNeedlePosition(TNeedlePosition.npFrei);
                // Only once the needle is free again and the foot is down does the embroidering
                // check pass.
                om1.OM1SetPresserFootStatus(TFootState.fsDown);
                Assert.True(om1.OM1PreconditionForEmbroidering());
                Assert.Equal(TFootState.fsDown, om1.OM1GetPresserFootStatus());

                // Drain gives the exceptions in the order they were queued: the first carries 3 as
                // its second data value, the others 0. Draining also empties the queue for the
                // checks after it.
                int pcException = (int)TOptimaCmdId.ocnPcException;
                Assert.Equal(new[] {
                    pcException + " " + (int)TPcExceptionType.exPressureFootInWrongPosition + " 3",
                    pcException + " " + (int)TPcExceptionType.exFeedDogUp + " 0",
                    pcException + " " + (int)TPcExceptionType.exNeedleDown + " 0",
                    pcException + " " + (int)TPcExceptionType.exPressureFootDown + " 0" }, Drain(om1));
                Assert.Equal(4, fired);

                // The free arm and hoop code are set before OM1UpdateStatus and OM1SRMCalibrate,
                // and the getters then report those values rather than the large hoop the demo
                // starts with.
                om1.OM1SetFreeArmMode(TFreiarmCode.mcFreiarm);
                om1.OM1SetHoopCode(THoopCode.hcMiddleHoop);
                Assert.True(om1.OM1UpdateStatus());
                Assert.True(om1.OM1SRMCalibrate());
                Assert.True(om1.OM1GetFreeArm());
                Assert.Equal(THoopCode.hcMiddleHoop, om1.OM1GetHoopCode());

                // each getter gives back what its setter was told
                om1.OM1Set8StitchStop(T8StitchStop.ss8StitchStop);
                Assert.True(om1.OM18StitchStopEnabled());
                om1.OM1Set8StitchStop(T8StitchStop.ss8StitchStopDisabled);
                Assert.False(om1.OM18StitchStopEnabled());
                om1.OM1SetUpperThreadSupervision(TNoThreadSewing.ntsAllowed);
                Assert.True(om1.OM1NoThreadSewingAllowed());
                om1.OM1SetUpperThreadSupervision(TNoThreadSewing.ntsNo);
                Assert.False(om1.OM1NoThreadSewingAllowed());
            }
        }

        [Fact]
        public void DemoSewsTheSentFragmentsAndStops()
        {
            // colour 0: 24 stitches (5,-3); colour change with jump (20,10); colour 1: 4 stitches (-10,2)
            List<byte> exp = new List<byte>();
            // Each stitch is two bytes, x then y; 0xfd is -3 and 0xf6 is -10 as signed bytes, and
            // 0x80 0x01 followed by (20, 10) is the colour change with its jump.
            for (int i = 0; i < 24; i++) exp.AddRange(new byte[] { 5, 0xfd });
            exp.AddRange(new byte[] { 0x80, 0x01, 20, 10 });
            for (int i = 0; i < 4; i++) exp.AddRange(new byte[] { 0xf6, 2 });
            ExpDesign design = new ExpDesign(exp.ToArray(), new ExpColorCollection(), new DesignInformation());

            using (Form form = new Form())
            {
                OM1CommCtrl om1 = OpenDemo(form);
                List<string> events = new List<string>();
                // seen drains every newly queued event into events before looking, so events
                // gathers the whole run and later Contains and Single checks also see the earlier
                // events.
                Func<string, bool> seen = ev => { events.AddRange(Drain(om1)); return events.Contains(ev); };
                string finished = (int)TOptimaCmdId.ocnEmbroideryFinished + " 15 128";
                int clr = 0, frag = 0;
                ExpFragmentBuffer buffer = new ExpFragmentBuffer();
                // The hoop starts at (100, -50) so the final position check can trace every stitch
                // from there.
                Assert.True(om1.OM1MoveSRMHoop(100, -50));
                // GetExpFragment stops at the colour change, so the first fragment holds the 24
                // stitches of colour 0. clr and frag are passed by reference and carry the place
                // in the design to the next call, which returns colour 1.
                int n = design.GetExpFragment(ref clr, ref frag, buffer.expFragment);
                Assert.Equal(24, n);
                Assert.True(om1.SendExpFragment(buffer, n, clr, frag));
                Assert.True(om1.OM1StartSRM());

                // 8-stitch stop
                om1.OM1Set8StitchStop(T8StitchStop.ss8StitchStop);
                // With the 8-stitch stop on, pressing start sews until the progress counter
                // reaches 8, then queues a ResetMainDrive event and an exSSContinue exception.
                Assert.True(om1.OM1QrButtonPressed(TOptimaCmdId.ocnStartMainDrive, true));
                string stop8 = (int)TOptimaCmdId.ocnResetMainDrive + " 15 160";
                Pump(() => seen(stop8));
                Assert.Contains(stop8, events);
                Assert.Contains((int)TOptimaCmdId.ocnPcException + " " + (int)TPcExceptionType.exSSContinue + " 0", events);
                Assert.Equal(8, om1.ProgressCounter);

                // the 8-stitch stop disabled: the frame sews on; start/stop button, then OM1StopSRM
                om1.OM1Set8StitchStop(T8StitchStop.ss8StitchStopDisabled);
                Assert.True(om1.OM1QrButtonPressed(TOptimaCmdId.ocnStartMainDrive, true));
                // Sewing is only polled, so the counter can run a few stitches past 17 before the
                // reset button acts; InRange(17, 20) allows for that, and Single confirms that no
                // second 8-stitch stop fired.
                Pump(() => om1.ProgressCounter >= 17);
                Assert.True(om1.OM1QrButtonPressed(TOptimaCmdId.ocnResetMainDrive, false));
                int halted = om1.ProgressCounter;
                Assert.InRange(halted, 17, 20);
                Assert.Single(events, stop8);
                // Waiting 400 ms with no condition shows the frame stays halted: the counter must
                // not move.
                Pump(() => false, 400);
                Assert.Equal(halted, om1.ProgressCounter);
                // The halt by the reset button is reported as an exSSPause exception.
                Assert.True(seen((int)TOptimaCmdId.ocnPcException + " " + (int)TPcExceptionType.exSSPause + " 0"));
                // Start resumes from the halted stitch, and OM1StopSRM stops it again before the
                // colour is done, so no finished event has arrived yet.
                Assert.True(om1.OM1QrButtonPressed(TOptimaCmdId.ocnStartMainDrive, false));
                Pump(() => om1.ProgressCounter >= halted + 2);
                Assert.True(om1.OM1StopSRM());
                halted = om1.ProgressCounter;
                Pump(() => false, 400);
                Assert.Equal(halted, om1.ProgressCounter);
                Assert.DoesNotContain(finished, events);

                // After OM1StartSRM the start button sews the rest of colour 0: indices (0, 24),
                // and 24 stitches of (5, -3) from (100, -50) give (220, -122).
                Assert.True(om1.OM1StartSRM());
                Assert.True(om1.OM1QrButtonPressed(TOptimaCmdId.ocnStartMainDrive, false));
                Pump(() => seen(finished));
                Assert.Contains(finished, events);
                // Both values are preset to 9 so the check shows the call writes each of them.
                uint color = 9, stitch = 9;
                Assert.True(om1.OM1GetSRMColorAndStitchIndex(ref color, ref stitch));
                Assert.Equal(0u, color);
                Assert.Equal(24u, stitch);
                Assert.Equal(24, om1.ProgressCounter);
                Assert.Equal(new Coordinate(100 + 24 * 5, -50 - 24 * 3), HoopPosition(om1));

                // the next colour: its jump and 4 stitches
                events.Clear();
                // events was cleared just before this, because otherwise the first colour's
                // finished event would end the next Pump at once.
                n = design.GetExpFragment(ref clr, ref frag, buffer.expFragment);
                Assert.Equal(1, clr);
                Assert.True(om1.SendExpFragment(buffer, n, clr, frag));
                Assert.True(om1.OM1QrButtonPressed(TOptimaCmdId.ocnStartMainDrive, false));
                Pump(() => seen(finished));
                Assert.Contains(finished, events);
                // Stitch index 5 and counter 29 = 24 + 5 count the jump together with the 4
                // stitches. The position adds the jump (20, 10) and 4 × (-10, 2) = (-40, 8) to
                // (220, -122), giving (200, -104).
                Assert.True(om1.OM1GetSRMColorAndStitchIndex(ref color, ref stitch));
                Assert.Equal(1u, color);
                Assert.Equal(5u, stitch);
                Assert.Equal(29, om1.ProgressCounter);
                Assert.Equal(new Coordinate(220 + 20 - 40, -122 + 10 + 8), HoopPosition(om1));
            }
        }

        /// <summary>
        /// hdr is a local struct filled field by field, so each field has to be set before it is
        /// returned. The checksum is the XOR of the five other bytes; a header whose stored
        /// checksum differs from that XOR is invalid.
        /// </summary>
        private static OptimaCmdHeader Header(byte receiver, TOptimaCmdId cmd, byte sender, byte d1, byte d2)
        {
            OptimaCmdHeader hdr;
            hdr.ReceiverId = receiver;
            hdr.CmdId = (byte)cmd;
            hdr.SenderId = sender;
            hdr.DataByte1 = d1;
            hdr.DataByte2 = d2;
            hdr.CmdChecksum = (byte)(receiver ^ (byte)cmd ^ sender ^ d1 ^ d2);
            return hdr;
        }

        [Fact]
        public void ReceiverBufferHandsOutExactlyTheValidHeaders()
        {
            Logger.SetLoggerPath(MainScreen.WorkingFolder.FullName);
            // a, b and progress are valid headers, while bad differs from a valid one only in its
            // checksum.
            OptimaCmdHeader a = Header(0x2a, TOptimaCmdId.ocnSendDeviceState, 0x28, 0x0f, 0x80);
            OptimaCmdHeader bad = Header(0x2a, TOptimaCmdId.ocnSendDeviceState, 0x29, 0x02, 0x00);
            // Flipping one checksum bit breaks the XOR match, so the buffer has to drop this
            // header.
            bad.CmdChecksum ^= 0x40;
            OptimaCmdHeader b = Header(0x28, TOptimaCmdId.ocnStartMainDrive, 0x29, 0x00, 0x00);
            // The data bytes 0x01 and 0x2c form the counter 0x012c = 1 × 256 + 44 = 300 read back
            // below.
            OptimaCmdHeader progress = Header(0x2a, TOptimaCmdId.ocnExpLengthRequest, 0x28, 0x01, 0x2c);
            // Three stray bytes lead the stream and 0x29 0x77 follow each header, so the buffer
            // has to skip bytes that belong to no header.
            List<byte> bytes = new List<byte> { 0x00, 0xff, 0x13 };
            foreach (OptimaCmdHeader h in new[] { a, bad, b, progress })
            {
                bytes.AddRange(new[] { h.ReceiverId, h.CmdId, h.SenderId, h.DataByte1, h.DataByte2, h.CmdChecksum });
                bytes.AddRange(new byte[] { 0x29, 0x77 });
            }

            ReceiverBuffer rb = new ReceiverBuffer();
            foreach (byte x in bytes)
            {
                // PutByte answers bsFull once no more bytes fit; this short stream must never fill
                // the buffer.
                Assert.NotEqual(ReceiverBuffer.TBufferStatus.bsFull, rb.PutByte(x));
            }
            Assert.False(rb.EmSmIsTalking);
            List<OptimaCmdHeader> got = new List<OptimaCmdHeader>();
            ReceiverBuffer.TBufferStatus status;
            // Each evaluation finds either a header at the head, which GetSixPack takes, or
            // garbage, which ReleaseGarbage discards; bsClear ends the loop.
            while ((status = rb.EvaluateBufferStatus()) != ReceiverBuffer.TBufferStatus.bsClear)
            {
                if (status == ReceiverBuffer.TBufferStatus.bsGarbage)
                    rb.ReleaseGarbage();
                else
                    got.Add(rb.GetSixPack());
            }
            // The bad header is skipped while the three valid ones come out in sending order, the
            // progress header included, and two trailing bytes that form no whole header stay
            // unprocessed.
            Assert.Equal(new[] { a, b, progress }, got);
            Assert.Equal(2, rb.UnprocessedLen);
            // EmSmIsTalking is false before any evaluation and true once headers have been read.
            Assert.True(rb.EmSmIsTalking);
            int counter = 0;
            // The counter is handed out once: a second GetProgressCounter returns false.
            Assert.True(rb.GetProgressCounter(ref counter));
            Assert.Equal(300, counter);
            Assert.False(rb.GetProgressCounter(ref counter));

            // a full buffer takes bytes again once its head is released
            ReceiverBuffer full = new ReceiverBuffer();
            // Zero bytes are pushed until PutByte answers bsFull. The full buffer then evaluates
            // as garbage, ReleaseGarbage empties it, and it takes one more byte.
            while (full.PutByte(0x00) != ReceiverBuffer.TBufferStatus.bsFull)
            {
            }
            Assert.Equal(ReceiverBuffer.TBufferStatus.bsGarbage, full.EvaluateBufferStatus());
            full.ReleaseGarbage();
            Assert.Equal(0, full.UnprocessedLen);
            Assert.NotEqual(ReceiverBuffer.TBufferStatus.bsFull, full.PutByte(0x2a));
            Assert.Equal(1, full.UnprocessedLen);
        }

        [Fact]
        public void DemoEngineRequestsTheNextFragmentAfterAFullOne()
        {
            // colour 0: one full fragment of stitches (1,0); colour change; colour 1: 3 stitches (0,1)
            List<byte> exp = new List<byte>();
            // Each stitch (1, 0) is two bytes, so colour 0 fills exactly one fragment of
            // OM1_FRAGMENT_SIZE stitches.
            for (int i = 0; i < OM1_FRAGMENT_SIZE; i++) exp.AddRange(new byte[] { 1, 0 });
            // 0x80 0x01 with the jump (0, 0) starts colour 1, followed by three stitches (0, 1).
            exp.AddRange(new byte[] { 0x80, 0x01, 0, 0, 0, 1, 0, 1, 0, 1 });
            ExpDesign design = new ExpDesign(exp.ToArray(), new ExpColorCollection(), new DesignInformation());
            DemoEngine engine = new DemoEngine();
            ExpFragmentBuffer buffer = new ExpFragmentBuffer();
            int clr = 0, frag = 0;
            // send announces each fragment with clr and frag as the header's data bytes, then
            // hands the stitches over. The returned length is n * 4 + 4, e.g. 16 for 3 stitches.
            Action send = () =>
            {
                int n = design.GetExpFragment(ref clr, ref frag, buffer.expFragment);
                engine.DemoSendAndGetReply(Header(0x28, TOptimaCmdId.ocnSendExpFragment, 0x2a, (byte)clr, (byte)frag));
                Assert.Equal(n * 4 + 4, engine.DemoSendExpFragment(ref buffer, n));
            };
            send();
            // StartSRM and then StartMainDrive set the engine sewing, and each DriveDemoEngine
            // call runs it long enough to sew what it holds.
            engine.DemoSendAndGetReply(Header(0x28, TOptimaCmdId.ocnStartSRM, 0x2a, 0, 0));
            engine.DemoSendAndGetReply(Header(0x28, TOptimaCmdId.ocnStartMainDrive, 0x29, 0, 0));
            engine.DriveDemoEngine(3000 * 1000);

            // the frame asks for more and gets the next colour: the colour ends, the drive stops
            OptimaCmdHeader hdr = new OptimaCmdHeader();
            Assert.True(engine.GetNextRequest(ref hdr));
            // A full fragment makes the engine request the next one, with data bytes clr 0 and
            // frag 1, and with receiver and sender swapped against the headers the test sends.
            Assert.Equal(Header(0x2a, TOptimaCmdId.ocnExpFragmentRequest, 0x28, 0, 1), hdr);
            send();
            engine.DriveDemoEngine(3000 * 1000);
            Assert.True(engine.GetNextRequest(ref hdr));
            Assert.Equal((byte)TOptimaCmdId.ocnEmbroideryFinished, hdr.CmdId);
            Assert.False(engine.GetNextRequest(ref hdr));
            // Sending colour 1 does not sew it yet: the engine stops at the colour's end with the
            // counter at one fragment and colour index 0.
            Assert.Equal(OM1_FRAGMENT_SIZE, engine.ProgressCounter);
            Assert.Equal(0u, engine.ColorIndex);

            // the next start sews the next colour
            engine.DemoSendAndGetReply(Header(0x28, TOptimaCmdId.ocnStartMainDrive, 0x29, 0, 0));
            engine.DriveDemoEngine(3000 * 1000);
            Assert.True(engine.GetNextRequest(ref hdr));
            Assert.Equal((byte)TOptimaCmdId.ocnEmbroideryFinished, hdr.CmdId);
            Assert.Equal(OM1_FRAGMENT_SIZE + 3, engine.ProgressCounter);
            Assert.Equal(1u, engine.ColorIndex);
            Assert.Equal(3u, engine.StitchIndex);
            Assert.Equal(new Coordinate(OM1_FRAGMENT_SIZE, 3), engine.XYPosAbsolute);
        }
    }
}

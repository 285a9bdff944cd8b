/*
 * These tests check the halogen lamps, zoom servo, focus, stage and stage axes against the
 * simulated stand. Stand values or sample frames are seeded before the library starts, and the
 * parts are then driven through the API or fed stand messages via Msg and Status. Held reads back
 * what the library last wrote by sending a read through the library's own CAN port, so tests can
 * inspect the exact command bytes, such as the move-mode byte. WaitFor polls every asynchronous
 * effect, and version texts seeded on the stand decide which features the focus and stage axes
 * use.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using MTBExample;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using static MTBCtrlCan29Stands.Tests.StandFixture;
using static ZENLELIO.MTB.Api.MTBCmdSetModes;
using static ZENLELIO.MTB.Api.MTBOnOff;

namespace MTBCtrlCan29Stands.Tests
{
    /// <summary>Halogen lamps, zoom servo, focus, stage and its axes on the simulated stand.</summary>
    public class ContinualTests
    {
        const string C = Client;
        const int Node = StandSetup.Node, Motorized = StandSetup.StatusMotorized;

        /// <summary>
        /// Packs the arguments in order into a CAN29 payload, with each argument's type setting its
        /// field width.
        /// </summary>
        static byte[] D(params object[] values) => MTBTool.ConvertCan29Data(values);
        static MTBCtrlLampCan29Stands Lamp(StandFixture s, string name = "MTBTLHalogenLamp") => s.Get<MTBCtrlLampCan29Stands>(name);
        static MTBCtrlServoCan29Stands Zoom(StandFixture s) => s.Get<MTBCtrlServoCan29Stands>("MTBZoom");
        static MTBCtrlFocusCan29Stands Focus(StandFixture s) => s.Get<MTBCtrlFocusCan29Stands>("MTBFocus");
        static MTBCtrlStageAxisCan29Stands Axis(StandFixture s, string xy) => s.Get<MTBCtrlStageAxisCan29Stands>("MTBStageAxis" + xy);

        // what the stand holds for (cmdNr, sub, id) after the library wrote it; null when nothing
        static byte[] Held(StandFixture s, int cmdNr, int sub, int id)
        {
            object result;
            ((MTBCtrlCanPortDevice)s.Root.Device).CanPort.SendReadCan29Msg(Node, 16, 24, (short)cmdNr, (short)sub, new byte[] { (byte)id }, out result, 1);
            return result as byte[];
        }

        static void Msg(StandFixture s, int cmdNr, int sub, params object[] data) => s.Stand.Send(7, (short)cmdNr, (short)sub, 1, D(data));
        /// <summary>
        /// A status message is sub 4 carrying the id byte and a 32-bit status word, so bit masks up
        /// to bit 31 fit.
        /// </summary>
        static void Status(StandFixture s, int cmdNr, int id, int status) => Msg(s, cmdNr, 4, (byte)id, status);
        static void Wait(System.Func<bool> condition) => Assert.True(WaitFor(condition));

        static byte MoveModeByte(StandFixture s, MTBCtrlAxisCan29Stands axis, MTBCmdSetModes mode)
        {
            // Sync is always added, so the set has finished before its stored command is read
            // back. 1000 must differ from the axis's current position for the set to return true.
            Assert.True(axis.SetPosition(C, 1000, mode | Sync, 2000));
            // Byte 5 of the stored sub-1 set command is the move-mode byte the tests compare.
            return Held(s, 0xA3, 1, axis.CanID)[5];
        }

        [Theory]
        [InlineData("none")]
        [InlineData("max")]
        [InlineData("motorization")]
        [InlineData("scale")]
        public void LampInitChecksTheStand(string disagree)
        {
            using var s = new StandFixture(seed: stand =>
            {
                // Sub 6 for lamp id 12 holds the deviation value 550. Each other case seeds one
                // value that disagrees: maximum 30000 (sub 11), status 0x04 (sub 7) or a scale
                // reaching 90 (sub 9).
                stand.SetValue(Node, 0xA2, 6, 12, D((byte)12, (short)550, (short)0));
                if (disagree == "max") stand.SetValue(Node, 0xA2, 11, 12, D((byte)12, (short)30000));
                if (disagree == "motorization") stand.SetValue(Node, 0xA2, 7, 12, D((byte)12, 0x04));
                if (disagree == "scale") stand.SetFrames(Node, 0xA2, 9, 12, new[] { D((byte)12, (short)0, 0f), D((byte)12, (short)32767, 90f) });
            });
            Assert.Equal(disagree != "none", Lamp(s).ConfigurationHasChanged);
            if (disagree == "none")
                Assert.Equal(550, Lamp(s).TypADDeviation);
        }

        /// <summary>
        /// Two samples give a line: 16000 x 100 / 32767 = 48.83. More samples form a table that is
        /// sorted first, so probe 8000 falls between (0, 0) and (16000, 80) and reads 40.
        /// </summary>
        [Theory]
        [InlineData(new short[] { 0, 32767 }, new float[] { 0f, 100f }, 16000, 48.83)]             // two: a line
        [InlineData(new short[] { 32767, 0, 16000 }, new float[] { 100f, 0f, 80f }, 8000, 40.0)]   // more: a table
        public void LampTakesItsScaleFromTheStandSamples(short[] natives, float[] units, int probe, double expected)
        {
            using var s = new StandFixture(seed: stand =>
            {
                // Sub 8 frames name the native and "%" units for lamp id 13, and sub 9 frames pair
                // native values with unit values.
                stand.SetFrames(Node, 0xA2, 8, 13, new[] { D((byte)13, "native"), D((byte)13, "%") });
                stand.SetFrames(Node, 0xA2, 9, 13, natives.Select((n, i) => D((byte)13, n, units[i])).ToArray());
            });
            MTBScale scale = Lamp(s, "MTBRLHalogenLamp").PositionScales["%"];
            Assert.Equal(expected, scale.GetScaledValue(probe), 2);
            Assert.Equal(100.0, scale.GetScaledValue(32767), 6);
        }

        [Fact]
        public void LampSetsIntensityAndSwitchesOnOffAnd3200KSynchronously()
        {
            using var s = new StandFixture();
            var lamp = Lamp(s);
            s.Root.MTBClientMgr.Login("Other");
            // Client "Other" is logged in so it exists but is refused while C holds the lock.
            Assert.True(lamp.Lock(C));
            Assert.True(lamp.SetPosition(C, 16000, Sync, 2000));
            Assert.False(lamp.IsBusy);
            Assert.Equal(16000, lamp.ReadPosition());
            Assert.True(lamp.SetOnOff(C, On, Sync, 2000));
            Assert.True(lamp.IsLockedForClient(C));   // the stand's status word keeps the lock
            Assert.Throws<MTBException>(() => lamp.SetOnOff("Other", Off, Sync, 2000));
            Assert.Equal((On, Off), (lamp.GetOnOff(), lamp.Get3200K()));
            Assert.True(lamp.Set3200K(C, On, Sync, 2000));
            Assert.Equal((On, On), (lamp.GetOnOff(), lamp.Get3200K()));
            // Switching the lamp off also reports 3200K as off, even though 3200K was set on just
            // before.
            Assert.True(lamp.SetOnOff(C, Off, Sync, 2000));
            Assert.Equal((Off, Off), (lamp.GetOnOff(), lamp.Get3200K()));
        }

        [Fact]
        public void LampFollowsTheStandMonitoring()
        {
            using var s = new StandFixture();
            var lamp = Lamp(s);
            var settled = new ConcurrentQueue<int>();
            lamp.MTBPositionSettledEvent += position => settled.Enqueue(position);
            // For lamp id 12, sub 1 marks the lamp busy, sub 2 reports an intermediate position
            // and sub 3 the settled one, which ends busy. Status bit 18 is on/off and bit 19 is
            // 3200K.
            Msg(s, 0xA2, 1, (byte)12);
            Wait(() => lamp.IsBusy);
            Msg(s, 0xA2, 2, (byte)12, (short)1234);
            Wait(() => lamp.Position == 1234);
            Msg(s, 0xA2, 3, (byte)12, (short)2000);
            Wait(() => !lamp.IsBusy && settled.Contains(2000));
            Status(s, 0xA2, 12, 1 << 18 | 1 << 19);
            Wait(() => lamp.OnOff == On && lamp._3200K == On);
            Status(s, 0xA2, 12, 1 << 18);
            Wait(() => lamp.OnOff == On && lamp._3200K == Off);
        }

        [Fact]
        public void LampOfTheNewLightPathBecomesActiveAndTakesOverTheOther()
        {
            using var s = new StandFixture(seed: stand =>
            {
                // Id 13 is seeded with intensity 5000 and a byte 1 under 0xA0/0x20. After the
                // switch moves to position 2, the TL lamp is expected to report that intensity and
                // On.
                stand.SetValue(Node, 0xA2, 1, 13, D((byte)13, (short)5000));
                stand.SetValue(Node, 0xA0, 0x20, 13, new byte[] { 13, 1 });
            });
            MTBCtrlLampCan29Stands tl = Lamp(s), rl = Lamp(s, "MTBRLHalogenLamp");
            Assert.True(rl.IsActive && !tl.IsActive);
            Assert.True(s.Get<MTBCtrlRLTLSwitchCan29Stands>("MTBRLTLSwitch").SetPosition(C, 2, Sync, 2000));
            Wait(() => tl.IsActive && !rl.IsActive && tl.ReadPosition() == 5000 && tl.GetOnOff() == On);
        }

        [Theory]
        [InlineData("MTBTLHalogenLamp", 0xA2, 12)]
        [InlineData("MTBZoom", 0xA4, 9)]
        public void LockKeepsOtherClientsOutAndFollowsTheStandLockBit(string name, int cmdNr, int id)
        {
            using var s = new StandFixture();
            var part = s.Get<MTBCtrlContinual>(name);
            s.Root.MTBClientMgr.Login("Other");
            Assert.True(part.Lock(C));
            Assert.Throws<MTBException>(() => part.SetPosition("Other", 100, Sync, 2000));
            Assert.True(part.SetPosition(C, 100, Sync, 2000));
            Assert.True(part.Unlock(C));
            Assert.False(part.IsLocked);
            // Status bit 6 next to the motorized bits is the stand-side lock, attributed to client
            // "MainCtrl". Clearing it unlocks.
            Status(s, cmdNr, id, Motorized | 1 << 6);
            Wait(() => part.IsLockedForClient("MainCtrl"));
            Status(s, cmdNr, id, Motorized);
            Wait(() => !part.IsLocked);
        }

        [Theory]
        [InlineData(32767)]
        [InlineData(16383)]
        public void ZoomAdoptsTheStandMaximumAndSetsPositionsWithinIt(short max)
        {
            using var s = new StandFixture(seed: stand =>
            {
                // Zoom id 9 is seeded with a maximum of either 32767 or 16383, and a two-sample
                // scale running from 0.5 at zero to 4 at that maximum.
                stand.SetValue(Node, 0xA4, 11, 9, D((byte)9, max));
                stand.SetFrames(Node, 0xA4, 9, 9, new[] { D((byte)9, (short)0, 0.5f), D((byte)9, max, 4f) });
            });
            var zoom = Zoom(s);
            Assert.False(zoom.ConfigurationHasChanged);
            Assert.Equal(4.0, zoom.PositionScales["x"].GetScaledValue(max), 6);
            Assert.True(zoom.SetPosition(C, max, Sync, 2000));
            Assert.Equal(max, zoom.ReadPosition());
            // One past the stand maximum is refused, so the call returns false rather than
            // throwing.
            Assert.False(zoom.SetPosition(C, max + 1, Sync, 2000));
        }

        [Fact]
        public void ZoomMovesAndStops()
        {
            using var s = new StandFixture();
            // Move starts a continuous motion at speed 200, which lasts until Stop or a matching
            // reply from the stand.
            Assert.True(Zoom(s).Move(C, 200));
            Thread.Sleep(100);   // the move's reply does not end it
            Assert.True(Zoom(s).IsBusy);
            Assert.True(Zoom(s).Stop(C));
            Wait(() => !Zoom(s).IsBusy);
        }

        [Fact]
        public void ZoomFollowsItsMonitoringAndReplyMessages()
        {
            using var s = new StandFixture();
            var zoom = Zoom(s);
            Msg(s, 0xA4, 1, (byte)9);
            Wait(() => zoom.IsBusy);
            Msg(s, 0xA4, 2, (byte)9, (short)3000);
            Wait(() => zoom.Position == 3000);
            Msg(s, 0xA4, 3, (byte)9, (short)3100);
            Wait(() => !zoom.IsBusy && zoom.Position == 3100);
            Assert.True(zoom.Move(C, 200));
            // Without this class-8 reply the zoom would stay busy after Move.
            s.Stand.Send(8, 0xA4, 0x20, 1, new byte[] { 9, 0, 0, 0xF0, 0 });   // the reply that ends the move
            Wait(() => !zoom.IsBusy);
        }

        [Theory]
        [InlineData("3.0150", "1.500", true, 6, true)]
        [InlineData("3.0100", "1.500", true, 0, true)]     // mode byte from 3.015 on
        [InlineData("3.0", "1.500", true, 0, false)]       // unreadable: taken as 3.0; stop message above 3.0 only
        [InlineData("2.9990", "1.500", false, 0, false)]
        [InlineData("3.0150", "1.315", false, 0, true)]
        [InlineData("3.0150", "2.000", false, 0, true)]
        [InlineData("3.0150", "2.105", false, 0, true)]
        [InlineData("3.0150", "2.200", true, 6, true)]
        [InlineData("3.0150", "3.000", false, 0, true)]
        [InlineData("3.0150", "3.100", true, 6, true)]
        public void FocusReadsItsVersionOnceAndItGatesSpeedMoveModeAndStop(string focusVersion, string standVersion, bool speed, byte fastest, bool stopMessage)
        {
            // The focus version text sits at node 29 (2, 1). The rows show that speed and the
            // fastest move mode need focus 3.015 or later and a stand version of 1.500, 2.200 or
            // 3.100. They are off for stand versions 1.315, 2.000, 2.105 and 3.000, and a focus
            // below 3.0 loses speed and the stop message.
            using var s = new StandFixture(standVersion, stand => stand.SetText(29, 2, 1, focusVersion));
            var focus = Focus(s);
            Assert.Equal(speed ? 50 : 0, focus.ReadContinualSpeed());
            Assert.Equal(speed ? 20 : 0, focus.ReadContinualAcceleration());
            Assert.Equal(fastest, MoveModeByte(s, focus, Fastest | NoOptimization));
            int settled = 0;
            focus.MTBPositionSettledEvent += p => Interlocked.Increment(ref settled);
            Assert.True(focus.Move(C, 100));
            Assert.True(focus.Stop(C));
            Wait(() => !focus.IsBusy && settled > 0);
            // With a stop message, the stored move keeps its 100. Without one, Stop is sent as a
            // move of 0 that overwrites it; the long is read from offset 1, after the id byte.
            Assert.Equal(stopMessage, Held(s, 0xA3, 0, 7) != null);
            Assert.Equal(stopMessage ? 100 : 0, MTBTool.ConvertCan29Long(Held(s, 0xA3, 0x20, 7), 1));   // else a move of 0
            float version = focus.ApplicationVersion;
            // Changing the stand text afterwards must not change ApplicationVersion.
            s.Stand.SetText(29, 2, 1, "3.1000");
            Assert.Equal(version, focus.ApplicationVersion);   // read once
        }

        /// <summary>
        /// Each row combines mode flags to show which flag wins and which byte results; for
        /// example, SetRelative with SetAbsolute gives 1.
        /// </summary>
        [Theory]
        [InlineData("MTBFocus", Normal | Fastest, 0x01)]
        [InlineData("MTBFocus", Fastest | Slowest, 0x02)]
        [InlineData("MTBFocus", Slowest | IgnoreFreeWheel, 0x0B)]
        [InlineData("MTBStageAxisY", SetRelative | SetAbsolute, 1)]
        [InlineData("MTBStageAxisY", SetAbsolute | SetWithoutLoad, 6)]
        [InlineData("MTBStageAxisY", SetHard | SetWithoutSWLimits, 11)]
        [InlineData("MTBStageAxisY", SetWithoutLoad, 4)]
        public void AxisMapsTheMoveMode(string name, MTBCmdSetModes mode, byte expected)
        {
            using var s = new StandFixture();
            Assert.Equal(expected, MoveModeByte(s, s.Get<MTBCtrlAxisCan29Stands>(name), mode));
        }

        [Fact]
        public void FocusClosedLoopIsStatusBit31()
        {
            using var s = new StandFixture();
            Assert.Equal(Off, Focus(s).GetClosedLoop());
            // 1 << 31 is the sign bit of the int status word, so the closed-loop state is read
            // from a negative value.
            s.Stand.SetValue(Node, 0xA3, 7, 7, D((byte)7, Motorized | 1 << 31));
            Assert.Equal(On, Focus(s).GetClosedLoop());
        }

        /// <summary>
        /// Bits 11, 13 and 15 mean load position, positive software limit and positive hardware
        /// limit. Bits 10, 12 and 14 are their work and negative counterparts.
        /// </summary>
        [Theory]
        [InlineData(1 << 11 | 1 << 13 | 1 << 15, MTBLoadWorkPosition.userAXIS_LOAD, MTBLimits.SWPosLimit, MTBLimits.HWPosLimit)]
        [InlineData(1 << 10 | 1 << 12 | 1 << 14, MTBLoadWorkPosition.userAXIS_WORK, MTBLimits.SWNegLimit, MTBLimits.HWNegLimit)]
        public void FocusTakesLoadWorkAndLimitsFromTheStatus(int bits, MTBLoadWorkPosition loadWork, MTBLimits sw, MTBLimits hw)
        {
            using var s = new StandFixture();
            var focus = Focus(s);
            var events = new ConcurrentQueue<(string, bool, int)>();
            focus.MTBLoadWorkChangedEvent += lw => events.Enqueue(("lw", true, (int)lw));
            focus.MTBSWLimitReachedEvent += (reached, limit) => events.Enqueue(("sw", reached, (int)limit));
            focus.MTBHWLimitReachedEvent += (reached, limit) => events.Enqueue(("hw", reached, (int)limit));
            Status(s, 0xA3, 7, Motorized | bits);
            Wait(() => focus.GetLoadWork() == loadWork && focus.IsOnSWLimit == sw && focus.IsOnHWLimit == hw);
            Status(s, 0xA3, 7, Motorized);
            // Clearing the bits raises three more events: load/work reports 0, and each limit
            // event reports not reached with the limit that was left. The check uses
            // Assert.Contains because the order of the six events is not fixed.
            Wait(() => events.Count >= 6 && (focus.GetLoadWork(), focus.IsOnSWLimit, focus.IsOnHWLimit) == (MTBLoadWorkPosition.NoLoadWork, MTBLimits.NoLimit, MTBLimits.NoLimit));
            foreach (var expected in new[] { ("lw", true, (int)loadWork), ("sw", true, (int)sw), ("hw", true, (int)hw),
                                              ("lw", true, 0), ("sw", false, (int)sw), ("hw", false, (int)hw) })
                Assert.Contains(expected, events);
        }

        [Fact]
        public void FocusOilStopBitRaisesTheChangerEventOnAChange()
        {
            using var s = new StandFixture();
            var changer = s.Get<MTBCtrlObjectiveChangerCan29Stands>("MTBObjectiveChanger");
            var states = new ConcurrentQueue<bool>();
            changer.MTBOilStopChangedEvent += state => states.Enqueue(state);
            // The repeated identical status must raise no event, so exactly one true and one false
            // are expected. They are sorted before comparing because only their count and values
            // matter.
            Status(s, 0xA3, 7, Motorized | 1 << 16);
            Status(s, 0xA3, 7, Motorized | 1 << 16);
            Wait(() => changer.OilStopActive);
            Status(s, 0xA3, 7, Motorized);
            Wait(() => !changer.OilStopActive && states.Count >= 2);
            Thread.Sleep(100);
            Assert.Equal(new[] { false, true }, states.OrderBy(b => b));
        }

        [Fact]
        public void StageHoldsItsAxesAndSettlesWithThem()
        {
            using var s = new StandFixture();
            var stage = s.Get<MTBCtrlStageCan29Stands>("MTBStage");
            // The stage exposes the same axis instances that are configured under MTBStageAxisX
            // and MTBStageAxisY.
            Assert.Same(Axis(s, "X"), stage.XAxis);
            Assert.Same(Axis(s, "Y"), stage.YAxis);
            int settled = 0;
            stage.MTBPositionSettledEvent += () => Interlocked.Increment(ref settled);
            Assert.True(Axis(s, "X").SetPosition(C, 1200, Sync | SetAbsolute, 2000));
            Wait(() => settled > 0 && !stage.IsBusy);
            Assert.Equal(1200, Axis(s, "X").ReadPosition());
            // A relative set adds to the current position: 1200 + 3000 = 4200.
            Assert.True(Axis(s, "X").SetPosition(C, 3000, Sync | SetRelative, 2000));
            Assert.Equal(4200, Axis(s, "X").ReadPosition());
        }

        [Theory]
        [InlineData("Tango 2.1", false)]
        [InlineData("XY_MOTV", true)]
        [InlineData("MCU 2008", false)]
        [InlineData("other", false)]   // unknown: taken as TANGO
        public void StageAxisActsOnItsControllerType(string text, bool itk)
        {
            // The controller text for axis id 38 sits at (2, 9). "XY_MOTV" selects the variant
            // without speed or acceleration control, with mode byte 0 and a stop sent as a move of
            // 0. Any other text gets speed 50, mode byte 2 and a stop message.
            using var s = new StandFixture(seed: stand => stand.SetText(38, 2, 9, text));
            var x = Axis(s, "X");
            Assert.Equal(itk ? 0 : 50, x.ReadContinualSpeed());
            Assert.Equal(!itk, x.SetContinualAcceleration(C, 30));
            Assert.Equal(itk ? 0 : 2, MoveModeByte(s, x, SetAbsolute));
            Assert.True(x.Stop(C));
            Assert.Equal(!itk, Held(s, 0xA3, 0, 38) != null);     // the stop message
            Assert.Equal(itk, Held(s, 0xA3, 0x20, 38) != null);   // a move of 0
        }

        [Fact]
        public void StageAxisReadsItsClosedLoop()
        {
            using var s = new StandFixture();
            Assert.Equal(On, Axis(s, "X").GetClosedLoop());
            // Node 38, command 95, sub 160 holds the closed-loop byte for axis 38; 0 reads as Off.
            s.Stand.SetValue(38, 95, 160, 38, new byte[] { 38, 0 });
            Assert.Equal(Off, Axis(s, "X").GetClosedLoop());
        }

        [Fact]
        public void StageIsBusyWhileAnyAxisIsBusy()
        {
            using var s = new StandFixture();
            var stage = s.Get<MTBCtrlStageCan29Stands>("MTBStage");
            // Ids 38 and 39 are the X and Y axes. The stage stays busy until both have settled.
            Msg(s, 0xA3, 1, (byte)38);
            Wait(() => stage.XAxis.IsBusy && stage.IsBusy);
            Msg(s, 0xA3, 1, (byte)39);
            Wait(() => stage.YAxis.IsBusy);
            Msg(s, 0xA3, 3, (byte)38, 0);
            Wait(() => !stage.XAxis.IsBusy);
            Assert.True(stage.IsBusy);
            Msg(s, 0xA3, 3, (byte)39, 0);
            Wait(() => !stage.YAxis.IsBusy && !stage.IsBusy);
        }

        [Fact]
        public void ParcentralCorrectionOffsetReachesEachAxis()
        {
            using var s = new StandFixture(seed: stand =>
            {
                // Command 0x15 sub 0x36 carries each axis's offset as a signed 32-bit value, keyed
                // by axis id.
                stand.SetValue(Node, 0x15, 0x36, 38, D((byte)38, 120));
                stand.SetValue(Node, 0x15, 0x36, 39, D((byte)39, -80));
            });
            Assert.Equal((120, -80), (Axis(s, "X").CorrectionOffset, Axis(s, "Y").CorrectionOffset));
            // A message for id 39 changes only the Y offset; X keeps 120.
            Msg(s, 0x15, 0x36, (byte)39, 300);
            Wait(() => Axis(s, "Y").CorrectionOffset == 300);
            Assert.Equal(120, Axis(s, "X").CorrectionOffset);
        }
    }
}

/*
 * Checks the microscope manager of the stand driver against a simulated stand, covering
 * version-dependent start-up, laser-safety polling, correction switches, stored correction values,
 * contrast and light modes, key labels and objective protection. Settings are checked by reading
 * the written descriptor entry back from the stand through the root device. The manager's cached
 * value and its changed event are checked with WaitFor, since they follow the stand's asynchronous
 * messages. Seed callbacks prepare stand values and configure callbacks edit the configuration XML
 * before the fixture starts.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Xml;
using CZCANSRVLib;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using static MTBCtrlCan29Stands.Tests.StandFixture;
using static ZENLELIO.MTB.Api.MTBContrastManagerContrastMethods;
using static ZENLELIO.MTB.Api.MTBContrastManagerModes;
using static ZENLELIO.MTB.Api.MTBLaserSafety;
using static ZENLELIO.MTB.Api.MTBLightManagerModes;

namespace MTBCtrlCan29Stands.Tests
{
    public class ManagerTests
    {
        /// <summary>
        /// Node that the manager's stand values are seeded under, such as the laser-safety node
        /// report and the contrast method words.
        /// </summary>
        const int Node = 32;
        /// <summary>
        /// Entry type codes passed to SetDescriptor: BOOL for one-byte on/off entries, LONG for
        /// 32-bit values.
        /// </summary>
        const byte BOOL = 1, LONG = 6;
        /// <summary>
        /// Descriptors holding the manager's entries. Focus holds the correction switches and
        /// stored correction values; Light holds dazzle protection, the contrast mode pair and the
        /// light-manager entries.
        /// </summary>
        const ushort Focus = 0x1100, Light = 0x1200;
        const MTBOnOff On = MTBOnOff.On;
        const MTBLaserSafety Int = MTB_SAFETY_INTERRUPTABLE, Not = MTB_SAFETY_NOTINTERRUPTABLE;
        static readonly byte[] ValueEntries = { 67, 147, 163 };   // Z, X, Y of position 3

        static MTBCtrlMicroscopeManagerCan29Stands Manager(StandFixture s) => s.Get<MTBCtrlMicroscopeManagerCan29Stands>("MTBMicroscopeManager");

        /// <summary>A descriptor entry as the stand holds it.</summary>
        static object Entry(StandFixture s, ushort descriptor, byte entry, Type type = null) =>
            ((MTBCtrlCan29Device)s.Root.Device).ReadDescriptorCmd(false, descriptor, entry, type ?? typeof(byte));

        /// <summary>
        /// Makes the main node report node 0x2D with the given state, and gives that node its
        /// version, mode and 32-bit status word. In the tests below, state 2 lets polling run and
        /// state 1 stops it.
        /// </summary>
        static void Safety(SimulatedStand st, byte nodeState, byte version, byte mode, int status)
        {
            st.SetValue(Node, 0xA0, 0xFE, 0x2D, new byte[] { 0x2D, nodeState });
            st.SetValue(0x2D, 0xA6, 1, 0, new byte[] { 0, version });
            st.SetValue(0x2D, 0xA6, 2, 0, new byte[] { 0, mode });
            st.SetValue(0x2D, 0xA6, 3, 0, MTBTool.ConvertCan29Data((byte)0, status));
        }

        static void SeedValues(SimulatedStand st)
        {
            // Seeds 100, 200 and 300 into the Z, X and Y entries so that each axis can be told
            // apart when read back.
            for (int i = 0; i < 3; i++)
                st.SetDescriptor(Focus, ValueEntries[i], LONG, MTBTool.ConvertCan29Data(100 * (i + 1)));
        }

        /// <summary>
        /// Versions 1.500 and 1.100 add the 3200K safe mode to Classic. Key 9 is labelled "Key 10"
        /// for 1.500 and 2.500 and left empty for 1.100 and 0.800.
        /// </summary>
        [Theory]
        [InlineData("1.500", MTBClassic | MTBFix3200KSafeMode, "Key 10")]
        [InlineData("1.100", MTBClassic | MTBFix3200KSafeMode, "")]
        [InlineData("2.500", MTBClassic, "Key 10")]
        [InlineData("0.800", MTBClassic, "")]
        public void StartTakesLightManagerModesAndKeyLabelsByVersion(string version, MTBLightManagerModes modes, string label)
        {
            using (var s = new StandFixture(version))
            {
                Assert.Equal(modes, Manager(s).GetLightManagerModes());
                Assert.Equal(label, Manager(s).GetKeyLabel(9));
            }
        }

        /// <summary>
        /// Each row pairs a node version and mode with a status word. The trailing comments name
        /// the rule the driver applies for that version, and mode 0 gives deactivated whatever the
        /// status.
        /// </summary>
        [Theory]
        [InlineData(150, 1, 0x04008000, Int)]    // below 200: the key switch alone
        [InlineData(202, 1, 0x04008000, Int)]    // box: key switch
        [InlineData(202, 2, 0x04008000, Not)]    // hood: key switch and LEDG
        [InlineData(202, 2, 0x8000, Int)]
        [InlineData(202, 3, 0x8000, Not)]        // other mode
        [InlineData(204, 1, 0x04008000, Not)]    // 204/207/208: key switch and LEDG
        [InlineData(208, 1, 0x8000, Int)]
        [InlineData(205, 2, 0x04008000, Int)]    // key switch
        [InlineData(205, 2, 0, Not)]
        [InlineData(220, 1, 0, Int)]             // 201/220: LEDG alone
        [InlineData(201, 1, 0x04008000, Not)]
        [InlineData(203, 1, 0x8000, Not)]        // unlisted
        [InlineData(150, 0, 0x8000, MTB_SAFETY_DEACTIVATED)]
        public void LaserSafetyIsPolledByVersionModeAndBits(byte version, byte mode, int status, MTBLaserSafety expected)
        {
            // The first poll result is raised as an event. The wait is 2.5 s because the value
            // only arrives with the polling cycle.
            using (var s = new StandFixture(seed: st => Safety(st, 2, version, mode, status)))
            {
                MTBLaserSafety? seen = null;
                Manager(s).MTBLaserSafetyChangedEvent += v => seen = v;
                Assert.True(WaitFor(() => seen != null, 2500));
                Assert.Equal(expected, seen);
            }
        }

        [Fact]
        public void LaserSafetyPollFollowsTheNode()
        {
            using (var s = new StandFixture(seed: st => Safety(st, 2, 205, 1, 0)))
            {
                var m = Manager(s);
                Assert.True(WaitFor(() => m.LaserSafety == Not));
                // Only the stored status changes and no message is sent, so the new value must
                // come from a later poll.
                s.Stand.SetValue(0x2D, 0xA6, 3, 0, MTBTool.ConvertCan29Data((byte)0, 0x8000));
                Assert.True(WaitFor(() => m.LaserSafety == Int, 2500));
            }
        }

        [Fact]
        public void NoLaserSafetyNodeNoPolling()
        {
            // Node state 1 means polling never starts, so no event is raised within 1.5 s even
            // though the status is valid.
            using (var s = new StandFixture(seed: st => Safety(st, 1, 205, 1, 0x8000)))
            {
                bool raised = false;
                Manager(s).MTBLaserSafetyChangedEvent += v => raised = true;
                Assert.False(WaitFor(() => raised, 1500));
            }
        }

        [Fact]
        public void CorrectionSwitchesFollowTheStandAndOffsetsGoToTheStageAxes()
        {
            using (var s = new StandFixture(seed: st =>
            {
                // Entries 38 and 39 carry the X and Y offsets. Y is negative to check that the
                // sign survives.
                st.SetValue(Node, 0x15, 0x36, 38, MTBTool.ConvertCan29Data((byte)38, 1234));
                st.SetValue(Node, 0x15, 0x36, 39, MTBTool.ConvertCan29Data((byte)39, -567));
            }))
            {
                var x = s.Get<MTBCtrlStageAxisCan29Stands>("MTBStageAxisX");
                var y = s.Get<MTBCtrlStageAxisCan29Stands>("MTBStageAxisY");
                Assert.Equal(new[] { 1234, -567 }, new[] { x.CorrectionOffset, y.CorrectionOffset });
                // A message for entry 39 alone updates only Y; X keeps 1234.
                s.Stand.Send(7, 0x15, 0x36, 0, MTBTool.ConvertCan29Data((byte)39, 222));
                Assert.True(WaitFor(() => y.CorrectionOffset == 222 && x.CorrectionOffset == 1234));

                var m = Manager(s);
                var seen = new ConcurrentDictionary<string, MTBOnOff>();
                m.MTBParfocalCorrectionChangedEvent += v => seen["pfc"] = v;
                m.MTBParcentralCorrectionOnOffChangedEvent += v => seen["pcc"] = v;
                m.MTBParcentralCorrectionSilentModeOnOffChangedEvent += v => seen["silent"] = v;
                m.MTBLoadWorkCouplingOnOffChangedEvent += v => seen["lwc"] = v;
                m.MTBDazzleProtectionOnOffChangedEvent += v => seen["dazzle"] = v;
                // Each setter writes its own entry, and the cached value changes only when the
                // stand's resulting message arrives.
                m.SetParfocalCorrectionOnOff(Client, On);
                m.SetParcentralCorrectionOnOff(Client, On);
                m.SetParcentralCorrectionSilentModeOnOff(Client, On);
                m.SetLoadWorkCouplingOnOff(Client, On);
                m.SetDazzleProtectionOnOff(Client, On);

                // the driver raises each event before it keeps the value
                Assert.True(WaitFor(() => seen.Count == 5 && seen.Values.All(v => v == On)
                    && new[] { m.GetParfocalCorrectionOnOff(), m.GetParcentralCorrectionOnOff(), m.GetParcentralCorrectionSilentModeOnOff(),
                    m.GetLoadWorkCouplingOnOff(), m.GetDazzleProtectionOnOff() }.All(v => v == On)));
                // Each switch has its own entry, read back as 1: parfocal 0x40, parcentral 0x90,
                // silent mode 0x8F and load/work coupling 0x31 in Focus, dazzle protection 0x11 in
                // Light.
                Assert.All(new[] { Entry(s, Focus, 0x40), Entry(s, Focus, 0x90), Entry(s, Focus, 0x8F), Entry(s, Focus, 0x31), Entry(s, Light, 0x11) },
                    v => Assert.Equal((byte)1, v));
            }
        }

        [Fact]
        public void ParfocalParcentralValuesAreReadWrittenAndReported()
        {
            using (var s = new StandFixture(seed: SeedValues))
            {
                var values = Manager(s).ParfocalParcentralValues;
                // GetValues takes a list of positions and returns Z, X, Y for position 3 in that
                // order.
                Assert.True(values.GetValues(new[] { 3 }, out int[] read));
                Assert.Equal(new[] { 100, 200, 300 }, read);

                var seen = new ConcurrentDictionary<string, int>();
                values.MTBParfocalValueChangedEvent += (p, v) => seen["z" + p[0]] = v;
                values.MTBParcentralXValueChangedEvent += (p, v) => seen["x" + p[0]] = v;
                values.MTBParcentralYValueChangedEvent += (p, v) => seen["y" + p[0]] = v;
                // SetValues writes all three entries; -22 checks that negative values are stored
                // as signed 32-bit numbers.
                Assert.True(values.SetValues(Client, new[] { 3 }, new[] { 11, -22, 33 }));
                Assert.Equal(new[] { 11, -22, 33 }, ValueEntries.Select(e => (int)Entry(s, Focus, e, typeof(int))));
                // Each axis raises its own event with the position list, so the keys become z3, x3
                // and y3.
                Assert.True(WaitFor(() => seen.Count == 3));
                Assert.Equal(new[] { 11, -22, 33 }, new[] { seen["z3"], seen["x3"], seen["y3"] });
            }
        }

        [Fact]
        public void WithoutTwoStandAxesParcentralCorrectionIsOffAndValuesCarryOnlyZ()
        {
            using (var s = new StandFixture(seed: SeedValues, configure: doc =>
            {
                // Removing the Y axis leaves the stage with fewer than two axes.
                XmlNode y = doc.SelectSingleNode("//component[@name='MTBStage']/YAxis");
                y.ParentNode.RemoveChild(y);
            }))
            {
                var m = Manager(s);
                // Without parcentral correction, reads return 0 for X and Y, and writes change
                // only Z, leaving the seeded 200 and 300 in place.
                Assert.False(m.HasParcentralCorrection);
                m.ParfocalParcentralValues.GetValues(new[] { 3 }, out int[] read);
                Assert.Equal(new[] { 100, 0, 0 }, read);
                m.ParfocalParcentralValues.SetValues(Client, new[] { 3 }, new[] { 7, 8, 9 });
                Assert.Equal(new[] { 7, 200, 300 }, ValueEntries.Select(e => (int)Entry(s, Focus, e, typeof(int))));
            }
        }

        /// <summary>
        /// The mode is the pair of Light entries 0x12 and 0x13: 0/0 Manual, 0/1 AutoLiveOnly, 1/1
        /// Auto, 1/0 DirectControlled.
        /// </summary>
        [Theory]
        [InlineData(0, 0, MTBManual)]
        [InlineData(0, 1, MTBAutoLiveOnly)]
        [InlineData(1, 1, MTBAuto)]
        [InlineData(1, 0, MTBDirectControlled)]
        public void ContrastManagerModeIsReadFromBothEntries(byte e12, byte e13, MTBContrastManagerModes expected)
        {
            using (var s = new StandFixture(seed: st =>
            {
                st.SetDescriptor(Light, 0x12, BOOL, new[] { e12 });
                st.SetDescriptor(Light, 0x13, BOOL, new[] { e13 });
            }))
            {
                Assert.Equal(expected, Manager(s).GetContrastManagerMode());
            }
        }

        [Fact]
        public void ContrastManagerModeIsWrittenAsTwoEntriesAndFollowsTheirMessages()
        {
            using (var s = new StandFixture())
            {
                var m = Manager(s);
                var seen = new ConcurrentQueue<MTBContrastManagerModes>();
                m.MTBContrastManagerModeChangedEvent += v => seen.Enqueue(v);
                // mode set, entries 0x12/0x13 written, mode kept from their two messages
                var steps = new[] { (MTBAuto, 1, 1, MTBAuto), (MTBAutoLiveOnly, 0, 1, MTBAutoLiveOnly), (MTBAuto, 1, 1, MTBAuto),
                    (MTBDirectControlled, 0, 0, MTBManual), (MTBAuto, 1, 1, MTBAuto) };
                // DirectControlled is written as 0/0, so the mode kept from the stand's messages
                // is Manual, not the one that was set.
                foreach (var (mode, e12, e13, kept) in steps)
                {
                    m.SetContrastManagerMode(Client, mode);
                    // The first entry is cast through byte to int so both array elements are int.
                    Assert.Equal(new[] { e12, e13 }, new[] { (int)(byte)Entry(s, Light, 0x12), (byte)Entry(s, Light, 0x13) });
                    Assert.True(WaitFor(() => m.GetContrastManagerMode() == kept && seen.LastOrDefault() == kept), mode.ToString());
                }
                // the stand switches entry 0x13 off alone
                s.Stand.Send(7, 0xA0, 5, 0, new byte[] { 0x12, 0x00, 0x13, BOOL, 0 });
                // From Auto (1/1), switching only 0x13 off leaves 1/0, which reads as
                // DirectControlled.
                Assert.True(WaitFor(() => m.GetContrastManagerMode() == MTBDirectControlled));
            }
        }

        [Theory]
        [InlineData(TL_BF_On, 0x1)]
        [InlineData(TL_DF_On, 0x2)]
        [InlineData(TL_POL_On, 0x4)]
        [InlineData(TL_DIC_On, 0xF0)]
        [InlineData(TL_PH_On, 0xF00)]
        [InlineData(RL_BF_On, 0x10000)]
        [InlineData(RL_DF_On, 0x20000)]
        [InlineData(RL_POL_On, 0x40000)]
        [InlineData(RL_FL_On, 0x80000)]
        [InlineData(RL_LC_On, 0x100000)]
        public void ContrastMethodMapsToTheStandsMaskBothWays(MTBContrastManagerContrastMethods method, int mask)
        {
            using (var s = new StandFixture())
            {
                var m = Manager(s);
                var seen = new ConcurrentDictionary<string, MTBContrastManagerContrastMethods>();
                m.MTBContrastManagerContrastMethodChangedEvent += v => seen["method"] = v;
                m.MTBContrastManagerContrastMethodsChangedEvent += v => seen["methods"] = v;
                // The stand's method word is zeroed first, so the read below shows only what the
                // set wrote.
                s.Stand.SetValue(Node, 0xA0, 0x31, 0, new byte[5]);

                m.SetContrastManagerContrastMethod(Client, method);
                // Reads the word straight from the stand through the CAN port; the 32-bit mask
                // starts at byte offset 1 of the answer.
                Assert.True(((MTBCtrlCanPortDevice)s.Root.Device).CanPort.SendReadCan29Msg(Node, 16, 24, 0xA0, 0x31, (byte)0, out object answer, 0));
                Assert.Equal(mask, MTBTool.ConvertCan29Long((byte[])answer, 1));
                // the driver raises the event before it keeps the method
                Assert.True(WaitFor(() => seen.TryGetValue("method", out var v) && v == method && m.GetContrastManagerContrastMethod() == method));

                // one of the stand's bits of the method is enough
                s.Stand.Send(7, 0xA0, 0x30, 0, MTBTool.ConvertCan29Data((byte)0, mask & -mask));
                // mask & -mask keeps only the lowest set bit, so 0xF00 becomes 0x100. The method
                // must still be recognized from that single bit.
                Assert.True(WaitFor(() => seen.TryGetValue("methods", out var v) && v == method && m.GetContrastManagerContrastMethods() == method));
            }
        }

        [Fact]
        public void LightManagerFrom0807KeepsModeAndOnOffInEntry0x20()
        {
            // From this version entry 0x20 holds both mode and on/off state: 2 for LED 6500K, 1
            // for 3200K, 0 for off. Switching on again writes the mode that was kept, not a fixed
            // value.
            using (var s = new StandFixture("1.500"))
            {
                var m = Manager(s);
                m.SetLightManagerMode(Client, MTBLEDFix6500KSafeMode);
                Assert.Equal((byte)2, Entry(s, Light, 0x20));
                Assert.True(WaitFor(() => m.GetLightManagerMode() == MTBLEDFix6500KSafeMode && m.GetLightManagerTemporaryOnOff() == On));
                m.SetLightManagerTemporaryOnOff(Client, MTBOnOff.MTBOff);
                Assert.Equal((byte)0, Entry(s, Light, 0x20));
                Assert.True(WaitFor(() => m.GetLightManagerTemporaryOnOff() == MTBOnOff.MTBOff));
                Assert.Equal(MTBLEDFix6500KSafeMode, m.GetLightManagerMode());
                m.SetLightManagerTemporaryOnOff(Client, On);      // on again in the kept mode
                Assert.Equal((byte)2, Entry(s, Light, 0x20));
                m.SetLightManagerMode(Client, MTBFix3200KSafeMode);
                Assert.Equal((byte)1, Entry(s, Light, 0x20));
                Assert.True(WaitFor(() => m.GetLightManagerMode() == MTBFix3200KSafeMode));
            }
        }

        [Fact]
        public void LightManagerBefore0807SetsTheModeInEntry0x21()
        {
            // Before that version the mode goes to entry 0x21, 1 for 5000K and 0 for 3200K, while
            // 0x20 is only the on/off flag and leaves the mode unchanged.
            using (var s = new StandFixture("0.800"))
            {
                var m = Manager(s);
                m.SetLightManagerMode(Client, MTBFix5000KSafeMode);
                Assert.Equal((byte)1, Entry(s, Light, 0x21));
                Assert.True(WaitFor(() => m.GetLightManagerMode() == MTBFix5000KSafeMode));
                m.SetLightManagerTemporaryOnOff(Client, On);
                Assert.Equal((byte)1, Entry(s, Light, 0x20));
                Assert.True(WaitFor(() => m.GetLightManagerTemporaryOnOff() == On));
                Assert.Equal(MTBFix5000KSafeMode, m.GetLightManagerMode());
                m.SetLightManagerMode(Client, MTBFix3200KSafeMode);
                Assert.Equal((byte)0, Entry(s, Light, 0x21));
                Assert.True(WaitFor(() => m.GetLightManagerMode() == MTBFix3200KSafeMode));
            }
        }

        [Fact]
        public void KeyLabelsFollowTheStandForKeysZeroToNineAndVirtualKeysExecute()
        {
            using (var s = new StandFixture())
            {
                var m = Manager(s);
                var seen = new ConcurrentDictionary<int, string>();
                m.MTBKeyFunctionsLabelChangedEvent += (k, l) => seen[k] = l;
                // The label for key 9 is stored at entry 0x19 of descriptor 0x1320.
                m.SetKeyLabel(Client, 9, "Snap");
                Assert.Equal("Snap", Entry(s, 0x1320, 0x19, typeof(string)));
                Assert.True(WaitFor(() => m.GetKeyLabel(9) == "Snap" && seen.TryGetValue(9, out string l) && l == "Snap"));
                // Only keys 0 to 9 are valid; 10 and -1 are rejected by the setter, the getter and
                // virtual key execution.
                foreach (int outside in new[] { 10, -1 })
                {
                    Assert.Throws<ArgumentOutOfRangeException>(() => m.SetKeyLabel(Client, outside, "Out"));
                    Assert.Throws<ArgumentOutOfRangeException>(() => m.GetKeyLabel(outside));
                    Assert.Throws<ArgumentOutOfRangeException>(() => m.ExecuteVirtualKey(Client, outside, MTBCmdSetModes.Sync, 0));
                }
                // The rejected key 10 wrote nothing to entry 0x1A, the entry after key 9's.
                Assert.Throws<MTBException>(() => Entry(s, 0x1320, 0x1A));   // unwritten
                m.SetKeyLabel(Client, 0, "Live");
                Assert.True(WaitFor(() => m.GetKeyLabel(0) == "Live"));

                var keys = new ConcurrentQueue<int>();
                m.MTBKeyFunctionsExecuteEvent += k => keys.Enqueue(k);
                Assert.True(m.ExecuteVirtualKey(Client, 4, MTBCmdSetModes.Sync, 0));
                Assert.True(WaitFor(() => keys.Contains(4)));
                // After the sleep, the queue must still hold key 4 only once, so one virtual key
                // press raises exactly one execute event.
                Thread.Sleep(100);
                Assert.Equal(new[] { 4 }, keys);
            }
        }

        /// <summary>
        /// Only a pressed key (1) from 0 to 9 raises the event; key 10 and a released key do not.
        /// </summary>
        [Theory]
        [InlineData(9, 1, true)]
        [InlineData(10, 1, false)]
        [InlineData(2, 0, false)]
        public void HotkeyMessageExecutesPressedKeysZeroToNine(byte key, byte pressed, bool raised)
        {
            using (var s = new StandFixture())
            {
                var keys = new ConcurrentQueue<int>();
                Manager(s).MTBKeyFunctionsExecuteEvent += k => keys.Enqueue(k);
                s.Stand.Send(7, 0xA0, 0x33, 0, new byte[] { 0, key, pressed });
                // The shorter 300 ms wait is enough when no event is expected.
                Assert.Equal(raised, WaitFor(() => keys.Contains(key), raised ? 2000 : 300));
            }
        }

        [Fact]
        public void ObjectiveCorrFocusCorrectionIsLocalAndAllowedOnlyInLoadAtThePosition()
        {
            using (var s = new StandFixture())
            {
                var m = Manager(s);
                var focus = s.Get<MTBCtrlFocusCan29Stands>("MTBFocus");
                // Objective position 2 and the focus in load are both required before the
                // correction can be allowed.
                Assert.True(s.Get<MTBCtrlObjectiveChangerCan29Stands>("MTBObjectiveChanger").SetPosition(Client, 2, MTBCmdSetModes.Sync, 2000));
                s.Stand.Send(7, 0xA3, 4, 0, MTBTool.ConvertCan29Data((byte)7, 0x808));   // focus status: load
                Assert.True(WaitFor(() => focus.GetLoadWork() == MTBLoadWorkPosition.MTBLoad));
                Assert.False(m.ObjectiveCorrFocusCorrectionAllowed(2));                 // off

                m.SetObjectiveCorrFocusCorrectionOnOff(Client, On);
                Assert.Equal(On, m.GetObjectiveCorrFocusCorrectionOnOff());
                // The switch is kept in the driver only: focus entry 0x34 stays unwritten, so
                // TryReadDescriptorCmd returns null.
                Assert.Null(((MTBCtrlCan29Device)s.Root.Device).TryReadDescriptorCmd(false, false, Focus, 0x34));
                Assert.True(m.ObjectiveCorrFocusCorrectionAllowed(2));
                Assert.False(m.ObjectiveCorrFocusCorrectionAllowed(1));                 // changer elsewhere

                s.Stand.Send(7, 0xA3, 4, 0, MTBTool.ConvertCan29Data((byte)7, 0x408));   // work
                Assert.True(WaitFor(() => focus.GetLoadWork() != MTBLoadWorkPosition.MTBLoad));
                Assert.False(m.ObjectiveCorrFocusCorrectionAllowed(2));
            }
        }

        [Fact]
        public void StartMonitoringReadsEachStateOnceAndMessagesOfAnotherTypeAreIgnored()
        {
            using (var s = new StandFixture())
            {
                var m = Manager(s);
                var st = s.Stand;
                // Every switch entry is seeded to 1, Light 0x20 to 2 (LED 6500K), the methods word
                // to 0x80000 (RL_FL_On) and the method word to 0x100, a single bit of TL_PH_On's
                // mask.
                foreach (byte e in new byte[] { 0x40, 0x31, 0x90, 0x8F })
                    st.SetDescriptor(Focus, e, BOOL, new byte[] { 1 });
                foreach (byte e in new byte[] { 0x11, 0x12, 0x13 })
                    st.SetDescriptor(Light, e, BOOL, new byte[] { 1 });
                st.SetDescriptor(Light, 0x20, BOOL, new byte[] { 2 });
                st.SetValue(Node, 0xA0, 0x30, 0, MTBTool.ConvertCan29Data((byte)0, 0x80000));
                st.SetValue(Node, 0xA0, 0x31, 0, MTBTool.ConvertCan29Data((byte)0, 0x100));
                var seen = new ConcurrentDictionary<string, object>();
                m.MTBParfocalCorrectionChangedEvent += v => seen["pfc"] = v;
                m.MTBLoadWorkCouplingOnOffChangedEvent += v => seen["lwc"] = v;
                m.MTBParcentralCorrectionOnOffChangedEvent += v => seen["pcc"] = v;
                m.MTBParcentralCorrectionSilentModeOnOffChangedEvent += v => seen["silent"] = v;
                m.MTBDazzleProtectionOnOffChangedEvent += v => seen["dazzle"] = v;
                m.MTBLightManagerTemporaryOnOffChangedEvent += v => seen["temp"] = v;
                m.MTBContrastManagerModeChangedEvent += v => seen["mode"] = v;
                m.MTBContrastManagerContrastMethodsChangedEvent += v => seen["methods"] = v;
                m.MTBContrastManagerContrastMethodChangedEvent += v => seen["method"] = v;
                m.MTBLightManagerModeChangedEvent += v => seen["light"] = v;

                // StartMonitoring reads each state once and raises one changed event per state,
                // which gives the ten keys.
                Assert.True(m.StartMonitoring(Client));
                Assert.True(WaitFor(() => seen.Count == 10));
                Assert.All(new[] { "pfc", "lwc", "pcc", "silent", "dazzle", "temp" }, k => Assert.Equal(On, seen[k]));
                Assert.Equal(new object[] { MTBAuto, RL_FL_On, TL_PH_On, MTBLEDFix6500KSafeMode },
                    new[] { seen["mode"], seen["methods"], seen["method"], seen["light"] });
                Assert.Equal(On, m.GetParfocalCorrectionOnOff());
                Assert.Equal(MTBAuto, m.GetContrastManagerMode());
                Assert.Equal(MTBLEDFix6500KSafeMode, m.GetLightManagerMode());

                st.Send(7, 0xA0, 5, 0, new byte[] { 0x11, 0x00, 0x40, 2, 0 });     // not on/off typed
                // Names Light entry 0x11 with type BOOL and value 0, so dazzle protection goes
                // off. The preceding message had type 2 and left parfocal correction on.
                st.Send(7, 0xA0, 5, 0, new byte[] { 0x12, 0x00, 0x11, BOOL, 0 });
                Assert.True(WaitFor(() => m.GetDazzleProtectionOnOff() == MTBOnOff.MTBOff));
                Assert.Equal(On, m.GetParfocalCorrectionOnOff());
            }
        }

        [Theory]
        [InlineData("2.170", false)]
        [InlineData("2.180", true)]
        [InlineData("3.000", false)]
        public void ObjectiveProtectionExistsFrom218Below3AndFollowsTheStand(string version, bool exists)
        {
            // The seed marks protection as active. The protection object exists only from 2.180 up
            // to, but not including, 3.000.
            using (var s = new StandFixture(version, st => st.SetValue(Node, 0xA0, 116, 0, new byte[] { 0, 1 })))
            {
                var protection = Manager(s).ObjectiveProtection;
                Assert.Equal(exists, protection != null);
                if (!exists)
                    return;
                Assert.True(protection.IsActive);
                bool? seen = null;
                protection.MTBObjectiveProtectionChangedEvent += v => seen = v;
                // A message with value 0 turns protection off, raises its event and updates
                // IsActive.
                s.Stand.Send(7, 0xA0, 116, 0, new byte[] { 0, 0 });
                Assert.True(WaitFor(() => seen == false));
                Assert.False(protection.IsActive);
            }
        }
    }
}

/*
 * These tests drive the optovar, objective and reflector changers, the RL/TL switch and the
 * shutter against the simulated stand that StandFixture provides. Each test builds a fixture,
 * which can seed stand values or edit the configuration before the library starts. It then fetches
 * a component by configuration name and works it either through the API (SetPosition, Lock,
 * Expose) or by injecting stand messages. Effects that arrive asynchronously are polled with
 * StandFixture.WaitFor. Descriptor changes reuse Event, and user-component output is read back
 * from the XML file in the fixture folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;
using MTBExample;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace MTBCtrlCan29Stands.Tests
{
    public class ChangerTests
    {
        const string Client = StandFixture.Client;
        const MTBCmdSetModes Sync = MTBCmdSetModes.Sync;
        /// <summary>
        /// Type codes placed in descriptor-change payloads, marking the value that follows as a
        /// float or a character string.
        /// </summary>
        const byte FLOAT = 8, CHAR = 9;

        /// <summary>
        /// Typed lookups of the configured components by their configuration names; each call goes
        /// through the fixture rather than holding a reference.
        /// </summary>
        static MTBCtrlOptovarChangerCan29Stands Optovar(StandFixture stand) => stand.Get<MTBCtrlOptovarChangerCan29Stands>("MTBOptovarChanger");
        static MTBCtrlObjectiveChangerCan29Stands Objectives(StandFixture stand) => stand.Get<MTBCtrlObjectiveChangerCan29Stands>("MTBObjectiveChanger");
        static MTBCtrlReflectorChangerCan29Stands Reflectors(StandFixture stand) => stand.Get<MTBCtrlReflectorChangerCan29Stands>("MTBReflectorChanger");

        /// <summary>Descriptor change [id hi, id lo, entry, type, value...] from the stand.</summary>
        static void Descriptor(StandFixture stand, ushort id, int entry, byte type, object value)
        {
            // The descriptor id is split big-endian into two bytes; for example, 0x1410 becomes
            // 0x14 then 0x10. It is followed by the entry, the type code and the value, all packed
            // by ConvertCan29Data.
            Event(stand, 0xA0, 5, (byte)(id >> 8), (byte)id, (byte)entry, type, value);
        }

        /// <summary>Event message (class 7) of the stand.</summary>
        static void Event(StandFixture stand, short cmdNr, short sub, params object[] data)
        {
            // ConvertCan29Data packs the mixed byte, short, int, float and string arguments into
            // one CAN29 payload in argument order, so argument types decide the field widths.
            stand.Stand.Send(7, cmdNr, sub, 0, MTBTool.ConvertCan29Data(data));
        }

        static void Move(MTBCtrlChanger changer, int position)
        {
            // Moving to the position the changer already holds returns false and fails the test,
            // so callers must pick a position different from the current one.
            Assert.True(changer.SetPosition(Client, position, Sync, 2000));
        }

        static void Wait(Func<bool> condition)
        {
            Assert.True(StandFixture.WaitFor(condition));
        }

        static XElement[] UserComponents(StandFixture stand, string id)
        {
            string path = Path.Combine(stand.Folder, MTBCtrlConfiguration.UserComponentsFile);
            // When no user components file has been written yet, an empty array is returned, so
            // Assert.Empty holds before any write instead of throwing on a missing file.
            return File.Exists(path) ? XDocument.Load(path).Root.Elements().Where(e => (string)e.Attribute("ID") == id).ToArray() : new XElement[0];
        }

        /// <summary>
        /// The seed sets node 32, command 0xA1, id 4: sub 11 holds the position count, sub 64 the
        /// monitoring flag and sub 7 the status word. A position count of 4 or status 0x04
        /// disagrees with the configuration. Status 0x2C with monitoring 1 is accepted as
        /// CanOpenMotorized.
        /// </summary>
        [Theory]
        [InlineData(4, 0, 0x08, true, MTBMotorization.Motorized, false)]           // other position count
        [InlineData(3, 1, 0x2C, false, MTBMotorization.CanOpenMotorized, true)]    // monitoring on, swap allowed
        [InlineData(3, 0, 0x04, true, MTBMotorization.Motorized, false)]           // other motorization
        public void InitFromHardwareChecksPositionCountMonitoringAndMotorization(short max, byte monitoring, int status, bool changed, MTBMotorization motorization, bool monitored)
        {
            // The seed delegate runs on the simulated stand before the library initializes and
            // reads these values.
            using (var stand = new StandFixture(seed: s =>
            {
                s.SetValue(32, 0xA1, 11, 4, MTBTool.ConvertCan29Data((byte)4, max));
                s.SetValue(32, 0xA1, 64, 4, new byte[] { 4, monitoring });
                s.SetValue(32, 0xA1, 7, 4, MTBTool.ConvertCan29Data((byte)4, status));
            }))
            {
                var optovar = Optovar(stand);
                Assert.Equal(changed, optovar.ConfigurationHasChanged);
                Assert.Equal(monitored, optovar.IsMonitoring);
                // Motorization is only compared when the configuration was accepted, and the
                // position is only checked when monitoring is on.
                if (!changed)
                    Assert.Equal(motorization, optovar.Motorization);
                if (monitored)
                    Assert.Equal(1, optovar.Position);
            }
        }

        [Theory]
        [InlineData(3, MTBCmdSetModes.Sync, 3)]
        [InlineData(4, MTBCmdSetModes.Sync | MTBCmdSetModes.Relative, 2)]       // 1 + 4 wraps to 2
        [InlineData(-1, MTBCmdSetModes.Sync | MTBCmdSetModes.Relative, 3)]      // 1 - 1 wraps to 3
        public void SetPositionMovesAndEndsSettledAndNotBusy(int position, MTBCmdSetModes mode, int expected)
        {
            using (var stand = new StandFixture())
            {
                var optovar = Optovar(stand);
                int settled = 0;
                optovar.MTBPositionSettledEvent += p => settled = p;

                // With Sync and a 2000 ms timeout, the call returns after the move has finished,
                // so Position, ReadPosition, IsBusy and the SettledEvent handle can be checked
                // straight away. The settled event handler may still run later, hence the Wait.
                Assert.True(optovar.SetPosition(Client, position, mode, 2000));
                Assert.Equal(expected, optovar.Position);
                Assert.Equal(expected, optovar.ReadPosition());
                Assert.False(optovar.IsBusy);
                // WaitOne(0) tests that the handle is already signalled without blocking.
                Assert.True(optovar.SettledEvent.WaitOne(0));
                Wait(() => settled == expected);
            }
        }

        [Fact]
        public void SetPositionToTheCurrentPositionSendsNothing()
        {
            using (var stand = new StandFixture())
            {
                var optovar = Optovar(stand);
                bool sent = false;
                optovar.MTBTargetPositionChangedEvent += p => sent = true;

                // The fixture starts the optovar at position 1, so this set returns false and
                // raises no target change. The 300 ms WaitFor is expected to time out.
                Assert.False(optovar.SetPosition(Client, 1, Sync, 2000));
                Assert.False(optovar.IsBusy);
                Assert.False(StandFixture.WaitFor(() => sent, 300));
            }
        }

        [Fact]
        public void ChangerFollowsTheStandsPositionSettledAndStatusMessages()
        {
            using (var stand = new StandFixture())
            {
                var optovar = Optovar(stand);
                int moved = 0, settled = 0;
                optovar.MTBPositionChangedEvent += p => moved = p;
                optovar.MTBPositionSettledEvent += p => settled = p;

                // Sub 2 reports a position change, sub 3 a settled position and sub 4 the status
                // word, each prefixed with the id byte 4.
                Event(stand, 0xA1, 2, (byte)4, (short)2);
                Wait(() => moved == 2 && optovar.Position == 2);
                Event(stand, 0xA1, 3, (byte)4, (short)3);
                Wait(() => settled == 3 && optovar.Position == 3);

                // 0x48 is 0x08 plus 0x40, and the stand-side lock is attributed to the client name
                // "MainCtrl". Sending 0x08 again clears the lock.
                Event(stand, 0xA1, 4, (byte)4, 0x48);    // lock bit 6
                Wait(() => optovar.IsLockedForClient("MainCtrl"));
                Event(stand, 0xA1, 4, (byte)4, 0x08);
                Wait(() => !optovar.IsLocked);
            }
        }

        [Theory]
        [InlineData(0x00, null)]
        [InlineData(0x12, MTBExceptionCode.ErrAxis)]
        [InlineData(0x0D, MTBExceptionCode.ErrNoInitializedCmd)]
        [InlineData(0x55, MTBExceptionCode.ErrCan29Device)]
        public void ErrorCodeInTheSetResponseRaisesTheErrorEvent(byte error, MTBExceptionCode? expected)
        {
            using (var stand = new StandFixture())
            {
                var optovar = Optovar(stand);
                MTBExceptionCode? raised = null;
                optovar.MTBErrorEvent += (code, message) => raised = code;

                // A class-8 set response for id 4 carries the error code in its last byte. Code 0
                // raises nothing, so the WaitFor then times out and returns false, which matches
                // expected being null.
                stand.Stand.Send(8, 0xA1, 17, 0, new byte[] { 4, 0, 0, 0, error });
                Assert.Equal(expected != null, StandFixture.WaitFor(() => raised != null, 300));
                Assert.Equal(expected, raised);
            }
        }

        [Fact]
        public void LockKeepsOtherClientsOutUntilUnlock()
        {
            using (var stand = new StandFixture())
            {
                var optovar = Optovar(stand);
                // After Lock, another client's set throws WrongLockingID, the owner's set still
                // moves, and Unlock only succeeds for the owner.
                Assert.True(optovar.Lock(Client));
                Assert.Equal(MTBExceptionCode.WrongLockingID,
                    Assert.Throws<MTBException>(() => optovar.SetPosition("Other", 2, Sync, 2000)).Code);
                Move(optovar, 2);     // the locked set command
                Assert.Equal(2, optovar.ReadPosition());
                Assert.False(optovar.Unlock("Other"));
                Assert.True(optovar.Unlock(Client));
                Assert.False(optovar.IsLocked);
            }
        }

        [Fact]
        public void ObjectivesComeFromTheXmlByIDOrFromTheDescriptorsWrittenToTheUserFile()
        {
            using (var stand = new StandFixture(seed: s =>
            {
                // Text and value descriptors for id 0x1410 are seeded; the element built at
                // position 1 is expected to carry these immersion, contrast and DIC prism values.
                StandSetup.Text(s, 0x1410, 0x14, "Water");
                StandSetup.Text(s, 0x1410, 0x15, "DF");
                s.SetDescriptor(0x1410, 0x81, 1, new byte[] { 3 });
            }))
            {
                var objectives = Objectives(stand);
                MTBCtrlObjectiveCan29Stands known = Assert.IsType<MTBCtrlObjectiveCan29Stands>(objectives.GetElement(1));
                Assert.Equal("Plan 5x/0.12", known.Name);
                Assert.Equal(5, known.Magnification);
                Assert.Equal("Water", known.xn4_Immersion);
                Assert.Equal("DF", known.xn5_Contrast);
                Assert.Equal(3, known.x8n_DICPrism);
                // Position 1 resolves through the XML by its ID, so nothing is written to the user
                // file. Position 6 is unknown, so it is built from descriptors and written exactly
                // once.
                Assert.Empty(UserComponents(stand, "Objective.100005-0000-000"));

                MTBCtrlObjectiveCan29Stands unknown = Assert.IsType<MTBCtrlObjectiveCan29Stands>(objectives.GetElement(6));
                Assert.Equal("Plan 63x/1.4 Oil", unknown.Name);
                Assert.Equal(63, unknown.Magnification);
                Assert.Equal("Objective.900063-0000-000", unknown.ID);
                Assert.Equal("Plan 63x/1.4 Oil", (string)Assert.Single(UserComponents(stand, "Objective.900063-0000-000")).Element("Name"));
            }
        }

        [Fact]
        public void TotalsFollowTheObjectivePositionAndADescriptorChangeRebuildsTheObjective()
        {
            using (var stand = new StandFixture(seed: st =>
            {
                // The seed puts the objective changer (id 2) at position 4 and the optovar (id 4)
                // at position 3. This gives the starting total of 100 = 40 x 2.5.
                st.SetValue(StandSetup.Node, 0xA1, 1, 2, MTBTool.ConvertCan29Data((byte)2, (short)4));   // 40x
                st.SetValue(StandSetup.Node, 0xA1, 1, 4, MTBTool.ConvertCan29Data((byte)4, (short)3));   // 2.5x
            }))
            {
                var objectives = Objectives(stand);
                Assert.Equal(4, objectives.Position);
                Assert.Equal(100, objectives.TotalMagnification, 3);
                Move(objectives, 2);
                Move(Optovar(stand), 1);
                Assert.Equal(10, objectives.TotalMagnification, 3);
                Assert.Equal(0.25, objectives.TotalAperture, 3);

                // The four descriptor messages arrive one by one and are handled asynchronously.
                // The Wait therefore checks both the new ID and the new total before the name and
                // aperture are compared.
                Descriptor(stand, 0x1410, 0x20, CHAR, "Plan 50x/0.9");
                Descriptor(stand, 0x1410, 0x22, FLOAT, 50f);
                Descriptor(stand, 0x1410, 0x23, FLOAT, 0.9f);
                Descriptor(stand, 0x1410, 0x27, CHAR, "Objective.900050-0000-000");

                Wait(() => objectives.GetElement(2).ID == "Objective.900050-0000-000" && Math.Abs(objectives.TotalMagnification - 50) < 1e-3);
                Assert.Equal("Plan 50x/0.9", objectives.GetElement(2).Name);
                Assert.Equal(0.9, objectives.TotalAperture, 3);
            }
        }

        [Fact]
        public void OilStopEventFollowsTheFocusStatus()
        {
            using (var stand = new StandFixture())
            {
                var objectives = Objectives(stand);
                ConcurrentQueue<bool> raised = new ConcurrentQueue<bool>();
                objectives.MTBOilStopChangedEvent += raised.Enqueue;

                // Command 0xA3 sub 4 for id 7 is the focus status word, and bit 16 is the oil
                // stop. Repeating the same word must raise no event.
                Event(stand, 0xA3, 4, (byte)7, 1 << 16);
                Event(stand, 0xA3, 4, (byte)7, 1 << 16);   // no change
                Event(stand, 0xA3, 4, (byte)7, 0);
                Wait(() => raised.Count == 2);
                // The pause gives any extra event time to arrive before the exact sequence is
                // compared.
                Thread.Sleep(100);
                Assert.Equal(new[] { true, false }, raised.ToArray());
            }
        }

        [Fact]
        public void ReflectorElementsAreBuiltByTheirTypeEntryOrFromTheXmlWithTheStandsLongName()
        {
            // The seeded long name for descriptor id 5377 is expected to be appended in
            // parentheses to the XML name of position 1.
            using (var stand = new StandFixture(seed: s => StandSetup.Text(s, 5377, 0x10, "GFP cube")))
            {
                var reflectors = Reflectors(stand);
                Assert.Equal("GFP (GFP cube)", Assert.IsType<MTBCtrlReflector>(reflectors.GetElement(1)).Name);
                MTBCtrlReflectorCan29Stands reflector = Assert.IsType<MTBCtrlReflectorCan29Stands>(reflectors.GetElement(2));
                // Position 2 is built from its type entry; these checks cover the excitation
                // limits and the features value taken from the simulated stand.
                Assert.Equal(620, reflector.x30_ExcLow1);
                Assert.Equal(0, reflector.x40_ExcLow2);
                Assert.Equal(1, reflector.x65_Features);
                Assert.Equal("POL", Assert.IsType<MTBCtrlContrastCan29Stands>(reflectors.GetElement(3)).x21_Contrast);
                Assert.Equal(1.25, Assert.IsType<MTBCtrlOptovarCan29Stands>(reflectors.GetElement(4)).Magnification, 3);
                Assert.Equal(80, Assert.IsType<MTBCtrlBeamSplitterCan29Stands>(reflectors.GetElement(5)).x26_Reflexion);
                Assert.Equal("Neutral density 25%", Assert.IsType<MTBCtrlFilterReflectorCan29Stands>(reflectors.GetElement(6)).x10_LongName);
                Assert.Single(UserComponents(stand, "Reflector.300003-0000-000"));

                // After these descriptor changes for id 5382, position 6 is expected to become a
                // generic changer element.
                Descriptor(stand, 5382, 0x13, CHAR, "none");
                Descriptor(stand, 5382, 0x11, CHAR, "Reflector.300006-0000-000");
                Wait(() => reflectors.GetElement(6) is MTBCtrlChangerElementCan29Stands);
            }
        }

        /// <summary>
        /// With stand version 1.500, the rebuilt element's name takes the stand's long name in
        /// parentheses. With 0.806, it keeps the name from the XML entry for that ID.
        /// </summary>
        [Theory]
        [InlineData("1.500", "GFP (Stand name)")]
        [InlineData("0.806", "GFP (Filter set GFP)")]
        public void ReflectorDescriptorChangeRebuildsThePositionFromTheIDOnlyOnOldStands(string version, string name)
        {
            using (var stand = new StandFixture(version))
            {
                var reflectors = Reflectors(stand);
                Descriptor(stand, 5382, 0x10, CHAR, "Stand name");
                Descriptor(stand, 5382, 0x11, CHAR, "Reflector.200001-0000-000");
                Wait(() => reflectors.GetElement(6) is MTBCtrlReflector);
                Assert.Equal(name, reflectors.GetElement(6).Name);
            }
        }

        [Fact]
        public void ContrastTextThatIsNoContrastTypeBuildsNoContrastElement()
        {
            // "Phase" is not taken as a contrast type, so position 3 gets no contrast element and
            // no user component is written for it.
            using (var stand = new StandFixture(seed: s => StandSetup.Text(s, 5379, 0x21, "Phase")))
            {
                var reflectors = Reflectors(stand);
                Assert.IsNotType<MTBCtrlContrastCan29Stands>(reflectors.GetElement(3));
                Assert.Empty(UserComponents(stand, "Reflector.300002-0000-000"));
            }
        }

        [Fact]
        public void OptovarFactorsEnterTheTotalMagnification()
        {
            using (var stand = new StandFixture())
            {
                var objectives = Objectives(stand);
                Move(objectives, 3);
                Move(Optovar(stand), 2);
                // Each Move must reach a new position, so the chosen positions differ from the
                // fixture's starting ones.
                Assert.Equal(32, objectives.TotalMagnification, 3);          // 20 x 1.6 (tube lens)
                Move(Reflectors(stand), 4);
                Assert.Equal(40, objectives.TotalMagnification, 3);          // x 1.25 (optovar element)
            }
        }

        [Fact]
        public void RLTLSwitchActivatesTheHalogenLampOfTheLightPath()
        {
            using (var stand = new StandFixture())
            {
                MTBCtrlLampCan29Stands tl = stand.Get<MTBCtrlLampCan29Stands>("MTBTLHalogenLamp");
                MTBCtrlLampCan29Stands rl = stand.Get<MTBCtrlLampCan29Stands>("MTBRLHalogenLamp");
                // The fixture starts the RL/TL switch at position 1, where only the RL lamp counts
                // as active. Moving the switch flips which lamp is active.
                Assert.True(rl.IsActive);          // position 1: reflected
                Assert.False(tl.IsActive);

                MTBCtrlRLTLSwitchCan29Stands rltl = stand.Get<MTBCtrlRLTLSwitchCan29Stands>("MTBRLTLSwitch");
                Move(rltl, 2);
                Wait(() => tl.IsActive && !rl.IsActive);
                Move(rltl, 1);
                Wait(() => rl.IsActive && !tl.IsActive);
            }
        }

        [Theory]
        [InlineData(MTBCmdSetModes.Sync)]
        [InlineData(MTBCmdSetModes.NoWaiting)]
        public void ExposeOpensWaitsTheExposureTimeAndCloses(MTBCmdSetModes mode)
        {
            using (var stand = new StandFixture())
            {
                var shutter = stand.Get<MTBCtrlShutterCan29Stands>("MTBShutter");
                ConcurrentQueue<int> positions = new ConcurrentQueue<int>();
                shutter.MTBPositionChangedEvent += positions.Enqueue;

                Stopwatch watch = Stopwatch.StartNew();
                // The exposure is 300 ms, and the shutter is expected to report position 2 while
                // open and 1 once closed.
                Assert.True(shutter.Expose(Client, 300, mode, 2000));
                // Only Sync blocks for the whole exposure. NoWaiting returns before 300 ms have
                // passed, but both modes end with the shutter back at 1 and not busy.
                Assert.Equal(mode == Sync, watch.ElapsedMilliseconds >= 300);
                Wait(() => shutter.ReadPosition() == 1 && positions.Count == 2);
                Assert.True(watch.ElapsedMilliseconds >= 300);
                Assert.Equal(new[] { 2, 1 }, positions.ToArray());
                Wait(() => !shutter.IsBusy);
            }
        }

        [Theory]
        [InlineData(true, MTBExceptionCode.NotControllable)]
        [InlineData(false, MTBExceptionCode.WrongLockingID)]
        public void ExposeRefusesWithoutControlAccessOrWhenLockedByAnotherClient(bool noAccess, MTBExceptionCode code)
        {
            using (var stand = new StandFixture(configure: doc =>
            {
                // Pointing the shutter's Accessibility refid at SrcStage makes it not
                // controllable. The other case has client "Other" hold the lock instead.
                if (noAccess)
                    StandFixture.SetRefid(doc, "MTBShutter", "Accessibility", "SrcStage");
            }))
            {
                var shutter = stand.Get<MTBCtrlShutterCan29Stands>("MTBShutter");
                if (!noAccess)
                {
                    stand.Root.MTBClientMgr.Login("Other");
                    shutter.Lock("Other");
                }
                Assert.Equal(code, Assert.Throws<MTBException>(() => shutter.Expose(Client, 10, Sync, 2000)).Code);
                // A refused Expose leaves the shutter at position 1.
                Assert.Equal(1, shutter.ReadPosition());
            }
        }
    }
}

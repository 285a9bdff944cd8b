/*
 * Checks component behaviour of the stand driver against a simulated stand. Each test builds a
 * StandFixture, optionally seeding stand values or editing the configuration XML before start-up,
 * then drives components through their public API. Messages pushed with Stand.Send are handled
 * asynchronously, so state they change is checked through StandFixture.WaitFor polling rather than
 * read once. Process IDs come from the pool owned by the root CAN port device, and some tests hold
 * IDs there to stand for commands still waiting for an acknowledgement.
 */
using System.Threading;
using System.Xml;
using MTBExample;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace MTBCtrlCan29Stands.Tests
{
    public class KernelTests
    {
        /// <summary>
        /// Taken from StandSetup so that values seeded here use the same node number as the
        /// fixture's own setup.
        /// </summary>
        const int Node = StandSetup.Node;

        /// <summary>
        /// The cast throws InvalidCastException if the fixture's root device is not a CAN port
        /// device; the pool it returns is shared by every component of that root.
        /// </summary>
        static MTBProcessIDPool Pids(StandFixture stand)
        {
            return ((MTBCtrlCanPortDevice)stand.Root.Device).CanProcIDs;
        }

        /// <summary>One statistics record (layout: address, device ID, serial, current flag, parameter ID, value, limit, text).</summary>
        static byte[] Record(byte address, byte deviceID, long serial, bool current, uint value, uint limit, string text)
        {
            // The 64-bit serial is split into high and low 32-bit halves, so 0x100000001 becomes 1
            // and 1. The current flag becomes byte 1 or 0, and the parameter ID is always 1.
            return MTBTool.ConvertCan29Data(address, deviceID, (int)(serial >> 32), (int)serial, (byte)(current ? 1 : 0), (byte)1, value, limit, text);
        }

        [Fact]
        public void ChangerWhosePositionCountDiffersFromTheStandIsMarkedChanged()
        {
            // The seed makes the stand report a count of 5 for the optovar changer, which differs
            // from what the fixture configures. That changer is flagged as changed and
            // InitFromHardware returns false, though the root still initializes. The unseeded
            // reflector changer stays unchanged.
            using (StandFixture stand = new StandFixture(seed: s => s.SetValue(Node, 0xA1, 11, 4, MTBTool.ConvertCan29Data((byte)4, (short)5))))
            {
                MTBCtrlChangerCan29Stands optovars = stand.Get<MTBCtrlChangerCan29Stands>("MTBOptovarChanger");
                Assert.True(stand.Root.Configuration.IsInitialized);
                Assert.True(optovars.ConfigurationHasChanged);
                Assert.False(optovars.InitFromHardware());
                Assert.False(stand.Get<MTBCtrlChangerCan29Stands>("MTBReflectorChanger").ConfigurationHasChanged);
            }
        }

        [Fact]
        public void StandMessageReachesEveryComponent()
        {
            using (StandFixture stand = new StandFixture())
            {
                // a position report to all (CAN id 0) moves every changer's cached position
                stand.Stand.Send(7, 0xA1, 2, 0, MTBTool.ConvertCan29Data((byte)0, (short)2));
                // All three changers are checked because one message addressed to 0 must reach
                // every component, not only the first one that matches.
                foreach (string name in new[] { "MTBObjectiveChanger", "MTBReflectorChanger", "MTBOptovarChanger" })
                {
                    MTBCtrlChanger changer = stand.Get<MTBCtrlChanger>(name);
                    // The name is passed as the failure message, so a failing run shows which
                    // changer missed the broadcast.
                    Assert.True(StandFixture.WaitFor(() => changer.Position == 2), name);
                }
            }
        }

        [Fact]
        public void ProcessIDPoolHandsOutTaggedIDsUntilReleased()
        {
            using (StandFixture stand = new StandFixture())
            {
                MTBProcessIDPool pids = Pids(stand);
                // The timeout is long enough never to fire during the test. The tag can be any
                // object, an int here and a string on the next request.
                short first = pids.RequestID(60000, null, "A", 3);
                short second = pids.RequestID(60000, null, "B", "tag");
                // Two IDs held at the same time must differ.
                Assert.NotEqual(first, second);
                Assert.Equal(3, pids.GetTag(first));
                Assert.True(pids.RequestedForClient("A"));

                // Releasing one ID clears its tag and its client's claim but leaves the other ID
                // and its tag intact.
                pids.ReleaseID(first);
                Assert.Null(pids.GetTag(first));
                Assert.False(pids.RequestedForClient("A"));
                Assert.Equal("tag", pids.GetTag(second));
                // Released so the pool is empty again before the fixture is disposed.
                pids.ReleaseID(second);
            }
        }

        [Fact]
        public void ProcessIDTimeoutReleasesBeforeTheCallbackAndReleaseCancelsIt()
        {
            using (StandFixture stand = new StandFixture())
            {
                MTBProcessIDPool pids = Pids(stand);
                // pid is assigned when RequestID returns, before the 50 ms timeout can fire. The
                // callback reads it to check that the ID was already freed, with tag gone and
                // client claim dropped, at the moment the callback runs.
                short pid = 0;
                bool? releasedFirst = null;
                pid = pids.RequestID(50, () => releasedFirst = pids.GetTag(pid) == null && !pids.RequestedForClient("A"), "A", 3);
                bool cancelledCalled = false;
                // This ID is released straight away, so its 50 ms timeout must never call back.
                // The 100 ms sleep below waits past that timeout before checking.
                pids.ReleaseID(pids.RequestID(50, () => cancelledCalled = true, "B", 4));

                Assert.True(StandFixture.WaitFor(() => releasedFirst.HasValue));
                Assert.True(releasedFirst.Value);
                Thread.Sleep(100);
                Assert.False(cancelledCalled);
            }
        }

        [Theory]
        [InlineData(true, "SN-4711")]
        [InlineData(false, "")]
        public void SerialNumberIsReadForAStageDeviceOnly(bool stage, string serial)
        {
            // Both cases seed the same serial on the stand. Only when the Accessibility refid
            // includes SrcStage is it read; otherwise GetSerialNumber returns an empty string.
            using (StandFixture stand = new StandFixture(
                seed: s => s.SetValue(Node, 0xA0, 252, 0, MTBTool.ConvertCan29Data((byte)0, "SN-4711")),
                configure: doc => { if (stage) ((XmlElement)doc.SelectSingleNode("//device/Accessibility")).SetAttribute("refid", "Global, Own, SrcStage"); }))
            {
                Assert.Equal(serial, stand.Root.Device.GetSerialNumber());
                // The general-info XML embeds the same serial, or an empty attribute when none was
                // read.
                Assert.StartsWith("<GeneralInfo InstrumentSerialNumber='" + serial + "' InstrumentName='MTBStand'>", stand.Root.Device.GetGeneralInfoXML());
            }
        }

        [Fact]
        public void ComponentInfoGroupsStatisticsPerComponentAndLeavesAnUnlimitedLimitEmpty()
        {
            // SetText gives address 0x21 the firmware version 4.20, and SetFrames supplies the
            // statistics frames.
            using (StandFixture stand = new StandFixture(seed: s =>
            {
                s.SetText(0x21, 2, 7, "4.20");
                // Records are grouped by address and device ID. The two 0x21/5 records form one
                // component, with a current and an exchanged entry. 0x21/6 forms a second
                // component, and the 0x22/9 frame adds none, so the count is two.
                s.SetFrames(0x15, 0xA0, 0x70, 0, new[]
                {
                    Record(0x21, 5, 0x100000001, true, 100, 0xFFFFFFFF, "Hours"),
                    Record(0x21, 5, 999, false, 7, 50, "Cycles"),
                    Record(0x21, 6, 42, true, 3, 10, "Moves"),
                    Record(0x22, 9, 1, true, 1, 1, "Trailing"),   // the terminator frame: dropped
                });
            }))
            {
                XmlDocument doc = new XmlDocument();
                // The component info is a run of sibling elements, so it is wrapped in one root
                // element before parsing.
                doc.LoadXml("<Components>" + stand.Root.Device.GetComponentInfoXML() + "</Components>");
                XmlNodeList components = doc.SelectNodes("/Components/Component");
                Assert.Equal(2, components.Count);

                XmlNode first = components[0];
                Assert.Equal("(CAN addr.: 0x21/DevId: 0x05)", first.Attributes["ComponentName"].Value);
                Assert.Equal("0x21", first["CANAddress"].InnerText);
                Assert.Equal("4.20", first["FirmwareVersion"].InnerText);
                XmlNode current = first["StatisticsInfoCurrent"];
                Assert.Equal("Hours", current.Attributes["Description"].Value);
                // The serial that Record split into halves comes back joined: 0x100000001 is
                // 4294967297.
                Assert.Equal("4294967297", current["StatisticsInfoCurrentSerial"].InnerText);
                Assert.Equal("100", current["StatisticsInfoCurrentValue"].InnerText);
                // A limit of 0xFFFFFFFF is written as an empty element.
                Assert.Equal("", current["StatisticsInfoCurrentMaxValue"].InnerText);
                XmlNode exchanged = first["StatisticsInfoExchanged"];
                Assert.Equal("Cycles", exchanged.Attributes["Description"].Value);
                Assert.Equal("7", exchanged["StatisticsInfoExchangedValue"].InnerText);
                Assert.Equal("50", exchanged["StatisticsInfoExchangedMaxValue"].InnerText);

                XmlNode second = components[1];
                Assert.Equal("0x06", second["DeviceID"].InnerText);
                // Both components show the firmware version seeded for address 0x21.
                Assert.Equal("4.20", second["FirmwareVersion"].InnerText);
                Assert.Equal("10", second["StatisticsInfoCurrent"]["StatisticsInfoCurrentMaxValue"].InnerText);
            }
        }

        [Theory]
        [InlineData("MTBReflectorChanger", false)]   // locked at the stand only by its next command
        [InlineData("MTBStageAxisX", true)]   // a stage part: the lock goes to the stand's BIOS as well
        public void LoggedInClientLocksAndUnlocksAPart(string name, bool atTheStand)
        {
            using (StandFixture stand = new StandFixture())
            {
                MTBCtrlComponent part = stand.Get<MTBCtrlComponent>(name);
                Assert.True(part.Lock(StandFixture.Client));
                Assert.True(part.IsLockedForClient(StandFixture.Client));
                // A second Lock by the client that already holds the lock returns false.
                Assert.False(part.Lock(StandFixture.Client));
                Assert.True(part.StartMonitoring(StandFixture.Client));   // reads the stand's status word
                // Unlock returns true only for the stage axis, whose lock also went to the stand.
                // For the reflector changer it returns false, yet the lock is still cleared.
                Assert.Equal(atTheStand, part.Unlock(StandFixture.Client));
                Assert.False(part.IsLocked);
                // Monitoring again after the unlock must not restore the lock from the stand's
                // status word.
                Assert.True(part.StartMonitoring(StandFixture.Client));
                Assert.False(part.IsLocked);
            }
        }

        [Fact]
        public void LockIsRefusedToOtherAndAbsentClientsButNotToTheKernel()
        {
            using (StandFixture stand = new StandFixture())
            {
                MTBCtrlChanger changer = stand.Get<MTBCtrlChanger>("MTBReflectorChanger");
                // Other is logged in, so the refusal below is about the existing lock and not
                // about an unknown client.
                stand.Root.MTBClientMgr.Login("Other");
                changer.Lock(StandFixture.Client);
                Assert.Equal(MTBExceptionCode.ErrClientAlreadyLocked, Assert.Throws<MTBException>(() => changer.Lock("Other")).Code);
                Assert.False(changer.Unlock("Other"));
                // MainCtrl and MTBServer get the lock even though Client holds it.
                Assert.True(changer.Lock("MainCtrl"));
                Assert.True(changer.Lock("MTBServer"));
                Assert.True(changer.Unlock(StandFixture.Client));

                stand.Root.MTBClientMgr.Logout("Other");
                // After logout the same request fails with client-not-available instead. The
                // changer is already unlocked, because Client's Unlock released it despite the
                // extra locks by MainCtrl and MTBServer.
                Assert.Equal(MTBExceptionCode.ErrClientNotAvailable, Assert.Throws<MTBException>(() => changer.Lock("Other")).Code);
                Assert.False(changer.IsLocked);
                Assert.True(changer.Lock("MTBServer"));
                Assert.True(changer.IsLockedForClient("MTBServer"));
            }
        }

        [Fact]
        public void StatusLockBitFromTheStandIsMirrored()
        {
            using (StandFixture stand = new StandFixture())
            {
                MTBCtrlChanger changer = stand.Get<MTBCtrlChanger>("MTBReflectorChanger");
                // Bit 0x40 on top of the motorized flag marks the changer locked for MainCtrl. The
                // same status without 0x40 clears the lock again.
                stand.Stand.Send(7, 0xA1, 4, 0, MTBTool.ConvertCan29Data((byte)3, 0x40 | StandSetup.StatusMotorized));
                Assert.True(StandFixture.WaitFor(() => changer.IsLockedForClient("MainCtrl")));
                stand.Stand.Send(7, 0xA1, 4, 0, MTBTool.ConvertCan29Data((byte)3, (int)StandSetup.StatusMotorized));
                Assert.True(StandFixture.WaitFor(() => !changer.IsLocked));
            }
        }

        [Theory]
        [InlineData(18, MTBExceptionCode.ErrAxis, "position 4")]
        [InlineData(13, MTBExceptionCode.ErrNoInitializedCmd, "position 4")]
        [InlineData(0x42, MTBExceptionCode.ErrCan29Device, "0x42")]
        public void ErrorInASetPositionAckIsRaisedAsTheComponentsError(byte error, MTBExceptionCode expected, string text)
        {
            using (StandFixture stand = new StandFixture())
            {
                MTBCtrlChanger changer = stand.Get<MTBCtrlChanger>("MTBReflectorChanger");
                MTBExceptionCode? code = null;
                string message = null;
                changer.MTBErrorEvent += (c, m) => { message = m; code = c; };
                MTBProcessIDPool pids = Pids(stand);
                short pid = pids.RequestID(60000, null, "A", 4);   // a set position to 4 waiting for its ack

                // An ack frame for the held PID carrying the error byte. Errors 18 and 13 map to
                // specific codes whose message names the pending position from the PID's tag; any
                // other byte maps to the generic device error with the byte in hex.
                stand.Stand.Send(8, 0xA1, 1, pid, new byte[] { 3, 0, 0, 0, error });
                // the PID is released after the error is raised
                Assert.True(StandFixture.WaitFor(() => code.HasValue && pids.GetTag(pid) == null));
                Assert.Equal(expected, code.Value);
                Assert.Contains(text, message);
            }
        }
    }
}

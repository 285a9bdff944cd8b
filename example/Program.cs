/*
 * Runs the library against the simulated stand. It builds the root on the config folder next to
 * the executable, seeds the stand when the device connects, starts the root and logs in one
 * client. It then requests each component by name, sets it with Sync and a timeout of 2000, and
 * prints what it reads back. Stop ends the run.
 */
using System;
using System.IO;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

namespace MTBExample
{
    /// <summary>
    /// Starts the library on the shipped configuration against the simulated stand, then moves,
    /// switches and reads a few things of each part and prints what comes back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Client ID passed to every set command below; it is logged in right after Start.
        /// </summary>
        const string Client = "ExampleClient";

        public static void Main()
        {
            MTBCtrlRoot root = new MTBCtrlRoot(Path.Combine(AppContext.BaseDirectory, "config"));
            // Attached before Start so that the stand is seeded as soon as the device connects.
            // The casts reach the simulated stand behind the CAN port and throw
            // InvalidCastException if the device or its port is of another type.
            root.DeviceConnected += (sender, e) =>
                StandSetup.Seed(((CanPort)((MTBCtrlCanPortDevice)root.Device).CanPort).Stand, "1.500");
            root.Start();
            root.MTBClientMgr.Login(Client);
            Console.WriteLine("initialized: {0}, stand version {1}", root.Configuration.IsInitialized, root.Device.ApplicationVersion);

            // Each component is requested by name and cast to its concrete type; a cast that does
            // not fit throws InvalidCastException.
            MTBCtrlObjectiveChangerCan29Stands objectives = (MTBCtrlObjectiveChangerCan29Stands)root.GetComponentFullConfig("MTBObjectiveChanger");
            MTBCtrlReflectorChangerCan29Stands reflectors = (MTBCtrlReflectorChangerCan29Stands)root.GetComponentFullConfig("MTBReflectorChanger");
            MTBCtrlOptovarChangerCan29Stands optovars = (MTBCtrlOptovarChangerCan29Stands)root.GetComponentFullConfig("MTBOptovarChanger");
            objectives.SetPosition(Client, 3, MTBCmdSetModes.Sync, 2000);
            optovars.SetPosition(Client, 2, MTBCmdSetModes.Sync, 2000);
            Console.WriteLine("objective changer at {0}: {1}, total magnification {2}", objectives.ReadPosition(),
                ((MTBCtrlChangerElement)objectives.GetElement(3)).Name, objectives.TotalMagnification);
            // Six positions match the six reflector descriptors StandSetup seeds (5377 to 5382)
            // and the six positions it gives changer 3; GetType().Name shows which element class
            // each position became.
            for (int position = 1; position <= 6; position++)
                Console.WriteLine("  reflector {0}: {1} {2}", position, reflectors.GetElement(position).GetType().Name, reflectors.GetElement(position).Name);

            MTBCtrlShutterCan29Stands shutter = (MTBCtrlShutterCan29Stands)root.GetComponentFullConfig("MTBShutter");
            Console.WriteLine("shutter exposed: {0}, now at {1}", shutter.Expose(Client, 20, MTBCmdSetModes.Sync, 2000), shutter.ReadPosition());

            MTBCtrlLampCan29Stands lamp = (MTBCtrlLampCan29Stands)root.GetComponentFullConfig("MTBTLHalogenLamp");
            // 16000 lies inside 0..32767, the range StandSetup seeds for lamp 12, whose "%"
            // samples pair raw 0 with 0 and raw 32767 with 100.
            lamp.SetPosition(Client, 16000, MTBCmdSetModes.Sync, 2000);
            lamp.SetOnOff(Client, MTBOnOff.OnOn, MTBCmdSetModes.Sync, 2000);
            Console.WriteLine("TL lamp at {0}, {1}", lamp.ReadPosition(), lamp.GetOnOff());

            MTBCtrlServoCan29Stands zoom = (MTBCtrlServoCan29Stands)root.GetComponentFullConfig("MTBZoom");
            zoom.SetPosition(Client, 8000, MTBCmdSetModes.Sync, 2000);
            Console.WriteLine("zoom at {0}", zoom.ReadPosition());

            MTBCtrlFocusCan29Stands focus = (MTBCtrlFocusCan29Stands)root.GetComponentFullConfig("MTBFocus");
            focus.SetPosition(Client, 2500, MTBCmdSetModes.Sync, 2000);
            Console.WriteLine("focus at {0}, closed loop {1}", focus.ReadPosition(), focus.GetClosedLoop());

            MTBCtrlStageAxisCan29Stands x = (MTBCtrlStageAxisCan29Stands)root.GetComponentFullConfig("MTBStageAxisX");
            // Set modes are flags, so Sync and SetAbsolute combine with |; 1200 lies inside the
            // 0..1000000 range seeded for axes 38 and 39.
            x.SetPosition(Client, 1200, MTBCmdSetModes.Sync | MTBCmdSetModes.SetAbsolute, 2000);
            Console.WriteLine("stage X at {0}", x.ReadPosition());

            MTBCtrlMicroscopeManagerCan29Stands manager = (MTBCtrlMicroscopeManagerCan29Stands)root.GetComponentFullConfig("MTBMicroscopeManager");
            manager.SetParfocalCorrectionOnOff(Client, MTBOnOff.MTBOn);
            // Key labels are indexed from 0 here; StandSetup seeds "Key 1" to "Key 10" before this
            // label is set.
            manager.SetKeyLabel(Client, 0, "Snap");
            System.Threading.Thread.Sleep(200);     // the stand reports the new settings as messages
            Console.WriteLine("parfocal correction {0}, key 1 '{1}', contrast methods {2}", manager.GetParfocalCorrectionOnOff(),
                manager.GetKeyLabel(0), manager.GetContrastManagerContrastMethods());

            root.Stop();
        }
    }
}

/*
 * Fills a SimulatedStand with values, frame lists and descriptor entries through SetText,
 * SetValue, SetFrames and SetDescriptor. Seed is the entry point, called from Program's
 * DeviceConnected handler; Part, Units, Axis, Reflector and Text bundle the patterns it repeats.
 * Values are addressed by node, command number, sub-command and component id. Descriptor entries
 * are addressed by a 16-bit descriptor, an entry byte and a type code, with payloads encoded by
 * MTBTool.ConvertCan29Data.
 */
using System;
using CZCANSRVLib;
using ZENLELIO.MTB.MicControl;

namespace MTBExample
{
    /// <summary>
    /// Seeds the simulated stand with what the configuration in config/ expects: versions,
    /// positions, status words, unit samples, an objective table and a reflector table with one
    /// element of each kind, and the manager's settings.
    /// </summary>
    public static class StandSetup
    {
        /// <summary>
        /// Node of most writes; the exceptions are the texts and values written straight to node 29
        /// and to the stage axis ids.
        /// </summary>
        public const int Node = 32;
        /// <summary>
        /// Worked out: 0x08 is binary 1000, so bits 2-3 hold binary 10, which is 2,
        /// MTBMotorization.Motorized.
        /// </summary>
        public const short StatusMotorized = 0x08;     // motorization 2 in bits 2-3

        // descriptor type codes
        const byte BOOL = 1, TBYTE = 2, TSBYTE = 3, SHORT = 4, USHORT = 5, FLOAT = 8, CHAR = 9;

        public static void Seed(SimulatedStand stand, string applicationVersion)
        {
            // The version given by the caller (Program passes "1.500") is stored as text under 2,
            // 7 of Node.
            stand.SetText(Node, 2, 7, applicationVersion);
            stand.SetValue(Node, 0xA0, 0xFE, 0x2D, new byte[] { 0x2D, 0 });   // no laser safety node

            // changers: objective 6, reflector 6, optovar 3, RL/TL 2, shutter 2 positions
            int[,] changers = { { 2, 6 }, { 3, 6 }, { 4, 3 }, { 5, 2 }, { 6, 2 } };
            // Each row is {component id, position count}, and Part stores the count as the maximum
            // and 1 as the position. For example, row {4, 3} gives component 4 three positions,
            // starting at 1.
            for (int i = 0; i < changers.GetLength(0); i++)
            {
                byte id = (byte)changers[i, 0];
                Part(stand, 0xA1, id, MTBTool.ConvertCan29Data(id, (short)changers[i, 1]), MTBTool.ConvertCan29Data(id, (short)1));
            }

            // lamps 12 (TL, with a "%" scale) and 13 (RL), zoom 9 (with an "x" scale)
            Part(stand, 0xA2, 12, MTBTool.ConvertCan29Data((byte)12, (short)32767), MTBTool.ConvertCan29Data((byte)12, (short)0));
            // Two "%" samples: raw 0 pairs with 0 and raw 32767 with 100.
            Units(stand, 0xA2, 12, "%", MTBTool.ConvertCan29Data((byte)12, (short)0, 0f), MTBTool.ConvertCan29Data((byte)12, (short)32767, 100f));
            Part(stand, 0xA2, 13, MTBTool.ConvertCan29Data((byte)13, (short)32767), MTBTool.ConvertCan29Data((byte)13, (short)0));
            // A null unit makes Units list only the native unit, so lamp 13 has no samples.
            Units(stand, 0xA2, 13, null);
            foreach (byte id in new byte[] { 12, 13 })
            {
                stand.SetValue(Node, 0xA2, 6, id, MTBTool.ConvertCan29Data(id, (short)600, (short)0));
                stand.SetValue(Node, 0xA0, 0x20, id, new byte[] { id, 0 });
            }
            Part(stand, 0xA4, 9, MTBTool.ConvertCan29Data((byte)9, (short)32767), MTBTool.ConvertCan29Data((byte)9, (short)0));
            stand.SetValue(Node, 0xA4, 6, 9, MTBTool.ConvertCan29Data((byte)9, (short)20, (short)0));
            // Zoom samples pair raw 0 with 0.5 and raw 32767 with 4 for the "x" unit.
            Units(stand, 0xA4, 9, "x", MTBTool.ConvertCan29Data((byte)9, (short)0, 0.5f), MTBTool.ConvertCan29Data((byte)9, (short)32767, 4f));

            // focus 7 and stage axes 38 (X), 39 (Y): Int32 values
            stand.SetText(29, 2, 1, "3.0150");
            // Focus 7 spans 0..1000000 and starts at 0; this maximum exceeds 32767, the short
            // maximum used for the lamps and zoom.
            Axis(stand, 7, 1000000, 0);
            // Both stage axes get the same range as focus, the text "tango" at their own node, a
            // {id, 1} value under 95/160 and a zero correction offset held at Node.
            foreach (byte id in new byte[] { 38, 39 })
            {
                Axis(stand, id, 1000000, 0);
                stand.SetText(id, 2, 9, "tango");
                stand.SetValue(id, 95, 160, id, new byte[] { id, 1 });
                stand.SetValue(Node, 0x15, 0x36, id, MTBTool.ConvertCan29Data(id, 0));   // correction offset
            }

            // objectives (descriptor 0x1410): five known by ID, position 6 unknown to the XML
            string[] objectiveIDs = { "Objective.100005-0000-000", "Objective.100010-0000-000", "Objective.100020-0000-000",
                                      "Objective.100040-0000-000", "Objective.100100-0000-000", "Objective.900063-0000-000" };
            // Objective position i owns the 16 entries from 0x10 + 16 * i, and the loop writes its
            // ID (offset 7), immersion (4) and contrast (5). For example, i = 2 puts the ID at
            // 0x37. The loop also writes one BOOL 0 per position at 0x81 + i, matching the xn and
            // x8n names of IGetObjectiveEntries. Only index 4 is "Oil".
            for (int i = 0; i < objectiveIDs.Length; i++)
            {
                Text(stand, 0x1410, 0x17 + 16 * i, objectiveIDs[i]);
                Text(stand, 0x1410, 0x14 + 16 * i, i == 4 ? "Oil" : "Air");
                Text(stand, 0x1410, 0x15 + 16 * i, "BF");
                stand.SetDescriptor(0x1410, (byte)(0x81 + i), BOOL, new byte[] { 0 });
            }
            // Position 6 (i = 5) owns entries 0x60 to 0x6F, written as 16 + 80 and so on. Its name
            // is at 0x60, the order number at 0x61, magnification 63 at 0x62 and the aperture at
            // 0x63. Working distance 190 is at 0x66, features at 0x68 and category at 0x69.
            // Cover-slip limits are at 0x6A/0x6B and transmissions 900/400 at 0x6C/0x6D.
            Text(stand, 0x1410, 16 + 80, "Plan 63x/1.4 Oil");
            Text(stand, 0x1410, 17 + 80, "900063-0000-000");
            stand.SetDescriptor(0x1410, 18 + 80, FLOAT, MTBTool.ConvertCan29Data(63f));
            stand.SetDescriptor(0x1410, 19 + 80, FLOAT, MTBTool.ConvertCan29Data(1.4f));
            stand.SetDescriptor(0x1410, 22 + 80, USHORT, MTBTool.ConvertCan29Data((short)190));
            Text(stand, 0x1410, 24 + 80, "Plan, Apochromat");
            Text(stand, 0x1410, 25 + 80, "Objective");
            stand.SetDescriptor(0x1410, 26 + 80, FLOAT, MTBTool.ConvertCan29Data(0.19f));
            stand.SetDescriptor(0x1410, 27 + 80, FLOAT, MTBTool.ConvertCan29Data(0.15f));
            stand.SetDescriptor(0x1410, 28 + 80, SHORT, MTBTool.ConvertCan29Data((short)900));
            stand.SetDescriptor(0x1410, 29 + 80, SHORT, MTBTool.ConvertCan29Data((short)400));

            // reflector table (descriptors 5377 + i): one element of each kind
            Reflector(stand, 0, "Reflector.200001-0000-000", "reflector", "Filter set GFP");
            Reflector(stand, 1, "Reflector.300001-0000-000", "reflector", "Filter set Cy5");
            // Band j (0..3) uses entries 0x30 + 16 * j to 0x34 + 16 * j. Only band 0 of position 1
            // is non-zero, holding 620, 640, 660, 680 and 700.
            for (int j = 0; j < 4; j++)
                for (int h = 0; h < 5; h++)
                    stand.SetDescriptor(5378, (byte)(0x30 + 16 * j + h), USHORT, MTBTool.ConvertCan29Data((short)(j == 0 ? 620 + 20 * h : 0)));
            // Features byte 1 is the Fluorescence bit of MTBReflectorFeatures.
            stand.SetDescriptor(5378, 0x65, BOOL, new byte[] { 1 });
            Reflector(stand, 2, "Reflector.300002-0000-000", "contrast", "Polarizer");
            Text(stand, 5379, 0x21, "POL");
            stand.SetDescriptor(5379, 0x22, SHORT, MTBTool.ConvertCan29Data((short)400));
            stand.SetDescriptor(5379, 0x23, SHORT, MTBTool.ConvertCan29Data((short)700));
            // Pixel shift X is 1 and Y is 0xFF, which reads as -1 through SByteVal.
            stand.SetDescriptor(5379, 0x24, TSBYTE, new byte[] { 1 });
            stand.SetDescriptor(5379, 0x25, TSBYTE, new byte[] { 0xFF });
            Reflector(stand, 3, "Reflector.300003-0000-000", "optovar", "Optovar 1.25x");
            stand.SetDescriptor(5380, 0x20, FLOAT, MTBTool.ConvertCan29Data(1.25f));
            Reflector(stand, 4, "Reflector.300004-0000-000", "beamsplitter", "Beam splitter 80/20");
            // Reflexion 80 over 400..700 and transmission 20 over 400..700 fill entries 0x26 to
            // 0x2B.
            stand.SetDescriptor(5381, 0x26, TBYTE, new byte[] { 80 });
            stand.SetDescriptor(5381, 0x27, SHORT, MTBTool.ConvertCan29Data((short)400));
            stand.SetDescriptor(5381, 0x28, SHORT, MTBTool.ConvertCan29Data((short)700));
            stand.SetDescriptor(5381, 0x29, TBYTE, new byte[] { 20 });
            stand.SetDescriptor(5381, 0x2A, SHORT, MTBTool.ConvertCan29Data((short)400));
            stand.SetDescriptor(5381, 0x2B, SHORT, MTBTool.ConvertCan29Data((short)700));
            Reflector(stand, 5, "Reflector.300005-0000-000", "filter", "Neutral density 25%");

            // microscope manager settings (descriptors 0x1100, 0x1200, 0x1320)
            foreach (byte entry in new byte[] { 0x40, 0x31, 0x90, 0x8F })
                stand.SetDescriptor(0x1100, entry, BOOL, new byte[] { 0 });
            foreach (byte entry in new byte[] { 0x11, 0x12, 0x13, 0x20, 0x21 })
                stand.SetDescriptor(0x1200, entry, BOOL, new byte[] { 0 });
            for (int i = 0; i < 10; i++)
                Text(stand, 0x1320, 0x10 + i, "Key " + (i + 1));
            stand.SetValue(Node, 0xA0, 0x30, 0, MTBTool.ConvertCan29Data((byte)0, 0x00010007));   // TL BF/DF/Pol, RL BF
            stand.SetValue(Node, 0xA0, 0x31, 0, MTBTool.ConvertCan29Data((byte)0, 0x1));
        }

        /// <summary>Max position (sub 11), monitoring off, motorized status, position.</summary>
        static void Part(SimulatedStand stand, int cmdNr, byte id, byte[] max, byte[] position)
        {
            // Callers pass max and position already encoded, so changers and lamps use short
            // widths and axes use int; the status is always encoded as an int.
            stand.SetValue(Node, cmdNr, 11, id, max);
            stand.SetValue(Node, cmdNr, 64, id, new byte[] { id, 0 });
            stand.SetValue(Node, cmdNr, 7, id, MTBTool.ConvertCan29Data(id, (int)StatusMotorized));
            stand.SetValue(Node, cmdNr, 1, id, position);
        }

        /// <summary>The unit list: native, and optionally one unit with its samples.</summary>
        static void Units(SimulatedStand stand, int cmdNr, byte id, string unit, params byte[][] samples)
        {
            // Any samples passed are ignored when unit is null.
            if (unit == null)
            {
                stand.SetFrames(Node, cmdNr, 8, id, new[] { MTBTool.ConvertCan29Data(id, "native") });
                return;
            }
            stand.SetFrames(Node, cmdNr, 8, id, new[] { MTBTool.ConvertCan29Data(id, "native"), MTBTool.ConvertCan29Data(id, unit) });
            stand.SetFrames(Node, cmdNr, 9, id, samples);
        }

        static void Axis(SimulatedStand stand, byte id, int max, int position)
        {
            // The int overloads of ConvertCan29Data give axes the wider range their 1000000
            // maximum needs.
            Part(stand, 0xA3, id, MTBTool.ConvertCan29Data(id, max), MTBTool.ConvertCan29Data(id, position));
            stand.SetValue(Node, 0xA3, 6, id, MTBTool.ConvertCan29Data(id, 20, 0));
            stand.SetFrames(Node, 0xA3, 8, id, new[] { MTBTool.ConvertCan29Data(id, "native") });
            stand.SetValue(Node, 0xA3, 0x21, id, MTBTool.ConvertCan29Data(id, 50));
            stand.SetValue(Node, 0xA3, 0x22, id, MTBTool.ConvertCan29Data(id, 20));
        }

        static void Reflector(SimulatedStand stand, int position, string id, string type, string longName)
        {
            ushort descriptor = (ushort)(5377 + position);
            Text(stand, descriptor, 0x11, id);
            Text(stand, descriptor, 0x10, longName);
            Text(stand, descriptor, 0x12, "Fluorescence");
            Text(stand, descriptor, 0x13, type);
            // The order number is the ID after its first '.', so "Reflector.200001-0000-000" gives
            // "200001-0000-000"; an ID without '.' is kept whole, since IndexOf returns -1.
            Text(stand, descriptor, 0x14, id.Substring(id.IndexOf('.') + 1));
            // Short name 1 is the first word of the long name, so "Filter set GFP" gives "Filter".
            Text(stand, descriptor, 0x15, longName.Split(' ')[0]);
            Text(stand, descriptor, 0x16, string.Empty);
        }

        public static void Text(SimulatedStand stand, ushort descriptor, int entry, string text)
        {
            // entry is cast to byte, so it must stay below 256; the largest used here is 0x17 + 16
            // * 5 = 0x67.
            stand.SetDescriptor(descriptor, (byte)entry, CHAR, MTBTool.ConvertCan29Data(text));
        }
    }
}

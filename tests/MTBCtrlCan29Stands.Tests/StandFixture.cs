using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml;
using CZCANSRVLib;
using MTBExample;
using ZENLELIO.MTB.MicControl;

namespace MTBCtrlCan29Stands.Tests
{
    /// <summary>
    /// One started library on its own copy of the example configuration and its own simulated
    /// stand, seeded as the example seeds it.
    /// </summary>
    public sealed class StandFixture : IDisposable
    {
        public const string Client = "TestClient";

        public MTBCtrlRoot Root { get; private set; }
        public SimulatedStand Stand { get; private set; }
        public string Folder { get; private set; }

        /// <param name="seed">extra seeding after the example's, before anything is read</param>
        /// <param name="configure">changes to MTBConfiguration.xml before the start</param>
        public StandFixture(string version = "1.500", Action<SimulatedStand> seed = null, Action<XmlDocument> configure = null)
        {
            Folder = Path.Combine(Path.GetTempPath(), "mtb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "config")))
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
            if (configure != null)
            {
                XmlDocument doc = new XmlDocument();
                string path = Path.Combine(Folder, "MTBConfiguration.xml");
                doc.Load(path);
                configure(doc);
                doc.Save(path);
            }

            Root = new MTBCtrlRoot(Folder);
            Root.DeviceConnected += (sender, e) =>
            {
                Stand = ((CanPort)((MTBCtrlCanPortDevice)Root.Device).CanPort).Stand;
                StandSetup.Seed(Stand, version);
                if (seed != null)
                    seed(Stand);
            };
            Root.Start();
            Root.MTBClientMgr.Login(Client);
        }

        public T Get<T>(string name) where T : class
        {
            return Root.GetComponentFullConfig(name) as T;
        }

        /// <summary>Sets a child's refid in the component of that name.</summary>
        public static void SetRefid(XmlDocument doc, string component, string child, string value)
        {
            XmlElement node = (XmlElement)doc.SelectSingleNode("//component[@name='" + component + "']/" + child);
            if (node == null)
            {
                node = doc.CreateElement(child);
                doc.SelectSingleNode("//component[@name='" + component + "']").AppendChild(node);
            }
            node.SetAttribute("refid", value);
        }

        /// <summary>Waits until the condition holds (messages and events arrive on other threads).</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 2000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(5);
            }
            return true;
        }

        public void Dispose()
        {
            Root.Stop();
            Directory.Delete(Folder, true);
        }
    }
}

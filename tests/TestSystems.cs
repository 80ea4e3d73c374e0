using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Pivotal.Interop.Com.InMemory;

namespace DordeLix.Pivotal.Engine.Tests
{
    // What several test classes share: a copy of the sample system, a signed-in user's server side, a free loopback port.
    internal static class TestSystems
    {
        // Copies the shipped sample system, with the report and letter files beside it, into a fresh folder as the system
        // `name` (edited as given), so that a test's writes stay apart from the others'; returns the folder.
        public static string CopySample(string name, Func<string, string> edit = null)
        {
            string sample = MemSystem.FileFor("Sample");
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N"))).FullName;
            string xml = File.ReadAllText(sample).Replace("<Name>Sample</Name>", "<Name>" + name + "</Name>");
            File.WriteAllText(Path.Combine(folder, "System.xml"), edit == null ? xml : edit(xml));
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(sample), "*.rpt").Concat(Directory.GetFiles(Path.GetDirectoryName(sample), "*.txt"))) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            Environment.SetEnvironmentVariable("BusinessServer_System_" + name, Path.Combine(folder, "System.xml"));
            return folder;
        }

        // The business server's side for a signed-in user, as it hands it to managed code.
        public static MemServer ServerSystem(string system, string user)
        {
            MemSystem opened = MemSystem.Open(system);
            return new MemServer(new MemProfile(opened, MemProfile.FindUser(opened, user)));
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}

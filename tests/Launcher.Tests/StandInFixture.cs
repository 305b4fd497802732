using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using TalleVan;
using Xunit;

// Every test shares the game folder (the test assembly's folder, as LauncherConfig.GameRoot) and
// the stand-in's ports, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Launcher.Tests
{
    /// <summary>
    /// Starts the stand-in of stubs/StandIn on 127.0.0.1, where the tests' config points
    /// LauncherConfig, serving a folder of its own, and clears the game files the tests write.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        /// <summary>
        /// A new GUID per fixture keeps each run's served content apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "tallevan-served-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;

        public StandInFixture()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs parent folders until one contains stubs.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            string dll = Path.Combine(root, "stubs", "StandIn", "bin", "StandIn.dll");
            // The served folder goes in as the second argument, quoted like the dll path.
            _process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + Folder + "\"") { UseShellExecute = false });
            int webPort = new Uri(LauncherConfig.ApiBaseUrl).Port;
            // Up to 151 tries 200 ms apart, about 30 seconds; after attempt 150 the
            // SocketException is no longer caught and fails the fixture.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // The break runs only once both ports accept a connection.
                    using (new TcpClient(LauncherConfig.VoiceServerHost, LauncherConfig.VoiceControlPort))
                    using (new TcpClient(new Uri(LauncherConfig.ApiBaseUrl).Host, webPort))
                        break;
                }
                catch (SocketException) when (attempt < 150)
                {
                    Thread.Sleep(200);
                }
            }
        }

        public void Reset()
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            foreach (string dir in new[] { "data", "setup" })
                if (Directory.Exists(Local(dir))) Directory.Delete(Local(dir), true);
            // The pattern also catches the .launcher.part file and its .sha256 sidecar.
            foreach (string file in Directory.GetFiles(LauncherConfig.GameRoot, "gameclient.exe*"))
                File.Delete(file);
        }

        public void Serve(string path, byte[] content)
        {
            string target = Path.Combine(Folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.WriteAllBytes(target, content);
        }

        public static string Local(string path)
        {
            return Path.Combine(LauncherConfig.GameRoot, path);
        }

        public static byte[] Bytes(int length, int seed)
        {
            byte[] bytes = new byte[length];
            // The same seed always yields the same bytes, so tests can rebuild expected content.
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        public void Dispose()
        {
            // Kill throws if the process already exited; that is ignored so Reset still runs.
            try { _process.Kill(); } catch { }
            Reset();
        }
    }

    [CollectionDefinition("stand-in")]
    public sealed class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}

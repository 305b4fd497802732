using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalleVan;
using Xunit;
using static Launcher.Tests.StandInFixture;

namespace Launcher.Tests
{
    /// <summary>
    /// Login, patching and the launcher's own update, through ApiClient, PatchManager and
    /// SelfUpdateManager against the web and content stand-in.
    /// </summary>
    [Collection("stand-in")]
    public sealed class PatchTests
    {
        private readonly StandInFixture _standIn;
        /// <summary>
        /// One client per test instance, also handed to the PatchManager built in the constructor.
        /// </summary>
        private readonly ApiClient _api = new ApiClient();
        private readonly PatchManager _patcher;

        public PatchTests(StandInFixture standIn)
        {
            _standIn = standIn;
            // xUnit builds a new instance for every test, while the fixture and the game folder
            // live for the whole collection. Without this reset, files left by an earlier test
            // would change the update and byte counts.
            _standIn.Reset();
            _patcher = new PatchManager(_api);
        }

        [Fact]
        public async Task LoginGivesTicketAndWrongPasswordIsRefused()
        {
            LoginResponse login = await _api.LoginAsync("tester", "secret", CancellationToken.None);
            Assert.True(login.Success, login.Error);
            Assert.Equal("tester", login.Account);
            Assert.False(string.IsNullOrEmpty(login.LaunchTicket));

            // Same account with a wrong password must give a failure with error text and no
            // ticket.
            LoginResponse refused = await _api.LoginAsync("tester", "wrong", CancellationToken.None);
            Assert.False(refused.Success);
            Assert.False(string.IsNullOrEmpty(refused.Error));
            Assert.Null(refused.LaunchTicket);
        }

        [Fact]
        public async Task ManifestOfUnknownSourceFailsWithServerError()
        {
            // The message must carry the unknown source name.
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => _api.GetManifestAsync("nowhere", CancellationToken.None));
            Assert.Contains("nowhere", error.Message);
        }

        [Fact]
        public async Task GameInstallsIntoEmptyFolderAndSecondRunDownloadsNothing()
        {
            _standIn.Serve("game/gameclient.exe", Bytes(1000, 1));
            _standIn.Serve("game/data/world.pak", Bytes(300000, 2));

            // Two files into an empty folder: 1000 + 300000 = 301000 bytes downloaded.
            PatchResult first = await Apply("game");
            Assert.Equal(2, first.UpdatedFiles);
            Assert.Equal(301000, first.DownloadedBytes);
            Assert.Equal(Bytes(300000, 2), File.ReadAllBytes(Local("data/world.pak")));
            // The hash sidecar of the partial download must not outlive a completed file.
            Assert.False(File.Exists(Local("data/world.pak.launcher.part.sha256")));

            // Both files now match, so nothing is fetched, though the manifest still lists two.
            PatchResult second = await Apply("game");
            Assert.Equal(2, second.ManifestFiles);
            Assert.Equal(0, second.UpdatedFiles);
            Assert.Equal(0, second.DownloadedBytes);
        }

        [Fact]
        public async Task OverlayTrustsAppliedFilesUntilForceVerifyRestoresAChangedOne()
        {
            // The source name "game-update" is served from the "game_update" folder.
            _standIn.Serve("game_update/data/patch.pak", Bytes(5000, 3));
            Assert.Equal(1, (await Apply("game-update")).UpdatedFiles);

            var progress = new Recorder();
            // The recorder shows that an already applied file is not even reported on the next
            // run.
            PatchResult second = await _patcher.ApplyAsync("game-update", progress, CancellationToken.None);
            Assert.Equal(0, second.UpdatedFiles);
            Assert.DoesNotContain(progress.Reports, x => x.CurrentFile == "data/patch.pak");

            // A recorded file is not hashed again, so a change of the same size goes unseen
            // until forceVerify.
            File.WriteAllBytes(Local("data/patch.pak"), Bytes(5000, 9));
            Assert.Equal(0, (await Apply("game-update")).UpdatedFiles);
            // forceVerify makes the changed bytes count, and the seed-3 content is restored.
            PatchResult verified = await _patcher.ApplyAsync("game-update", null, CancellationToken.None, forceVerify: true);
            Assert.Equal(1, verified.UpdatedFiles);
            Assert.Equal(Bytes(5000, 3), File.ReadAllBytes(Local("data/patch.pak")));
        }

        [Fact]
        public async Task DownloadResumesFromValidPartAndDropsStaleOne()
        {
            byte[] content = Bytes(400000, 4);
            _standIn.Serve("game/gameclient.exe", content);
            string part = Local("gameclient.exe.launcher.part");
            // A 150000-byte prefix of the real content, with a sidecar holding the hash of the
            // whole file, is a valid resume point.
            File.WriteAllBytes(part, content.Take(150000).ToArray());
            File.WriteAllText(part + ".sha256", Sha256(content));

            var progress = new Recorder();
            PatchResult resumed = await _patcher.ApplyAsync("game", progress, CancellationToken.None);
            // Only the rest is fetched: 400000 - 150000 = 250000.
            Assert.Equal(250000, resumed.DownloadedBytes);
            // The first download report already counts the part: the transfer went on from it.
            Assert.True(progress.Reports.First(x => x.Stage == "Загрузка клиента…").ProcessedBytes > 150000);
            Assert.Equal(content, File.ReadAllBytes(Local("gameclient.exe")));
            // A finished resume removes both the part and its sidecar.
            Assert.False(File.Exists(part));
            Assert.False(File.Exists(part + ".sha256"));

            // A part whose sidecar names another hash is dropped and the file fetched whole.
            File.Delete(Local("gameclient.exe"));
            File.WriteAllBytes(part, Bytes(150000, 7));
            File.WriteAllText(part + ".sha256", new string('0', 64));
            // The whole 400000 bytes are fetched again.
            Assert.Equal(400000, (await Apply("game")).DownloadedBytes);
            Assert.Equal(content, File.ReadAllBytes(Local("gameclient.exe")));
        }

        [Fact]
        public async Task PlayersParamsIniIsNotOverwrittenButDownloadedWhenMissing()
        {
            _standIn.Serve("game/gameclient.exe", Bytes(1000, 1));
            _standIn.Serve("game/setup/params.ini", Encoding.ASCII.GetBytes("Width=800"));
            Directory.CreateDirectory(Local("setup"));
            // The player's local value differs from the served one.
            File.WriteAllText(Local("setup/params.ini"), "Width=1920");

            // Only gameclient.exe counts as updated; the existing params.ini is left alone.
            Assert.Equal(1, (await Apply("game")).UpdatedFiles);
            Assert.Equal("Width=1920", File.ReadAllText(Local("setup/params.ini")));

            File.Delete(Local("setup/params.ini"));
            // gameclient.exe is current now, so the single update is the missing params.ini.
            Assert.Equal(1, (await Apply("game")).UpdatedFiles);
            Assert.Equal("Width=800", File.ReadAllText(Local("setup/params.ini")));
        }

        [Fact]
        public async Task IncompleteOrWrongPublishIsRefused()
        {
            _standIn.Serve("game/data/world.pak", Bytes(1000, 2));
            // A game publish without gameclient.exe is refused before any file is written.
            var noClient = await Assert.ThrowsAsync<InvalidOperationException>(() => Apply("game"));
            Assert.Contains("gameclient.exe", noClient.Message);
            Assert.False(File.Exists(Local("data/world.pak")));

            // A launcher executable published inside the overlay source is refused as well.
            _standIn.Serve("game_update/Launcher.exe", Bytes(1000, 5));
            var launcher = await Assert.ThrowsAsync<InvalidOperationException>(() => Apply("game-update"));
            Assert.Contains("Launcher.exe", launcher.Message);
        }

        [Fact]
        public async Task NewerLauncherIsFoundAndInstalled()
        {
            Version running = typeof(PatchManager).Assembly.GetName().Version;
            // version.txt holds a version one build above the running assembly, with the notes on
            // the line after it.
            _standIn.Serve("launcher/version.txt", Encoding.UTF8.GetBytes(new Version(running.Major, running.Minor, running.Build + 1, 0) + "\nИсправления"));
            _standIn.Serve("launcher/Launcher.exe", Bytes(70000, 6));
            var manager = new SelfUpdateManager(_api);

            LauncherUpdateInfo info = await manager.CheckAsync(CancellationToken.None);
            Assert.Equal("Исправления", info.Notes);
            // Install replaces the real launcher in the shared test folder, so its bytes are kept
            // and restored in finally.
            string installed = Local(LauncherConfig.LauncherExecutable);
            byte[] before = File.ReadAllBytes(installed);
            try
            {
                await manager.DownloadAndInstallAsync(info, null, CancellationToken.None);
                Assert.Equal(Bytes(70000, 6), File.ReadAllBytes(installed));
                // The previous executable is kept beside it with an .old suffix.
                Assert.Equal(before, File.ReadAllBytes(installed + ".old"));
            }
            finally
            {
                File.WriteAllBytes(installed, before);
                File.Delete(installed + ".old");
            }
        }

        [Fact]
        public async Task SameLauncherVersionGivesNoUpdate()
        {
            _standIn.Serve("launcher/version.txt", Encoding.UTF8.GetBytes(typeof(PatchManager).Assembly.GetName().Version.ToString()));
            // An equal version makes CheckAsync return null.
            Assert.Null(await new SelfUpdateManager(_api).CheckAsync(CancellationToken.None));
        }

        private Task<PatchResult> Apply(string source)
        {
            return _patcher.ApplyAsync(source, null, CancellationToken.None);
        }

        /// <summary>
        /// Lowercase hex with no dashes, the form written into the sidecar in the resume test.
        /// </summary>
        private static string Sha256(byte[] content)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Keeps every report in order, unlike Progress, which posts them later.
        /// </summary>
        private sealed class Recorder : IProgress<PatchProgress>
        {
            public readonly List<PatchProgress> Reports = new List<PatchProgress>();

            public void Report(PatchProgress value)
            {
                // Reports may come from other threads, so adding is serialized.
                lock (Reports)
                    Reports.Add(value);
            }
        }
    }
}

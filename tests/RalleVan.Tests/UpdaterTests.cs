/*
 * Tests for the updater, run against a fake HTTP feed in a fresh temporary folder. The feed routes
 * the manifest path to JSON built from its Version and Sha fields and every other path to the
 * package bytes. The update checks stage the package beside a target path in that folder. The
 * apply test needs a Linux host, since it runs the `true` command and reads `/proc`.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RalleVan.Live;
using Xunit;

namespace RalleVan.Tests
{
    // The release feed, the staged package and the apply step that replaces the program.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty folder, and
        /// `Dispose` deletes it recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "rallevan-updater-" + Guid.NewGuid().ToString("N"));
        private readonly Version running = new Version(1, 0, 0, 0);

        public UpdaterTests() { Directory.CreateDirectory(folder); }
        public void Dispose() { Directory.Delete(folder, true); }

        // Publishes one manifest and one package, and records what was asked.
        private sealed class Feed : HttpMessageHandler
        {
            internal string Version, Sha;
            internal byte[] Package = { 77, 90, 1, 2, 3 };
            internal readonly List<string> Asked = new List<string>();
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                Asked.Add(request.RequestUri.AbsoluteUri);
                var response = new HttpResponseMessage(HttpStatusCode.OK);
                // The manifest's url points at the package path, so the check's second request
                // falls to the else branch and receives `Package`.
                if (request.RequestUri.AbsolutePath == "/toolkit/update.json")
                    response.Content = new StringContent("{\"version\":\"" + Version + "\",\"url\":\"https://rallevans.example/toolkit/RalleVan.exe\",\"sha256\":\"" + Sha + "\"}");
                else response.Content = new ByteArrayContent(Package);
                return Task.FromResult(response);
            }
        }

        private Task<ToolkitUpdater.StagedUpdate> Check(Feed feed)
        {
            // The staged file lands in `folder`, so the tests inspect that folder's contents
            // directly; the running version is 1.0.0.0.
            return new ToolkitUpdater(new HttpClient(feed)).CheckAndStageAsync(Path.Combine(folder, "RalleVan.exe"), running, CancellationToken.None);
        }

        private static string Sha(byte[] bytes)
        {
            // This gives lowercase hex with no dashes, the form written into the manifest's sha256
            // field.
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }

        [Fact]
        public async Task OnlyAHigherPublishedVersionIsDownloadedAndStaged()
        {
            var feed = new Feed { Version = "1.0.0.0" };
            feed.Sha = Sha(feed.Package);
            // An equal version returns null after requesting only the manifest, which accounts for
            // the first entry in `Asked`.
            Assert.Null(await Check(feed));
            // Through the lab's feed with the program's own client: anything published is older.
            Assert.Null(await new ToolkitUpdater().CheckAndStageAsync(Path.Combine(folder, "RalleVan.exe"), new Version(99, 0), CancellationToken.None));
            feed.Version = "1.0.1.0";
            var staged = await Check(feed);
            Assert.Equal(new Version(1, 0, 1, 0), staged.Version);
            Assert.Equal(new[] { "https://rallevans.example/toolkit/update.json", "https://rallevans.example/toolkit/update.json", "https://rallevans.example/toolkit/RalleVan.exe" }, feed.Asked);
            Assert.Equal(feed.Package, File.ReadAllBytes(Directory.GetFiles(folder).Single()));
        }

        [Fact]
        public async Task APackageWhoseHashDiffersIsRefused()
        {
            // This hashes only the first two bytes of the five-byte package, so the digest cannot
            // match.
            var feed = new Feed { Version = "2.0.0.0", Sha = Sha(new byte[] { 77, 90 }) };
            await Assert.ThrowsAsync<InvalidDataException>(() => Check(feed));
            feed.Sha = "";
            await Assert.ThrowsAsync<InvalidDataException>(() => Check(feed));
            // A refused package leaves nothing staged in the folder.
            Assert.Empty(Directory.GetFiles(folder));
        }

        [Fact]
        public void TheApplyArgumentsReplaceTheTargetAndStartIt()
        {
            var target = Path.Combine(folder, "RalleVan.exe");
            File.WriteAllText(target, "old build");
            // These are rejected: no arguments, a missing process id, a non-numeric id, and an
            // unknown flag.
            foreach (var other in new[] { new string[0], new[] { "--aplicar-atualizacao", target }, new[] { "--aplicar-atualizacao", target, "x" }, new[] { "--outra", target, "1" } })
                Assert.False(ToolkitUpdater.TryHandleArguments(other));
            Assert.Equal("old build", File.ReadAllText(target));

            // The old process has already ended.
            int gone;
            // A finished `true` process yields an id that no longer runs, so the apply step does
            // not wait on a live process.
            using (var old = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })) { old.WaitForExit(); gone = old.Id; }
            Assert.True(ToolkitUpdater.TryHandleArguments(new[] { "--aplicar-atualizacao", target, gone.ToString() }));
            Assert.Equal(File.ReadAllBytes(typeof(ToolkitUpdater).Assembly.Location), File.ReadAllBytes(target));
            // Only the target remains in the folder after the apply.
            Assert.Equal(new[] { target }, Directory.GetFiles(folder));
            // The replaced program was started; it is this test's to end.
            var watch = Stopwatch.StartNew();
            Process started = null;
            while (started == null && watch.Elapsed < TimeSpan.FromSeconds(10))
            {
                // A process can exit between listing and reading its cmdline, which throws an
                // `IOException`, so that error counts as no match; the loop polls every 50 ms for
                // up to 10 seconds.
                started = Process.GetProcesses().FirstOrDefault(p => { try { return File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(target); } catch (IOException) { return false; } });
                if (started == null) Thread.Sleep(50);
            }
            Assert.NotNull(started);
            started.Kill();
        }
    }
}

/*
 * Tests the window's own features on the lab desktop. AlertVoice speech is measured through the
 * WAV file the audio output is written to, WindowsStartup is checked through its Run value and the
 * ranking in Describe, and LiveWindow's notice and link actions are reached through its private
 * RunCompleteAction by reflection. Results come back as dictionaries read by key. Speech and
 * opened links finish asynchronously, so those tests poll files until the output settles or a time
 * limit passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using RalleVan.Live;
using Xunit;

namespace RalleVan.Tests
{
    // The window's own jobs: spoken alerts, start with the session, notices.
    public class ShellTests
    {
        // The lab sends ALSA's default output to .lab/speech.wav, beside the lab's HOME.
        private static readonly string Speech = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "..", "speech.wav");

        [Fact]
        public void VoiceSpeaksAnEnqueuedAlertToTheEnd()
        {
            const string alert = "ASIC 10 ponto 77 sem resposta";
            using (var voice = new AlertVoice())
            {
                // Configure(true) has to come before Enqueue, and the status it returns reports a
                // Portuguese locale.
                var status = voice.Configure(true);
                Assert.True((bool)status["enabled"]);
                Assert.StartsWith("pt", (string)status["locale"]);
                // Deleting the old file means the measured size belongs only to this alert.
                if (File.Exists(Speech)) File.Delete(Speech);
                voice.Enqueue(alert);
                // AlertVoice advances on a Windows Forms timer, so a message loop runs until the
                // written audio stops growing.
                long last = -1; var stable = 0; var watch = Stopwatch.StartNew();
                // This timer ticks on the message loop that Application.Run starts on this thread,
                // the same kind of loop AlertVoice's own timer needs.
                var poll = new Timer { Interval = 250 };
                poll.Tick += delegate {
                    long size = File.Exists(Speech) ? new FileInfo(Speech).Length : 0;
                    // Counts consecutive ticks with a nonzero, unchanged size. Eight such ticks at
                    // 250 ms each mean two quiet seconds, and 30 seconds is the hard limit.
                    stable = size > 0 && size == last ? stable + 1 : 0;
                    last = size;
                    if (stable >= 8 || watch.Elapsed > TimeSpan.FromSeconds(30)) { poll.Stop(); Application.ExitThread(); }
                };
                poll.Start();
                Application.Run();
                // The whole utterance reached the output: as many samples as espeak-ng makes for
                // the same text, less the WAV headers.
                var expected = Process.Start(new ProcessStartInfo("espeak-ng", "-v pt-br --stdout \"" + alert + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                var bytes = new MemoryStream(); expected.StandardOutput.BaseStream.CopyTo(bytes); expected.WaitForExit();
                // The spoken size may be within ten percent either way, so a 100000-byte reference
                // accepts 90000 to 110000 bytes.
                Assert.InRange(last, bytes.Length * 9 / 10, bytes.Length * 11 / 10);
                Assert.False((bool)voice.Configure(false)["enabled"]);
            }
        }

        [Fact]
        public void StartWithWindowsWritesAndRemovesTheRunValue()
        {
            var on = WindowsStartup.Configure(true);
            Assert.True((bool)on["enabled"]);
            Assert.Equal("O Toolkit abrirá quando você entrar no Windows.", on["message"]);
            using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + typeof(WindowsStartup).Assembly.Location + "\"", key.GetValue("Toolkit RalleVan"));
            var off = WindowsStartup.Configure(false);
            // Turning it off makes the result report that no Run value is registered.
            Assert.False((bool)off["registered"]);
            Assert.Equal("Ative para abrir o Toolkit ao entrar no Windows.", off["message"]);
        }

        [Fact]
        public void StartupDescribeRanksBlockedOtherCopyAndUnusablePath()
        {
            // The twelve-byte array with first byte 3 makes Describe report blocked and not
            // enabled.
            var blocked = new byte[12]; blocked[0] = 3;
            Assert.True((bool)WindowsStartup.Describe("/opt/t.exe", "\"/opt/t.exe\"", blocked)["blocked"]);
            Assert.False((bool)WindowsStartup.Describe("/opt/t.exe", "\"/opt/t.exe\"", blocked)["enabled"]);
            // The paths differ only in case and still count as enabled, so the comparison ignores
            // case.
            Assert.True((bool)WindowsStartup.Describe("/opt/t.exe", "\"/OPT/T.EXE\"", new byte[12])["enabled"]);
            Assert.StartsWith("A inicialização aponta para outra cópia", (string)WindowsStartup.Describe("/opt/t.exe", "\"/x/t.exe\"", null)["message"]);
            // A relative path gets the move-the-Toolkit message, even with no Run value.
            Assert.StartsWith("Mova o Toolkit", (string)WindowsStartup.Describe("t.exe", null, null)["message"]);
        }

        [Fact]
        public async Task NoticeIsCheckedThenShownThenGroupedWithinSixSeconds()
        {
            Environment.SetEnvironmentVariable("RALLEVAN_DATA_DIR", null);
            using (var window = new LiveWindow(Path.GetTempPath(), Path.GetTempPath()))
            {
                // The page reaches ShowNotice through the bridge's action switch.
                var run = typeof(LiveWindow).GetMethod("RunCompleteAction", BindingFlags.NonPublic | BindingFlags.Instance);
                // Invoke returns the action's Task<object> untyped, and the test casts it so it
                // can be awaited.
                Func<Dictionary<string, object>, Task<object>> notice = args => (Task<object>)run.Invoke(window, new object[] { "notice", args });
                var error = await Assert.ThrowsAsync<InvalidOperationException>(() => notice(Payload.Obj("title", "", "detail", "x")));
                Assert.Equal("O aviso recebido é inválido.", error.Message);
                // A detail of 251 characters is refused.
                await Assert.ThrowsAsync<InvalidOperationException>(() => notice(Payload.Obj("title", "t", "detail", new string('x', 251))));
                var shown = (Dictionary<string, object>)await notice(Payload.Obj("title", "ASIC offline", "detail", "10.77.0.11", "route", "monitor"));
                Assert.False(shown.ContainsKey("grouped"));
                // The window is not active, so the desktop popup is open.
                var popup = (Form)typeof(LiveWindow).GetField("desktopNotice", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
                Assert.True(popup.Visible);
                // A second notice while the first popup is open comes back marked grouped.
                var grouped = (Dictionary<string, object>)await notice(Payload.Obj("title", "Outra", "detail", ""));
                Assert.Equal(true, grouped["grouped"]);
                // Closes the popup before the window is disposed.
                popup.Close();
            }
        }

        [Fact]
        public void LinksOpenInTheDesktopsOpener()
        {
            // The lab's xdg-open records each address in .lab/opened.log, beside the lab's HOME.
            string log = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "..", "opened.log");
            if (File.Exists(log)) File.Delete(log);
            using (var window = new LiveWindow(Path.GetTempPath(), Path.GetTempPath()))
            {
                var run = typeof(LiveWindow).GetMethod("RunCompleteAction", BindingFlags.NonPublic | BindingFlags.Instance);
                // Each of the three link actions answers opened true.
                foreach (var action in new[] { "openRalleVan", "openMinerTester", "openMarketRankSource" })
                    Assert.Equal(true, ((Dictionary<string, object>)((Task<object>)run.Invoke(window, new object[] { action, null })).Result)["opened"]);
            }
            var expected = new[] { "https://rallevans.example/", "https://rallevans.example/minertester/", "https://coin-spectrum.com/mining/" };
            // A window installs the Windows Forms context on this thread, which has no message loop
            // here, so the wait blocks instead of awaiting.
            for (var waited = 0; waited < 40 && (!File.Exists(log) || File.ReadAllLines(log).Length < 3); waited++) System.Threading.Thread.Sleep(100);
            // Both lists are sorted before comparing, because the opener runs may finish in any
            // order.
            Assert.Equal(expected.OrderBy(line => line), File.ReadAllLines(log).OrderBy(line => line));
        }
    }
}

// The fleet jobs (scan, refresh, connect, profile, control, rules, panels) through LiveSession and
// VnishClient as LiveWindow joins them, against the ASIC stand-in; run inside the lab (lab.sh test).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using RalleVan.Live;
using Xunit;

namespace RalleVan.Tests
{
    /// <summary>
    /// The lab's ASIC state and a session wired like LiveWindow's. Session calls run on the thread
    /// pool, away from xunit's SynchronizationContext, as ScanAsync posts to the current one.
    /// </summary>
    internal static class Lab
    {
        internal const string Eleven = "10.77.0.11", Twelve = "10.77.0.12";
        internal const string ElevenPassword = "ferro-onze", TwelvePassword = "cobre-doze";
        internal static readonly string Root = FindRoot();
        private static string State { get { return Path.Combine(Root, ".lab", "asics.json"); } }

        private static string FindRoot() {
            foreach (string start in new[] { AppDomain.CurrentDomain.BaseDirectory, Environment.CurrentDirectory })
                for (string folder = start; folder != null; folder = Path.GetDirectoryName(folder))
                    if (File.Exists(Path.Combine(folder, "stubs", "lab", "asics.json"))) return folder;
            throw new DirectoryNotFoundException("stubs/lab/asics.json");
        }

        /// <summary>Puts the seed back, so no test depends on another's changes.</summary>
        internal static void Seed() { Write(File.ReadAllText(Path.Combine(Root, "stubs", "lab", "asics.json"))); }

        /// <summary>Renamed into place, so the stand-in, also read by other test classes, never sees half a file.</summary>
        private static void Write(string json) {
            File.WriteAllText(State + ".new", json);
            File.Replace(State + ".new", State, null);
        }

        internal static Dictionary<string, object> Device(string ip) {
            return (Dictionary<string, object>)((Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(State)))[ip];
        }

        /// <summary>Changes a device the way a tester edits the file while the stand-in runs.</summary>
        internal static void Edit(string ip, Action<Dictionary<string, object>> change) {
            var all = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(State));
            change((Dictionary<string, object>)all[ip]);
            Write(new JavaScriptSerializer().Serialize(all));
        }

        internal static LiveSession Session(Func<bool> confirm = null, List<string> opened = null) {
            return new LiveSession(new LocalDiscovery(), new VnishClient(), CancellationToken.None, delegate { },
                delegate { return confirm != null && confirm(); }, delegate(string url) { if (opened != null) opened.Add(url); });
        }

        internal static async Task<Dictionary<string, object>> Call(LiveSession session, string action, params object[] args) {
            return (Dictionary<string, object>)await Task.Run(() => session.RunAsync(action, Payload.Obj(args)));
        }

        internal static List<Dictionary<string, object>> List(object value) {
            return ((System.Collections.IEnumerable)value).Cast<Dictionary<string, object>>().ToList();
        }

        /// <summary>Scans the two LAN devices; the scan is what puts them in the session.</summary>
        internal static async Task<Dictionary<string, Dictionary<string, object>>> Scan(LiveSession session) {
            var found = await Call(session, "scan", "range", Eleven + "-12");
            return List(found["devices"]).ToDictionary(device => (string)device["ip"]);
        }

        internal static Task<Dictionary<string, object>> Connect(LiveSession session, string ip, string password) {
            return Call(session, "connect", "ip", ip, "password", password);
        }
    }

    [Collection("lab")]
    public sealed class FleetTests : IDisposable
    {
        private const string ReadOnly = "Essa ASIC está disponível para monitoramento. Faça alterações pelo painel dela.";
        private const string NoPassword = "Informe a senha nesta tela ou conecte à ASIC pelo menu Ações.";

        public FleetTests() { Lab.Seed(); }
        public void Dispose() { Lab.Seed(); }

        [Fact]
        public async Task RefreshFollowsTheDevicesAndLogsInWithTheStoredPassword() {
            var session = Lab.Session();
            var found = await Lab.Scan(session);
            Assert.Equal("Autenticação necessária", found[Lab.Eleven]["status"]);
            Assert.Equal(95.1, found[Lab.Twelve]["hashrate"]);
            await Lab.Connect(session, Lab.Eleven, Lab.ElevenPassword);
            Lab.Edit(Lab.Twelve, state => state["hashrate"] = 12.5);
            var devices = Lab.List((await Lab.Call(session, "refresh", "ips", new object[] { Lab.Eleven, Lab.Twelve }))["devices"]);
            Assert.Equal(new object[] { "mining", 104.2, "TH/s", 71.0 }, new[] { devices[0]["status"], devices[0]["hashrate"], devices[0]["hashrateUnit"], devices[0]["chipTemperature"] });
            Assert.Equal(12.5, devices[1]["hashrate"]);
        }

        [Fact]
        public async Task ConnectFillsTheReadingsAndAWrongPasswordIsAnAuthError() {
            var session = Lab.Session();
            await Lab.Scan(session);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Lab.Connect(session, Lab.Eleven, "errada"));
            var device = (Dictionary<string, object>)(await Lab.Connect(session, Lab.Eleven, Lab.ElevenPassword))["device"];
            Assert.False((bool)device["authRequired"]);
            Assert.Equal(new object[] { "mining", 104.2, 3068.0, "S19j Pro", "SHA-256" }, new[] { device["status"], device["hashrate"], device["powerWatts"], device["model"], device["algorithm"] });
            Assert.Equal(4, Lab.List(device["fans"]).Count);
            Assert.Equal(new object[] { 70.0, 71.0, 69.0 }, Lab.List(device["boards"]).Select(board => board["temperature"]).ToArray());
        }

        [Fact]
        public async Task GuideProfileReadsTheActivePreset() {
            var session = Lab.Session();
            await Lab.Scan(session);
            await Lab.Connect(session, Lab.Eleven, Lab.ElevenPassword);
            var profile = await Lab.Call(session, "guideProfile", "ip", Lab.Eleven);
            Assert.Equal(new object[] { true, "3400 watt ~ 104 TH", "tuned" }, new[] { profile["profileSupported"], profile["activeProfile"], profile["profileCalibration"] });
        }

        [Fact]
        public async Task ControlActsOnlyWhenConfirmed() {
            bool answer = false;
            var session = Lab.Session(() => answer);
            await Lab.Scan(session);
            var declined = await Lab.Call(session, "control", "ip", Lab.Twelve, "command", "pause", "password", Lab.TwelvePassword);
            Assert.True((bool)declined["canceled"]);
            Assert.Equal("mining", Lab.Device(Lab.Twelve)["state"]);
            answer = true;
            var accepted = await Lab.Call(session, "control", "ip", Lab.Twelve, "command", "pause", "password", Lab.TwelvePassword);
            Assert.True((bool)accepted["accepted"]);
            var device = Lab.List((await Lab.Call(session, "refresh", "ips", new object[] { Lab.Twelve }))["devices"])[0];
            Assert.Equal(new object[] { "paused", 0.0 }, new[] { device["status"], device["hashrate"] });
        }

        [Fact]
        public async Task RuleCommandNeedsTheIdentityItWasMadeFor() {
            var session = Lab.Session(() => true);
            string identity = (string)(await Lab.Scan(session))[Lab.Twelve]["identity"];
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Lab.Call(session, "control", "ip", Lab.Twelve,
                "command", "pause", "password", Lab.TwelvePassword, "rule", "chip-heat", "limit", 70, "expectedIdentity", identity.Substring(1) + "0"));
            Assert.Equal("A identidade da ASIC mudou. Atualize o alerta da regra.", refused.Message);
            Assert.Equal("mining", Lab.Device(Lab.Twelve)["state"]);
            await Lab.Call(session, "control", "ip", Lab.Twelve, "command", "pause", "password", Lab.TwelvePassword,
                "rule", "chip-heat", "limit", 70, "expectedIdentity", identity);
            Assert.Equal("paused", Lab.Device(Lab.Twelve)["state"]);
        }

        [Fact]
        public async Task OpenPanelHandsThePanelAddressToTheBrowser() {
            var opened = new List<string>();
            var session = Lab.Session(opened: opened);
            await Lab.Scan(session);
            await Lab.Call(session, "openPanel", "ip", Lab.Twelve);
            Assert.Equal(new[] { "http://10.77.0.12/" }, opened);
        }

        /// <summary>
        /// Control takes the typed password, else the stored one; pool reads fall back to the
        /// factory password once; a stored password that the device refuses at refresh is dropped.
        /// </summary>
        [Fact]
        public async Task CredentialsAreTakenInOrder() {
            var session = Lab.Session(() => true);
            await Lab.Scan(session);
            var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => Lab.Call(session, "control", "ip", Lab.Eleven, "command", "locate"));
            Assert.Equal(NoPassword, missing.Message);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Lab.Call(session, "poolInfo", "ip", Lab.Eleven));
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Lab.Call(session, "poolInfo", "ip", Lab.Eleven));
            await Lab.Connect(session, Lab.Eleven, Lab.ElevenPassword);
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Lab.Call(session, "poolInfo", "ip", Lab.Eleven, "password", "errada"));
            Assert.Equal(3, Lab.List((await Lab.Call(session, "poolInfo", "ip", Lab.Eleven))["pools"]).Count);
            await Lab.Call(session, "control", "ip", Lab.Eleven, "command", "locate");
            Assert.Equal(true, Lab.Device(Lab.Eleven)["led"]);
            Lab.Edit(Lab.Eleven, state => state["password"] = "trocada");
            await Lab.Call(session, "refresh", "ips", new object[] { Lab.Eleven });
            missing = await Assert.ThrowsAsync<InvalidOperationException>(() => Lab.Call(session, "control", "ip", Lab.Eleven, "command", "locate"));
            Assert.Equal(NoPassword, missing.Message);
        }

        /// <summary>
        /// A model known only loosely is monitored but never changed: refused from the scan's flag,
        /// and from a fresh reading when it turns read-only after the scan.
        /// </summary>
        [Fact]
        public async Task ReadOnlyDeviceRefusesChanges() {
            var session = Lab.Session(() => true);
            await Lab.Scan(session);
            Lab.Edit(Lab.Twelve, state => { state["model"] = "S19j Pro (110T)"; state["platform"] = ""; });
            var late = await Assert.ThrowsAsync<InvalidOperationException>(() => Lab.Call(session, "control", "ip", Lab.Twelve, "command", "pause", "password", Lab.TwelvePassword));
            Assert.Equal(ReadOnly, late.Message);
            var device = (await Lab.Scan(session))[Lab.Twelve];
            Assert.Equal(new object[] { true, ReadOnly }, new[] { device["readOnly"], device["firmwareAdvice"] });
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => Lab.Call(session, "control", "ip", Lab.Twelve, "command", "pause", "password", Lab.TwelvePassword));
            Assert.Equal(ReadOnly, refused.Message);
            var preview = Lab.List((await Lab.Call(session, "previewPools", "ips", new object[] { Lab.Twelve }, "password", Lab.TwelvePassword,
                "changes", new object[] { Payload.Obj("slot", 1, "url", "stratum+tcp://novo.lab-pool.test:3333", "login", "wallet2") }))["devices"]);
            Assert.Equal(ReadOnly, preview[0]["error"]);
            Assert.Equal("mining", Lab.Device(Lab.Twelve)["state"]);
        }

        [Theory]
        [InlineData("203.0.113.9", "Use o IP de uma ASIC na rede local conectada.")]
        [InlineData("10.77.0.30", "Faça uma varredura ou conecte a ASIC antes dessa ação.")]
        [InlineData(" 10.77.0.12 ", null)]
        public async Task TargetTakesOnlyFoundLocalDevices(string ip, string refusal) {
            var opened = new List<string>();
            var session = Lab.Session(opened: opened);
            await Lab.Scan(session);
            if (refusal == null) await Lab.Call(session, "openPanel", "ip", ip);
            else Assert.Equal(refusal, (await Assert.ThrowsAsync<InvalidOperationException>(() => Lab.Call(session, "openPanel", "ip", ip))).Message);
            Assert.Equal(refusal == null ? new[] { "http://10.77.0.12/" } : new string[0], opened);
        }
    }
}

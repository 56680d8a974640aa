// The pool jobs (poolInfo, pools, previewPools and applyPools) against the ASIC stand-in inside
// the lab, then PoolPlanner's rules and the preview token's rules.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using RalleVan.Live;
using Xunit;

namespace RalleVan.Tests
{
    /// <summary>
    /// The lab collection makes xUnit run these tests one after another rather than in parallel
    /// with other lab tests, so writes to the shared lab device data never interleave.
    /// </summary>
    [Collection("lab")]
    public sealed class PoolTests : IDisposable
    {
        /// <summary>
        /// Slot 1 is moved to this address in the previews here, and the read-back checks compare
        /// the stored slot against it.
        /// </summary>
        private const string NewUrl = "stratum+tcp://novo.lab-pool.test:3333";
        /// <summary>
        /// This is the single refusal message for a token that was altered, already spent by a
        /// decline, or past its expiry.
        /// </summary>
        private const string NewPreview = "Gere uma nova prévia para aplicar as alterações.";

        /// <summary>
        /// xUnit builds a fresh instance per test and disposes it afterwards, so the lab is
        /// reseeded on both sides and a pool write in one test cannot leak into the next.
        /// </summary>
        public PoolTests() { Lab.Seed(); }
        public void Dispose() { Lab.Seed(); }

        /// <summary>
        /// Slot is an object so a test can pass either an int or a string slot, and the one-element
        /// array can be concatenated to build duplicate changes.
        /// </summary>
        private static object[] Change(object slot, string url, string login) {
            return new object[] { Payload.Obj("slot", slot, "url", url, "login", login) };
        }

        /// <summary>
        /// Previews moving slot 1 of the device to NewUrl with login wallet2, and returns only the
        /// token that applyPools later needs.
        /// </summary>
        private static async Task<string> Preview(LiveSession session) {
            var preview = await Lab.Call(session, "previewPools", "ips", new object[] { Lab.Eleven }, "changes", Change(1, NewUrl, "wallet2"));
            return (string)preview["token"];
        }

        /// <summary>
        /// The confirm callback goes into the session and decides whether applyPools goes ahead.
        /// The scan must come before the connect.
        /// </summary>
        private static async Task<LiveSession> Connected(Func<bool> confirm = null) {
            var session = Lab.Session(confirm);
            await Lab.Scan(session);
            await Lab.Connect(session, Lab.Eleven, Lab.ElevenPassword);
            return session;
        }

        /// <summary>
        /// Reads the pools straight from the lab's device data instead of through the API, so the
        /// checks see what was really written. Index 0 is slot 1.
        /// </summary>
        private static Dictionary<string, object> Pool(string ip, int index) {
            return Lab.List(Lab.Device(ip)["pools"])[index];
        }

        [Fact]
        public async Task PoolInfoPairsEachSlotWithItsStatistics() {
            var session = Lab.Session();
            await Lab.Scan(session);
            // poolInfo takes the password itself, so no Connect call is needed first.
            var info = await Lab.Call(session, "poolInfo", "ip", Lab.Eleven, "password", Lab.ElevenPassword);
            Assert.Equal(new object[] { 1, 2, 3 }, Lab.List(info["pools"]).Select(slot => slot["slot"]).ToArray());
            var stats = Lab.List(info["poolStats"]);
            Assert.Equal(new object[] { 1, 2, 3 }, stats.Select(slot => slot["slot"]).ToArray());
            Assert.Equal(new object[] { "working", 18231.0, "wallet1.rig7" }, new[] { stats[0]["status"], stats[0]["accepted"], stats[0]["worker"] });
        }

        [Fact]
        public async Task PoolsReadsTheThreeSlotsOfEachDevice() {
            var session = Lab.Session();
            await Lab.Scan(session);
            await Lab.Connect(session, Lab.Eleven, Lab.ElevenPassword);
            await Lab.Connect(session, Lab.Twelve, Lab.TwelvePassword);
            // The devices come back in the order of the ips argument, so slots[1] belongs to the
            // second device.
            var devices = Lab.List((await Lab.Call(session, "pools", "ips", new object[] { Lab.Eleven, Lab.Twelve }))["devices"]);
            var slots = devices.Select(device => Lab.List(device["slots"])).ToList();
            Assert.Equal(new object[] { "stratum+tcp://btc.lab-pool.test:3333", "wallet1.rig7" }, new[] { slots[0][0]["url"], slots[0][0]["worker"] });
            // The second device's slot 2 keeps its address without a scheme as stored, and its
            // empty slot 3 reads back with an empty url and worker.
            Assert.Equal(new object[] { "btc.other-pool.test:700", "", "" }, new[] { slots[1][1]["url"], slots[1][2]["url"], slots[1][2]["worker"] });
        }

        [Fact]
        public async Task PreviewThenApplyRewritesThePoolsAndReadsThemBack() {
            var session = await Connected(() => true);
            var preview = await Lab.Call(session, "previewPools", "ips", new object[] { Lab.Eleven }, "changes", Change(1, NewUrl, "wallet2"));
            var change = Lab.List(Lab.List(preview["devices"])[0]["changes"])[0];
            // The new login gets the old worker suffix, so wallet2 becomes wallet2.rig7.
            Assert.Equal(new object[] { "Alterar", "wallet1.rig7", "wallet2.rig7" }, new[] { change["status"], change["oldWorker"], change["newWorker"] });
            var applied = Lab.List((await Lab.Call(session, "applyPools", "token", preview["token"]))["devices"]);
            Assert.Equal("Gravado e conferido pela API", applied[0]["status"]);
            Assert.Equal(new object[] { NewUrl, "wallet2.rig7", "x" }, new[] { Pool(Lab.Eleven, 0)["url"], Pool(Lab.Eleven, 0)["user"], Pool(Lab.Eleven, 0)["pass"] });
            // Slot 2 was not among the changes and keeps its old user.
            Assert.Equal("wallet1.rig7", Pool(Lab.Eleven, 1)["user"]);
            var slots = Lab.List(Lab.List((await Lab.Call(session, "pools", "ips", new object[] { Lab.Eleven }))["devices"])[0]["slots"]);
            Assert.Equal(new object[] { NewUrl, "wallet2.rig7" }, new[] { slots[0]["url"], slots[0]["worker"] });
        }

        /// <summary>Parse stops at the first bad slot, address or login with its message.</summary>
        [Fact]
        public void ParseRefusesBadSlotsAddressesAndLogins() {
            const string slot = "Selecione cada posição de pool uma única vez, de 1 a 3.";
            Func<object[], string> refused = changes => Assert.Throws<InvalidOperationException>(() => PoolPlanner.Parse(Payload.Obj("changes", changes))).Message;
            Assert.Equal(slot, refused(Change(4, NewUrl, "w")));
            // A string "1" after an int 1 is still a duplicate, so slots are compared by number
            // and not by their raw type.
            Assert.Equal(slot, refused(Change(1, NewUrl, "w").Concat(Change("1", NewUrl, "w")).ToArray()));
            // A host without a port, an http scheme and credentials inside the address all get the
            // same refusal for slot 2.
            Assert.Equal("Informe um endereço Stratum com host e porta para a Pool 2.", refused(Change(2, "novo.lab-pool.test", "w")));
            Assert.Equal("Informe um endereço Stratum com host e porta para a Pool 2.", refused(Change(2, "http://novo.lab-pool.test:80", "w")));
            Assert.Equal("Informe um endereço Stratum com host e porta para a Pool 2.", refused(Change(2, "stratum+tcp://w:x@novo.lab-pool.test:3333", "w")));
            // A login that already carries the worker dot is refused, and so is one that is only
            // whitespace.
            Assert.Equal("Na Pool 3, informe apenas a carteira ou login, antes do ponto do worker.", refused(Change(3, NewUrl, "wallet2.rig7")));
            Assert.Equal("Na Pool 3, informe apenas a carteira ou login, antes do ponto do worker.", refused(Change(3, NewUrl, " ")));
            Assert.Equal("Escolha ao menos uma posição de pool para trocar.", refused(new object[0]));
            // The string slot becomes the int 2, and the address and login are trimmed. An address
            // without a scheme passes when it has a host and a port.
            var parsed = PoolPlanner.Parse(Payload.Obj("changes", Change("2", " novo.lab-pool.test:3333 ", " wallet2 "))).Single();
            Assert.Equal(new object[] { 2, "novo.lab-pool.test:3333", "wallet2" }, new object[] { parsed.Slot, parsed.Url, parsed.Login });
        }

        /// <summary>
        /// Build keeps the old worker suffix, leaves an empty slot and an equal slot alone, counts
        /// only real changes, and never edits the slots it was given.
        /// </summary>
        [Fact]
        public void BuildKeepsSuffixesEmptySlotsAndEqualSlots() {
            // Slot 2 already equals its destination and slot 3 is empty, so only slot 1 should
            // change.
            var before = new List<Dictionary<string, object>> {
                Payload.Obj("url", "stratum+tcp://btc.lab-pool.test:3333", "worker", "wallet1.rig7"),
                Payload.Obj("url", "btc.other-pool.test:700", "worker", "wallet9"),
                Payload.Obj("url", "", "worker", "") };
            var plan = PoolPlanner.Build(before, new[] {
                new PoolDestination { Slot = 1, Url = NewUrl, Login = "wallet2" },
                new PoolDestination { Slot = 2, Url = "btc.other-pool.test:700", Login = "wallet9" },
                new PoolDestination { Slot = 3, Url = NewUrl, Login = "wallet2" } });
            // Items follow slot order. Slot 3 stays empty even though it was given a destination.
            Assert.Equal(new[] { "Alterar", "Já está igual", "Posição vazia preservada" }, plan.Items.Select(item => (string)item["status"]));
            Assert.Equal(1, plan.Changed);
            // plan.After is the full three-slot result, while before[0] has to keep its old
            // address.
            Assert.Equal(new object[] { NewUrl, "wallet2.rig7", "", "" }, new[] { plan.After[0]["url"], plan.After[0]["worker"], plan.After[2]["url"], plan.After[2]["worker"] });
            Assert.Equal("stratum+tcp://btc.lab-pool.test:3333", before[0]["url"]);
            // A list of only two slots is refused even when no destinations are given.
            Assert.Equal("O firmware não retornou três posições de pool verificáveis.",
                Assert.Throws<InvalidOperationException>(() => PoolPlanner.Build(before.Take(2).ToList(), new PoolDestination[0])).Message);
        }

        /// <summary>
        /// A token works once and only within three minutes: a declined one is spent, an expired or
        /// unknown one is refused, and nothing reaches the device.
        /// </summary>
        [Fact]
        public async Task ApplyRefusesExpiredReusedAndDeclinedTokens() {
            // The confirm callback reads this local, so the test can decline first and accept
            // later.
            bool answer = false;
            var session = await Connected(() => answer);
            string token = await Preview(session);
            // An altered token is refused, and the real token still works afterwards, so a wrong
            // token does not spend it.
            Assert.Equal(NewPreview, (await Assert.ThrowsAsync<InvalidOperationException>(() => Lab.Call(session, "applyPools", "token", token + "0"))).Message);
            // A declined confirm answers canceled, and this spends the token.
            Assert.True((bool)(await Lab.Call(session, "applyPools", "token", token))["canceled"]);
            answer = true;
            Assert.Equal(NewPreview, (await Assert.ThrowsAsync<InvalidOperationException>(() => Lab.Call(session, "applyPools", "token", token))).Message);
            token = await Preview(session);
            // Reaches the private pending preview and moves its Expires one second into the past,
            // which simulates the three-minute expiry without waiting.
            object pending = typeof(LiveSession).GetField("pending", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session);
            pending.GetType().GetField("Expires").SetValue(pending, DateTime.UtcNow.AddSeconds(-1));
            Assert.Equal(NewPreview, (await Assert.ThrowsAsync<InvalidOperationException>(() => Lab.Call(session, "applyPools", "token", token))).Message);
            // Slot 1 still holds its seeded address, so no refused or declined apply wrote to the
            // device.
            Assert.Equal("stratum+tcp://btc.lab-pool.test:3333", Pool(Lab.Eleven, 0)["url"]);
        }
    }
}

/*
 * Checks ConfigGuard.Check, which returns null for an accepted config and an error message
 * otherwise. The tests feed it parsed JSON dictionaries. Check also edits the dictionary it gets,
 * and the tests observe that by serializing the log section afterwards. The Full config is the
 * accepted baseline: TunName and ApiPort read their values from it once it passes, and the other
 * tests each send a small config that breaks one rule and check the exact message.
 */
using System.Collections.Generic;
using Xunit;

namespace Soltanex.Tests
{
    // The rules that the pipe's `start` rests on.
    public class ConfigGuardTests
    {
        /// <summary>
        /// Inside this verbatim string "" becomes a quote and \\ stays as two backslashes, so the
        /// JSON holds escaped backslashes in the error path. Every part of this config is meant to
        /// pass, including StatsService, a tun inbound with no listen field and an ext: geo file
        /// given by plain name.
        /// </summary>
        const string Full = @"{
            ""log"": {""loglevel"": ""info"", ""access"": ""none"", ""error"": ""C:\\x\\error.log""},
            ""api"": {""tag"": ""api"", ""listen"": ""127.0.0.1:10085"", ""services"": [""StatsService""]},
            ""inbounds"": [
                {""tag"": ""tun-in"", ""protocol"": ""tun"", ""settings"": {""name"": ""Soltanex Tun""}},
                {""tag"": ""mixed-in"", ""protocol"": ""mixed"", ""listen"": ""127.0.0.1"", ""port"": 10808}],
            ""outbounds"": [
                {""protocol"": ""vless"", ""settings"": {""vnext"": [{""address"": ""example.com"", ""port"": 443}]}},
                {""protocol"": ""freedom"", ""tag"": ""direct""}],
            ""routing"": {""rules"": [{""domain"": [""ext:geosite.dat:ir""], ""outboundTag"": ""direct""}]}}";

        static Dictionary<string, object> Parse(string json)
        {
            return (Dictionary<string, object>)Json.Deserialize(json);
        }

        /// <summary>
        /// Any config that is not a JSON object makes the cast in Parse throw, so these helpers are
        /// only for object-shaped input.
        /// </summary>
        static string Check(string json)
        {
            return ConfigGuard.Check(Parse(json));
        }

        [Fact]
        public void AcceptsAFullConfigAndReadsItsTunAndApiPort()
        {
            var cfg = Parse(Full);
            Assert.Null(ConfigGuard.Check(cfg));
            Assert.Equal("Soltanex Tun", ConfigGuard.TunName(cfg));
            Assert.Equal(10085, ConfigGuard.ApiPort(cfg));
        }

        [Fact]
        public void ChecksSectionsAndReducesTheLogToItsLevel()
        {
            Assert.Equal("unexpected section transport", Check(@"{""transport"": {}}"));
            Assert.Equal("bad log level", Check(@"{""log"": {""loglevel"": ""verbose""}}"));
            var cfg = Parse(@"{""log"": {""loglevel"": ""debug"", ""access"": ""/tmp/a.log"", ""error"": ""/tmp/e.log""}}");
            Assert.Null(ConfigGuard.Check(cfg));
            // Check drops the access and error paths in place and leaves only the loglevel. The
            // expected string also depends on compact output with keys in their original order.
            Assert.Equal("{\"loglevel\":\"debug\"}", Json.Serialize(cfg["log"]));
            cfg = Parse(Full);
            ConfigGuard.Check(cfg);
            // For Full the error path is removed but access "none" is kept.
            Assert.Equal("{\"loglevel\":\"info\",\"access\":\"none\"}", Json.Serialize(cfg["log"]));
        }

        [Fact]
        public void KeepsTheApiOnLoopbackWithListedServices()
        {
            Assert.Equal("api.rules is not allowed", Check(@"{""api"": {""listen"": ""127.0.0.1:10085"", ""rules"": []}}"));
            Assert.Equal("api must listen on 127.0.0.1", Check(@"{""api"": {""listen"": ""0.0.0.0:10085""}}"));
            // A loopback host with port 80 gets the same message as a wildcard host, so a loopback
            // host on its own does not pass this check.
            Assert.Equal("api must listen on 127.0.0.1", Check(@"{""api"": {""listen"": ""127.0.0.1:80""}}"));
            Assert.Equal("api service HandlerService is not allowed", Check(@"{""api"": {""listen"": ""127.0.0.1:10085"", ""services"": [""HandlerService""]}}"));
        }

        [Fact]
        public void AllowsListedProtocolsLoopbackInboundsAndOneTun()
        {
            Assert.Equal("inbound protocol dokodemo-door is not allowed", Check(@"{""inbounds"": [{""protocol"": ""dokodemo-door"", ""listen"": ""127.0.0.1""}]}"));
            Assert.Equal("inbound must listen on 127.0.0.1", Check(@"{""inbounds"": [{""protocol"": ""socks"", ""listen"": ""0.0.0.0""}]}"));
            // The verbatim string gives the JSON escape "..\\", so the name the guard sees is
            // "..\tun" and it is rejected.
            Assert.Equal("bad tun name", Check(@"{""inbounds"": [{""protocol"": ""tun"", ""settings"": {""name"": ""..\\tun""}}]}"));
            // Two tun inbounds are rejected even when their names differ.
            Assert.Equal("only one tun inbound", Check(@"{""inbounds"": [{""protocol"": ""tun"", ""settings"": {""name"": ""a""}}, {""protocol"": ""tun"", ""settings"": {""name"": ""b""}}]}"));
            Assert.Equal("outbound protocol wireguard is not allowed", Check(@"{""outbounds"": [{""protocol"": ""wireguard""}]}"));
        }

        [Fact]
        public void RejectsPathsAnywhereInTheConfig()
        {
            // The certificateFile key sits four levels deep under streamSettings, so the search
            // for path keys covers nested objects and arrays too.
            Assert.Equal("certificateFile is not allowed", Check(@"{""outbounds"": [{""protocol"": ""trojan"", ""streamSettings"": {""tlsSettings"": {""certificates"": [{""certificateFile"": ""c.pem""}]}}}]}"));
            Assert.Equal("address must be a network address", Check(@"{""outbounds"": [{""protocol"": ""vless"", ""settings"": {""vnext"": [{""address"": ""/run/x.sock""}]}}]}"));
            // An ext: reference with parent-directory steps is rejected, while Full's
            // "ext:geosite.dat:ir" passes.
            Assert.Equal("external geo files must be plain names", Check(@"{""routing"": {""rules"": [{""domain"": [""ext:../../secret.dat:tag""]}]}}"));
        }
    }
}

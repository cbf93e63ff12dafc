/*
 * Tests LicenseClient against a server whose base address is read from COLORTUNER_API. It covers
 * key activation, the free-hour trial, refresh, the billing portal and cached licences, plus the
 * formatting helpers FreeHour.Left and LicenseInfo.MaskedKey. The constructor deletes any cached
 * license.dat so each test starts with no licence. Dispose puts COLORTUNER_API back, because
 * several tests point it at a closed port or at their own listener. Definitive separates a
 * server's final refusal from empty input or a network failure.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using ColorTuner.Core;
using ColorTuner.Licensing;
using Xunit;

namespace ColorTuner.Tests
{
    // Against the stand-in website that test.sh starts and names in COLORTUNER_API.
    public class LicenseTests : IDisposable
    {
        /// <summary>
        /// The licence cache sits in the same folder as the settings file.
        /// </summary>
        static readonly string LicenseFile = Path.Combine(SettingsStore.Folder, "license.dat");
        /// <summary>
        /// xUnit makes a new instance for each test, so this captures the value from before the
        /// test can change it.
        /// </summary>
        readonly string _site = Environment.GetEnvironmentVariable("COLORTUNER_API");

        public LicenseTests()
        {
            Assert.False(string.IsNullOrEmpty(_site), "run through test.sh");
            if (File.Exists(LicenseFile)) File.Delete(LicenseFile);
        }

        public void Dispose() { Environment.SetEnvironmentVariable("COLORTUNER_API", _site); }

        /// <summary>
        /// Port 0 makes the OS pick a free loopback port. Stopping the listener right away leaves
        /// an address with nothing listening on it.
        /// </summary>
        static string Nowhere()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port;
        }

        [Fact]
        public async Task Activating_a_key_is_refused_for_good_and_leaves_no_licence()
        {
            var client = new LicenseClient();
            bool changed = false;
            client.Changed += () => changed = true;

            // The key is padded and lowercased, yet the server's invalid_key answer is still
            // final. Changed never fires and no file is written.
            var r = await client.ActivateAsync(" ct-abcde fghij ");

            Assert.False(r.Ok);
            Assert.True(r.Definitive);
            Assert.Equal("invalid_key", r.Error);
            Assert.False(string.IsNullOrEmpty(r.Message));
            Assert.False(client.IsValid);
            Assert.Null(client.Current);
            Assert.False(changed);
            Assert.False(File.Exists(LicenseFile));
        }

        [Fact]
        public async Task An_empty_key_is_refused_before_any_request()
        {
            Environment.SetEnvironmentVariable("COLORTUNER_API", Nowhere());
            // The address points at a closed port, so reaching the network would have given
            // "network". Getting "empty" shows the blank key was refused before any request.
            var r = await new LicenseClient().ActivateAsync("   ");
            Assert.Equal("empty", r.Error);
            Assert.False(r.Definitive);
        }

        [Fact]
        public async Task With_nothing_listening_activation_fails_without_being_final()
        {
            Environment.SetEnvironmentVariable("COLORTUNER_API", Nowhere());
            // A refused connection gives "network" with Definitive false, so a caller may retry
            // later.
            var r = await new LicenseClient().ActivateAsync("CT-AAAAA");
            Assert.Equal("network", r.Error);
            Assert.False(r.Definitive);
        }

        [Fact]
        public async Task The_free_hour_is_refused_and_starts_no_offer()
        {
            var client = new LicenseClient();
            // A refused trial leaves no trial id and no offer clock. BuyUrl then carries no ft or
            // ref parameters.
            var r = await client.StartTrialAsync();

            Assert.False(r.Ok);
            Assert.True(r.Definitive);
            Assert.False(string.IsNullOrEmpty(r.Message));
            Assert.False(client.IsValid);
            Assert.Null(client.TrialId);
            Assert.False(client.TrialOver);
            Assert.Equal(0, client.OfferSecondsLeft);
            Assert.Equal(_site + "/colortuner#pricing", client.BuyUrl());
        }

        [Fact]
        public async Task Without_a_licence_refresh_is_false_and_billing_cannot_open()
        {
            var client = new LicenseClient();
            // With no licence loaded, refresh reports false, and the portal call throws instead of
            // sending a request.
            Assert.False(await client.RefreshAsync());
            await Assert.ThrowsAsync<InvalidOperationException>(() => client.GetPortalUrlAsync());
        }

        [Fact]
        public void A_cached_licence_that_fails_verification_loads_nothing()
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            // The token's signature does not verify. LoadCached then loads nothing, but it leaves
            // the file on disk.
            File.WriteAllText(LicenseFile, "eyJrIjoiQ1QtMSJ9.c2ln");
            var client = new LicenseClient();
            client.LoadCached();
            Assert.Null(client.Current);
            Assert.False(client.IsValid);
            Assert.True(File.Exists(LicenseFile));
        }

        [Fact]
        public async Task A_used_free_hour_opens_the_offer_and_goes_into_the_buy_link()
        {
            // A responder of this test's own answers the way a server does once the hour is used.
            string site = Nowhere();
            // This listener answers exactly one request on a free port.
            var listener = new HttpListener();
            listener.Prefixes.Add(site + "/");
            listener.Start();
            // The trial ended 600 s before now.
            long ends = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 600;
            var serve = Task.Run(async () =>
            {
                var ctx = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes("{\"error\":\"trial_used\",\"message\":\"Used.\",\"id\":\"ft 1/x\",\"endsAt\":" + ends + "}");
                ctx.Response.StatusCode = 409;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
            });
            Environment.SetEnvironmentVariable("COLORTUNER_API", site);
            try
            {
                var client = new LicenseClient();
                bool changed = false;
                client.Changed += () => changed = true;
                var r = await client.StartTrialAsync();
                // Awaiting the responder makes sure its single request was answered before the
                // checks run.
                await serve;

                Assert.Equal("trial_used", r.Error);
                Assert.True(r.Definitive);
                Assert.True(changed);
                Assert.Equal("ft 1/x", client.TrialId);
                // The offer window runs for 24 h after the trial end. With ends = now - 600,
                // OfferEndsAt is now + 85800. The range allows 100 s for the time the test itself
                // takes.
                Assert.Equal(ends + 24 * 3600, client.OfferEndsAt);
                Assert.InRange(client.OfferSecondsLeft, 24 * 3600 - 700, 24 * 3600 - 600);
                Assert.True(client.TrialOver);
                // The trial id is percent-encoded into ft, so the space becomes %20 and the slash
                // %2F. ref=freeday comes before the #pricing anchor.
                Assert.Equal(site + "/colortuner?ft=ft%201%2Fx&ref=freeday#pricing", client.BuyUrl());
            }
            finally { listener.Close(); }
        }

        /// <summary>
        /// Anything under 60 s, including negative values, reads as under a minute. Otherwise
        /// minutes are floored, and hours appear from 3600 on. For example, 3725 = 1 h 2 min 5 s
        /// gives "1 h 2 m".
        /// </summary>
        [Theory]
        [InlineData(-5, "under a minute")]
        [InlineData(59, "under a minute")]
        [InlineData(60, "1 m")]
        [InlineData(3599, "59 m")]
        [InlineData(3600, "1 h 0 m")]
        [InlineData(3725, "1 h 2 m")]
        public void FreeHour_Left_rounds_minutes_down(long seconds, string expected)
        {
            Assert.Equal(expected, FreeHour.Left(seconds));
        }

        /// <summary>
        /// Null stays null, and keys of up to six characters show as they are. Longer keys always
        /// get the same masked pattern ending in their last five characters. So "ABCDEFG" ends in
        /// "-CDEFG", whatever its own length.
        /// </summary>
        [Theory]
        [InlineData(null, null)]
        [InlineData("ABCDEF", "ABCDEF")]
        [InlineData("ABCDEFG", "CT-•••••-•••••-•••••-CDEFG")]
        [InlineData("CT-AAAAA-BBBBB-CCCCC-DDDDD", "CT-•••••-•••••-•••••-DDDDD")]
        public void MaskedKey_shows_only_the_last_five_of_a_long_key(string key, string expected)
        {
            Assert.Equal(expected, new LicenseInfo { Key = key }.MaskedKey);
        }
    }
}

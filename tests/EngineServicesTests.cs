/*
 * Exercises engine services shared by the in-process client, the HTTP proxy and the server: time
 * zones parsed from TZI text and registry values, profiler operations and timings, system
 * information from the system file, and token credentials that refresh or ask the application for
 * tokens. Proxy tests start a server through WithProxyServer and sign in with unsigned tokens
 * built by Jwt. The time zone test writes registry keys and removes those it created in a finally
 * block.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using DordeLix.Pivotal.Engine.Common;
using DordeLix.Pivotal.Engine.Diagnostics;
using DordeLix.Pivotal.Engine.ServerProxy;
using DordeLix.Pivotal.Engine.Types.Database;
using Microsoft.Win32;
using Pivotal.Authentication.Client;
using Pivotal.Authentication.Common.Models;
using Pivotal.ProxyServer;
using Xunit;

namespace DordeLix.Pivotal.Engine.Tests
{
    // Time zones, profiling, system information and token credentials, on the sample system
    // (stubs/BusinessServer/SampleSystem.xml) in process and over the HTTP stand-in.
    public class EngineServicesTests
    {
        private static readonly Uri Server = new Uri("http://localhost:8080/");
        /// <summary>
        /// Sign-in service address given to token credentials, which refresh through it.
        /// </summary>
        private static readonly Uri SignIn = new Uri("http://localhost:9000/");

        // UTC-5 with daylight time from the 2nd Sunday of March to the 1st Sunday of November, as the
        // registry's 44-byte TZI value, and the same zone in the engine's 42-character form.
        private static readonly byte[] Tzi = Enumerable.Empty<byte>()
            .Concat(BitConverter.GetBytes(300)).Concat(BitConverter.GetBytes(0)).Concat(BitConverter.GetBytes(-60))
            .Concat(SystemTime(11, 1, 2)).Concat(SystemTime(3, 2, 2)).ToArray();
        /// <summary>
        /// Every accepted input form below must convert to exactly this string.
        /// </summary>
        private const string Tzi42 = "000300-06000000302000200000000001101000200";

        /// <summary>
        /// Builds a 16-byte SYSTEMTIME from eight ushorts (year, month, day of week, day, hour,
        /// minute, second, millisecond). Year 0 makes it a recurring rule, so (3, 2, 2) is the
        /// second Sunday of March at 02:00; three 4-byte biases plus two of these give Tzi's 44
        /// bytes.
        /// </summary>
        private static byte[] SystemTime(ushort month, ushort day, ushort hour) =>
            new ushort[] { 0, month, 0, day, hour, 0, 0, 0 }.SelectMany(BitConverter.GetBytes).ToArray();

        /// <summary>
        /// A fixed header, a Base64 payload of sub, enterprise and exp claims with padding trimmed,
        /// and an empty signature; exp is in Unix seconds, so credentials read the expiry from the
        /// token itself.
        /// </summary>
        private static string Jwt(string user, DateTimeOffset expires) =>
            "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"sub\":\"" + user + "\",\"enterprise\":\"Acme\",\"exp\":" + expires.ToUnixTimeSeconds() + "}")).TrimEnd('=') + ".";

        /// <summary>
        /// The using block stops the server when act returns or throws.
        /// </summary>
        private static void WithProxyServer(Action<Uri> act)
        {
            using (var server = new SystemProxyServer(TestSystems.FreePort()))
                act(server.Url);
        }

        [Fact]
        public void TimeZonesComeFromTziTextAndTheRegistry()
        {
            // 44 bytes as two-digit hex joined by commas: 88 digits plus 43 commas make the
            // 131-character form.
            string tzi131 = string.Join(",", Tzi.Select(b => b.ToString("x2")));
            Assert.Equal(Tzi42, TimeZoneInformation.FromTziString(tzi131).Tzi);
            Assert.Equal(Tzi42, TimeZoneInformation.FromTziString(Tzi42).Tzi);
            Assert.True(TimeZoneInformation.Utc.IsUtc);
            Assert.True(new SystemClient(Server, "Sample").UserProfile.TimeZoneInformation.IsUtc);

            // Mono keeps the registry in its own store: the test writes the keys the engine reads.
            const string zones = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Time Zones", zone = "Engine Services Test Time";
            const string local = @"SYSTEM\CurrentControlSet\Control\TimeZoneInformation";
            // Recorded so the finally block deletes the local zone key only if this test created
            // it.
            bool hadLocal = Registry.LocalMachine.OpenSubKey(local) != null;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(zones + "\\" + zone))
                    key.SetValue("TZI", Tzi, RegistryValueKind.Binary);
                Assert.Equal(Tzi42, TimeZoneInformation.FromTimeZoneName(zone).Tzi);

                // Local reads separate bias and start values rather than one TZI blob, so the same
                // numbers are written field by field and must give the same string.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(local))
                {
                    key.SetValue("Bias", 300);
                    key.SetValue("StandardBias", 0);
                    key.SetValue("DaylightBias", -60);
                    key.SetValue("StandardStart", SystemTime(11, 1, 2), RegistryValueKind.Binary);
                    key.SetValue("DaylightStart", SystemTime(3, 2, 2), RegistryValueKind.Binary);
                }
                Assert.Equal(Tzi42, TimeZoneInformation.Local.Tzi);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(zones + "\\" + zone, false);
                if (!hadLocal)
                    Registry.LocalMachine.DeleteSubKeyTree(local, false);
            }
        }

        [Fact]
        public void AMalformedTziOrAnUnknownZoneNameIsRejected()
        {
            // A non-hex character, 43 characters, or 44 non-hex pairs give ArgumentException; an
            // empty string is treated as missing and gives ArgumentNullException.
            Assert.Throws<ArgumentException>(() => TimeZoneInformation.FromTziString(Tzi42.Replace('3', 'x')));
            Assert.Throws<ArgumentException>(() => TimeZoneInformation.FromTziString(Tzi42 + "0"));
            Assert.Throws<ArgumentException>(() => TimeZoneInformation.FromTziString(string.Join(",", Tzi.Select(b => "zz"))));
            Assert.Throws<ArgumentNullException>(() => TimeZoneInformation.FromTziString(string.Empty));
            Assert.Throws<ArgumentException>(() => TimeZoneInformation.FromTimeZoneName("No Such Standard Time"));
        }

        [Fact]
        public void SystemClientProfilesAnOperationThroughTheStatisticsControl()
        {
            var client = new SystemClient(Server, "Sample");
            ProfilerService profiler = client.ProfilerService;
            profiler.IsEnabled = true;
            using (profiler.CreateOperation("Look up Contact"))
            {
                Assert.Equal("Look up Contact", profiler.ActiveOperationName);
                client.UserProfile.GetMetaItem<Table>("Contact");
                // Each StartWorkType scope adds one call and its elapsed milliseconds; the 30 ms
                // sleep is checked as at least 25 for timer resolution, and the two empty scopes
                // still count 2 client-task calls.
                using (profiler.StartWorkType(TimedComponent.Database))
                    Thread.Sleep(30);
                using (profiler.StartWorkType(TimedComponent.ClientTask)) { }
                using (profiler.StartWorkType(TimedComponent.ClientTask)) { }
            }
            // On SystemClient the list holds only this operation, with no Total entry as the other
            // profilers have.
            OperationStatistics operation = Assert.Single(profiler.OperationStatistics);
            Assert.Equal("Look up Contact", operation.Name);
            Assert.True(operation.DatabaseTime >= 25);
            Assert.Equal(1, operation.DatabaseCallCount);
            Assert.Equal(2, operation.ClientTaskCallCount);
            Assert.False(profiler.HasActiveOperation);

            profiler.ClearStatistics();
            Assert.Empty(profiler.OperationStatistics);
        }

        [Fact]
        public void SystemProxyProfilesItsServerCalls()
        {
            WithProxyServer(url =>
            {
                var token = TokenCredential.Create(SignIn, Jwt("jane", DateTimeOffset.UtcNow.AddHours(1)), null, false);
                var proxy = new SystemProxy(url, "Sample", UserInfo.CreateUser("Client", token), true);
                ProfilerService profiler = proxy.ProfilerService;
                // Though disabled, the proxy's profiler already holds its construction at [1],
                // with the running total at [0].
                Assert.False(profiler.IsEnabled);
                OperationStatistics construction = profiler.OperationStatistics[1];
                Assert.Equal("System proxy construction", construction.Name);
                Assert.Equal(new[] { "GetServerVersion", "GetProxyStartupInfo", "GetUserProfile" }, construction.ServerCalls.Select(c => c.Name));
                Assert.All(construction.ServerCalls, c => Assert.True(c.NetworkDataSent > 0 && c.NetworkDataReceived > 0));

                profiler.IsEnabled = true;
                using (profiler.CreateOperation("Look up Contact"))
                    proxy.UserProfile.GetMetaItem<Table>("Contact");
                // [2] holds the lookup's one GetTable call, and [0] sums the network data of both
                // operations.
                OperationStatistics lookUp = profiler.OperationStatistics[2];
                Assert.Equal("GetTable", Assert.Single(lookUp.ServerCalls).Name);
                Assert.Equal(construction.NetworkDataSent + lookUp.NetworkDataSent, profiler.OperationStatistics[0].NetworkDataSent);
            });
        }

        [Fact]
        public void AnInMemoryProfilerTimesNestedWorkAndCountsCalls()
        {
            // In-memory profiler: [0] is Total and each finished operation is appended after it.
            ProfilerService profiler = ProfilerService.Create();
            profiler.IsEnabled = true;
            using (profiler.CreateOperation("Save"))
            {
                // Renaming the active operation changes the name its statistics are filed under.
                profiler.ActiveOperationName = "Save order";
                using (profiler.StartWorkType(TimedComponent.ServerTask))
                {
                    // The ServerTask scope spans both sleeps and the Database scope one, so each
                    // time passes 25 ms; the empty Database scope below brings database calls to
                    // 2.
                    using (profiler.StartWorkType(TimedComponent.Database))
                        Thread.Sleep(30);
                    Thread.Sleep(30);
                }
                using (profiler.StartWorkType(TimedComponent.Database)) { }
            }
            OperationStatistics total = profiler.OperationStatistics[0], save = profiler.OperationStatistics[1];
            Assert.Equal("Save order", save.Name);
            Assert.Equal(2, save.DatabaseCallCount);
            Assert.Equal(1, save.ServerTaskCallCount);
            Assert.True(save.DatabaseTime >= 25 && save.ServerTaskTime >= 25);
            Assert.Equal(save.DatabaseTime, total.DatabaseTime);

            // Clearing keeps only Total and resets it in place: total, read before, now reports 0
            // calls.
            profiler.ClearStatistics();
            Assert.Equal("Total", Assert.Single(profiler.OperationStatistics).Name);
            Assert.Equal(0, total.DatabaseCallCount);
        }

        [Fact]
        public void AProfilerOperationCannotNestOrEndTwiceOrOutliveTheProfiler()
        {
            ProfilerService profiler = ProfilerService.Create();
            // Disabled, CreateOperation returns null; a using statement accepts null, so callers
            // can wrap either result.
            Assert.Null(profiler.CreateOperation("Off"));
            profiler.IsEnabled = true;
            Operation first = profiler.CreateOperation("First");
            // While First is open, a second operation and turning the profiler off both throw, the
            // message naming First.
            Assert.Contains("First", Assert.Throws<InvalidOperationException>(() => profiler.CreateOperation("Second")).Message);
            Assert.Throws<InvalidOperationException>(() => profiler.IsEnabled = false);
            // This call lands in Total; a second Dispose adds no entry, and once First has ended
            // StartWorkType returns null.
            using (profiler.StartWorkType(TimedComponent.Database)) { }
            first.Dispose();
            first.Dispose();
            Assert.Equal(2, profiler.OperationStatistics.Count);
            Assert.Equal(1, profiler.OperationStatistics[0].DatabaseCallCount);
            Assert.Null(profiler.StartWorkType(TimedComponent.Database));
        }

        [Fact]
        public void ClientsAndServerReadTheSystemInformationOfTheSystemFile()
        {
            WithProxyServer(url =>
            {
                var token = TokenCredential.Create(SignIn, Jwt("jane", DateTimeOffset.UtcNow.AddHours(1)), null, false);
                var proxy = new SystemProxy(url, "Sample", UserInfo.CreateUser("Client", token));
                // The same system information must come from three paths: SystemClient, the proxy,
                // and a SystemServer on the sample system for jane.
                var server = DordeLix.Pivotal.Engine.Server.SystemServer.Create(TestSystems.ServerSystem("Sample", "jane"));
                foreach (SystemInformation info in new[] { new SystemClient(Server, "Sample").SystemInformation, proxy.SystemInformation, server.SystemInformation })
                {
                    Assert.Equal("Sample", info.SystemName);
                    Assert.Equal(new DateTime(2020, 6, 30), info.BuildDate);
                    Assert.Equal("6.0.13", info.ReleaseVersion);
                    Assert.False(info.IsMobile);
                    Assert.Equal("$", info.BMSystemFlags["Currency_Symbol"].Value);
                    Assert.Equal(new[] { "Audit_Changes" }, info.EDSystemFlags.Cast<SystemFlag>().Select(f => f.Name));
                }
            });
        }

        [Fact]
        public void ATokenPastItsThresholdIsRefreshedAndSignsBothClientsIn()
        {
            var client = new ServiceProviderClient(SignIn, null, null);
            string refresh = Jwt("jane", DateTimeOffset.UtcNow.AddDays(1));
            // The access token ends in 60 seconds, close enough to be refreshed; the refresh token
            // lasts a day.
            var soon = new TokenResponse { AccessToken = Jwt("jane", DateTimeOffset.UtcNow.AddSeconds(60)), RefreshToken = refresh };
            // Six ways to build one credential: URL or client, each with bare strings, a
            // TokenResponse, or an AuthenticationResponse wrapping it.
            TokenCredential[] forms =
            {
                TokenCredential.Create(SignIn, soon.AccessToken, refresh),
                TokenCredential.Create(client, soon.AccessToken, refresh),
                TokenCredential.Create(SignIn, soon),
                TokenCredential.Create(client, soon),
                TokenCredential.Create(SignIn, new AuthenticationResponse { Tokens = soon }),
                TokenCredential.Create(client, new AuthenticationResponse { Tokens = soon }),
            };
            foreach (TokenCredential credential in forms)
            {
                Assert.Equal("jane", credential.UserName);
                // The first call refreshes to a token expiring over 50 minutes out; the second
                // returns it unchanged without refreshing again.
                string fresh = credential.GetValidAccessToken();
                Assert.NotEqual(soon.AccessToken, fresh);
                Assert.True(credential.ExpiresUtc > DateTimeOffset.UtcNow.AddMinutes(50));
                Assert.Equal(fresh, credential.GetValidAccessToken());
            }

            // A refresh token the sign-in service no longer takes: the application is asked for fresh tokens.
            var asked = TokenCredential.Create(client, Jwt("admin", DateTimeOffset.UtcNow.AddSeconds(-1)), Jwt("admin", DateTimeOffset.UtcNow.AddSeconds(-1)));
            string askedFor = null;
            // The handler gets the enterprise claim and the user name; returning only an access
            // token is enough for SystemClient to sign in.
            asked.FreshTokensRequested += (c, enterprise, environment, user) =>
            {
                askedFor = enterprise + "/" + user;
                return new TokenResponse { AccessToken = Jwt(user, DateTimeOffset.UtcNow.AddHours(1)) };
            };
            Assert.Equal("admin", new SystemClient(Server, "Sample", asked).UserProfile.UserName);
            Assert.Equal("Acme/admin", askedFor);
            // forms[0], refreshed above, still signs the proxy in as jane.
            WithProxyServer(url => Assert.Equal("jane", new SystemProxy(url, "Sample", UserInfo.CreateUser("Client", forms[0])).UserProfile.UserName));
        }

        [Fact]
        public void AnExpiredTokenThatCannotBeRefreshedIsRefused()
        {
            string expired = Jwt("jane", DateTimeOffset.UtcNow.AddMinutes(-1));
            // An expired refresh token with no handler gives InvalidOperationException; no refresh
            // token with false makes both clients refuse with UnauthorizedAccessException.
            Assert.Throws<InvalidOperationException>(() => new SystemClient(Server, "Sample", TokenCredential.Create(SignIn, expired, expired)));
            Assert.Throws<UnauthorizedAccessException>(() => new SystemClient(Server, "Sample", TokenCredential.Create(SignIn, expired, null, false)));
            WithProxyServer(url => Assert.Throws<UnauthorizedAccessException>(() =>
                new SystemProxy(url, "Sample", UserInfo.CreateUser("Client", TokenCredential.Create(SignIn, expired, null, false)))));
            // The cast selects the TokenResponse overload; an AuthenticationResponse without
            // Tokens gives ArgumentException.
            Assert.Throws<ArgumentNullException>(() => TokenCredential.Create(SignIn, (TokenResponse)null));
            Assert.Throws<ArgumentException>(() => TokenCredential.Create(SignIn, new AuthenticationResponse()));
        }
    }
}

/*
 * Tests License against a stub licence server run with python3, against a port where nothing
 * listens, and with a missing or broken licence file, pointing ApiBase at each through
 * DESKTWIN_API.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DeskTwin.Core;
using Xunit;

namespace DeskTwin.Tests
{
    public class LicenseTests : TestHome
    {
        [Fact]
        public async Task Activate_is_refused_by_the_licence_server_and_nothing_is_stored()
        {
            var server = Process.Start(new ProcessStartInfo("python3", "\"" + Stub("license-server/server.py") + "\" 0")
            {
                UseShellExecute = false, RedirectStandardOutput = true,
            });
            try
            {
                // The stub's first output line is taken as the server's base address.
                Environment.SetEnvironmentVariable("DESKTWIN_API", server.StandardOutput.ReadLine());
                Assert.Equal("invalid", await License.Activate("ABCD-EFGH-IJKL"));
                Assert.False(License.Check().Valid);
                // Activate saves only on ok, so a refused key leaves no file behind.
                Assert.False(File.Exists(Paths.LicenseFile));
            }
            finally { server.Kill(); server.Dispose(); }
        }

        [Fact]
        public async Task Activate_with_no_server_listening_is_a_network_failure()
        {
            // Port 0 lets the system pick a free port; stopping the listener leaves nothing there,
            // so the POST fails and Ask reports network.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Environment.SetEnvironmentVariable("DESKTWIN_API", "http://localhost:" + port);
            Assert.Equal("network", await License.Activate("ABCD-EFGH-IJKL"));
        }

        [Fact]
        public async Task Without_a_readable_licence_nothing_is_valid_or_refreshed()
        {
            Assert.False(License.Check().Valid);
            Assert.NotEqual("ok", await License.Refresh(4));

            // Cut-off JSON makes Load give null, so Check returns the empty state with both flags
            // false.
            File.WriteAllText(Paths.LicenseFile, "{\"Key\": ");
            var st = License.Check();
            Assert.False(st.Valid);
            Assert.False(st.NeedsOnline);
        }
    }
}

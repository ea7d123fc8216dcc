/*
 * Checks two registry readers of the agent against Mono's registry, which the test environment
 * points at a folder of the run's own. One derives the Exchange 2013 installation type from the
 * role subkeys that exist; the other loads the health-check mailbox addresses into a list the
 * caller passes in. Each test deletes in a finally block the keys it created, so the next case
 * starts without them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;

namespace Rensator.ORF.TransportAgents.Tests
{
    public class RegistryTests : TestEnvironment
    {
        /// <summary>
        /// Ends with a backslash, so a role name can be appended directly to form its subkey.
        /// </summary>
        const string RolesKey = @"SOFTWARE\Microsoft\ExchangeServer\v15\";

        [Theory]
        [InlineData("", "None")]
        [InlineData("FrontendTransportRole HubTransportRole", "Hybrid")]
        [InlineData("FrontendTransportRole HubTransportRole EdgeTransportRole", "Hybrid")]
        [InlineData("FrontendTransportRole", "ClientAccessServerRole")]
        [InlineData("FrontendTransportRole EdgeTransportRole", "ClientAccessServerRole")]
        [InlineData("HubTransportRole", "MailboxServerRole")]
        [InlineData("HubTransportRole EdgeTransportRole", "MailboxServerRole")]
        [InlineData("EdgeTransportRole", "EdgeTransportServerRole")]
        public void InstallationTypeFollowsTheRoleKeys(string roles, string expected)
        {
            try
            {
                foreach (string role in roles.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Registry.LocalMachine.CreateSubKey(RolesKey + role).Close();
                }

                // Frontend and hub together give Hybrid whatever else exists, frontend alone gives
                // ClientAccessServerRole, hub alone gives MailboxServerRole, and the edge role
                // counts only when neither of the other two is present; no role at all gives None.
                Assert.Equal(expected, Exchange2013InstallationInfo.GetInstallationType().ToString());
            }
            finally
            {
                // With false as the second argument, a missing key does not throw, which matters
                // in the empty-roles case, where nothing was created.
                Registry.LocalMachine.DeleteSubKeyTree(RolesKey, false);
            }
        }

        [Fact]
        public void HealthCheckAddressesLoadFromAMultiStringValueOnly()
        {
            // In a 64-bit process the test writes the addresses under the Wow6432Node path.
            string key = Environment.Is64BitProcess
                ? @"SOFTWARE\Wow6432Node\Rensator\ExchangeHealthCheckMailboxes"
                : @"SOFTWARE\Rensator\ExchangeHealthCheckMailboxes";
            // The stale entry shows that Load empties the list before it fills it.
            List<string> addresses = new List<string> { "stale@example.org" };
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(key))
                {
                    rk.SetValue("Addresses", new[] { "probe1@example.org", "probe2@example.org" }, RegistryValueKind.MultiString);
                }
                ExchangeHealthCheckMailboxAddressLoader.Load(addresses);
                Assert.Equal(new[] { "probe1@example.org", "probe2@example.org" }, addresses);

                using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(key))
                {
                    rk.SetValue("Addresses", "probe1@example.org", RegistryValueKind.String);
                }
                ExchangeHealthCheckMailboxAddressLoader.Load(addresses);
                // A plain string value is not read as a single address: the list is emptied and
                // nothing is added.
                Assert.Empty(addresses);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }
        }
    }
}

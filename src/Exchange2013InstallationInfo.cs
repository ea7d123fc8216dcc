/*
 * Derives the installation type from which of three transport role keys exist under the local
 * machine registry; only their presence is tested and no values are read. Registry access
 * exceptions propagate, and AgentRuntimeInfo catches them.
 */
using Microsoft.Win32;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Provides information about the local Exchange Server 2013 installation.
    /// </summary>
    internal sealed class Exchange2013InstallationInfo
    {
        /// <summary>
        /// Gets the installation type.
        /// </summary>
        /// <returns>
        /// A valid Exchange2013InstallationType value; None if no Exchange 2013 transport role was found.
        /// </returns>
        public static Exchange2013InstallationType GetInstallationType()
        {
            // Each flag records only whether OpenSubKey found the key; a missing key returns null
            // rather than throwing.
            bool hasFrontEndTransport = false;
            bool hasHubTransport = false;
            bool hasEdgeTransport = false;

            // Well-known key names for Exchange 2013
            using (RegistryKey rkFrontEndServerKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\FrontendTransportRole", false))
            {
                if (rkFrontEndServerKey != null)
                    hasFrontEndTransport = true;
            }

            using (RegistryKey rkHubServerKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\HubTransportRole", false))
            {
                if (rkHubServerKey != null)
                    hasHubTransport = true;
            }

            using (RegistryKey rkEdgeServerKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\EdgeTransportRole", false))
            {
                if (rkEdgeServerKey != null)
                    hasEdgeTransport = true;
            }


            // Hybrid Server Role, Mailbox and Client Access
            if (hasFrontEndTransport && hasHubTransport)
            {
                // Checks run in order and the first match wins, so front end plus hub is Hybrid
                // even when the edge key also exists.
                return Exchange2013InstallationType.Hybrid;
            }

            // Client Access Server Role only
            if (hasFrontEndTransport && !hasHubTransport)
            {
                // Front end without hub wins over edge, so front end plus edge reports
                // ClientAccessServerRole.
                return Exchange2013InstallationType.ClientAccessServerRole;
            }

            // Mailbox Server Role only
            if (!hasFrontEndTransport && hasHubTransport)
            {
                return Exchange2013InstallationType.MailboxServerRole;
            }

            // Edge Server Role only
            if (hasEdgeTransport)
            {
                // Reached only when neither the front end nor the hub key exists, so edge is
                // reported only when it stands alone.
                return Exchange2013InstallationType.EdgeTransportServerRole;
            }


            // No Exchange 2013 components from which to filter:
            return Exchange2013InstallationType.None;
        }
    }
}

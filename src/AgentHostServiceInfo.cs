/*
 * Identifies which transport service process has loaded the agent by comparing the file name of
 * the process's main module with two known executable names. AgentRuntimeInfo calls it once during
 * initialization and turns the exception for an unrecognized binary into an event log entry.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Provides information about the host service that under which the ORF agent is
    /// running.
    /// </summary>
    internal sealed class AgentHostServiceInfo
    {
        // Well-known binary names for hosts of the agent in Exchange 2013.
        const string BINARY_NAME_FRONTEND_TRANSPORT_SERVICE = "MSExchangeFrontendTransport.exe";
        const string BINARY_NAME_HUB_TRANSPORT_SERVICE      = "edgetransport.exe";


        /// <summary>
        /// Gets the service type.
        /// </summary>
        /// <returns>
        /// A valid AgentHostService value on success, or throws an exception if the service is not known.
        /// </returns>
        public static AgentHostService GetAgentHostService()
        {
            // Locating our exe file will actually identify the process
            string executableFileName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);

            // Compare
            if (string.Equals(executableFileName, BINARY_NAME_FRONTEND_TRANSPORT_SERVICE, StringComparison.OrdinalIgnoreCase))
            {
                return AgentHostService.FrontEndTransportService;
            }
            else if (string.Equals(executableFileName, BINARY_NAME_HUB_TRANSPORT_SERVICE, StringComparison.OrdinalIgnoreCase))
            {
                // The comparison ignores case, so the hub binary name matches however its letters
                // are cased.
                return AgentHostService.TransportService;
            }
            else
            {
                // Any other host process throws, and the file name travels in
                // DetectedServiceBinary so AgentRuntimeInfo can put it in its event log message.
                throw new VSUnknownHostServiceException("Unknown Exchange host service.") { DetectedServiceBinary = executableFileName };
            }
        }
    }
}

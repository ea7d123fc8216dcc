/*
 * Defines the agent's two exception types. VSAgentException marks internal errors such as an
 * unknown authentication source or an undecodable server reply. VSUnknownHostServiceException is
 * thrown by AgentHostServiceInfo with the process file name attached and caught by
 * AgentRuntimeInfo.
 */
using System;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Represents unexpected error conditions for use within agent event handlers.
    /// </summary>
    internal class VSAgentException : Exception
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public VSAgentException(string message) : base(message)
        {
        }
    }


    /// <summary>
    /// Represents the condition where the agent's host service could not be identified.
    /// </summary>
    internal class VSUnknownHostServiceException : Exception
    {
        /// <summary>
        /// Starts empty, so a throw that never sets it is reported with a placeholder instead of a
        /// blank name.
        /// </summary>
        private string detectedServiceBinary = string.Empty;


        /// <summary>
        /// Gets or sets the file name of the detected host service binary.
        /// </summary>
        public string DetectedServiceBinary
        {
            get { return detectedServiceBinary; }
            set { detectedServiceBinary = value; }
        }


        /// <summary>
        /// Constructor.
        /// </summary>
        public VSUnknownHostServiceException(string message) : base(message)
        {
        }
    }
}

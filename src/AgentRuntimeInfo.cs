/*
 * Holds facts about the running environment that are gathered once, when the singleton is first
 * requested: the installation type from the registry, which transport service hosts the agent, and
 * the list of health-check mailbox addresses. Each fact has its own availability flag. Every
 * lookup catches its own exceptions and writes an event log entry instead, so a failed lookup
 * leaves its flag false and the agent keeps loading. The later two lookups run only when an
 * installation type other than None was found. IsKnownHealthProbeAddress combines a fixed address
 * list with the loaded one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Stores/querys information about the runtime environment.
    /// </summary>
    /// <remarks>
    /// This class is meant to provide a place for storing the results of querying
    /// runtime information; this way, while in most cases the information only needs
    /// to be obtained once, no code needs to wait for it to be loaded. Instead, it
    /// can be provided later on when it becomes available. This strategy ensures
    /// that minor problems in obtaining runtime information does not cause the
    /// agent to fail to load, because for the most part ORF is able to work without
    /// such information, operating with reduced functionality and some operational
    /// difficulties.
    /// </remarks>
    internal sealed class AgentRuntimeInfo
    {
        // Singleton-related:
        private static readonly object syncRoot = new Object();
        /// <summary>
        /// volatile keeps the unlocked read in Instance from seeing a reference to an object whose
        /// constructor has not finished.
        /// </summary>
        private static volatile AgentRuntimeInfo instance;

        // Well-known probe addresses
        private static string[] KNOWN_EXCHANGE_PROBE_ADDRESSES =
        {
            "inboundproxy@contoso.com",
            "inboundproxy@inboundproxy.com",
            "MailDeliveryProbe@MailDeliveryProbe.com"
        };


        /// <summary>
        /// Indicates whether the installation type was successfully identified.
        /// </summary>
        /// <remarks>
        /// If this is false, the installation type should not be relied upon.
        /// </remarks>
        private bool isExchange2013InstallationTypeAvailable;


        /// <summary>
        /// The detected installation type if the value of IsExchange2013InstallationAvailable is true.
        /// </summary>
        private Exchange2013InstallationType exchange2013InstallationType;

        
        /// <summary>
        /// Indicates whether the host (in-process) server was successfully identified.
        /// </summary>
        /// <remarks>
        /// If this is false, the agent host server type should not be relied upon.
        /// </remarks>
        private bool isAgentHostServiceAvailable;


        /// <summary>
        /// The detected host service if the value of IsAgentHostServiceAvailable is true.
        /// </summary>
        private AgentHostService agentHostService;


        /// <summary>
        /// Contains a list of email addresses Exchange is known to use for message health
        /// verification; these emails should not be affected by anti-spam protection.
        /// </summary>
        private List<string> exchangeHealthCheckMailboxAddresses = new List<string>();


        /// <summary>
        /// Indicates whether the list of known Exchange Health Monitoring mailbox addresses has been retrieved.
        /// </summary>
        private bool areExchangeHealthCheckMailboxAddressesAvailable;


        /// <summary>
        /// Order matters: the host service and mailbox lookups are gated on the installation flag,
        /// which is forced false when detection failed or returned None. For example, on a machine
        /// with none of the role keys the type is None and the flag ends false. Neither later
        /// lookup runs, so IsAgentHostServiceAvailable and
        /// AreExchangeHealthCheckMailboxAddressesAvailable both stay false.
        /// </summary>
        private AgentRuntimeInfo()
        {
            // Query the runtime environment for Exchange 2013 installation information
            GetInstallationType();
            // A successful lookup that found no roles is treated the same as a failed one, so
            // callers only see the flag true together with a concrete role.
            if (!isExchange2013InstallationTypeAvailable || exchange2013InstallationType == Exchange2013InstallationType.None)
                isExchange2013InstallationTypeAvailable = false;
            	
            // Determine whether we're running in Frontend or Hub
            if (isExchange2013InstallationTypeAvailable && exchange2013InstallationType != Exchange2013InstallationType.None)
            	GetAgentHostService();
            	
            // Grab the list of health check mailboxes
            if (isExchange2013InstallationTypeAvailable && exchange2013InstallationType != Exchange2013InstallationType.None)
            	GetHealthCheckMailboxAddresses();
            else
            	isExchange2013InstallationTypeAvailable = false;
        }


        /// <summary>
        /// Gets values indicating whether the local Exchange 2013 system's installation type can be determined.
        /// </summary>
        public bool IsExchange2013InstallationTypeAvailable
        {
            get { return isExchange2013InstallationTypeAvailable; }
        }


        /// <summary>
        /// Gets the local Exchange 2013 system's installation type.
        /// </summary>
        /// <remarks>
        /// Check the IsExchange2013InstallationTypeAvailable flag to verify validity of values
        /// returned by this property.
        /// </remarks>
        public Exchange2013InstallationType Exchange2013InstallationType
        {
            get { return exchange2013InstallationType; }
        }


        /// <summary>
        /// Gets a value indicating whether the current service type is known.
        /// </summary>
        public bool IsAgentHostServiceAvailable
        {
            get { return isAgentHostServiceAvailable; }
        }


        /// <summary>
        /// Gets the service type the agent is installed under.
        /// </summary>
        /// <remarks>
        /// Check the value of IsAgentHostServiceAvailable to verify validity of values
        /// returned by this property.
        /// </remarks>
        internal AgentHostService AgentHostService
        {
            get { return agentHostService; }
        }


        /// <summary>
        /// Gets a value indicating whether the Exchange Health Monitoring mailbox addresses are available.
        /// </summary>
        public bool AreExchangeHealthCheckMailboxAddressesAvailable
        {
            get { return areExchangeHealthCheckMailboxAddressesAvailable; }
        }


        /// <summary>
        /// Gets the list of known Exchange Health Monitoring mailbox email addresses.
        /// </summary>
        /// <remarks>
        /// If checking for known health probe email addresses, also use the value of IsKnownHealthProbeAddress().
        /// </remarks>
        public List<string> ExchangeHealthCheckMailboxAddresses
        {
            // Returned by reference. The loader clears and refills this same list, so a holder
            // sees the contents as of the last load, which is empty if the load threw after
            // clearing.
            get { return exchangeHealthCheckMailboxAddresses; }
        }


        /// <summary>
        /// Outputs a representation of the class dump to the debug log.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private void DebugDumpRuntimeInfo()
        {
            // The method and every call to it are compiled only when DEBUG is defined; it walks
            // the address list without changing any state.
            int index = 1;
            foreach (string exchangeHealthCheckMailboxAddress in exchangeHealthCheckMailboxAddresses)
            {
                ++index;
            }
        }


        /// <summary>
        /// Retrieves install type of local Exchange 2013 system.
        /// </summary>
        private void GetInstallationType()
        {
            // Cleared first so the flag is true only after GetInstallationType returns without
            // throwing.
            isExchange2013InstallationTypeAvailable = false;

            try
            {
                exchange2013InstallationType = Exchange2013InstallationInfo.GetInstallationType();
                isExchange2013InstallationTypeAvailable = true;
            }
            catch (Exception ex)
            {
                // Reported through the hard-initialization path because no server object may exist
                // yet. The exception is not rethrown, so construction of the singleton carries on.
                ErrorReporter.ReportHardInitializationError(
                    EventSeverity.Error,
                    string.Format(CultureInfo.InvariantCulture, "Could not retrieve the local Exchange installation information. This may cause minor issues under Microsoft Exchange 2013 and later versions. Error {0} \"{1}\".", ex.GetType().Name, ex.Message)
                    );
            }
        }


        /// <summary>
        /// Retrieves the host service of the currently running process.
        /// </summary>
        private void GetAgentHostService()
        {
            // Reset first; only a recognized executable name sets it true, and both kinds of
            // failure below are reported separately.
            isAgentHostServiceAvailable = false;

            try
            {
                agentHostService = AgentHostServiceInfo.GetAgentHostService();
                isAgentHostServiceAvailable = true;
            }
            catch (VSUnknownHostServiceException ex)
            {
                // This catch comes before the general one so that an unrecognized binary gets a
                // message naming the file, with a placeholder when the name is empty.
                ErrorReporter.ReportHardInitializationError(
                    EventSeverity.Error,
                    string.Format(CultureInfo.InvariantCulture, "Could not determine the host service for the ORF agent (unexpected host service binary \"{0}\"). This may cause minor issues under Microsoft Exchange 2013 or later versions.", string.IsNullOrEmpty(ex.DetectedServiceBinary) ? "(unknown)" : ex.DetectedServiceBinary)
                    );
            }
            catch (Exception ex)
            {
                // Any other failure while reading the process module is reported with the
                // exception's type name and message.
                ErrorReporter.ReportHardInitializationError(
                    EventSeverity.Error,
                    string.Format(CultureInfo.InvariantCulture, "Could not determine the host service the ORF agent. This may cause minor issues under Microsoft Exchange 2013 or later versions. Error {0} \"{1}\".", ex.GetType().Name, ex.Message)
                    );
            }
        }


        /// <summary>
        /// Gets health check mailbox email addresses (otherwise which would get caught by anti-spam).
        /// </summary>
        private void GetHealthCheckMailboxAddresses()
        {
            // Set true once Load returns, even when the registry key or value is absent and the
            // list stays empty; it stays false only when Load threw.
            areExchangeHealthCheckMailboxAddressesAvailable = false;

            try
            {
                ExchangeHealthCheckMailboxAddressLoader.Load(exchangeHealthCheckMailboxAddresses);
                areExchangeHealthCheckMailboxAddressesAvailable = true;
            }
            catch (Exception ex)
            {
                ErrorReporter.ReportHardInitializationError(
                    EventSeverity.Error,
                    string.Format(CultureInfo.InvariantCulture, "Could not retrieve the list of known Exchange Health Monitoring mailbox email addresses from the registry. Due to this, ORF may filter and log the periodic health check emails. Error {0} \"{1}\".", ex.GetType().Name, ex.Message)
                    );
            }
        }


        /// <summary>
        /// Queries whether a given email address is a probe (health check email) address.
        /// </summary>
        public bool IsKnownHealthProbeAddress(string emailAddress)
        {
            // A null address never matches, since string.Equals with a null argument returns
            // false.
            bool isProbeAddress = false;

            // The well-known addresses are always checked
            isProbeAddress = Array.FindIndex(KNOWN_EXCHANGE_PROBE_ADDRESSES,
                                delegate(string addressItem)
                                {
                                    // Ordinal, case-insensitive match, so an address that differs
                                    // from a fixed entry only in letter case still matches.
                                    return addressItem.Equals(emailAddress, StringComparison.OrdinalIgnoreCase);
                                }) >= 0;

            // But the ones from the registry will not exist if the last call to refresh them failed
            if (isProbeAddress == false && areExchangeHealthCheckMailboxAddressesAvailable)
            {
                // Only consulted when the fixed list missed and the last load succeeded. Empty
                // registry entries are skipped, so an empty address cannot match a blank line in
                // the multi-string value.
                isProbeAddress = exchangeHealthCheckMailboxAddresses.FindIndex(
                                    delegate(string addressItem)
                                    {
                                        return !string.IsNullOrEmpty(addressItem) && addressItem.Equals(emailAddress, StringComparison.OrdinalIgnoreCase);
                                    }) >= 0;
            }

            return isProbeAddress;
        }


        /// <summary>
        /// Queries whether an email is a health check email of a known Exchange 2013 installation,
        /// which takes the bypass path instead of being filtered.
        /// </summary>
        public bool IsExchange2013HealthCheckEmail(string envelopeSender, List<string> envelopeRecipients)
        {
            if (IsExchange2013InstallationTypeAvailable && Exchange2013InstallationType != Exchange2013InstallationType.None)
            {
                // Only process message from the known mailbox move health check probes.
                if (IsKnownHealthProbeAddress(envelopeSender))
                {
                    // Take the bypass path if the email was sent from a mailbox move health check probe.
                    return true;
                }

                if (envelopeRecipients.Count == 1 && IsKnownHealthProbeAddress(envelopeRecipients[0]))
                {
                    // Take the bypass path if the single-recipient email was sent to a mailbox move health check probe.
                    return true;
                }
            }

            return false;
        }


        #region Singleton access
        /// <summary>
        /// Returns the singleton instance for this class.
        /// </summary>
        public static AgentRuntimeInfo Instance
        {
            // Double-checked locking: the unlocked test avoids taking the lock once the instance
            // exists, and the second test inside the lock stops two threads that both saw null
            // from building two instances. Because the constructor's lookups catch their own
            // exceptions, the first caller gets an instance even on a machine with no transport
            // roles.
            get
            {
                // Get instance (safely):
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new AgentRuntimeInfo();
                        }
                    }
                }

                return instance;
            }
        }
        #endregion
    }
}

/*
 * Funnels every error report into one private method. It creates a server object through
 * ServerFactory, passes the error with whatever session context is available, and releases the
 * server again. The public overloads differ only in how much context they take from each event's
 * properties. Exceptions raised while creating or calling the server are swallowed.
 * ReportHardInitializationError, used during startup, also falls back to writing straight to the
 * Windows Event Log when no server could take the report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Provides methods for reporting error conditions from this agent and raising
    /// events in the Windows Event Log.
    /// </summary>
    internal sealed class ErrorReporter
    {
        /// <summary>
        /// Compiled only when DEBUG is defined; it walks the recipient list without producing
        /// output or changing state.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        private static void DebugDumpErrorReport(EventSeverity severity,
            InvokingEvent? invokingEvent,
            string relatedIP,
            string heloDomain,
            string emailMessageID,
            string emailSubject,
            string envelopeSender,
            List<string> envelopeRecipients,
            string message)
        {
            if (envelopeRecipients != null && envelopeRecipients.Count > 0)
            {
                int index = 1;
                foreach (string recipient in envelopeRecipients)
                {
                    ++index;
                }
            }
        }


        // Returns true if successfully reported the error
        private static bool InternalReportError(EventSeverity severity,
            InvokingEvent? invokingEvent,
            string relatedIP,
            string heloDomain,
            string emailMessageID,
            string emailSubject,
            string envelopeSender,
            List<string> envelopeRecipients,
            string message)
        {
            bool success = false;
            try
            {
                // A fresh server is created for every report and released in the finally block
                // below, whether ReportError returns or throws.
                IServer server = ServerFactory.CreateServer();
                // A null server leaves success false, which is what sends
                // ReportHardInitializationError to its Event Log fallback.
                if (server != null)
                {
                    try
                    {
                        server.ReportError(
                            severity,
                            invokingEvent,
                            relatedIP,
                            heloDomain,
                            emailMessageID,
                            emailSubject,
                            envelopeSender,
                            envelopeRecipients,
                            message);
                        success = true;
                    }
                    finally
                    {
                        server.ReleaseServer();
                    }
                }
            }
            catch (Exception)
            {
                // Ignore this.
            }

            // False when creating the server threw or returned null, or when ReportError threw.
            return success;
        }


        // Method to report an error that is going to be picked up by the server
        private static void ReportError(EventSeverity severity,
            InvokingEvent? invokingEvent,
            string relatedIP,
            string heloDomain,
            string emailMessageID,
            string emailSubject,
            string envelopeSender,
            List<string> envelopeRecipients,
            string message)
        {
            // The result is dropped here; only the hard-initialization path acts on whether
            // delivery worked.
            InternalReportError(
                severity, invokingEvent, relatedIP, heloDomain, emailMessageID, emailSubject, envelopeSender,
                envelopeRecipients, message);
        }


        /// <summary>
        /// Reports a simple error, adding it to the Event Log.
        /// </summary>
        public static void ReportError(EventSeverity severity, InvokingEvent invokingEvent, string message)
        {
            // Only the event kind is known, so the session fields are empty strings and the
            // recipient list is null.
            ReportError(
                severity, invokingEvent, string.Empty, string.Empty, string.Empty,
                string.Empty, string.Empty, null, message);
        }


        /// <summary>
        /// Reports an error that occurred during a BeforeArrival event handler.
        /// </summary>
        public static void ReportError(EventSeverity severity, BeforeArrivalEventProperties eventProperties, string message)
        {
            // A BeforeArrival event concerns one RCPT command, so its single recipient is wrapped
            // in a one-element list to fit the shared signature.
            List<string> envelopeRecipients = new List<string>();
            envelopeRecipients.Add(eventProperties.EnvelopeRecipient);
            ReportError(
                severity, InvokingEvent.BeforeArrival, 
                eventProperties.RemoteIP, eventProperties.HELODomain, string.Empty, string.Empty,
                eventProperties.EnvelopeSender, envelopeRecipients, message);
        }


        /// <summary>
        /// Reports an error that occurred during an OnArrival event handler.
        /// </summary>
        public static void ReportError(EventSeverity severity, OnArrivalEventProperties eventProperties, string message)
        {
            // OnArrival carries the full context, including message ID, subject and every envelope
            // recipient.
            ReportError(
                severity, InvokingEvent.OnArrival,
                eventProperties.RemoteIP, eventProperties.HELODomain, eventProperties.MessageID,
                eventProperties.EmailSubject, eventProperties.EnvelopeSender, eventProperties.EnvelopeRecipients,
                message);
        }


        /// <summary>
        /// Reports an error that occurred during an Outbound event handler.
        /// </summary>
        public static void ReportError(EventSeverity severity, OutboundEventProperties eventProperties, string message)
        {
            // Outbound events supply no remote IP, HELO domain or message ID, so those are passed
            // as empty strings.
            ReportError(
                severity, InvokingEvent.Outbound,
                string.Empty, string.Empty, string.Empty, eventProperties.EmailSubject,
                eventProperties.EnvelopeSender, eventProperties.OutboundEnvelopeRecipients, message);
        }


        /// <summary>
        /// Reports an error that occurred before the "server" object was instantiated.
        /// </summary>
        public static void ReportHardInitializationError(EventSeverity severity, string message)
        {
            // A null invoking event marks the report as not tied to any SMTP event.
            if (!InternalReportError(severity, null, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, null, message))
            {
                // Give it one last go directly in the Event Log, but if it fails, throw away the error
                try
                {
                    // We're mapping non-error conditions to error conditions in order to simply get the message to Windows
                    EventLogEntryType logEntryType = EventLogEntryType.Error;
                    if (severity == EventSeverity.Error)
                        logEntryType = EventLogEntryType.Error;
                    // Writes under a fixed source name. Any exception, for instance when the
                    // source is not registered and cannot be created with the process's rights, is
                    // swallowed, so the message is lost but the caller continues.
                    EventLog.WriteEntry("Rensator Exchange Agent", message, logEntryType /* can't use EventSeverity directly */);
                }
                catch (Exception)
                {
                    // Fine - omit it entirely
                }
            }
        }
    }
}

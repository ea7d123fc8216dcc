/*
 * The SMTP receive agent that Exchange loads beside the routing agent. At RCPT TO it hands the
 * command to the filtering server (BeforeArrival), at end of data the whole message (OnArrival,
 * or EndOfReceive in the 2013 Transport service), and applies the Actions that come back:
 * rejection, disconnection, a rewritten message or recipient list. It counts the messages of a
 * session and keeps the server's inter-session info in the session's properties. Health check
 * emails of a known 2013 installation are left alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace Rensator.ORF.TransportAgents
{
    // Defines an ORF SMTP Receive Agent.
    internal sealed class VSSmtpReceiveAgent
        : SmtpReceiveAgent
    {
        // Constructors
        // ------------

        public VSSmtpReceiveAgent(AgentRuntimeInfo runtimeInfo)
        {
            // Both handlers are attached here, so each agent instance answers both events. The
            // runtime info comes from the factory and is shared by all of its agents.
            this.runtimeInfo    = runtimeInfo;
            this.OnRcptCommand += new RcptCommandEventHandler(this.OnRcptCommandHandler);
            this.OnEndOfData   += new EndOfDataEventHandler(this.OnEndOfDataHandler);
        }

        // Methods
        // -------

        // Calls the server when one runs and releases it again; errors go to report, and give no actions.
        private static Actions CallServer(Func<IServer, Actions> call, Action<string> report, string eventName)
        {
            // When no server is found, the event goes on unfiltered and nothing is reported.
            IServer serverProxy = ServerFactory.CreateServer();
            if (serverProxy == null)
            {
                return null;
            }

            try
            {
                // The finally block releases the proxy whether the call returns or throws.
                return call(serverProxy);
            }
            catch (VSAgentException exception)
            {
                // Errors raised as VSAgentException are reported by message alone, while any other
                // exception also names its type; both go through report so the caller can attach
                // its own event properties.
                report(string.Format(@"{0} Event error. Message: ""{1}""."
                    , eventName
                    , exception.Message));
            }
            catch (Exception exception)
            {
                report(string.Format(@"Unexpected {0} Event error {1}. Message: ""{2}""."
                    , eventName
                    , exception.GetType().Name
                    , exception.Message));
            }
            finally
            {
                serverProxy.ReleaseServer();
            }

            // This point is reached only after an exception, and null means no action is taken.
            return null;
        }

        // Keeps the inter-session info and applies a rejection; returns whether it rejected.
        private static bool ApplyRejection(Actions actions, SmtpSession session, ReceiveEventSource source, Action<SmtpResponse> reject)
        {
            // The info is stored whether or not the command is rejected, and it overwrites the
            // value from any earlier event in the session.
            session.Properties["X-ORF-InterSessionInfo"] = actions.InterSessionInfo;

            if (actions.RejectCommand)
            {
                // The code is formatted invariantly, so 550 becomes "550", and the enhanced status
                // code is left empty.
                reject(new SmtpResponse(actions.SmtpResponseCode.ToString(CultureInfo.InvariantCulture), string.Empty, actions.SmtpResponseText));

                if (actions.CloseConnectionOnRejection)
                {
                    // A disconnect happens only together with a rejection.
                    source.Disconnect();
                }
            }

            // The caller uses the result to skip rewriting a message that was rejected.
            return actions.RejectCommand;
        }

        private void OnRcptCommandHandler(ReceiveCommandEventSource source, RcptCommandEventArgs e)
        {
            try
            {
                BeforeArrivalEventProperties props = new BeforeArrivalEventProperties(e);

                // A single recipient is checked here, because RCPT TO carries one address.
                if (!this.runtimeInfo.IsExchange2013HealthCheckEmail(props.EnvelopeSender, new List<string> { props.EnvelopeRecipient }))
                {
                    Actions actions = CallServer(server => server.EventBeforeArrival(props)
                        , message => ErrorReporter.ReportError(EventSeverity.Error, props, message)
                        , "Before Arrival");

                    // No actions, or actions with nothing to perform, leave the command accepted
                    // as it is.
                    if ((actions != null) && actions.AnyActionsToPerform())
                    {
                        ApplyRejection(actions, e.SmtpSession, source, source.RejectCommand);
                    }
                }
            }
            catch (Exception exception)
            {
                // This catch covers failures outside CallServer, such as building the properties.
                // Those errors are reported without message details, and none of them reaches
                // Exchange.
                ErrorReporter.ReportError(EventSeverity.Error
                    , InvokingEvent.BeforeArrival
                    , string.Format(@"Unexpected Before Arrival Event error {0}. Message: ""{1}""."
                        , exception.GetType().Name
                        , exception.Message));
            }
        }

        private void OnEndOfDataHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            try
            {
                object counter;
                // The counter goes up before the health-check test and before any rejection, so it
                // counts every message in the session: the first gives 1 and the second gives 2.
                e.SmtpSession.Properties["X-ORF-SessionMailCounter"] = (e.SmtpSession.Properties.TryGetValue("X-ORF-SessionMailCounter", out counter) ? (int)counter : 0) + 1;

                using (OnArrivalEventProperties props = new OnArrivalEventProperties(e))
                {
                    if (!this.runtimeInfo.IsExchange2013HealthCheckEmail(props.EnvelopeSender, props.EnvelopeRecipients))
                    {
                        // The 2013 Transport service reports the end of receive instead of the arrival.
                        bool isEndOfReceive = this.runtimeInfo.IsAgentHostServiceAvailable && (this.runtimeInfo.AgentHostService == AgentHostService.TransportService);
                        Actions actions = CallServer(server => isEndOfReceive ? server.EndOfReceive(props) : server.EventOnArrival(props)
                            , message => ErrorReporter.ReportError(EventSeverity.Error, props, message)
                            , "On Arrival");

                        // Because && short-circuits, ApplyRejection runs only when there are
                        // actions, and the rewrites run only when the message was not rejected.
                        if ((actions != null) && actions.AnyActionsToPerform() && !ApplyRejection(actions, e.SmtpSession, source, source.RejectMessage))
                        {
                            if (actions.RewriteEmail)
                            {
                                // The write stream is rewound first, because it is left positioned
                                // after the content the server wrote; without this, CopyTo would
                                // copy nothing.
                                props.EmailWriteStream.Position = 0;
                                // The using block closes Exchange's write stream as soon as the
                                // copy is done.
                                using (Stream mimeWriteStream = e.MailItem.GetMimeWriteStream())
                                {
                                    props.EmailWriteStream.CopyTo(mimeWriteStream);
                                }
                            }

                            if (actions.RewriteRecipientList)
                            {
                                // The list is replaced as a whole, so an empty NewRecipientList
                                // leaves the message with no recipients.
                                e.MailItem.Recipients.Clear();
                                foreach (string recipient in actions.NewRecipientList)
                                {
                                    e.MailItem.Recipients.Add(new RoutingAddress(recipient));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ErrorReporter.ReportError(EventSeverity.Error
                    , InvokingEvent.OnArrival
                    , string.Format(@"Unexpected On Arrival Event error {0}. Message: ""{1}""."
                        , exception.GetType().Name
                        , exception.Message));
            }
        }

        // Fields
        // ------

        private AgentRuntimeInfo runtimeInfo = null;
    }

    /// <summary>
    /// The runtime info is fetched once, when the factory is built, and passed to every agent the
    /// factory creates.
    /// </summary>
    internal sealed class VSSmtpReceiveAgentFactory : SmtpReceiveAgentFactory
    {
        // Constructors
        // ------------

        public VSSmtpReceiveAgentFactory()
        {
            this.runtimeInfo = AgentRuntimeInfo.Instance;
        }

        // Methods
        // -------

        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            return new VSSmtpReceiveAgent(this.runtimeInfo);
        }

        // Fields
        // ------

        AgentRuntimeInfo runtimeInfo = null;
    }
}

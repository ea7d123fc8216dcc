/*
 * Collects envelope and message data from Exchange transport events into property objects and
 * passes them to an external scanning server. MailItemExtension builds a byte copy of the received
 * MIME message. OnArrivalEventProperties.Refresh stores that copy next to the normal MIME stream
 * and a new empty write stream. OutboundEventProperties keeps the sender, the subject and just the
 * recipients outside in-corporation accepted domains. VSRoutingAgent, made for each SmtpServer by
 * VSRoutingAgentFactory, builds those outbound properties for every routed message, calls the
 * server through ServerFactory when an external recipient remains, and releases the proxy in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Mime;
using System.IO;
using System.Reflection;

namespace Rensator.ORF.TransportAgents
{
    // Implements extension methods for MailItem.
    public static class MailItemExtension
    {
        /// <summary>
        /// Tries three sources in order and reports the one used through StreamType. It returns 0
        /// when the first leaf MIME part has a non-public Storage object whose bytes are copied
        /// whole. It returns 1 when the root part's headers and raw content are rebuilt as text. It
        /// returns 2 when the root part has no raw content stream, in which case the ordinary MIME
        /// read stream is returned. Any exception in the reflection path is swallowed and control
        /// moves on to the later sources.
        /// </summary>
        public static Stream GetRawMimeStream(this MailItem mailItem, out int StreamType)
        {
            try
            {
                MimeNode node = mailItem.Message.MimeDocument.RootPart;
                // Follows only FirstChild links down to the first leaf part; sibling parts are
                // never visited.
                while (node.FirstChild != null)
                {
                    node = node.FirstChild;
                }

                // NonPublic is needed because Storage, Length and Read are looked up on non-public
                // members. If a lookup returns null, the NullReferenceException that follows is
                // caught by the empty catch below.
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                object storage = node.GetType().GetProperty("Storage", flags).GetValue(node, null);
                // A null Storage also drops through to the header-plus-content fallback.
                if (storage != null)
                {
                    long length = (long)storage.GetType().GetProperty("Length", flags).GetValue(storage, null);
                    byte[] buffer = new byte[length];
                    // Read is invoked with the arguments (0, buffer, 0, length), filling the whole
                    // buffer in one call.
                    storage.GetType().GetMethod("Read", flags).Invoke(storage, new object[] { 0, buffer, 0, (int)length });
                    StreamType = 0;
                    return new MemoryStream(buffer);
                }
            }
            catch
            {
            }

            Stream rawContentReadStream = mailItem.Message.MimeDocument.RootPart.GetRawContentReadStream();
            if (rawContentReadStream == null)
            {
                StreamType = 2;
                return mailItem.GetMimeReadStream();
            }

            // Rebuilds the message as text. The headers are serialized with US-ASCII encoding
            // options, then a line break is added, then the root part's raw content follows. Both
            // halves are decoded with Encoding.Default and later re-encoded with the same
            // encoding.
            StringBuilder sb = new StringBuilder();
            using (MemoryStream memoryStream = new MemoryStream())
            {
                EncodingOptions encodingOptions = new EncodingOptions("US-ASCII", "en-US", EncodingFlags.None);
                mailItem.Message.RootPart.Headers.WriteTo(memoryStream, encodingOptions);
                sb.Append(_streamToString(memoryStream));
                // Separates the serialized header block from the body content.
                sb.AppendLine("");
            }

            sb.Append(_streamToString(rawContentReadStream));

            StreamType = 1;
            return _stringToStream(sb.ToString());
        }

        /// <summary>
        /// Rewinds first, so the header stream that was just written is read from its start.
        /// Disposing the reader also disposes the stream passed in, including the raw content
        /// stream.
        /// </summary>
        private static String _streamToString(Stream stream)
        {
            stream.Position = 0;
            using (StreamReader streamReader = new StreamReader(stream, System.Text.Encoding.Default))
            {
                return streamReader.ReadToEnd();
            }
        }

        /// <summary>
        /// Uses the same Encoding.Default as _streamToString, so the returned length is the byte
        /// count in that encoding.
        /// </summary>
        private static Stream _stringToStream(String src)
        {
            byte[] bytes = System.Text.Encoding.Default.GetBytes(src);
            return new MemoryStream(bytes);
        }
    }

    // Defines an ORF OnArrival event properties wrapper class.
    internal class OnArrivalEventProperties
        : SmtpEventPropertiesBase, IDisposable
    {
        public List<string> EnvelopeRecipients
        {
            get { return this.envelopeRecipients; }
        }

        public string MessageID
        {
            get { return this.messageID; }
        }

        public string EmailSubject
        {
            get { return this.emailSubject; }
        }

        public ulong EmailSizeBytes
        {
            get { return this.emailSizeBytes; }
        }

        public ulong EmailRawSizeBytes
        {
            get { return this.emailRawSizeBytes; }
        }

        public Stream EmailReadStream
        {
            get { return this.emailReadStream; }
        }

        public Stream EmailReadRawStream
        {
            get { return this.emailReadRawStream; }
        }

        /// <summary>
        /// Replaced by a new empty MemoryStream on every Refresh.
        /// </summary>
        public Stream EmailWriteStream
        {
            get { return this.emailWriteStream; }
        }

        /// <summary>
        /// Holds 0, 1 or 2 from GetRawMimeStream, or -1 before the first Refresh. If
        /// GetRawMimeStream throws before it assigns a value, the previous value is kept.
        /// </summary>
        public int EmailRawStreamType
        {
            get { return this.emailRawStreamType; }
        }

        /// <summary>
        /// Set from an SMTP session property in Refresh when that property exists; otherwise it
        /// keeps its earlier value, which starts empty.
        /// </summary>
        public String InterSessionInfo
        {
            get { return this.interSessionInfo; }
        }

        // Constructors
        // ------------

        public OnArrivalEventProperties(ReceiveEventArgs eventArgs)
            : base(eventArgs)
        {
        }

        // Methods
        // -------

        public override void Refresh()
        {
            // Only EndOfDataEventArgs exposes the MailItem used below, so any other argument type
            // is rejected before the base state is refreshed.
            if (!(eventArgs is EndOfDataEventArgs))
                throw new ArgumentException(string.Format("Invalid object type {0} for refreshing On Arrival properties.", eventArgs.GetType().Name), "eventArgs");

            EndOfDataEventArgs mailItemEventArgs = eventArgs as EndOfDataEventArgs;

            base.Refresh();

            this.envelopeSender = mailItemEventArgs.MailItem.FromAddress.ToString();

            // if the envelope sender is set to "<>" then we set it to an empty string.
            if (this.envelopeSender.Equals("<>", StringComparison.OrdinalIgnoreCase))
                this.envelopeSender = string.Empty;
                
            // Cleared first so that a repeated Refresh replaces the recipients rather than
            // appending to them.
            this.envelopeRecipients.Clear();

            foreach (EnvelopeRecipient envelopeRecipient in mailItemEventArgs.MailItem.Recipients)
            {
                this.envelopeRecipients.Add(envelopeRecipient.Address.ToString());
            }

            // We must handle the null value for Message ID.
            this.messageID = mailItemEventArgs.MailItem.Message.MessageId == null ? string.Empty : mailItemEventArgs.MailItem.Message.MessageId;
            // We must handle the null value for Subject line.
            this.emailSubject = mailItemEventArgs.MailItem.Message.Subject == null ? string.Empty : mailItemEventArgs.MailItem.Message.Subject;

            // Streams from an earlier Refresh are disposed before being replaced, so one instance
            // can be refreshed many times without keeping old streams open.
            if (this.emailReadStream != null)
            {
                this.emailReadStream.Dispose();
            }

            this.emailReadStream = mailItemEventArgs.MailItem.GetMimeReadStream();

            if (this.emailReadRawStream != null)
            {
                this.emailReadRawStream.Dispose();
            }

            // Get the full message.
            try
            {
                // If GetRawMimeStream throws, the raw stream falls back to a second, separate MIME
                // read stream, and emailRawStreamType is left as it was.
                this.emailReadRawStream = MailItemExtension.GetRawMimeStream(mailItemEventArgs.MailItem, out emailRawStreamType);
            }
            catch
            {
                this.emailReadRawStream = mailItemEventArgs.MailItem.GetMimeReadStream();
            }

            // Both sizes are taken from the stream lengths, so the raw size counts the bytes of
            // whichever raw variant was built.
            this.emailSizeBytes = (ulong)emailReadStream.Length;
            this.emailRawSizeBytes = (ulong)emailReadRawStream.Length;

            if (this.emailWriteStream != null)
            {
                this.emailWriteStream.Dispose();
            }

            this.emailWriteStream = new MemoryStream();

            // The session property bag can hold a value stored earlier in the same SMTP session;
            // the cast expects that value to be a string.
            if (eventArgs.SmtpSession.Properties.TryGetValue("X-ORF-InterSessionInfo", out object value))
            {
                this.interSessionInfo = (string)value;
            }
        }

        /// <summary>
        /// Runs only when Dispose was not called, because Dispose(true) suppresses finalization.
        /// </summary>
        ~OnArrivalEventProperties()
        {
            Dispose(false);
        }

        /// <summary>
        /// Each stream is disposed and then set to null, so a repeated call skips streams that were
        /// already released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (emailReadStream != null)
            {
                emailReadStream.Dispose();
                emailReadStream = null;
            }

            if (emailReadRawStream != null)
            {
                emailReadRawStream.Dispose();
                emailReadRawStream = null;
            }

            if (emailWriteStream != null)
            {
                emailWriteStream.Dispose();
                emailWriteStream = null;
            }

            if (disposing)
            {
                GC.SuppressFinalize(this);
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion

        // Fields
        // ------
        ulong emailSizeBytes;
        ulong emailRawSizeBytes;
        Stream emailReadStream = null;
        Stream emailReadRawStream = null;
        Stream emailWriteStream = null;
        List<string> envelopeRecipients = new List<string>();
        string messageID = string.Empty;
        string emailSubject = string.Empty;
        int emailRawStreamType = -1;
        String interSessionInfo = "";
    }

    // Defines an ORF Outbound event properties wrapper class.
    internal sealed class OutboundEventProperties
    {
        // Constructors
        // ------------
        
        public OutboundEventProperties(SmtpServer server, QueuedMessageEventArgs eventArgs)
        {
            this.server     = server;
            this.eventArgs  = eventArgs;
            
            // Refresh runs in the constructor, so the properties are filled as soon as the object
            // exists.
            this.Refresh();
        }
        
        // Properties
        // ----------
        
        public string EnvelopeSender
        {
            get { return this.envelopeSender; }
        }
        
        public List<string> OutboundEnvelopeRecipients
        {
            get { return this.outboundEnvelopeRecipients; }
        }
        
        public string EmailSubject
        {
            get { return this.emailSubject; }
        }
        
        // Methods
        // -------
        
        private static List<string> CollectOutboundRecipientList(QueuedMessageEventArgs e, SmtpServer server)
        {
            // Keeps a recipient when its domain is not an accepted domain, or when it is accepted
            // but not marked in-corporation. For example, with one recipient in an in-corporation
            // accepted domain and one in an unknown domain, only the second address is returned.
            List<string> list = new List<string>();
            foreach (EnvelopeRecipient envelopeRecipient in e.MailItem.Recipients)
            {
                bool bIsAddressInCorporation = false;
                AcceptedDomain domain = server.AcceptedDomains.Find(envelopeRecipient.Address.DomainPart);

                if (domain != null)
                {
                    bIsAddressInCorporation = domain.IsInCorporation;
                }

                // Reduces to: the domain is unknown, or the domain is not in-corporation.
                if ((domain == null) || ((domain != null) && !bIsAddressInCorporation))
                {
                    list.Add(envelopeRecipient.Address.ToString());
                }
            }

            return list;
        }

        public void Refresh()
        {
            this.envelopeSender = eventArgs.MailItem.FromAddress.ToString();

            // if the envelope sender is set to "<>" then we set it to an empty string.
            if (this.envelopeSender.Equals("<>", StringComparison.OrdinalIgnoreCase))
                this.envelopeSender = string.Empty;

            this.emailSubject = eventArgs.MailItem.Message.Subject;

            // Cleared before AddRange, so a repeated Refresh leaves only the current external
            // recipients.
            this.outboundEnvelopeRecipients.Clear();
            this.outboundEnvelopeRecipients.AddRange(OutboundEventProperties.CollectOutboundRecipientList(eventArgs, server));
        }
        
        // Fields
        // ------
        
        private SmtpServer server = null;
        private QueuedMessageEventArgs eventArgs = null;
        
        string envelopeSender = string.Empty;
        List<string> outboundEnvelopeRecipients = new List<string>();
        string emailSubject = string.Empty;
    }
    
    // Defines an ORF Outbound Routing Agent.
    internal sealed class VSRoutingAgent
        : RoutingAgent
    {
        // Constructors
        // ------------
        
        public VSRoutingAgent(SmtpServer server, AgentRuntimeInfo runtimeInfo)
        {
            this.server         = server;
            this.runtimeInfo    = runtimeInfo;
            // Subscribes once for each agent instance; the handler runs for every routed message.
            this.OnRoutedMessage += new RoutedMessageEventHandler(this.OnRoutedMessageHandler);
        }
        
        // Methods
        // -------
        
        [System.Diagnostics.Conditional("DEBUG")]
        void DebugLogOutboundEventProps(OutboundEventProperties props)
        {
            int i = 1;

            foreach (string recipient in props.OutboundEnvelopeRecipients)
            {
                i = i + 1;
            }
        }

        private bool IsExchange2013HealthCheckEmail(OutboundEventProperties props)
        {
            // Passes the sender together with only the external recipient list.
            return this.runtimeInfo.IsExchange2013HealthCheckEmail(props.EnvelopeSender, props.OutboundEnvelopeRecipients);
        }

        private void OnRoutedMessageHandler(RoutedMessageEventSource source, QueuedMessageEventArgs e)
        {
            // Skip over processing outbound messages to a third party unless at least
            // one recipient is set to a third party.
            try
            {
                OutboundEventProperties props = new OutboundEventProperties(this.server, e);

                DebugLogOutboundEventProps(props);

                // No proxy is created when no external recipients remain or the message counts as
                // a health-check mail, so the message passes without any outbound call.
                if ((props.OutboundEnvelopeRecipients.Count > 0) && !this.IsExchange2013HealthCheckEmail(props))
                {
                    // A null result means the server process was not detected, and the message is
                    // then left untouched.
                    IServer serverProxy = ServerFactory.CreateServer();
                    if (serverProxy != null)
                    {
                        try
                        {
                            try
                            {
                                // Failures of the call itself are reported with props, so the
                                // report carries the message details. The outer catch instead
                                // reports under InvokingEvent.Outbound without details; it covers
                                // failures while building props or creating the server.
                                serverProxy.EventOutbound(props);
                            }
                            catch (VSAgentException exception)
                            {
                                ErrorReporter.ReportError(EventSeverity.Error
                                    , props
                                    , string.Format(@"Outbound Event error. Message: ""{0}""."
                                        , exception.Message));
                            }
                            catch (Exception exception)
                            {
                                ErrorReporter.ReportError(EventSeverity.Error
                                    , props
                                    , string.Format(@"Unexpected Outbound Event error {0}. Message: ""{1}""."
                                        , exception.GetType().Name
                                        , exception.Message));
                            }
                        }
                        finally
                        {
                            // Runs in finally so the server reference is released even when the
                            // call throws.
                            serverProxy.ReleaseServer();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ErrorReporter.ReportError(EventSeverity.Error
                    , InvokingEvent.Outbound
                    , string.Format(@"Unexpected Outbound Event error {0}. Message: ""{1}""."
                        , exception.GetType().Name
                        , exception.Message));
            }
        }

        // Fields
        // ------
        
        private SmtpServer server = null;
        private AgentRuntimeInfo runtimeInfo = null;
    }

    internal sealed class VSRoutingAgentFactory : RoutingAgentFactory
    {
        // Constructors
        // ------------

        public VSRoutingAgentFactory()
        {
            // Every agent this factory creates shares this single AgentRuntimeInfo instance.
            this.runtimeInfo = AgentRuntimeInfo.Instance;
        }

        // Methods
        // -------

        public override void Close()
        {
            base.Close();
        }
        
        public override RoutingAgent CreateAgent(SmtpServer server)
        {
            // Each agent receives the SmtpServer passed in by the transport pipeline, along with
            // the shared runtime info.
            return new VSRoutingAgent(server, this.runtimeInfo);
        }

        // Fields
        // ------

        AgentRuntimeInfo runtimeInfo = null;
    }
}

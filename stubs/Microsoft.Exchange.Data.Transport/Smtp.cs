/*
 * Stand-in for Exchange's SMTP receive API (Microsoft.Exchange.Data.Transport.Smtp): the session,
 * the RCPT TO and end-of-data events, the sources an agent rejects or disconnects through, and the
 * receive agent base classes. Raise* lets a host raise an agent's events.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public enum AuthenticationSource
    {
        Anonymous,
        Organization,
        Partner
    }

    public class SmtpSession
    {
        public SmtpSession(IPEndPoint remoteEndPoint, string helloDomain, AuthenticationSource authenticationSource, bool antispamBypass, long sessionId)
        {
            RemoteEndPoint = remoteEndPoint;
            HelloDomain = helloDomain;
            AuthenticationSource = authenticationSource;
            AntispamBypass = antispamBypass;
            SessionId = sessionId;
            Properties = new Dictionary<string, object>();
        }

        public IPEndPoint RemoteEndPoint { get; private set; }

        public string HelloDomain { get; private set; }

        public AuthenticationSource AuthenticationSource { get; private set; }

        public bool AntispamBypass { get; private set; }

        public long SessionId { get; private set; }

        // Kept across the events of one session.
        public IDictionary<string, object> Properties { get; private set; }
    }

    public class ReceiveEventArgs : EventArgs
    {
        public ReceiveEventArgs(SmtpSession smtpSession)
        {
            SmtpSession = smtpSession;
        }

        public SmtpSession SmtpSession { get; private set; }
    }

    public class RcptCommandEventArgs : ReceiveEventArgs
    {
        public RcptCommandEventArgs(SmtpSession smtpSession, MailItem mailItem, RoutingAddress recipientAddress)
            : base(smtpSession)
        {
            MailItem = mailItem;
            RecipientAddress = recipientAddress;
        }

        public MailItem MailItem { get; private set; }

        public RoutingAddress RecipientAddress { get; private set; }
    }

    public class EndOfDataEventArgs : ReceiveEventArgs
    {
        public EndOfDataEventArgs(SmtpSession smtpSession, MailItem mailItem)
            : base(smtpSession)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; private set; }
    }

    // What an agent answered through the source: the host reads Rejection and Disconnected.
    public class ReceiveEventSource
    {
        /// <summary>
        /// Unlike Exchange, where RejectCommand, RejectMessage and Disconnect act on the live SMTP
        /// session, this stub only records the answer in Rejection and Disconnected for the caller
        /// to read once the handler returns, and a later reject overwrites an earlier one.
        /// </summary>
        public SmtpResponse Rejection { get; protected set; }

        public bool Disconnected { get; private set; }

        public void Disconnect()
        {
            Disconnected = true;
        }
    }

    public class ReceiveCommandEventSource : ReceiveEventSource
    {
        public void RejectCommand(SmtpResponse response)
        {
            Rejection = response;
        }
    }

    public class ReceiveMessageEventSource : ReceiveEventSource
    {
        public void RejectMessage(SmtpResponse response)
        {
            Rejection = response;
        }
    }

    public delegate void RcptCommandEventHandler(ReceiveCommandEventSource source, RcptCommandEventArgs e);

    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    public abstract class SmtpReceiveAgent
    {
        public event RcptCommandEventHandler OnRcptCommand;

        public event EndOfDataEventHandler OnEndOfData;

        public void RaiseRcptCommand(ReceiveCommandEventSource source, RcptCommandEventArgs e)
        {
            if (OnRcptCommand != null)
            {
                OnRcptCommand(source, e);
            }
        }

        public void RaiseEndOfData(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            if (OnEndOfData != null)
            {
                OnEndOfData(source, e);
            }
        }
    }

    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);

        public virtual void Close()
        {
        }
    }
}

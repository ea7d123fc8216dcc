/*
 * Copies the SMTP session data an event handler needs into plain fields: remote IP, HELO domain,
 * authentication source, anti-spam bypass flag, session ID and a per-session mail counter. The
 * constructor stores the event arguments and calls the virtual Refresh. A derived override
 * therefore runs before the derived constructor body, and it must both validate the argument type
 * and call the base version. Derived classes set envelopeSender themselves; the base leaves it
 * empty.
 */
using Microsoft.Exchange.Data.Transport.Smtp;

namespace Rensator.ORF.TransportAgents
{
    //
    // The following classes all share the common functionality of caching, refreshing,
    // and giving read access to the EventArgs properties of certain SMTP session
    // events provided by the Exchange Server platform.
    //
    internal abstract class SmtpEventPropertiesBase
    {
        // N.b. properties are read-only

        protected Microsoft.Exchange.Data.Transport.Smtp.ReceiveEventArgs eventArgs;

        protected string envelopeSender = "";
        private string remoteIP = "";
        private string heloDomain = "";

        private bool isAntiSpamBypass = false;
        private SmtpAuthenticationType authentication;

        // These are managed by us:

        private long smtpSessionID;
        /// <summary>
        /// Zero whenever the session property bag has no counter entry.
        /// </summary>
        private int smtpMailPerSession;


        /// <summary>
        /// Gets the remote IP for the connection.
        /// </summary>
        public string RemoteIP
        {
            get { return remoteIP; }
        }


        /// <summary>
        /// Gets the SMTP envelope sender.
        /// </summary>
        public string EnvelopeSender
        {
            get { return envelopeSender; }
        }


        /// <summary>
        /// Gets the EHLO domain reported by the client.
        /// </summary>
        public string HELODomain
        {
            get { return heloDomain; }
        }


        /// <summary>
        /// Indicates whether this connection bypasses Anti-Spam Agents.
        /// </summary>
        /// <remarks>
        /// It's important to support this because legitimate health checks may come in over authenticated
        /// connections which bypass the Anti-Spam Agents entirely.
        /// </remarks>
        public bool IsAntiSpamBypass
        {
            get { return isAntiSpamBypass; }
        }


        /// <summary>
        /// Gets the authentication type associated with this connection.
        /// </summary>
        public SmtpAuthenticationType Authentication
        {
            get { return authentication; }
        }


        /// <summary>
        /// Gets this SMTP session's unique ID.
        /// </summary>
        /// <remarks>
        /// We need each new SMTP session to have its own unique identifier because things like maximum
        /// emails per session may otherwise be confused for all sessions into one.
        /// </remarks>
        public long SMTPSessionID
        {
            get { return smtpSessionID; }
        }


        /// <summary>
        /// Gets the total number of mails in this SMTP session so far.
        /// </summary>
        public int SMTPMailPerSession
        {
            get { return smtpMailPerSession; }
        }


        /// <summary>
        /// Constructor.
        /// </summary>
        public SmtpEventPropertiesBase(Microsoft.Exchange.Data.Transport.Smtp.ReceiveEventArgs eventArgs)
        {
            // Refresh runs here rather than lazily, so the properties are valid as soon as
            // construction finishes. Any exception it raises, such as one for an unsupported
            // argument type, escapes from the constructor.
            this.eventArgs = eventArgs;
            Refresh();
        }


        /// <summary>
        /// Refreshes properties from the session event's EventArgs.
        /// </summary>
        /// <remarks>
        /// This method must be overridden in the child class to pick up any additional
        /// properties from the parsed session event types.
        /// The parent class must be called even if no other changes are made.
        /// </remarks>
        public virtual void Refresh()
        {
            // IPv4 or IPv6 address converted to human-readable IP address string
            remoteIP = eventArgs.SmtpSession.RemoteEndPoint.Address.ToString();

            // The HELO domain signaled from the remote client.
            heloDomain = eventArgs.SmtpSession.HelloDomain;

            // Maps the platform's authentication source one to one onto the agent's enum. Any
            // other value throws VSAgentException, which leaves remoteIP and heloDomain already
            // updated but the bypass flag, session ID and counter unchanged.
            switch (eventArgs.SmtpSession.AuthenticationSource)
            {
                case AuthenticationSource.Anonymous:
                    authentication = SmtpAuthenticationType.Anonymous;
                    break;
                case AuthenticationSource.Organization:
                    authentication = SmtpAuthenticationType.Organization;
                    break;
                case AuthenticationSource.Partner:
                    authentication = SmtpAuthenticationType.Partner;
                    break;
                default:
                    throw new VSAgentException("Internal error: Unknown authentication source type.");
            }
            isAntiSpamBypass = eventArgs.SmtpSession.AntispamBypass;

            smtpSessionID = eventArgs.SmtpSession.SessionId;
            // The counter lives in the session's property bag under a fixed key, so it persists
            // across events of the same session; it is read here but not written. The stored value
            // must be a boxed int, because the unboxing cast throws for any other type, such as a
            // long.
            if (eventArgs.SmtpSession.Properties.ContainsKey("X-ORF-SessionMailCounter"))
                smtpMailPerSession = (int)eventArgs.SmtpSession.Properties["X-ORF-SessionMailCounter"];
            else
                smtpMailPerSession = 0;
        }
    }
}

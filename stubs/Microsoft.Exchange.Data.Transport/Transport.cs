/*
 * Stand-in for Exchange's transport API (Microsoft.Exchange.Data.Transport), which only an Exchange
 * server has: addresses, the mail item and the server's accepted domains, with just the members
 * the agent calls and a host needs to create them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    // An SMTP address; the empty one is the null reverse path, printed as "<>".
    public struct RoutingAddress
    {
        public RoutingAddress(string address)
        {
            this.address = address;
        }

        public string DomainPart
        {
            get
            {
                int at = address == null ? -1 : address.LastIndexOf('@');
                return at < 0 ? null : address.Substring(at + 1);
            }
        }

        public override string ToString()
        {
            return string.IsNullOrEmpty(address) ? "<>" : address;
        }

        private readonly string address;
    }

    public class EnvelopeRecipient
    {
        internal EnvelopeRecipient(RoutingAddress address)
        {
            Address = address;
        }

        public RoutingAddress Address { get; private set; }
    }

    public class EnvelopeRecipientCollection : IEnumerable<EnvelopeRecipient>
    {
        public void Add(RoutingAddress address)
        {
            recipients.Add(new EnvelopeRecipient(address));
        }

        public void Clear()
        {
            recipients.Clear();
        }

        public IEnumerator<EnvelopeRecipient> GetEnumerator()
        {
            return recipients.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private readonly List<EnvelopeRecipient> recipients = new List<EnvelopeRecipient>();
    }

    // One message in transport: its envelope and its MIME content.
    public class MailItem
    {
        /// <summary>
        /// Exchange's MailItem is abstract and created by the transport, but this stub has a public
        /// constructor, so a host can build one from a sender and raw MIME bytes, starting with no
        /// recipients.
        /// </summary>
        public MailItem(RoutingAddress fromAddress, byte[] mimeContent)
        {
            FromAddress = fromAddress;
            Recipients = new EnvelopeRecipientCollection();
            SetMimeContent(mimeContent);
        }

        public RoutingAddress FromAddress { get; private set; }

        public EnvelopeRecipientCollection Recipients { get; private set; }

        public EmailMessage Message { get; private set; }

        public Stream GetMimeReadStream()
        {
            return new MemoryStream(mimeContent, false);
        }

        // What is written replaces the message once the stream is closed.
        public Stream GetMimeWriteStream()
        {
            return new MimeWriteStream(this);
        }

        private void SetMimeContent(byte[] content)
        {
            mimeContent = content;
            Message = new EmailMessage(content);
        }

        private sealed class MimeWriteStream : MemoryStream
        {
            public MimeWriteStream(MailItem owner)
            {
                this.owner = owner;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing && owner != null)
                {
                    owner.SetMimeContent(ToArray());
                    owner = null;
                }
                base.Dispose(disposing);
            }

            private MailItem owner;
        }

        private byte[] mimeContent;
    }

    public class AcceptedDomain
    {
        public AcceptedDomain(string domainName, bool isInCorporation)
        {
            DomainName = domainName;
            IsInCorporation = isInCorporation;
        }

        public string DomainName { get; private set; }

        public bool IsInCorporation { get; private set; }
    }

    public class AcceptedDomainCollection
    {
        internal AcceptedDomainCollection(IEnumerable<AcceptedDomain> domains)
        {
            this.domains = new List<AcceptedDomain>(domains);
        }

        public AcceptedDomain Find(string domainName)
        {
            return domains.Find(domain => string.Equals(domain.DomainName, domainName, StringComparison.OrdinalIgnoreCase));
        }

        private readonly List<AcceptedDomain> domains;
    }

    // The transport server an agent is created for; the host configures its accepted domains.
    public class SmtpServer
    {
        /// <summary>
        /// In Exchange, SmtpServer is abstract and handed to agent factories by the transport, but
        /// here a host constructs it and sets the accepted domains that the agent will see.
        /// </summary>
        public SmtpServer(params AcceptedDomain[] acceptedDomains)
        {
            AcceptedDomains = new AcceptedDomainCollection(acceptedDomains);
        }

        public AcceptedDomainCollection AcceptedDomains { get; private set; }
    }

    // An SMTP reply: status code, enhanced status code and text.
    public sealed class SmtpResponse
    {
        public SmtpResponse(string statusCode, string enhancedStatusCode, params string[] statusText)
        {
            this.statusCode = statusCode;
            this.enhancedStatusCode = enhancedStatusCode;
            this.statusText = statusText;
        }

        public override string ToString()
        {
            string code = string.IsNullOrEmpty(enhancedStatusCode) ? statusCode : statusCode + " " + enhancedStatusCode;
            return code + " " + string.Join(" ", statusText);
        }

        private readonly string statusCode;
        private readonly string enhancedStatusCode;
        private readonly string[] statusText;
    }
}

/*
 * Stand-in for Exchange's EmailMessage (Microsoft.Exchange.Data.Transport.Email): the parsed view
 * of a mail item's MIME content.
 */
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        internal EmailMessage(byte[] mimeContent)
        {
            MimeDocument = new MimeDocument(mimeContent);
        }

        public MimeDocument MimeDocument { get; private set; }

        public MimePart RootPart
        {
            get { return MimeDocument.RootPart; }
        }

        public string Subject
        {
            // This stub gives read-only access to the header; Exchange's EmailMessage also lets
            // Subject be set.
            get { return RootPart.Headers.GetValue("Subject"); }
        }

        public string MessageId
        {
            get { return RootPart.Headers.GetValue("Message-ID"); }
        }
    }
}

/*
 * Checks two helpers the agent puts on mail items: the raw MIME stream it rebuilds from a message,
 * and the end-of-data properties that hand such a stream out and must close each one when they
 * refresh or are disposed.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Xunit;

namespace Rensator.ORF.TransportAgents.Tests
{
    public class MailItemExtensionTests : TestEnvironment
    {
        [Fact]
        public void RawMimeStreamIsTheHeadersABlankLineAndTheBody()
        {
            string headers = "From: a@example.org\r\nSubject: Hello\r\n";
            string body = "Line one\r\nLine two\r\n";
            MailItem mailItem = new MailItem(new RoutingAddress("a@example.org"), Encoding.ASCII.GetBytes(headers + "\r\n" + body));

            int streamType;
            using (StreamReader reader = new StreamReader(mailItem.GetRawMimeStream(out streamType)))
            {
                // The header lines keep the CRLF they were given, but the blank line between
                // headers and body comes back as Environment.NewLine, so where that is a lone LF
                // the expected text has mixed line ends.
                Assert.Equal(headers + Environment.NewLine + body, reader.ReadToEnd());
            }
            Assert.Equal(1, streamType);
        }

        [Fact]
        public void EndOfDataPropertiesCloseTheirRawStreamOnRefreshAndDispose()
        {
            MailItem mailItem = new MailItem(new RoutingAddress("a@example.org"), Encoding.ASCII.GetBytes("Subject: Hello\r\n\r\nBody\r\n"));
            SmtpSession session = new SmtpSession(new IPEndPoint(IPAddress.Parse("192.0.2.7"), 25), "mx.example.org", AuthenticationSource.Anonymous, false, 42);
            OnArrivalEventProperties props = new OnArrivalEventProperties(new EndOfDataEventArgs(session, mailItem));

            Stream first = props.EmailReadRawStream;
            props.Refresh();
            Stream second = props.EmailReadRawStream;
            props.Dispose();

            // A closed stream reports CanRead as false, so first must have been closed by Refresh
            // and second by Dispose.
            Assert.False(first.CanRead);
            Assert.False(second.CanRead);
        }
    }
}

using System;
using System.IO;
using System.Text;
using Microsoft.Exchange.Data.Transport;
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
                Assert.Equal(headers + Environment.NewLine + body, reader.ReadToEnd());
            }
            Assert.Equal(1, streamType);
        }
    }
}

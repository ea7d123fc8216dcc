using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Xunit;

namespace Rensator.ORF.TransportAgents.Tests
{
    public class ReceiveAgentTests : TestEnvironment
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own agent.
        /// </summary>
        readonly SmtpReceiveAgent agent;

        // Made here, not in a field initializer, so that the test environment is set up first.
        public ReceiveAgentTests()
        {
            // The only accepted domain, inside.example, is inside the organization.
            agent = new VSSmtpReceiveAgentFactory().CreateAgent(new SmtpServer(new AcceptedDomain("inside.example", true)));
        }

        static SmtpSession Session(string ip = "192.0.2.7")
        {
            // Every session made here has the same HELO name and id 42 and differs only by remote
            // IP, which is what the IP rules match on.
            return new SmtpSession(new IPEndPoint(IPAddress.Parse(ip), 25), "mx.sender.example", AuthenticationSource.Anonymous, false, 42);
        }

        static MailItem Mail(string sender = "alice@sender.example")
        {
            return new MailItem(new RoutingAddress(sender), Encoding.ASCII.GetBytes("Subject: Hello\r\nMessage-ID: <1@sender.example>\r\n\r\nBody\r\n"));
        }

        ReceiveCommandEventSource Rcpt(SmtpSession session, MailItem mailItem, string recipient)
        {
            ReceiveCommandEventSource source = new ReceiveCommandEventSource();
            agent.RaiseRcptCommand(source, new RcptCommandEventArgs(session, mailItem, new RoutingAddress(recipient)));
            // Only a recipient that was not rejected joins the envelope, so the later end-of-data
            // event sees the accepted recipients alone.
            if (source.Rejection == null)
            {
                mailItem.Recipients.Add(new RoutingAddress(recipient));
            }
            return source;
        }

        ReceiveMessageEventSource EndOfData(SmtpSession session, MailItem mailItem)
        {
            ReceiveMessageEventSource source = new ReceiveMessageEventSource();
            agent.RaiseEndOfData(source, new EndOfDataEventArgs(session, mailItem));
            return source;
        }

        [Fact]
        public void RcptToIsRejectedOrDisconnectedByTheServersRules()
        {
            ReceiveCommandEventSource rejected = null, accepted = null, disconnected = null;

            WithServer("bad@inside.example reject\n198.51.100.9 disconnect\n", () =>
            {
                rejected = Rcpt(Session(), Mail(), "bad@inside.example");
                accepted = Rcpt(Session(), Mail(), "good@inside.example");
                disconnected = Rcpt(Session("198.51.100.9"), Mail(), "good@inside.example");
            });

            Assert.Equal("550 Rejected by the rule for bad@inside.example", rejected.Rejection.ToString());
            Assert.False(rejected.Disconnected);
            Assert.Null(accepted.Rejection);
            Assert.False(accepted.Disconnected);
            // The disconnect action answers with a 550 naming the matched IP and also marks the
            // session as disconnected, while a plain reject leaves Disconnected false.
            Assert.Equal("550 Rejected by the rule for 198.51.100.9", disconnected.Rejection.ToString());
            Assert.True(disconnected.Disconnected);
        }

        [Fact]
        public void EndOfDataTagsRedirectsOrRejectsTheMessage()
        {
            MailItem tagged = Mail("alice@sender.example"), redirected = Mail("bob@other.example"), rejected = Mail("eve@spam.example");
            ReceiveMessageEventSource taggedSource = null, redirectedSource = null, rejectedSource = null;

            WithServer("alice@sender.example tag [SPAM]\nother.example redirect quarantine@inside.example\nspam.example reject\n", () =>
            {
                foreach (MailItem mailItem in new[] { tagged, redirected, rejected })
                {
                    // No RCPT TO events are raised in this test, so the recipient is put on each
                    // envelope by hand.
                    mailItem.Recipients.Add(new RoutingAddress("carol@inside.example"));
                }
                taggedSource = EndOfData(Session(), tagged);
                redirectedSource = EndOfData(Session(), redirected);
                rejectedSource = EndOfData(Session(), rejected);
            });

            Assert.Null(taggedSource.Rejection);
            // The tag is written back into the raw MIME as well as the parsed message: "Hello"
            // becomes "[SPAM] Hello" in both.
            Assert.Equal("[SPAM] Hello", tagged.Message.Subject);
            Assert.StartsWith("Subject: [SPAM] Hello\r\n", new StreamReader(tagged.GetMimeReadStream()).ReadToEnd());
            Assert.Equal(new[] { "carol@inside.example" }, tagged.Recipients.Select(r => r.Address.ToString()));

            Assert.Null(redirectedSource.Rejection);
            Assert.Equal("Hello", redirected.Message.Subject);
            // Redirect replaces the whole recipient list: carol is gone and only the quarantine
            // address is left, while the subject stays as it was.
            Assert.Equal(new[] { "quarantine@inside.example" }, redirected.Recipients.Select(r => r.Address.ToString()));

            Assert.Equal("550 Rejected by the rule for spam.example", rejectedSource.Rejection.ToString());
            Assert.False(rejectedSource.Disconnected);
        }

        [Fact]
        public void TheSessionCountsItsMessagesAndCarriesTheInterSessionInfo()
        {
            SmtpSession session = Session();

            string output = WithServer("bad@inside.example reject\n", () =>
            {
                MailItem first = Mail();
                Rcpt(session, first, "bad@inside.example");
                Rcpt(session, first, "good@inside.example");
                // The rejected bad@ recipient never joins the first message's envelope, yet the
                // rejection still reaches the server with that message.
                EndOfData(session, first);
                MailItem second = Mail();
                Rcpt(session, second, "good@inside.example");
                EndOfData(session, second);
            });

            string[] arrivals = output.Split('\n').Where(line => line.StartsWith("EventOnArrival:")).ToArray();
            Assert.Equal(2, arrivals.Length);
            Assert.Contains("mailCount=\"1\" interSessionInfo=\"rejected RCPT TO:<bad@inside.example> from 192.0.2.7\"", arrivals[0]);
            // Both messages share one session, so the count goes from 1 to 2; only the first
            // arrival is checked for the record of the earlier rejected RCPT TO.
            Assert.Contains("mailCount=\"2\"", arrivals[1]);
        }

        [Fact]
        public void AKnownProbeSenderNeverReachesTheServer()
        {
            // With the rule contoso.com reject, both events would be rejected if this sender were
            // passed on; the empty output and the absent rejections show that the server was never
            // called.
            MailItem mailItem = Mail("inboundproxy@contoso.com");
            ReceiveCommandEventSource rcpt = null;
            ReceiveMessageEventSource endOfData = null;

            string output = WithServer("contoso.com reject\n", () =>
            {
                rcpt = Rcpt(Session(), mailItem, "bob@inside.example");
                endOfData = EndOfData(Session(), mailItem);
            });

            Assert.Equal(string.Empty, output);
            Assert.Null(rcpt.Rejection);
            Assert.Null(endOfData.Rejection);
        }

        [Fact]
        public void AnAnswerThatIsNeitherAnArrayNorDBNullIsReportedAsAnError()
        {
            ReceiveCommandEventSource source = null;

            WithServer("", () => WithServerType(typeof(OddAnswerServer), () => source = Rcpt(Session(), Mail(), "bob@inside.example")));

            Assert.Null(source.Rejection);
            // A string answer cannot be decoded, so the recipient is let through without a
            // rejection and the decoding error goes to the server's ReportError.
            Assert.Equal(new[] { "Before Arrival Event error. Message: \"Cannot decode actions: source type System.String is not supported.\"." }, OddAnswerServer.Reports);
        }
    }

    // A server that answers a RCPT TO with a string, and keeps the error reports it receives.
    public class OddAnswerServer
    {
        /// <summary>
        /// Static, so it keeps every report for the whole test run.
        /// </summary>
        public static readonly List<string> Reports = new List<string>();

        public object EventBeforeArrival(object[] parameters)
        {
            return "accept";
        }

        public void ReportError(object[] parameters)
        {
            // The error text arrives as the ninth parameter.
            Reports.Add((string)parameters[8]);
        }
    }
}

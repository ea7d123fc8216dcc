using System;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;
using Xunit;

namespace Rensator.ORF.TransportAgents.Tests
{
    public class ServerTests : TestEnvironment
    {
        static MailItem Mail(string sender, params string[] recipients)
        {
            // All mail here has the subject "Quarterly report" and the same short body.
            MailItem mailItem = new MailItem(new RoutingAddress(sender), Encoding.ASCII.GetBytes("Subject: Quarterly report\r\n\r\nBody\r\n"));
            foreach (string recipient in recipients)
            {
                mailItem.Recipients.Add(new RoutingAddress(recipient));
            }
            return mailItem;
        }

        [Fact]
        public void AnErrorReportReachesTheServerWithItsFields()
        {
            SmtpSession session = new SmtpSession(new IPEndPoint(IPAddress.Parse("192.0.2.7"), 25), "mx.sender.example", AuthenticationSource.Anonymous, false, 42);
            RcptCommandEventArgs args = new RcptCommandEventArgs(session, Mail("alice@sender.example"), new RoutingAddress("bob@inside.example"));

            string output = WithServer("", () =>
                ErrorReporter.ReportError(EventSeverity.Warning, new BeforeArrivalEventProperties(args), "Something failed."));

            // Warning severity appears as warning="True"; the IP and HELO name come from the
            // session behind the RCPT TO event.
            Assert.Contains("ReportError: warning=\"True\" event=\"1\" source=\"MSEXCHANGE\" ip=\"192.0.2.7\" helo=\"mx.sender.example\"", output);
            Assert.Contains("message=\"Something failed.\" sender=\"alice@sender.example\" recipients=\"bob@inside.example\"", output);
        }

        [Fact]
        public void AHardInitializationErrorThatNoServerTakesGoesToTheEventLog()
        {
            // A fresh GUID in each text tells the two log entries apart, so each assertion can
            // only match its own call.
            string noServer = "Initialization failed " + Guid.NewGuid().ToString("N");
            string failedCall = "Initialization failed " + Guid.NewGuid().ToString("N");

            // Called outside WithServer, so no server is running for this report.
            ErrorReporter.ReportHardInitializationError(EventSeverity.Error, noServer);
            // The server runs, but has no ReportError method, so the call throws.
            WithServer("", () => WithServerType(typeof(object), () => ErrorReporter.ReportHardInitializationError(EventSeverity.Error, failedCall)));

            // The event log is the test run's own folder, searched with all its subfolders.
            string[] logFiles = Directory.GetFiles(EventLogFolder, "*.log", SearchOption.AllDirectories);
            Assert.Contains(logFiles, file => File.ReadAllText(file).Contains(noServer));
            Assert.Contains(logFiles, file => File.ReadAllText(file).Contains(failedCall));
        }

        [Fact]
        public void OutboundMailReachesTheServerWithTheRecipientsOutsideTheOrganizationOnly()
        {
            // partner.example is accepted but not inside the organization, so its recipients count
            // as outside.
            SmtpServer server = new SmtpServer(new AcceptedDomain("inside.example", true), new AcceptedDomain("partner.example", false));
            RoutingAgentFactory factory = new VSRoutingAgentFactory();
            RoutingAgent agent = factory.CreateAgent(server);

            string mixed = WithServer("", () => agent.RaiseRoutedMessage(new RoutedMessageEventSource(),
                new QueuedMessageEventArgs(Mail("alice@INSIDE.example", "bob@Inside.Example", "carol@partner.example", "dave@outside.example"))));
            string inside = WithServer("", () => agent.RaiseRoutedMessage(new RoutedMessageEventSource(),
                new QueuedMessageEventArgs(Mail("alice@inside.example", "bob@inside.example"))));

            Assert.Contains("OutboundEmailEvent: source=\"MSEXCHANGE\" subject=\"Quarterly report\" sender=\"alice@INSIDE.example\" recipients=\"carol@partner.example;dave@outside.example\"", mixed);
            // With every recipient inside the organization the server is not called, so nothing is
            // printed.
            Assert.Equal(string.Empty, inside);
        }
    }
}

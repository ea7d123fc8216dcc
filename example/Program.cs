/*
 * Plays Exchange's part for one SMTP session, as its transport service would: starts the filtering
 * server stand-in on a rules file, creates the agent factories by type name and one agent of each,
 * raises RCPT TO for each recipient and end of data for the message, routes the accepted message
 * and closes the factories. Everything about the session comes from the command line.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using FilteringServer;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Routing;
using Microsoft.Exchange.Data.Transport.Smtp;

namespace HostExample
{
    internal static class Program
    {
        /// <summary>
        /// The parameters are positional, and the fixed eight come before the recipients; an empty
        /// string passed as SENDER stands for the null sender, as the second line tells the user.
        /// </summary>
        const string Usage = "usage: mono HostExample.exe RULES-FILE ACCEPTED-DOMAINS REMOTE-IP HELO-DOMAIN Anonymous|Organization|Partner SENDER MESSAGE-FILE RECIPIENT...\n"
            + "  ACCEPTED-DOMAINS: the domains in the organization, comma-separated; SENDER: \"\" for the null sender";

        static int Main(string[] args)
        {
            IPAddress remoteIP;
            AuthenticationSource authentication;
            // Eight arguments are the minimum, so at least one recipient is required.
            // Enum.TryParse also accepts a number such as "7" that names no member, so IsDefined
            // rejects those. ACCEPTED-DOMAINS, HELO-DOMAIN and SENDER are not checked, and every
            // argument error exits with 2.
            if (args.Length < 8 || !File.Exists(args[0]) || !IPAddress.TryParse(args[2], out remoteIP)
                || !Enum.TryParse(args[4], true, out authentication) || !Enum.IsDefined(typeof(AuthenticationSource), authentication)
                || !File.Exists(args[6]))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                // Rules are loaded before any agent exists, so every event is answered from them;
                // a bad rules line raises FormatException and is reported like a usage error.
                EnterpriseService.Start(args[0]);
            }
            catch (FormatException exception)
            {
                Console.Error.WriteLine(exception.Message);
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // Entries are split on commas before trimming, so "a.com,,b.com" gives two domains but
            // "a.com, ,b.com" keeps an empty third one.
            SmtpServer server = new SmtpServer(args[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(domain => new AcceptedDomain(domain.Trim(), true)).ToArray());

            // Exchange creates the factories named in its agent configuration.
            Assembly agentAssembly = Assembly.Load("Rensator.ORF.TransportAgents");
            // With throwOnError true, a missing type throws at once instead of passing null to
            // CreateInstance; a type that is not the expected factory fails at the cast.
            SmtpReceiveAgentFactory receiveFactory = (SmtpReceiveAgentFactory)Activator.CreateInstance(agentAssembly.GetType("Rensator.ORF.TransportAgents.VSSmtpReceiveAgentFactory", true));
            RoutingAgentFactory routingFactory = (RoutingAgentFactory)Activator.CreateInstance(agentAssembly.GetType("Rensator.ORF.TransportAgents.VSRoutingAgentFactory", true));
            // One agent of each kind serves the whole session, and both are given the same server.
            SmtpReceiveAgent receiveAgent = receiveFactory.CreateAgent(server);
            RoutingAgent routingAgent = routingFactory.CreateAgent(server);

            // Only the remote IP matters here, so the endpoint's port is 0.
            SmtpSession session = new SmtpSession(new IPEndPoint(remoteIP, 0), args[3], authentication, false, DateTime.UtcNow.Ticks);
            // The item starts with no recipients; they are added only as each RCPT TO is accepted.
            MailItem mailItem = new MailItem(new RoutingAddress(args[5]), File.ReadAllBytes(args[6]));
            bool anyAccepted = false;
            bool disconnected = false;
            // Recipients are taken from args[7] onward; after a disconnect the remaining ones are
            // not tried.
            for (int i = 7; i < args.Length && !disconnected; i++)
            {
                // Each command gets a fresh event source, so an earlier rejection or disconnect
                // never carries over.
                ReceiveCommandEventSource rcpt = new ReceiveCommandEventSource();
                receiveAgent.RaiseRcptCommand(rcpt, new RcptCommandEventArgs(session, mailItem, new RoutingAddress(args[i])));
                Console.WriteLine("RCPT TO:<{0}>: {1}", args[i], rcpt.Rejection == null ? "accepted" : "rejected, " + rcpt.Rejection);
                if (rcpt.Rejection == null)
                {
                    mailItem.Recipients.Add(new RoutingAddress(args[i]));
                    anyAccepted = true;
                }
                disconnected = rcpt.Disconnected;
            }

            // As an SMTP server does, this skips DATA when no recipient was accepted or the
            // connection is gone.
            if (!disconnected && anyAccepted)
            {
                ReceiveMessageEventSource data = new ReceiveMessageEventSource();
                receiveAgent.RaiseEndOfData(data, new EndOfDataEventArgs(session, mailItem));
                disconnected = data.Disconnected;
                if (data.Rejection != null)
                {
                    Console.WriteLine("End of data: rejected, {0}", data.Rejection);
                }
                else
                {
                    // The list is read after end of data, so it shows any recipients the agent
                    // rewrote.
                    Console.WriteLine("End of data: accepted for {0}", string.Join(", ", mailItem.Recipients.Select(recipient => recipient.Address.ToString())));
                    Console.WriteLine("--- message as delivered ---");
                    // The MIME stream is read after the agent ran, so a rewritten message is
                    // printed in its changed form.
                    Console.WriteLine(new StreamReader(mailItem.GetMimeReadStream()).ReadToEnd());
                    Console.WriteLine("--- routing ---");
                    // Only an accepted message is routed, as Exchange routes only messages it has
                    // queued.
                    routingAgent.RaiseRoutedMessage(new RoutedMessageEventSource(), new QueuedMessageEventArgs(mailItem));
                }
            }

            if (disconnected)
            {
                Console.WriteLine("The agent closed the connection.");
            }

            // Teardown runs on every path past argument checking, and rejections still exit with
            // 0.
            receiveFactory.Close();
            routingFactory.Close();
            EnterpriseService.Stop();
            return 0;
        }
    }
}

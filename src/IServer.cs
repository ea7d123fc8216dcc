/*
 * The filtering server as the agent sees it: ServerProxy forwards each call to the server, and
 * ErrorReporter and the agents call it for every event.
 */
using System.Collections.Generic;

namespace Rensator.ORF.TransportAgents
{
    internal interface IServer
    {
        // Methods
        // -------

        void ReportError(EventSeverity severity, InvokingEvent? invokingEvent, string relatedIP, string heloDomain, string emailMessageID, string emailSubject, string envelopeSender, List<string> envelopeRecipients, string message);

        Actions EventBeforeArrival(BeforeArrivalEventProperties props);

        Actions EventOnArrival(OnArrivalEventProperties props);

        Actions EndOfReceive(OnArrivalEventProperties props);

        void EventOutbound(OutboundEventProperties props);

        void ReleaseServer();
    }
}

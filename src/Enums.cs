/*
 * The agent's enumerations: error severity, the SMTP event an error belongs to, the connection's
 * authentication, the hosting transport service, the installation type read from the registry and
 * the source of a debug log line.
 */
namespace Rensator.ORF.TransportAgents
{
    internal enum EventSeverity
    {
        Error,
        Warning
    }

    internal enum InvokingEvent
    {
        BeforeArrival,
        OnArrival,
        Outbound
    }

    internal enum SmtpAuthenticationType
    {
        Anonymous,
        Organization,
        Partner
    }

    internal enum AgentHostService
    {
        FrontEndTransportService,
        TransportService
    }

    internal enum Exchange2013InstallationType
    {
        None,
        Hybrid,
        ClientAccessServerRole,
        MailboxServerRole,
        EdgeTransportServerRole
    }

    internal enum DebugLogSource
    {
        Unspecified,
        SmtpReceiveAgent,
        RoutingAgent
    }
}

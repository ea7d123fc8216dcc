/*
 * Both WriteLine overloads are marked Conditional("DEBUG"), so calls to them are removed from
 * builds without DEBUG defined. In debug builds the source overload only validates its argument
 * and writes nothing, and the plain overload does nothing at all.
 */
namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Provides methods for writing debug trace information.
    /// </summary>
    /// <remarks>
    /// This class is available in release versions, but will have all functionality eliminated
    /// as the methods will never be called by any application code.
    /// </remarks>
    internal static class DebugLog
    {
        // This method does nothing in release versions (see note in DebugLog)
        [System.Diagnostics.Conditional("DEBUG")]
        public static void WriteLine(DebugLogSource source, string message)
        {
            // An enum value outside the three listed, such as one cast from an arbitrary integer,
            // throws VSAgentException.
            switch (source)
            {
                case DebugLogSource.Unspecified:
                case DebugLogSource.SmtpReceiveAgent:
                case DebugLogSource.RoutingAgent:
                    break;
                default:
                    throw new VSAgentException("Internal error: Unknown debug log source type.");
            }
        }


        // This method does nothing in release versions (see note in DebugLog)
        [System.Diagnostics.Conditional("DEBUG")]
        public static void WriteLine(string message)
        {
        }
    }
}

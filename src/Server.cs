/*
 * Finds the running scanning service and calls it through late binding. ServerFactory first checks
 * for the service's global named mutex. It then creates either the registered COM object or, when
 * an environment variable names one, a .NET type, and wraps it in ServerProxy. ServerProxy
 * flattens each event's properties into one object array: a fixed prefix followed by one element
 * per recipient. It invokes the matching server method by name and turns an array reply into an
 * Actions object. ReleaseServer must be called once the proxy is no longer needed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Security.AccessControl;
using System.Runtime.InteropServices;
using System.Reflection;

namespace Rensator.ORF.TransportAgents
{
	internal class ServerFactory
    {
        // Defines the OLE name of the ORF Anti-Spam Service.
        const string SERVER_OLE_NAME = "orfeesvc.EnterpriseService";

        static bool IsServerAlive()
        {
            // There is a global named kernel mutex for each instance of ORF Service running.
            // Check if a global named kernel mutex exists (i.e. do not create it) for at list one ORF Service.

            bool bIsServerAlive = true;

            try
            {
                // Opening with only Synchronize rights tests whether the mutex exists without
                // owning it. Only WaitHandleCannotBeOpenedException counts as absent; other
                // exceptions, such as access denied, propagate to the caller.
                using (Mutex serverMutex = Mutex.OpenExisting(@"Global\ORFEnterpriseServer", MutexRights.Synchronize))
                {
                    // Nothing to do inside this block because this code checks for mutex existence only,
                    // rather than using it for thread synchronization purposes.
                }
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                bIsServerAlive = false;
            }

            return bIsServerAlive;
        }

        public static IServer CreateServer()
        {
            IServer server = null;

            if (IsServerAlive())
            {
                // RENSATOR_SERVER_TYPE names a .NET type (assembly-qualified) to create in place of the COM server.
                string serverTypeName = Environment.GetEnvironmentVariable("RENSATOR_SERVER_TYPE");
                // When the variable is unset, the COM ProgID is resolved. When it is set,
                // Type.GetType is called with throwOnError, so a type that cannot be loaded throws
                // instead of returning null.
                Type serverType = string.IsNullOrEmpty(serverTypeName) ? Type.GetTypeFromProgID(SERVER_OLE_NAME) : Type.GetType(serverTypeName, true);
                object serverObj = Activator.CreateInstance(serverType);

                server = new ServerProxy(serverType, serverObj);
            }

            return server;
        }
    }
    // Implements an ORF Enterprise Server proxy object
    internal sealed class ServerProxy
        : IServer
    {
        /// <summary>
        /// Fixed values written into the call arrays: a source tag, a protocol version string, and
        /// the numeric authentication codes expected by the server.
        /// </summary>
        const string EVENT_SOURCE_ID                    = "MSEXCHANGE";
        const string CONNECTOR_PROTOCOL_VERSION         = "8";
        const int AUTH_TYPE_ANONYMOUS                   = 0;
        const int AUTH_TYPE_ORGANIZATION                = 1;
        const int AUTH_TYPE_PARTNER                     = 2;

        System.Type serverType                          = null;
        object server                                   = null;

        // Constructors
        // ------------

        public ServerProxy(System.Type serverType, object server)
        {
            this.serverType = serverType;
            this.server = server;
        }

        /// <summary>
        /// Calls the method by name, ignoring case, through the type the object was created from,
        /// so the same path serves both the COM type and a .NET type.
        /// </summary>
        private object InvokeServerMethod(string methodName, object[] parameters)
        {
            object result = null;

            try
            {
                result = serverType.InvokeMember(methodName, BindingFlags.InvokeMethod | BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance, null, server, parameters);
            }
            catch (COMException exception)
            {
                // Only this one COM error code becomes a VSAgentException saying the method does
                // not exist; all other COM errors are rethrown unchanged.
                if (exception.ErrorCode == -2147352570)
                {
                    throw new VSAgentException(string.Format("ORF server method {0} does not exist. {1}", methodName, "The ORF Service does not support this version of the ORF Transport Agent. The version of ORF components is probably out of sync."));
                }
                throw;
            }
            catch (TargetInvocationException exception)
            {
                // Exceptions raised inside a .NET target arrive wrapped in
                // TargetInvocationException. They are converted so that callers catching
                // VSAgentException also see them.
                throw new VSAgentException(string.Format("Error calling ORF server method {0} (\"{1}\"). {2}", methodName, exception.Message, "The ORF Service does not support this version of the ORF Transport Agent. The version of ORF components is probably out of sync."));
            }

            return result;
        }

        /// <summary>
        /// A null invokingEvent, or an event not listed in the switch, leaves the event type at 0.
        /// Slot 0 is always true, slot 1 is true only for warnings, and null strings are sent as
        /// empty strings.
        /// </summary>
        private object[] EncodeParametersForCallReportError(EventSeverity severity, InvokingEvent? invokingEvent, string relatedIP, string heloDomain, string emailMessageID, string emailSubject, string envelopeSender, List<string> envelopeRecipients, string message)
        {
            int eventType = 0;
            if (invokingEvent != null)
            {
                switch (invokingEvent.Value)
                {
                    case InvokingEvent.BeforeArrival:
                        eventType = 0x1;
                        break;

                    case InvokingEvent.OnArrival:
                        eventType = 0x2;
                        break;

                    case InvokingEvent.Outbound:
                        eventType = 0x3;
                        break;
                }
            }

            // Ten fixed slots, then the recipients. For example, two recipients give a 12-element
            // array with the addresses at indexes 10 and 11.
            object[] parameters = new object[10 + ((envelopeRecipients != null) ? envelopeRecipients.Count : 0)];

            parameters[0] = true;
            parameters[1] = (severity == EventSeverity.Warning);
            parameters[2] = eventType;
            parameters[3] = EVENT_SOURCE_ID;
            parameters[4] = relatedIP == null ? string.Empty : relatedIP;
            parameters[5] = heloDomain == null ? string.Empty : heloDomain;
            parameters[6] = emailMessageID == null ? string.Empty : emailMessageID;
            parameters[7] = emailSubject == null ? string.Empty : emailSubject;
            parameters[8] = message == null ? string.Empty : message;
            parameters[9] = envelopeSender == null ? string.Empty : envelopeSender;

            if (envelopeRecipients != null)
            {
                for (int i = 0; i < envelopeRecipients.Count; ++i)
                {
                    parameters[10 + i] = envelopeRecipients[i];
                }
            }

            return parameters;
        }

        private object[] EncodeParametersForCallEventOutbound(OutboundEventProperties props)
        {
            // Six fixed slots, with slot 3 always an empty string. For example, three external
            // recipients give a 9-element array.
            object[] parameters = new object[6 + props.OutboundEnvelopeRecipients.Count];

            parameters[0] = CONNECTOR_PROTOCOL_VERSION;
            parameters[1] = true;
            parameters[2] = EVENT_SOURCE_ID;
            parameters[3] = string.Empty;
            parameters[4] = props.EmailSubject;
            parameters[5] = props.EnvelopeSender;

            for (int i = 0; i < props.OutboundEnvelopeRecipients.Count; ++i)
            {
                parameters[6 + i] = props.OutboundEnvelopeRecipients[i];
            }

            return parameters;
        }

        /// <summary>
        /// Any authentication type not listed here maps to the anonymous code 0.
        /// </summary>
        private static int GetAuthenticationTypeInTransportFormat(SmtpAuthenticationType authType)
        {
            int authenticationType = AUTH_TYPE_ANONYMOUS;

            switch (authType)
            {
                case SmtpAuthenticationType.Anonymous:
                    {
                        authenticationType = AUTH_TYPE_ANONYMOUS;
                    } break;

                case SmtpAuthenticationType.Organization:
                    {
                        authenticationType = AUTH_TYPE_ORGANIZATION;
                    } break;

                case SmtpAuthenticationType.Partner:
                    {
                        authenticationType = AUTH_TYPE_PARTNER;
                    } break;
            }

            return authenticationType;
        }

        private object[] EncodeParametersForCallEventBeforeArrival(BeforeArrivalEventProperties props)
        {
            // A fixed 11-element array with no recipient tail, since this event carries a single
            // envelope recipient.
            return new object[]{
                                              CONNECTOR_PROTOCOL_VERSION
                                            , true
                                            , EVENT_SOURCE_ID
                                            , props.HELODomain
                                            , props.RemoteIP
                                            , ServerProxy.GetAuthenticationTypeInTransportFormat(props.Authentication)
                                            , props.IsAntiSpamBypass
                                            , props.EnvelopeSender
                                            , props.EnvelopeRecipient
                                            , props.SMTPSessionID
                                            , props.SMTPMailPerSession
                                            };
        }

        private object[] EncodeParametersForCallEventOnArrival(OnArrivalEventProperties props)
        {
            // Nineteen fixed slots, then the recipients, so one recipient gives 20 elements. Each
            // of the three message streams is passed inside a ComIStreamWrapper, and slot 14 tells
            // the server which raw variant slot 13 holds.
            object[] parameters = new object[19 + props.EnvelopeRecipients.Count];

            parameters[0] = CONNECTOR_PROTOCOL_VERSION;
            parameters[1] = true;
            parameters[2] = EVENT_SOURCE_ID;
            parameters[3] = props.RemoteIP;
            parameters[4] = props.HELODomain;
            parameters[5] = props.EnvelopeSender;
            parameters[6] = ServerProxy.GetAuthenticationTypeInTransportFormat(props.Authentication);
            parameters[7] = props.IsAntiSpamBypass;
            parameters[8] = props.MessageID;
            parameters[9] = props.EmailSubject;
            parameters[10] = props.EmailSizeBytes;
            parameters[11] = new ComIStreamWrapper(props.EmailReadStream);
            parameters[12] = props.EmailRawSizeBytes;
            parameters[13] = new ComIStreamWrapper(props.EmailReadRawStream);
            parameters[14] = props.EmailRawStreamType;
            parameters[15] = new ComIStreamWrapper(props.EmailWriteStream);
            parameters[16] = props.SMTPSessionID;
            parameters[17] = props.SMTPMailPerSession;
            parameters[18] = props.InterSessionInfo;

            for (int i = 0; i < props.EnvelopeRecipients.Count; ++i)
            {
                parameters[19 + i] = props.EnvelopeRecipients[i];
            }

            return parameters;
        }

        /// <summary>
        /// An object[] reply is read by position. Index 0 is the reject flag, 1 the SMTP code, 2
        /// the response text, 3 close on rejection, 4 rewrite email, 6 rewrite recipients and 7
        /// inter-session info; every element from 8 onward is a new recipient. A DBNull reply
        /// returns null, so callers must handle a null result. Any other reply type throws
        /// VSAgentException.
        /// </summary>
        private Actions DecodeActionsResponse(object rawActionsInfo)
        {
            // Transform the actions data structure in a more easy-to-use object.
            Actions actions = null;
            if (rawActionsInfo is object[])
            {
                object[] arrActionsInfo = (object[])rawActionsInfo;

                actions = new Actions();

                actions.RejectCommand = Convert.ToBoolean(arrActionsInfo[0]);
                actions.SmtpResponseCode = Convert.ToUInt32(arrActionsInfo[1]);
                actions.SmtpResponseText = Convert.ToString(arrActionsInfo[2]);
                actions.CloseConnectionOnRejection = Convert.ToBoolean(arrActionsInfo[3]);
                actions.RewriteEmail = Convert.ToBoolean(arrActionsInfo[4]);
                actions.RewriteRecipientList = Convert.ToBoolean(arrActionsInfo[6]);

                actions.InterSessionInfo = Convert.ToString(arrActionsInfo[7]);

                for (int i = 8; i < arrActionsInfo.Length; ++i)
                {
                    actions.NewRecipientList.Add(Convert.ToString(arrActionsInfo[i]));
                }
            }
            else if (!( rawActionsInfo is DBNull ))
            {
                throw new VSAgentException(string.Format("Cannot decode actions: source type {0} is not supported.", rawActionsInfo.GetType().FullName));
            }

            return actions;
        }

        // Methods
        // -------

        public void ReportError(EventSeverity severity, InvokingEvent? invokingEvent, string relatedIP, string heloDomain, string emailMessageID, string emailSubject, string envelopeSender, List<string> envelopeRecipients, string message)
        {
            object[] parameters = EncodeParametersForCallReportError(severity, invokingEvent, relatedIP, heloDomain, emailMessageID, emailSubject, envelopeSender, envelopeRecipients, message);
            // The encoded array is wrapped in a one-element array, so the server method receives
            // the whole array as its single argument.
            this.InvokeServerMethod("ReportError", new object[] { parameters });
        }

        public Actions EventBeforeArrival(BeforeArrivalEventProperties props)
        {
            object[] parameters = EncodeParametersForCallEventBeforeArrival(props);
            object rawActionsInfo = this.InvokeServerMethod("EventBeforeArrival", new object[] { parameters });

            return this.DecodeActionsResponse(rawActionsInfo);
        }

        public Actions EventOnArrival(OnArrivalEventProperties props)
        {
            object[] parameters = EncodeParametersForCallEventOnArrival(props);
            object rawActionsInfo = this.InvokeServerMethod("EventOnArrival", new object[] { parameters });

            return this.DecodeActionsResponse(rawActionsInfo);
        }

        /// <summary>
        /// Sends the same encoding as the on-arrival event, but to a different server method name.
        /// </summary>
        public Actions EndOfReceive(OnArrivalEventProperties props)
        {
            object[] parameters = EncodeParametersForCallEventOnArrival(props);
            object rawActionsInfo = this.InvokeServerMethod("EventEndOfReceive", new object[] { parameters });

            return this.DecodeActionsResponse(rawActionsInfo);
        }

        public void EventOutbound(OutboundEventProperties props)
        {
            object[] parameters = EncodeParametersForCallEventOutbound(props);
            this.InvokeServerMethod("OutboundEmailEvent", new object[] { parameters });
        }

        /// <summary>
        /// Only a COM object is released here, and afterwards the proxy can no longer call it. A
        /// .NET server object is left to the garbage collector.
        /// </summary>
        public void ReleaseServer()
        {
            if (Marshal.IsComObject(server))
            {
                Marshal.FinalReleaseComObject(server);
            }
        }
    }
}

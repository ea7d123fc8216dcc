/*
 * Implements IServer with canned results for testing. ReportError only iterates the recipient
 * list, EventBeforeArrival returns null and EventOutbound is empty. EventOnArrival and
 * EndOfReceive both request a message rewrite and copy a file at a fixed path into the message
 * write stream. The private helpers encode event properties into object arrays that start with a
 * version and style header, and decode an object array back into Actions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Test server implementation returning fixed results.
    /// </summary>
    internal class FakeServerImplementation : IServer
    {
        #region Private members
        /// <summary>
        /// These two form the first two elements of every encoded array; the event and
        /// authentication codes below are the integers sent in place of the agent's enums.
        /// </summary>
        private const int ORF_REQUEST_VERSION = 5;
        private const int ORF_REQUEST_STYLE_EXCHANGE2007 = 1;
        private const int ORF_AUTH_TYPE_ANONYMOUS = 0;
        private const int ORF_AUTH_TYPE_PARTNER = 1;
        private const int ORF_AUTH_TYPE_ORGANIZATION = 2;
        private const int INVOKINGEVENT_UNSPECIFIED = 0;
        private const int INVOKINGEVENT_BEFOREARRIVAL = 1;
        private const int INVOKINGEVENT_ONARRIVAL = 2;
        private const int INVOKINGEVENT_OUTBOUND = 3;
        private const int INVOKINGEVENT_INVALID = 255;


        // Encodes the called event on the IServer server interface
        private Object[] EncodeParametersForCallReportError(EventSeverity severity,
            InvokingEvent? invokingEvent,
            string relatedIP,
            string heloDomain,
            string envelopeSender,
            List<string> envelopeRecipients,
            string message)
        {
            // Starts at the invalid code, so an event value without a case below stays 255, while
            // a null event becomes 0.
            int invokingEventCode = INVOKINGEVENT_INVALID;
            if (invokingEvent != null)
            {
                switch (invokingEvent.GetValueOrDefault())
                {
                    case InvokingEvent.BeforeArrival:
                        invokingEventCode = INVOKINGEVENT_BEFOREARRIVAL;
                        break;
                    case InvokingEvent.OnArrival:
                        invokingEventCode = INVOKINGEVENT_ONARRIVAL;
                        break;
                    case InvokingEvent.Outbound:
                        invokingEventCode = INVOKINGEVENT_OUTBOUND;
                        break;
                }
            }
            else
                invokingEventCode = INVOKINGEVENT_UNSPECIFIED;

            // Create a semi-colon separated string of the Envelope Recipients
            StringBuilder s = new StringBuilder();
            // Joins recipients with semicolons, then drops the trailing one: a list of two
            // addresses a and b becomes a;b, and a null or empty list gives an empty string.
            if (envelopeRecipients != null)
            {
                foreach (string item in envelopeRecipients)
                {
                    s.Append(item);
                    s.Append(";");
                }

                if (s.Length > 0)
                    s.Remove(s.Length - 1, 1);
            }
            
            string recipientList = s.ToString();


            // Severity is flattened to 0 for Error and 1 for everything else. Null IP and sender
            // become empty strings, so those slots are never null.
            return new Object[] { 
                ORF_REQUEST_VERSION, ORF_REQUEST_STYLE_EXCHANGE2007, invokingEventCode,
                severity == EventSeverity.Error ? 0 : 1,
                relatedIP ?? string.Empty,
                envelopeSender ?? string.Empty,
                recipientList,
                message };
        }

        
        // Encodes the called event on the IServer server interface
        private Object[] EncodeParametersForCallEventBeforeArrival(
            BeforeArrivalEventProperties props
           )
        {
            // Eight fixed slots: the header, then IP, HELO domain, sender, recipient, bypass flag
            // and authentication code.
            Object[] paramsList = new Object[8];
            
            paramsList[0] = ORF_REQUEST_VERSION;
            paramsList[1] = ORF_REQUEST_STYLE_EXCHANGE2007;

            paramsList[2]  = props.RemoteIP ?? string.Empty;
            paramsList[3]  = props.HELODomain ?? string.Empty;
            paramsList[4]  = props.EnvelopeSender ?? string.Empty;
            paramsList[5]  = props.EnvelopeRecipient ?? string.Empty;
            paramsList[6]  = props.IsAntiSpamBypass;
            // Defaults to anonymous, so an authentication value without a case is sent as 0.
            int authType = ORF_AUTH_TYPE_ANONYMOUS;
            switch (props.Authentication)
            {
                case SmtpAuthenticationType.Anonymous:
                    authType = ORF_AUTH_TYPE_ANONYMOUS;
                    break;
                case SmtpAuthenticationType.Organization:
                    authType = ORF_AUTH_TYPE_ORGANIZATION;
                    break;
                case SmtpAuthenticationType.Partner:
                    authType = ORF_AUTH_TYPE_PARTNER;
                    break;
            }
            paramsList[7]  = authType;

            return paramsList;
        }


        private Object[] EncodeParametersForCallEventOnArrival(
            OnArrivalEventProperties props
           )
        {
            // Twelve fixed slots plus one per recipient; with three recipients the array has 15
            // elements and the recipients occupy 12 to 14.
            Object[] paramsList = new Object[12 + props.EnvelopeRecipients.Count];

            paramsList[0]  = ORF_REQUEST_VERSION;
            paramsList[1]  = ORF_REQUEST_STYLE_EXCHANGE2007;

            paramsList[2]  = props.RemoteIP ?? string.Empty;
            paramsList[3]  = props.HELODomain ?? string.Empty;
            paramsList[4]  = props.EnvelopeSender ?? string.Empty;
            paramsList[5]  = props.IsAntiSpamBypass;
            int authType = ORF_AUTH_TYPE_ANONYMOUS;
            switch (props.Authentication)
            {
                case SmtpAuthenticationType.Anonymous:
                    authType = ORF_AUTH_TYPE_ANONYMOUS;
                    break;
                case SmtpAuthenticationType.Organization:
                    authType = ORF_AUTH_TYPE_ORGANIZATION;
                    break;
                case SmtpAuthenticationType.Partner:
                    authType = ORF_AUTH_TYPE_PARTNER;
                    break;
            }
            paramsList[6]  = authType;
            paramsList[7]  = props.MessageID ?? string.Empty;
            paramsList[8]  = props.EmailSubject ?? string.Empty;
            paramsList[9]  = props.EmailSizeBytes;
            // The read and write streams are wrapped, so the receiving side gets ComIStreamWrapper
            // objects rather than the streams themselves.
            paramsList[10] = new ComIStreamWrapper(props.EmailReadStream);
            paramsList[11] = new ComIStreamWrapper(props.EmailWriteStream);

            // Envelope recipients of 12 onwards for this function
            for (int i = 0; i < props.EnvelopeRecipients.Count; ++i)
            {
                // Recipients are appended in list order after the fixed slots.
                paramsList[12 + i] = props.EnvelopeRecipients[i];
            }

            return paramsList;
        }
        

        // Converts the returned object (presumably of type 'object[]') to an Actions object.
        private Actions DecodeActionsResponse(Object rawActionsInfo)
        {
            // Null is returned for DBNull, meaning the server asked for nothing.
            Actions actions = null;
            
            // Expects element 0 reject, 1 code, 2 text, 3 close-connection, 4 rewrite email, 6
            // rewrite recipients, and 7 onward new recipients. An array shorter than seven
            // elements throws when a missing index is read. With nine elements, elements 7 and 8
            // become two new recipients.
            if (rawActionsInfo is object[])
            {
                object[] obj = (object[])rawActionsInfo;

                actions = new Actions();

                actions.RejectCommand           = Convert.ToBoolean(obj[0]);
                // Convert.ToUInt32 throws OverflowException for a negative code.
                actions.SmtpResponseCode        = Convert.ToUInt32(obj[1]);
                actions.SmtpResponseText        = Convert.ToString(obj[2]);
                actions.CloseConnectionOnRejection = Convert.ToBoolean(obj[3]);
                actions.RewriteEmail            = Convert.ToBoolean(obj[4]);
                actions.RewriteRecipientList    = Convert.ToBoolean(obj[6]);

                for (int i = 0; i < obj.Length - 7; ++i)
                {
                    actions.NewRecipientList.Add(Convert.ToString(obj[7 + i]));
                }
            }
            else if (!(rawActionsInfo is DBNull))
            {
                // Any other non-null type is reported as an internal error rather than guessed at.
                throw new VSAgentException(string.Format(CultureInfo.InvariantCulture, "Cannot decode actions: source type {0} is not supported.", rawActionsInfo.GetType().FullName));
            }
            return actions;
        }
        #endregion


        #region IServer Members

        /// <summary>
        /// Accepts the report without storing or forwarding it; the loop only counts recipients.
        /// </summary>
        public void ReportError(EventSeverity severity,
            InvokingEvent? invokingEvent,
            string relatedIP,
            string heloDomain,
            string emailMessageID,
            string emailSubject,
            string envelopeSender,
            List<string> envelopeRecipients,
            string message)
        {
            int index = 1;
            if (envelopeRecipients != null)
            {
                foreach (string recipient in envelopeRecipients)
                {
                    index++;
                }
            }
        }


        public Actions EventBeforeArrival(BeforeArrivalEventProperties props)
        {
            // Null signals that there is no decision for the BeforeArrival event.
            return null;
        }

        /// <summary>
        /// The reject and recipient-list flags are false, so the response text and new recipients
        /// are filled in but have no effect. RewriteEmail alone makes AnyActionsToPerform true.
        /// </summary>
        public Actions EventOnArrival(OnArrivalEventProperties props)
        {
            Actions actions = new Actions();
            actions.RejectCommand = false;
            actions.SmtpResponseCode = 550;
            actions.SmtpResponseText = "550-5.1.2 You are the bad guy.\r\n550-5.1.2 You need a break.\r\n";

            actions.RewriteRecipientList = false;
            actions.NewRecipientList.Add("joe@example.org");
            actions.NewRecipientList.Add("jane@example.org");
            
            actions.RewriteEmail = true;

            // FileMode.Open throws if the file is missing, so this handler fails instead of
            // returning a result without rewrite content.
            using (FileStream fs = new FileStream(@"E:\ORF\test\rewritethis.eml", FileMode.Open))
            {
                int bytesRead        = 0;
                const int bufferSize = 0x10000; // 64 kB
                byte[] buffer        = new byte[bufferSize];
                // Copies in 64 KB chunks until Read returns 0 at end of file, writing only the
                // bytes actually read so that a short final chunk is not padded.
                do
                {
                    bytesRead = fs.Read(buffer, 0, buffer.Length);
                    if (bytesRead > 0)
                    {
                        props.EmailWriteStream.Write(buffer, 0, bytesRead);
                    }
                } while (bytesRead > 0);
            }

            return actions;
        }

        /// <summary>
        /// Same result and file copy as EventOnArrival, for the end-of-receive stage.
        /// </summary>
        public Actions EndOfReceive(OnArrivalEventProperties props)
        {
            Actions actions = new Actions();
            actions.RejectCommand = false;
            actions.SmtpResponseCode = 550;
            actions.SmtpResponseText = "550-5.1.2 You are the bad guy.\r\n550-5.1.2 You need a break.\r\n";

            actions.RewriteRecipientList = false;
            actions.NewRecipientList.Add("joe@example.org");
            actions.NewRecipientList.Add("jane@example.org");
            
            actions.RewriteEmail = true;

            using (FileStream fs = new FileStream(@"E:\ORF\test\rewritethis.eml", FileMode.Open))
            {
                int bytesRead        = 0;
                const int bufferSize = 0x10000; // 64 kB
                byte[] buffer        = new byte[bufferSize];
                do
                {
                    bytesRead = fs.Read(buffer, 0, buffer.Length);
                    if (bytesRead > 0)
                    {
                        props.EmailWriteStream.Write(buffer, 0, bytesRead);
                    }
                } while (bytesRead > 0);
            }

            return actions;
        }


        /// <summary>
        /// Outbound events get no result and no side effect.
        /// </summary>
        public void EventOutbound(OutboundEventProperties props)
        {
        }


        #endregion

        /// <summary>
        /// The fake holds no resources, so the release in ErrorReporter's finally block has nothing
        /// to do.
        /// </summary>
        public void ReleaseServer()
        {
            // N/A
        }
    }
}

/*
 * Carries the decisions returned for one SMTP event: whether to reject the command, with which
 * response code and text, and whether to drop the connection. It also says whether to replace the
 * message body and whether to replace the recipient list with NewRecipientList. Decoders fill an
 * instance field by field and the agent reads it back, and AnyActionsToPerform lets the caller
 * skip all work when nothing was requested. The response settings and the new recipient list only
 * take effect together with their enabling flags.
 */
using System.Collections.Generic;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Represents the results of some event handler which may request the agent
    /// to reject or rewrite the email.
    /// </summary>
    internal sealed class Actions
    {
        // Reject the SMTP command or not.
        private bool rejectCommand = false;

        // The SMTP response to send.
        private uint smtpResponseCode = 550;

        // The SMTP response text.
        private string smtpResponseText = "";

        // 'true' if the remote connection should be terminated, 'false' otherwise.
        private bool closeConnectionOnRejection = false;

        // Set to 'true' if the email should be edited.
        private bool rewriteEmail = false;

        // Set to 'true' if the recipient list should be rewritten.
        private bool rewriteRecipientList = false;

        // The new recipient list, if applicable.
        private List<string> newRecipientList = new List<string>();

        // Serialized information persisted for the session.
        string interSessionInfo = "";


        /// <summary>
        /// Gets or sets a value indicating whether to reject the SMTP command or not.
        /// </summary>
        public bool RejectCommand
        {
            get { return rejectCommand; }
            set { rejectCommand = value; }
        }


        /// <summary>
        /// Gets or sets the SMTP response code, which will be sent as a response to the client.
        /// </summary>
        public uint SmtpResponseCode
        {
            // Starts at 550, an SMTP permanent-failure code, so a rejection that never sets a code
            // still fails permanently rather than carrying zero.
            get { return smtpResponseCode; }
            set { smtpResponseCode = value; }
        }


        /// <summary>
        /// Gets or sets the SMTP response text, which will be sent as a response to the client.
        /// </summary>
        public string SmtpResponseText
        {
            get { return smtpResponseText; }
            set { smtpResponseText = value; }
        }


        /// <summary>
        /// Gets or sets a value indicating whether to close the connection in the case of a command-level rejection.
        /// </summary>
        public bool CloseConnectionOnRejection
        {
            get { return closeConnectionOnRejection; }
            set { closeConnectionOnRejection = value; }
        }


        /// <summary>
        /// Gets or sets a value indicating whether the email message should be replaced.
        /// </summary>
        public bool RewriteEmail
        {
            get { return rewriteEmail; }
            set { rewriteEmail = value; }
        }


        /// <summary>
        /// Gets or sets a value indicating whether the recipient list should be overwritten.
        /// </summary>
        public bool RewriteRecipientList
        {
            get { return rewriteRecipientList; }
            set { rewriteRecipientList = value; }
        }


        /// <summary>
        /// Gets the new recipient list.
        /// </summary>
        /// <remarks>
        /// Whether the new recipient list is used depends also on the value of
        /// RewriteRecipientList.
        /// </remarks>
        public List<string> NewRecipientList
        {
            // There is no setter: the list is created once per instance and returned by reference,
            // so callers add entries to it in place, as the decoder does for each element from
            // index 7 onward.
            get { return newRecipientList; }
        }


        /// <summary>
        /// Gets or sets the information to save for the session.
        /// </summary>
        public string InterSessionInfo
        {
            // Not consulted by AnyActionsToPerform, so setting it alone never makes the agent act.
            get { return interSessionInfo; }
            set { interSessionInfo = value; }
        }


        /// <summary>
        /// Indicates whether the Actions object has made any instructions to this
        /// agent to perform an action.
        /// </summary>
        public bool AnyActionsToPerform()
        {
            // Only the three flags that trigger work count. An instance with just
            // CloseConnectionOnRejection, a response text or InterSessionInfo set returns false,
            // since none of those does anything without a rejection or a rewrite.
            return rejectCommand || rewriteEmail || rewriteRecipientList;
        }
    }
}

/*
 * Extends the base session snapshot with the sender and recipient addresses of a single RCPT
 * command. Refresh rejects any event arguments that are not RcptCommandEventArgs before calling
 * the base, and because the base constructor calls Refresh, a wrong argument type makes
 * construction itself throw.
 */
using System;
using System.Globalization;

namespace Rensator.ORF.TransportAgents
{
    /// <summary>
    /// Caches and refreshes properties for the Handle BeforeArrival SMTP session event
    /// in a simple format for live access by this agent, and read-only properties
    /// for the event handler.
    /// </summary>
    internal sealed class BeforeArrivalEventProperties : SmtpEventPropertiesBase
    {
        // N.b. properties are read-only

        string envelopeRecipient = string.Empty;


        /// <summary>
        /// Gets the SMTP envelope recipient for the current session's RCPT TO command.
        /// </summary>
        public string EnvelopeRecipient
        {
            get { return envelopeRecipient; }
        }
        

        /// <summary>
        /// Constructor.
        /// </summary>
        public BeforeArrivalEventProperties(Microsoft.Exchange.Data.Transport.Smtp.ReceiveEventArgs eventArgs) : base(eventArgs)
        {
        }


        /// <summary>
        /// Refreshes properties from the BeforeArrival event's EventArgs.
        /// </summary>
        public override void Refresh()
        {
            // Checked before base.Refresh so that no field is updated from arguments of the wrong
            // type.
            if (!(eventArgs is Microsoft.Exchange.Data.Transport.Smtp.RcptCommandEventArgs))
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Invalid object type {0} for refreshing Before Arrival properties.", eventArgs.GetType().Name), "eventArgs");
            }

            // Parent's members
            base.Refresh();

            // Our event-specific properties
            envelopeSender = (eventArgs as Microsoft.Exchange.Data.Transport.Smtp.RcptCommandEventArgs).MailItem.FromAddress.ToString();
            // The null reverse-path, as used for bounces, is stored as an empty string; any other
            // sender keeps the form produced by the address's ToString.
            if (envelopeSender.Equals("<>", StringComparison.OrdinalIgnoreCase))
            {
                envelopeSender = string.Empty;
            }
            // Holds only the recipient of this RCPT command, so one instance describes one
            // recipient.
            envelopeRecipient = (eventArgs as Microsoft.Exchange.Data.Transport.Smtp.RcptCommandEventArgs).RecipientAddress.ToString();
        }
    }
}

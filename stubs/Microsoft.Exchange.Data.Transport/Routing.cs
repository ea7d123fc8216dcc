/*
 * Stand-in for Exchange's routing API (Microsoft.Exchange.Data.Transport.Routing): the routed
 * message event and the routing agent base classes. RaiseRoutedMessage lets a host raise it.
 */
using System;

namespace Microsoft.Exchange.Data.Transport.Routing
{
    public class QueuedMessageEventArgs : EventArgs
    {
        public QueuedMessageEventArgs(MailItem mailItem)
        {
            MailItem = mailItem;
        }

        public MailItem MailItem { get; private set; }
    }

    public class RoutedMessageEventSource
    {
    }

    public delegate void RoutedMessageEventHandler(RoutedMessageEventSource source, QueuedMessageEventArgs e);

    public abstract class RoutingAgent
    {
        public event RoutedMessageEventHandler OnRoutedMessage;

        public void RaiseRoutedMessage(RoutedMessageEventSource source, QueuedMessageEventArgs e)
        {
            if (OnRoutedMessage != null)
            {
                OnRoutedMessage(source, e);
            }
        }
    }

    public abstract class RoutingAgentFactory
    {
        public abstract RoutingAgent CreateAgent(SmtpServer server);

        public virtual void Close()
        {
        }
    }
}

// Stand-in for the VPN launcher's messaging: routing names and typed event arguments.
using System;

namespace Avira.Messaging
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Event)]
    public class RoutingAttribute : Attribute
    {
        public RoutingAttribute(string name, bool isEvent = false)
        {
        }
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}

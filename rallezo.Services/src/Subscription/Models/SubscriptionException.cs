/*
 * Exception subclass that adds no members; its three constructors forward to Exception's empty,
 * message, and message-plus-inner-exception constructors.
 */
using System;

namespace rallezo.Services.Subscription.Models
{
    public class SubscriptionException : Exception
    {
        public SubscriptionException() : base() { }
        public SubscriptionException(string message) : base(message) { }
        public SubscriptionException(string message, Exception inner) : base(message, inner) { }
    }
}

/*
 * Read-only result pairing a store purchase status with an optional exception.
 */
using System;

namespace rallezo.Services.Subscription.Models
{
    public class StorePurchaseResult(StorePurchaseStatus status, Exception extendedError = null)
    {
        /// <summary>
        /// Null unless an exception is passed to the constructor.
        /// </summary>
        public Exception ExtendedError { get; } = extendedError;
        public StorePurchaseStatus Status { get; } = status;
    }
}

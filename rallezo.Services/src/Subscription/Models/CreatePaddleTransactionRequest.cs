/*
 * Immutable request record naming a product by Guid, plus currency, country and postal code.
 */
using System;

namespace rallezo.Services.Subscription.Models
{
    public sealed record CreatePaddleTransactionRequest(
       Guid ProductId,
       string CurrencyCode,
       string CountryCode,
       string PostalCode);
}

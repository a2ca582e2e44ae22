/*
 * Immutable record pairing a service ticket string with its UTC expiry time.
 */
using System;

namespace rallezo.Services.Subscription;

public sealed record PurchaseKeyTicketModel(
    string ServiceTicket,
    DateTime ExpiresUtc
    );

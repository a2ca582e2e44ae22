/*
 * Holds stored signing-key JSON and the UTC time it was fetched.
 */
using System;

namespace rallezo.Services.License.Models;

public sealed record JwksPayload(
    string JwksJson,
    DateTime FetchedUtc);

/*
 * Holds a license token string and its UTC expiry as an immutable value record.
 */
#nullable enable
using System;
using System.Text.Json.Serialization;

namespace rallezo.Services.License.Models
{
    /// <summary>
    /// A small, serialisable model that represents a license token.
    /// It holds the raw token string and the UTC expiry timestamp.
    /// </summary>
    public sealed record LicenseTokenModel(
        string Token,
        DateTime ExpiresUtc
    )
    {
        /// <summary>
        /// Never serialised, so a deserialised token always has IsOffline false.
        /// </summary>
        [JsonIgnore]
        public bool IsOffline { get; init; }
    }
}

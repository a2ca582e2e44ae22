/*
 * Carries the optional profile fields a user sends when editing their profile.
 */
namespace rallezo.Services.User.Models;

public sealed record UpdateUserRequest(
    string? FirstName,
    string? LastName,
    string? Phone,
    string? Email,
    string? PreferredName,
    string? Company);

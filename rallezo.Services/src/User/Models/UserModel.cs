/*
 * Holds a user's profile data along with a flag recording whether the user submitted it.
 */
using System;

namespace rallezo.Services.User.Models;

public sealed record UserModel(
    Guid Id,
    string? FirstName,
    string? LastName,
    string? Phone,
    string? Email,
    string? PreferredName,
    string? Company,
    bool ProfileSubmittedByUser);

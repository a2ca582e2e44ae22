/*
 * Stores a license JWT with its UTC expiry; the result of TryLoadAsync may be null.
 */
using System;
using System.Threading.Tasks;

namespace rallezo.Services.License;

public interface ILicenseTokenStore
{
    Task SaveAsync(string jwt, DateTime expiresUtc);
    Task<(string Jwt, DateTime ExpiresUtc)?> TryLoadAsync();
    Task ClearAsync();
}

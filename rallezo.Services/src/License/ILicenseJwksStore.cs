/*
 * Stores key-set JSON with its UTC fetch time; the result of TryLoadAsync may be null.
 */
using System;
using System.Threading.Tasks;

namespace rallezo.Services.License;

public interface ILicenseJwksStore
{
    Task SaveAsync(string jwksJson, DateTime fetchedUtc);
    Task<(string JwksJson, DateTime FetchedUtc)?> TryLoadAsync();
    Task ClearAsync();
}

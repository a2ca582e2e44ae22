/*
 * Stores a value as JSON text in one column, with the serializer's default options in both
 * directions.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace rallezo.Domain.EfConverters;

public sealed class JsonValueConverter<T> : ValueConverter<T, string>
{
    public JsonValueConverter()
        : base(
            v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
            v => JsonSerializer.Deserialize<T>(v, (JsonSerializerOptions?)null)!)
    {
    }
}

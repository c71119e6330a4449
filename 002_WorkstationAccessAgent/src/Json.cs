/*
 * Shared serializer options: property names match case-insensitively on read, and output is
 * indented.
 */
using System.Text.Json;

namespace WorkstationAccessAgent;

internal static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };
}

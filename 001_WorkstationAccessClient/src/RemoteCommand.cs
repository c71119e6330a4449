/*
 * JSON shape of a remote command: a numeric id, a type string and optional message text.
 */
using System.Text.Json.Serialization;

namespace WorkstationAccessClient;

public class RemoteCommand
{
    [JsonPropertyName("id")]
    public long Id { get; set; }
    [JsonPropertyName("type")]
    public string? Type { get; set; }
    [JsonPropertyName("message")]
    public string? Message { get; set; }
}

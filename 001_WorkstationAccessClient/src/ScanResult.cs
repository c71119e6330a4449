/*
 * Holds a scan reply read from JSON with snake_case keys: whether access is allowed, a session id,
 * reason, code, hint and the student it concerns.
 */
using System.Text.Json.Serialization;

namespace WorkstationAccessClient;

public class ScanResult
{
    [JsonPropertyName("allowed")]
    public bool Allowed { get; set; }
    [JsonPropertyName("session_id")]
    public string? SessionId { get; set; }
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
    [JsonPropertyName("code")]
    public string? Code { get; set; }
    [JsonPropertyName("hint")]
    public string? Hint { get; set; }
    [JsonPropertyName("student")]
    public Student? Student { get; set; }
}

public class Student
{
    /// <summary>
    /// Empty-string defaults keep DisplayName usable for fields that were never assigned.
    /// </summary>
    public string CardId { get; set; } = "";
    public string StudentNumber { get; set; } = "";
    public string LastName { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string MiddleName { get; set; } = "";
    public string Course { get; set; } = "";

    public string DisplayName
    {
        get
        {
            // Example: last name Doe, first name Jane, middle name Ann and course Math give "Doe,
            // Jane A. - Math"; an empty middle name drops the initial.
            string mi = MiddleName.Length > 0 ? $" {MiddleName[0]}." : "";
            return $"{LastName}, {FirstName}{mi} - {Course}";
        }
    }
}

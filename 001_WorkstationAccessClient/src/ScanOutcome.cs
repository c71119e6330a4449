/*
 * Carries either a ScanResult or a failure code with an optional server message. The private
 * constructor leaves FromResult and Failure as the only ways to create one, and HasResult tells
 * the two cases apart.
 */
using System.Text.Json;

namespace WorkstationAccessClient;

public sealed class ScanOutcome
{
    private ScanOutcome(ScanResult? result, string? errorCode, string? serverMessage)
    {
        Result = result;
        ErrorCode = errorCode;
        ServerMessage = serverMessage;
    }

    public ScanResult? Result { get; }
    public string? ErrorCode { get; }
    public string? ServerMessage { get; }

    public bool HasResult => Result != null;

    public static ScanOutcome FromResult(ScanResult result)
        => new ScanOutcome(result, null, null);

    public static ScanOutcome Failure(string errorCode, string? serverMessage = null)
        => new ScanOutcome(null, errorCode, serverMessage);
}

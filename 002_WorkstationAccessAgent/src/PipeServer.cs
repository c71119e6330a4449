/*
 * Serves newline-delimited JSON over a named pipe. Each request line is parsed, passed to
 * ClientAgent.HandleAsync, and answered with one line of JSON. The accept loop always keeps one
 * instance waiting and hands each connected instance to a handler it does not await, so several
 * clients are served at once. On Windows the pipes carry an access list. Cancelling the token ends
 * the accept loop and every handler.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace WorkstationAccessAgent;

internal sealed class PipeServer
{
    public const string PipeName = "WorkstationAccessAgent";
    /// <summary>
    /// No indentation, so each reply fits on the single line the client reads.
    /// </summary>
    private static readonly JsonSerializerOptions ReplyOptions = new() { WriteIndented = false };
    /// <summary>
    /// Built once and reused for every pipe instance. Pipe ACLs are a Windows API, so other systems
    /// get none.
    /// </summary>
    private static readonly PipeSecurity? PipeAcl = OperatingSystem.IsWindows() ? BuildPipeAcl() : null;
    private readonly ClientAgent _agent;

    public PipeServer(ClientAgent agent)
    {
        _agent = agent;
    }

    public async Task RunAsync(CancellationToken token)
    {
        AgentLog.Write("[pipe] listening on " + PipeName);
        // Null means a new instance is created on the next pass.
        NamedPipeServerStream? pipe = null;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // Reuses the instance created right after the previous connection.
                pipe ??= CreatePipe();
                await pipe.WaitForConnectionAsync(token);
                NamedPipeServerStream connected = pipe;
                // The next instance exists before the handler can close this one; on Unix the
                // last instance to close removes the socket that clients connect to.
                pipe = CreatePipe();
                // Runs the handler in the background; it catches and logs its own errors.
                _ = HandleConnectionAsync(connected, token);
            }
            catch (OperationCanceledException)
            {
                // Disposes only the waiting instance. Connected instances are closed by their
                // handlers.
                pipe?.Dispose();
                break;
            }
            catch (Exception ex)
            {
                // After any other error the instance is dropped and the loop waits 1 second, so a
                // repeating failure does not spin. Cancelling during this delay throws out of
                // RunAsync.
                pipe?.Dispose();
                pipe = null;
                AgentLog.Write("[pipe] accept failed: " + ex.Message);
                await Task.Delay(1000, token);
            }
        }
    }

    /// <summary>
    /// MaxAllowedServerInstances lets many instances of one name exist. The buffer sizes of 0 leave
    /// the size choice to the system.
    /// </summary>
    private static NamedPipeServerStream CreatePipe()
    {
        if (PipeAcl is null)
            return new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        return NamedPipeServerStreamAcl.Create(
            PipeName,
            PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0,
            0,
            PipeAcl);
    }

    /// <summary>
    /// SYSTEM and Administrators get full control, built-in Users get read/write so they can
    /// exchange requests, and the account running the agent also gets full control.
    /// </summary>
    private static PipeSecurity BuildPipeAcl()
    {
        var acl = new PipeSecurity();
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        acl.AddAccessRule(new PipeAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            PipeAccessRights.ReadWrite,
            AccessControlType.Allow));
        SecurityIdentifier? currentUser = WindowsIdentity.GetCurrent().User;
        if (currentUser is not null)
        {
            acl.AddAccessRule(new PipeAccessRule(
                currentUser,
                PipeAccessRights.FullControl,
                AccessControlType.Allow));
        }
        return acl;
    }

    private async Task HandleConnectionAsync(NamedPipeServerStream pipe, CancellationToken token)
    {
        try
        {
            // The reader and writer leave the stream open, so only this outer using closes the
            // pipe.
            using (pipe)
            using (var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 1024, true))
            using (var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true })
            {
                while (!token.IsCancellationRequested)
                {
                    string? line = await reader.ReadLineAsync(token);
                    // Null means the client closed its end.
                    if (line is null) break;
                    // Blank lines get no reply.
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    object reply;
                    try
                    {
                        using JsonDocument doc = JsonDocument.Parse(line);
                        // The reply is awaited before the next line is read, so requests on one
                        // connection are answered in order.
                        reply = await _agent.HandleAsync(doc.RootElement);
                    }
                    catch (Exception ex)
                    {
                        AgentLog.Write("[pipe] bad request: " + ex.Message);
                        // A parse or handler error gets a generic reply, and the connection stays
                        // open.
                        reply = new { ok = false, message = "Bad request." };
                    }
                    await writer.WriteLineAsync(JsonSerializer.Serialize(reply, ReplyOptions));
                }
            }
        }
        catch (Exception ex)
        {
            // Errors caused by shutdown are not logged.
            if (!token.IsCancellationRequested) AgentLog.Write("[pipe] client error: " + ex.Message);
        }
    }
}

using System.Text.Json;

namespace WorkstationAccessAgent;

/// <summary>
/// The agent's machine settings in secure.json: server URL, device identity and token, and the
/// installer's PIN hash.
/// </summary>
internal sealed class SecureStore
{
    private static readonly object Gate = new();

    private SecureStore(SecureSettings settings)
    {
        Settings = settings;
    }

    public SecureSettings Settings { get; }

    /// <summary>
    /// A missing or unreadable secure.json gives defaults. When no PIN verifier exists yet, the
    /// installer's salt and hash seed it.
    /// </summary>
    public static SecureStore Load()
    {
        SecureSettings settings = new();
        try
        {
            if (File.Exists(Paths.SecureFile))
                settings = JsonSerializer.Deserialize<SecureSettings>(File.ReadAllText(Paths.SecureFile), Json.Options) ?? new SecureSettings();
        }
        catch (Exception ex)
        {
            AgentLog.Write("[secure] could not read secure.json: " + ex.Message);
        }

        if (!LocalPinVerifier.Exists)
            LocalPinVerifier.WriteFromHash(settings.AdminPinSalt, settings.AdminPinHash);
        return new SecureStore(settings);
    }

    public void Save()
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Paths.DataFolder);
                // Written to a temp file and moved into place, like the config cache.
                string tmp = Paths.SecureFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Settings, Json.Options));
                File.Move(tmp, Paths.SecureFile, overwrite: true);
            }
            catch (Exception ex)
            {
                AgentLog.Write("[secure] could not write secure.json: " + ex.Message);
            }
        }
    }
}

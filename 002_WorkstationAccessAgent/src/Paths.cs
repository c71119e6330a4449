/*
 * Puts every file the agent keeps in one folder under common application data. Each path is
 * recomputed on every access. MigrateLegacyDataFolder copies two files from an older folder when
 * no settings file exists yet.
 */
namespace WorkstationAccessAgent;

internal static class Paths
{
    public static string DataFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WorkstationAccessClient");

    public static string SecureFile => Path.Combine(DataFolder, "secure.json");
    public static string CacheFile => Path.Combine(DataFolder, "server.config.json");
    public static string LogFile => Path.Combine(DataFolder, "agent.log");
    public static string MaintenanceFile => Path.Combine(DataFolder, "maintenance.json");
    public static string LocalPinVerifierFile => Path.Combine(DataFolder, "local_pin.verifier");

    /// <summary>Copies secure.json and server.config.json from the legacy ProgramData folder when no settings exist yet.</summary>
    public static void MigrateLegacyDataFolder()
    {
        // The older folder, checked only during migration.
        string legacy = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalreTec");
        if (!Directory.Exists(legacy)) return;
        // An existing settings file means migration already ran or was not needed.
        if (File.Exists(SecureFile)) return;
        try
        {
            Directory.CreateDirectory(DataFolder);
            foreach (string name in new[] { "secure.json", "server.config.json" })
            {
                string src = Path.Combine(legacy, name);
                if (File.Exists(src))
                    File.Copy(src, Path.Combine(DataFolder, name), overwrite: false);
            }
        }
        catch (Exception ex)
        {
            AgentLog.Write("legacy data migration failed: " + ex.Message);
        }
    }
}

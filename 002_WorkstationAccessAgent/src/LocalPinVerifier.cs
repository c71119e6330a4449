/*
 * Keeps a salted PBKDF2-SHA256 verifier of the admin PIN in a JSON file, so a PIN can be checked
 * locally without storing it. Writes either derive a new salt and hash from a PIN or store a salt
 * and hash already derived. Both take one lock, replace the file through a temp file, and then
 * grant built-in Users read access. Matches re-derives using the salt and iteration count stored
 * in the file, so verifiers written with other counts still check correctly. Reads take no lock
 * and rely on the whole-file replacement.
 */
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace WorkstationAccessAgent;

internal static class LocalPinVerifier
{
    /// <summary>
    /// Used for new verifiers and as WriteFromHash's default. Changing it does not affect existing
    /// files, which carry their own count.
    /// </summary>
    public const int Iterations = 100000;
    private const int HashBytes = 32;
    /// <summary>
    /// Serializes both writers, which share one .tmp path.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// The on-disk JSON shape. Salt and Hash are base64 strings.
    /// </summary>
    private sealed class VerifierData
    {
        public string Salt { get; set; } = "";
        public string Hash { get; set; } = "";
        public int Iterations { get; set; } = LocalPinVerifier.Iterations;
    }

    public static void Write(string pin)
    {
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Paths.DataFolder);

                // A fresh 16-byte salt on each write, so the same PIN gives a different hash every
                // time.
                byte[] salt = RandomNumberGenerator.GetBytes(16);
                // The PIN is trimmed here and in Matches, so " 1234 " and "1234" are the same PIN.
                byte[] hash = Rfc2898DeriveBytes.Pbkdf2(pin.Trim(), salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
                var data = new VerifierData
                {
                    Salt = Convert.ToBase64String(salt),
                    Hash = Convert.ToBase64String(hash),
                    Iterations = Iterations,
                };

                string tmp = Paths.LocalPinVerifierFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json.Options));
                File.Move(tmp, Paths.LocalPinVerifierFile, overwrite: true);
                EnsureReadableByUsers(Paths.LocalPinVerifierFile);
            }
            catch (Exception ex)
            {
                AgentLog.Write("[pin] could not write local PIN verifier: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Writes a verifier from an existing PBKDF2 hash (installer seed path).
    /// Never stores plaintext — caller must only pass the derived hash+salt.
    /// </summary>
    public static void WriteFromHash(string saltBase64, string hashBase64, int iterations = Iterations)
    {
        // Blank input returns at once and leaves any existing verifier untouched.
        if (string.IsNullOrWhiteSpace(saltBase64) || string.IsNullOrWhiteSpace(hashBase64)) return;
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Paths.DataFolder);
                var data = new VerifierData
                {
                    Salt = saltBase64,
                    Hash = hashBase64,
                    Iterations = iterations,
                };

                string tmp = Paths.LocalPinVerifierFile + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json.Options));
                File.Move(tmp, Paths.LocalPinVerifierFile, overwrite: true);
                EnsureReadableByUsers(Paths.LocalPinVerifierFile);
            }
            catch (Exception ex)
            {
                AgentLog.Write("[pin] could not write local PIN verifier (from hash): " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Derives the trimmed PIN with the stored salt and iterations and compares in fixed time. No
    /// verifier, or one that cannot be read, never matches.
    /// </summary>
    public static bool Matches(string pin)
    {
        try
        {
            if (!File.Exists(Paths.LocalPinVerifierFile)) return false;
            VerifierData? data = JsonSerializer.Deserialize<VerifierData>(File.ReadAllText(Paths.LocalPinVerifierFile), Json.Options);
            if (data is null) return false;
            // Bad base64 throws FormatException, and the catch then returns false.
            byte[] expected = Convert.FromBase64String(data.Hash);
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(pin.Trim(), Convert.FromBase64String(data.Salt), data.Iterations, HashAlgorithmName.SHA256, HashBytes);
            // This also returns false when the stored hash is not 32 bytes long.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (Exception ex)
        {
            AgentLog.Write("[pin] could not read local PIN verifier: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// True when the verifier file exists. A failed check counts as absent.
    /// </summary>
    public static bool Exists
    {
        get
        {
            try { return File.Exists(Paths.LocalPinVerifierFile); }
            catch { return false; }
        }
    }

    /// <summary>
    /// Grants Users read-execute while keeping SYSTEM/Admin access from parent inheritance.
    /// </summary>
    public static void EnsureReadableByUsers(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var fileInfo = new FileInfo(path);
            FileSecurity acl = fileInfo.GetAccessControl();
            var usersRule = new FileSystemAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
                FileSystemRights.ReadAndExecute,
                AccessControlType.Allow);
            // Adds to the rules the file already has and removes none.
            acl.AddAccessRule(usersRule);
            fileInfo.SetAccessControl(acl);
        }
        catch (Exception ex)
        {
            AgentLog.Write("[acl] could not grant user read on " + Path.GetFileName(path) + ": " + ex.Message);
        }
    }
}

/*
 * Persists one session token per configured instance, encrypted with DPAPI for the current user
 * and stored as a small JSON file under local application data. Both the file name and the extra
 * entropy come from the instance environment and name, so a token saved for one instance does not
 * decrypt under another. SaveAsync writes through a temporary file. LoadAsync returns an empty
 * string, and deletes what is stored, whenever the data is missing, blank or cannot be decrypted.
 * ClearAsync removes the file and any leftover temporary file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuabeRel.Services;

public sealed class SecureSessionStore
{
    private readonly InstanceConfigService _instance;

    public SecureSessionStore(InstanceConfigService instance)
    {
        _instance = instance;
    }

    public async Task SaveAsync(string token)
    {
        // A blank token is treated as sign-out: the stored file is removed instead of an empty
        // value being saved.
        if (string.IsNullOrWhiteSpace(token))
        {
            await ClearAsync();
            return;
        }

        string path = GetPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        byte[] bytes = Encoding.UTF8.GetBytes(token);
        byte[] protectedBytes = ProtectedData.Protect(bytes, GetEntropy(), DataProtectionScope.CurrentUser);
        SessionFile payload = new()
        {
            Version = 1,
            ProtectedToken = Convert.ToBase64String(protectedBytes),
            SavedUtc = DateTimeOffset.UtcNow
        };
        // The JSON is written to a .tmp file first and then moved over the real path, so the real
        // path is replaced only after the new content is fully written.
        string tempPath = path + ".tmp";
        await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(payload));
        File.Move(tempPath, path, overwrite: true);
    }

    public async Task<string> LoadAsync()
    {
        string path = GetPath();
        try
        {
            if (!File.Exists(path))
            {
                return string.Empty;
            }

            string json = await File.ReadAllTextAsync(path);
            SessionFile? payload = JsonSerializer.Deserialize<SessionFile>(json);
            if (payload is null || string.IsNullOrWhiteSpace(payload.ProtectedToken))
            {
                await ClearAsync();
                return string.Empty;
            }

            byte[] protectedBytes = Convert.FromBase64String(payload.ProtectedToken);
            byte[] bytes = ProtectedData.Unprotect(protectedBytes, GetEntropy(), DataProtectionScope.CurrentUser);
            string value = Encoding.UTF8.GetString(bytes).Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                await ClearAsync();
                return string.Empty;
            }

            return value;
        }
        catch
        {
            // Any failure, such as bad JSON, invalid Base64 or data protected for another user or
            // other entropy, discards the stored file so the next load starts clean.
            await ClearAsync();
            return string.Empty;
        }
    }

    public Task ClearAsync()
    {
        try
        {
            string path = GetPath();
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            string temp = path + ".tmp";
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
        catch
        {
        }

        // Deletion errors are swallowed, so callers always get a completed task.
        return Task.CompletedTask;
    }

    private string GetPath()
    {
        // Example: environment "test" and name "Main" give Sessions\test_Main.json; a blank value
        // becomes "instance".
        string environment = Sanitize(_instance.Current.Instance.Environment);
        string name = Sanitize(_instance.Current.Instance.Name);
        string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "QuabeRel", "Sessions", $"{environment}_{name}.json");
    }

    private byte[] GetEntropy()
    {
        string material = $"QuabeRel|{_instance.Current.Instance.Environment}|{_instance.Current.Instance.Name}";
        // The SHA-256 digest of the instance identity is used as DPAPI entropy, which ties each
        // encrypted token to its environment and name.
        return SHA256.HashData(Encoding.UTF8.GetBytes(material));
    }

    private static string Sanitize(string value)
    {
        // Trims the value and replaces each character the file system forbids in names with '_'.
        value = string.IsNullOrWhiteSpace(value) ? "instance" : value.Trim();
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(c, '_');
        }

        return value;
    }

    /// <summary>
    /// On-disk shape. Version and SavedUtc are written, but LoadAsync reads only ProtectedToken.
    /// </summary>
    private sealed class SessionFile
    {
        public int Version { get; set; } = 1;
        public string ProtectedToken { get; set; } = string.Empty;
        public DateTimeOffset SavedUtc { get; set; }
    }
}

// Stand-in for Easy Save 3 (ES3): a small working key/value file store. The file is a JSON object
// key -> {"type", "value"}; with AES it is encrypted (PBKDF2 key from the password and a random
// 16-byte salt at the head of the file, then a random IV, CBC). Save rewrites the whole file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

public class ES3Settings
{
    public string path;
    public ES3.EncryptionType encryptionType;
    public string encryptionPassword;

    // A relative path is taken inside Application.persistentDataPath, as in Easy Save.
    public ES3Settings(string path, ES3.EncryptionType encryptionType, string encryptionPassword, ES3Settings settings = null)
    {
        this.path = path ?? (settings != null ? settings.path : "SaveFile.es3");
        this.encryptionType = encryptionType;
        this.encryptionPassword = encryptionPassword;
    }

    internal string FullPath => Path.IsPathRooted(path) ? path : Path.Combine(UnityEngine.Application.persistentDataPath, path);
}

public static class ES3
{
    public enum EncryptionType { AES = 1 }

    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

    public static bool KeyExists(string key, ES3Settings settings) => Read(settings).ContainsKey(key);

    public static T Load<T>(string key, ES3Settings settings)
    {
        JsonNode entry;
        // A missing or empty file gives KeyNotFoundException here too, since Read returns an empty
        // object for it; Easy Save throws FileNotFoundException when the file does not exist.
        if (!Read(settings).TryGetPropertyValue(key, out entry) || entry == null)
            throw new KeyNotFoundException("Key \"" + key + "\" was not found in file \"" + settings.FullPath + "\".");
        JsonNode value = entry["value"];
        return value == null ? default : value.Deserialize<T>(Options);
    }

    public static void Save<T>(string key, T value, ES3Settings settings)
    {
        JsonObject all = Read(settings);
        all[key] = new JsonObject
        {
            ["type"] = typeof(T).FullName,
            ["value"] = JsonSerializer.SerializeToNode(value, Options)
        };
        Write(all, settings);
    }

    private static JsonObject Read(ES3Settings settings)
    {
        string file = settings.FullPath;
        if (!File.Exists(file)) return new JsonObject();
        byte[] bytes = File.ReadAllBytes(file);
        if (bytes.Length == 0) return new JsonObject();
        if (settings.encryptionType == EncryptionType.AES)
        {
            byte[] salt = bytes[..16];
            using (Aes aes = Make(settings.encryptionPassword, salt))
            {
                aes.IV = bytes[16..32];
                bytes = aes.DecryptCbc(bytes[32..], aes.IV);
            }
        }
        return JsonNode.Parse(Encoding.UTF8.GetString(bytes)) as JsonObject ?? new JsonObject();
    }

    private static void Write(JsonObject all, ES3Settings settings)
    {
        string file = settings.FullPath;
        string folder = Path.GetDirectoryName(file);
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        byte[] bytes = Encoding.UTF8.GetBytes(all.ToJsonString());
        if (settings.encryptionType == EncryptionType.AES)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            using (Aes aes = Make(settings.encryptionPassword, salt))
            {
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(bytes, aes.IV);
                byte[] head = new byte[32 + cipher.Length];
                salt.CopyTo(head, 0);
                aes.IV.CopyTo(head, 16);
                cipher.CopyTo(head, 32);
                bytes = head;
            }
        }
        File.WriteAllBytes(file, bytes);
    }

    private static Aes Make(string password, byte[] salt)
    {
        Aes aes = Aes.Create();
        aes.Key = Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, 100, HashAlgorithmName.SHA256, 16);
        return aes;
    }
}

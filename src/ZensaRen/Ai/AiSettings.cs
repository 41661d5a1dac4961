/*
 * Keeps the AI panel's choices (provider, per-provider keys and model ids, custom endpoint and
 * three switches) and stores them as JSON under the user's roaming application-data folder. Load
 * starts from defaults, overlays keys from environment variables, then overlays the file,
 * decrypting each stored key. When no file exists it reads a separate credentials file instead.
 * Save writes everything back, encrypting each non-empty key through the DPAPI interop below and
 * storing it as Base64. Read and write errors are swallowed, so Load always returns an object and
 * Save fails silently.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ZensaRen.Infrastructure;

namespace ZensaRen.Ai
{
/// <summary>AI panel settings. API keys are encrypted with Windows DPAPI (current user) — never plain text.</summary>
public class AiSettings
{
    /// <summary>
    /// Holds a display name. Current resolves it through Find, so even a stale name yields a
    /// provider.
    /// </summary>
    public string Provider = AiProvider.All[0].Name;
    /// <summary>
    /// Keys are held as plain strings in memory. Encryption happens only when Save writes them out.
    /// </summary>
    public Dictionary<string, string> Keys = new Dictionary<string, string>();      // provider name -> api key
    public Dictionary<string, string> Models = new Dictionary<string, string>();    // provider name -> model id
    public string CustomUrl = "";
    /// <summary>
    /// These three switches default to true. Load overrides one only when the file actually
    /// contains it.
    /// </summary>
    public bool AllowChanges = true;
    public bool AskBeforeChanges = true;
    public bool Stream = true;

    public AiProvider Current { get { return AiProvider.Find(Provider); } }
    /// <summary>
    /// A missing provider gives "", never null.
    /// </summary>
    public string KeyFor(string provider) { string k; return Keys.TryGetValue(provider, out k) ? k : ""; }
    /// <summary>
    /// A saved, non-blank model id wins. Otherwise the catalog's first model is used, or "" when
    /// the catalog has none. Example: nothing saved for Mistral gives its first listed model.
    /// </summary>
    public string ModelFor(AiProvider p)
    {
        string m;
        return Models.TryGetValue(p.Name, out m) && !string.IsNullOrWhiteSpace(m) ? m : (p.Models.Length > 0 ? p.Models[0] : "");
    }
    public string UrlFor(AiProvider p)
    {
        // For the custom entry, returns the user's URL trimmed, with null treated as empty. Any
        // other entry returns its fixed endpoint.
        return p.CustomUrl ? (CustomUrl ?? "").Trim() : p.Url;
    }

    // ---------- DPAPI ----------
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CryptBlob { public int Size; public IntPtr Data; }

    /// <summary>
    /// In DPAPI, the output blob's buffer is allocated by the system and must be released with
    /// LocalFree, which ProtectBytes does.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref CryptBlob pDataIn, string szDescr, IntPtr pOptionalEntropy,
                                                IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref CryptBlob pDataOut);
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref CryptBlob pDataIn, IntPtr ppszDataDescr, IntPtr pOptionalEntropy,
                                                  IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, ref CryptBlob pDataOut);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// The path is recomputed on each call. Load and Save share it, so both always address the same
    /// file.
    /// </summary>
    private static string Path_()
    {
        return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                      "ZensaRen", "ai-settings.json");
    }

    public static AiSettings Load()
    {
        AiSettings s = new AiSettings();

        // ZENSAREN_<PROVIDER>_KEY env vars supply keys; keys stored in the settings file take precedence.
        foreach (var kv in new[] { new { P = "Claude (Anthropic)", V = "ZENSAREN_ANTHROPIC_KEY" },
                                   new { P = "GPT (OpenAI)",       V = "ZENSAREN_OPENAI_KEY" },
                                   new { P = "DeepSeek",           V = "ZENSAREN_DEEPSEEK_KEY" },
                                   new { P = "Groq (free tier)",   V = "ZENSAREN_GROQ_KEY" },
                                   new { P = "Gemini (Google)",    V = "ZENSAREN_GEMINI_KEY" },
                                   new { P = "Mistral",            V = "ZENSAREN_MISTRAL_KEY" },
                                   new { P = "OpenRouter",         V = "ZENSAREN_OPENROUTER_KEY" } })
        {
            // Only non-empty variables count. The entries without a key (local, free, custom) have
            // no variable.
            string ev = Environment.GetEnvironmentVariable(kv.V);
            if (!string.IsNullOrEmpty(ev)) s.Keys[kv.P] = ev;
        }

        try
        {
            // With no settings file, nothing else is read. A key found in the credentials file
            // replaces any environment key for the same provider.
            if (!File.Exists(Path_())) { ImportDevKey(s); return s; }
            var d = MiniJson.Parse(File.ReadAllText(Path_(), Encoding.UTF8)) as Dictionary<string, object>;
            // Content that does not parse to a JSON object leaves the defaults plus the
            // environment keys.
            if (d == null) return s;
            string p = MiniJson.Str(d, "Provider");
            // The saved provider is accepted only if it still names a catalog entry. Otherwise the
            // first entry stays selected.
            if (p != null && AiProvider.All.Exists(x => x.Name == p)) s.Provider = p;

            object kk;
            if (d.TryGetValue("Keys", out kk))
            {
                var kd = kk as Dictionary<string, object>;
                if (kd != null)
                    foreach (var e in kd)
                    {
                        // A value that is not Base64 or cannot be decrypted by this user gives
                        // null and is skipped. An environment key for that provider then survives.
                        string dec = Unprotect(Convert.ToString(e.Value));
                        if (!string.IsNullOrEmpty(dec)) s.Keys[e.Key] = dec;
                    }
            }
            object mm;
            if (d.TryGetValue("Models", out mm))
            {
                var md = mm as Dictionary<string, object>;
                if (md != null)
                    foreach (var e in md)
                    {
                        string model = Convert.ToString(e.Value);
                        // Saved models on the retired list are dropped, so ModelFor falls back to
                        // the catalog default.
                        if (!AiProvider.Retired.Contains(model)) s.Models[e.Key] = model;
                    }
            }
            s.CustomUrl = MiniJson.Str(d, "CustomUrl") ?? "";
            // The ContainsKey guards keep the true defaults when a switch is absent from older
            // files.
            if (d.ContainsKey("AllowChanges")) s.AllowChanges = MiniJson.Bool(d, "AllowChanges");
            if (d.ContainsKey("AskBeforeChanges")) s.AskBeforeChanges = MiniJson.Bool(d, "AskBeforeChanges");
            if (d.ContainsKey("Stream")) s.Stream = MiniJson.Bool(d, "Stream");

            // One-time import of the old single "ApiKey" field for the Claude provider.
            string oldKey = MiniJson.Str(d, "ApiKey");
            // Applies only when neither the environment nor the Keys section supplied a key for
            // this provider.
            if (!string.IsNullOrEmpty(oldKey) && !s.Keys.ContainsKey("Claude (Anthropic)"))
            {
                string dec = Unprotect(oldKey);
                if (!string.IsNullOrEmpty(dec)) s.Keys["Claude (Anthropic)"] = dec;
            }
        }
        catch { }
        // If an exception occurs partway, the fields already set are kept and the rest stay at
        // their defaults.
        return s;
    }

    // When no settings file exists yet, seed the Claude key, model and change permission from a
    // local credentials file — the key is DPAPI-encrypted once the settings are saved.
    private static void ImportDevKey(AiSettings s)
    {
        try
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "ZensaRen-dev", "credentials.json");
            if (!File.Exists(d)) return;
            var cred = MiniJson.Parse(File.ReadAllText(d, Encoding.UTF8)) as Dictionary<string, object>;
            string key = MiniJson.Str(cred, "AnthropicApiKey");
            if (!string.IsNullOrEmpty(key)) s.Keys["Claude (Anthropic)"] = key;
            string model = MiniJson.Str(cred, "AnthropicModel");
            if (!string.IsNullOrEmpty(model)) s.Models["Claude (Anthropic)"] = model;
            // The null check keeps a credentials file that is not a JSON object from throwing
            // here.
            if (cred != null && cred.ContainsKey("AllowRevitChanges"))
                s.AllowChanges = MiniJson.Bool(cred, "AllowRevitChanges");
        }
        catch { }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path_()));
            var keys = new Dictionary<string, object>();
            // Empty keys are left out of the file. A key whose encryption fails is written as "".
            foreach (var kv in Keys)
                if (!string.IsNullOrEmpty(kv.Value)) keys[kv.Key] = Protect(kv.Value);
            var models = new Dictionary<string, object>();
            // Model ids are stored as plain text.
            foreach (var kv in Models) models[kv.Key] = kv.Value;
            var d = new Dictionary<string, object>
            {
                ["Provider"] = Provider,
                ["Keys"] = keys,
                ["Models"] = models,
                ["CustomUrl"] = CustomUrl ?? "",
                ["AllowChanges"] = AllowChanges,
                ["AskBeforeChanges"] = AskBeforeChanges,
                ["Stream"] = Stream,
            };
            // The whole file is rewritten on every save.
            File.WriteAllText(Path_(), MiniJson.Write(d), Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Turns the text into UTF-8 bytes, encrypts them and returns Base64. It returns "" when
    /// encryption fails.
    /// </summary>
    private static string Protect(string v)
    {
        byte[] enc = ProtectBytes(Encoding.UTF8.GetBytes(v), true);
        return enc == null ? "" : Convert.ToBase64String(enc);
    }
    private static string Unprotect(string v)
    {
        // Any exception, such as malformed Base64, becomes null, so Load simply skips that entry.
        try { byte[] dec = ProtectBytes(Convert.FromBase64String(v), false); return dec == null ? null : Encoding.UTF8.GetString(dec); }
        catch { return null; }
    }

    private static byte[] ProtectBytes(byte[] bytes, bool protect)
    {
        // DPAPI reads its input through a pointer, so the bytes are copied into unmanaged memory
        // first.
        CryptBlob inB = new CryptBlob { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        CryptBlob outB = new CryptBlob();
        try
        {
            Marshal.Copy(bytes, 0, inB.Data, bytes.Length);
            // Encryption stores a fixed description with the data. Decryption passes no pointer
            // for it, so the description is not read back.
            bool ok = protect
                ? CryptProtectData(ref inB, "ZensaRen-AI", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x01, ref outB)
                : CryptUnprotectData(ref inB, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x01, ref outB);
            // Callers receive null on failure and turn it into "" or a skipped entry.
            if (!ok) return null;
            byte[] o = new byte[outB.Size];
            Marshal.Copy(outB.Data, o, 0, outB.Size);
            return o;
        }
        finally
        {
            // The input buffer came from AllocHGlobal and is freed to match. The output is
            // released only if the API filled it.
            Marshal.FreeHGlobal(inB.Data);
            if (outB.Data != IntPtr.Zero) LocalFree(outB.Data);
        }
    }
}
}

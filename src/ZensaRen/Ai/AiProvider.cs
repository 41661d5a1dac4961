/*
 * Holds a fixed catalog of chat services, each with a display name, request format, chat endpoint,
 * suggested model ids and a key page, and offers lookups over it. Find turns a saved name back
 * into a catalog entry and falls back to the first entry, so callers always get a provider.
 * ModelsUrl derives a model-listing endpoint from a chat endpoint. Retired lists model ids that
 * settings loading discards, so a stale saved choice reverts to the provider's first listed model.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZensaRen.Ai
{
/// <summary>The request format a provider speaks: OpenAI-style chat completions, or the messages format with tool-use blocks.</summary>
public enum AiFormat { Anthropic, OpenAiCompatible }

/// <summary>
/// One catalog entry. Entries are built only in the static list below and are treated as fixed
/// descriptions.
/// </summary>
public class AiProvider
{
    /// <summary>
    /// Name is the identity key. Find and the settings' per-provider Keys and Models dictionaries
    /// match on it exactly and case-sensitively, so renaming an entry orphans saved keys and model
    /// choices.
    /// </summary>
    public string Name;
    public AiFormat Format;
    public string Url;
    /// <summary>
    /// Order matters: the settings use index 0 as the default model. The custom entry has an empty
    /// array, so its default model is the empty string.
    /// </summary>
    public string[] Models;
    public string KeyUrl;
    /// <summary>
    /// When true, the settings take the endpoint from the user-entered URL instead of Url. Only the
    /// last entry sets it.
    /// </summary>
    public bool CustomUrl;
    /// <summary>
    /// Defaults to true. Entries that need no key set it false explicitly.
    /// </summary>
    public bool NeedsKey = true;

    /// <summary>
    /// The first entry is the default twice over: Find falls back to it, and a new settings object
    /// starts with its name.
    /// </summary>
    public static readonly List<AiProvider> All = new List<AiProvider>
    {
        new AiProvider { Name="Claude (Anthropic)",        Format=AiFormat.Anthropic,
            Url="https://api.anthropic.com/v1/messages",
            Models=new[]{ "claude-opus-4-8", "claude-sonnet-4-7", "claude-haiku-4-5-20251001", "claude-opus-4-7" },
            KeyUrl="https://console.anthropic.com/settings/keys" },
        new AiProvider { Name="GPT (OpenAI)",              Format=AiFormat.OpenAiCompatible,
            Url="https://api.openai.com/v1/chat/completions",
            Models=new[]{ "gpt-4o", "gpt-4o-mini", "o3-mini", "o1" },
            KeyUrl="https://platform.openai.com/api-keys" },
        new AiProvider { Name="DeepSeek",                  Format=AiFormat.OpenAiCompatible,
            Url="https://api.deepseek.com/chat/completions",
            Models=new[]{ "deepseek-v4-flash", "deepseek-v4-pro", "deepseek-chat" },
            KeyUrl="https://platform.deepseek.com/api_keys" },
        new AiProvider { Name="Groq (free tier)",          Format=AiFormat.OpenAiCompatible,
            Url="https://api.groq.com/openai/v1/chat/completions",
            Models=new[]{ "llama-3.3-70b-versatile", "deepseek-r1-distill-llama-70b" },
            KeyUrl="https://console.groq.com/keys" },
        new AiProvider { Name="Gemini (Google)",           Format=AiFormat.OpenAiCompatible,
            Url="https://generativelanguage.googleapis.com/v1beta/openai/chat/completions",
            Models=new[]{ "gemini-2.5-flash", "gemini-2.5-pro" },
            KeyUrl="https://aistudio.google.com/apikey" },
        new AiProvider { Name="Mistral",                   Format=AiFormat.OpenAiCompatible,
            Url="https://api.mistral.ai/v1/chat/completions",
            Models=new[]{ "mistral-large-latest", "ministral-3b-latest", "ministral-8b-latest" },
            KeyUrl="https://console.mistral.ai/api-keys" },
        new AiProvider { Name="OpenRouter",                Format=AiFormat.OpenAiCompatible,
            Url="https://openrouter.ai/api/v1/chat/completions",
            Models=new[]{ "anthropic/claude-sonnet-4-7", "openai/gpt-4o", "google/gemini-2.5-pro", "deepseek/deepseek-chat" },
            KeyUrl="https://openrouter.ai/keys" },
        new AiProvider { Name="Local (Ollama / OpenAI-compatible)", Format=AiFormat.OpenAiCompatible,
            Url="http://localhost:11434/v1/chat/completions",
            Models=new[]{ "llama3.1:8b", "qwen3:14b", "deepseek-r1:14b" },
            KeyUrl=null, NeedsKey=false },
        new AiProvider { Name="Free AI (no key needed)",   Format=AiFormat.OpenAiCompatible,
            Url="https://text.pollinations.ai/openai",
            Models=new[]{ "openai" }, KeyUrl=null, NeedsKey=false },
        new AiProvider { Name="Custom (OpenAI-compatible)", Format=AiFormat.OpenAiCompatible,
            Url="", Models=new string[0], KeyUrl=null, CustomUrl=true, NeedsKey=false },
    };
    /// <summary>
    /// Formatting a provider as text yields its display name.
    /// </summary>
    public override string ToString() { return Name; }

    /// <summary>
    /// Matches the name exactly. A null or unknown name returns the first entry rather than null,
    /// e.g. Find("Foo") gives the first provider.
    /// </summary>
    public static AiProvider Find(string name)
    {
        return All.FirstOrDefault(p => p.Name == name) ?? All[0];
    }

    // Chat endpoints end in /chat/completions; model ids all live under /models.
    public static string ModelsUrl(string chatUrl)
    {
        // Null becomes empty, and surrounding spaces and trailing slashes are removed, so
        // ".../chat/completions/" still matches the suffix test.
        string u = (chatUrl ?? "").Trim().TrimEnd('/');
        // Suffixes are tried in order and only the first match is replaced. The test ignores case.
        foreach (string suffix in new[] { "/chat/completions", "/messages" })
        {
            // Example: "host/v1/chat/completions" becomes "host/v1/models", and "host/v1/messages"
            // also becomes "host/v1/models".
            if (u.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                return u.Substring(0, u.Length - suffix.Length) + "/models";
        }
        // With no known suffix, "/models" is appended. Empty input stays empty, so a blank custom
        // URL yields "" rather than "/models".
        return u.Length > 0 ? u + "/models" : u;
    }

    // Model ids no longer offered — a saved choice of one of these is dropped on load,
    // so the provider falls back to its default model.
    public static readonly HashSet<string> Retired = new HashSet<string>
    {
        "claude-3-5-sonnet-20241022", "claude-3-5-haiku-20241022", "claude-3-opus-20240229",
        "gpt-4.1", "gpt-4.1-mini", "gpt-4o-mini-2024-07-18",
        "deepseek-coder",
        "llama-3.1-70b-versatile", "mixtral-8x7b-32768",
        "gemini-2.0-flash", "gemini-1.5-pro", "gemini-1.5-flash",
        "mistral-large-2411",
    };
}
}

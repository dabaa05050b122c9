// Stand-in for the game's API (Vintagestory.API.Config): translations and global constants.
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace Vintagestory.API.Config
{
    /// <summary>Translations read from each domain's lang/en.json, keyed "domain:key".</summary>
    public static class Lang
    {
        static readonly Dictionary<string, string> entries = new();

        public static void Load(string domain, IDictionary<string, string> values)
        {
            foreach (var (key, value) in values) entries[key.Contains(':') ? key : domain + ":" + key] = value;
        }

        static string Full(string key) => key.Contains(':') ? key : "game:" + key;

        public static bool HasTranslation(string key, bool findWildcarded = true, bool logErrors = true) => entries.ContainsKey(Full(key));

        /// <summary>The translation with its arguments filled in; the key itself when there is none.</summary>
        public static string Get(string key, params object[] args)
            => entries.TryGetValue(Full(key), out var value) ? Format(value, args) : key;

        /// <summary>As Get, also matching keys whose translation key holds wildcards (*).</summary>
        public static string GetMatching(string key, params object[] args)
        {
            if (entries.ContainsKey(Full(key))) return Get(key, args);
            var found = entries.FirstOrDefault(e => e.Key.Contains('*') && WildcardUtil.Match(new AssetLocation(e.Key), new AssetLocation(Full(key))));
            return found.Key != null ? Format(found.Value, args) : key;
        }

        static string Format(string value, object[] args)
        {
            try { return args.Length == 0 ? value : string.Format(value, args); }
            catch (FormatException) { return value; }
        }
    }

    public static class GlobalConstants
    {
        /// <summary>Stack attributes left out when two stacks are compared.</summary>
        public static readonly string[] IgnoredStackAttributes = { "temperature" };
    }

    public static class RuntimeEnv
    {
        /// <summary>The game's main thread, set by the boot.</summary>
        public static int MainThreadId;
    }
}

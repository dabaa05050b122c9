// Stand-in for the game's API (Vintagestory.API.Util): the per-API object cache and code wildcards.
using System;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;

namespace Vintagestory.API.Util
{
    public static class ObjectCacheUtil
    {
        public static T GetOrCreate<T>(ICoreAPI api, string key, Func<T> create)
        {
            if (api.ObjectCache.TryGetValue(key, out var value) && value is T found) return found;
            T made = create();
            api.ObjectCache[key] = made;
            return made;
        }

        public static T TryGet<T>(ICoreAPI api, string key) => api.ObjectCache.TryGetValue(key, out var value) && value is T found ? found : default;
    }

    public static class WildcardUtil
    {
        /// <summary>Whether the code fits the wildcard: same domain, and each * stands for any run of characters.</summary>
        public static bool Match(AssetLocation wildCard, AssetLocation code)
            => wildCard.Domain == code.Domain && Regex.IsMatch(code.Path, "^" + Regex.Escape(wildCard.Path).Replace("\\*", ".*") + "$");
    }
}

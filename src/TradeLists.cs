/*
 * Extends the traders' buy and sell lists by rewriting trade list assets in memory. Each asset
 * under config/figurines/trading is a JSON array. Each object in it names a trade list file and
 * optional selling and buying arrays to append. The new entries go into that file's selling.list
 * and buying.list, and the asset's data is replaced with the extended JSON. Because the data is
 * rewritten in place, several patch lines naming the same file all build on one another. Anything
 * reading these assets sees the figurines only if this runs first.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace Figurines
{
    /// <summary>
    /// Adds the figurines to the traders' lists.
    ///
    /// <para>Patch files under <c>config/figurines/trading</c> name the trade list files
    /// and the <c>selling</c> / <c>buying</c> entries to append to them.</para>
    /// </summary>
    public static class TradeLists
    {
        public static void AddEntries(ICoreAPI api)
        {
            int added = 0, lists = 0;
            foreach (IAsset file in api.Assets.GetMany("config/figurines/trading"))
            {
                JArray lines;
                // A leading byte-order mark left by the UTF-8 decoding is trimmed before parsing;
                // a file that still cannot be parsed is logged and skipped as a whole.
                try { lines = JArray.Parse(Encoding.UTF8.GetString(file.Data).TrimStart('\uFEFF')); }
                catch (Exception e) { api.Logger.Error("[Figurines] Cannot read {0}: {1}", file.Location, e.Message); continue; }

                foreach (JObject line in lines.OfType<JObject>())
                {
                    string path = (string)line["file"];
                    if (path == null) continue;
                    // The trade list is loaded if it has not been yet; a missing one only skips
                    // this patch line.
                    IAsset listAsset = api.Assets.TryGet(new AssetLocation(path), true);
                    if (listAsset == null) { api.Logger.Warning("[Figurines] Trade list {0} not found - skipped", path); continue; }
                    JObject listJson;
                    try { listJson = JObject.Parse(Encoding.UTF8.GetString(listAsset.Data).TrimStart('\uFEFF')); }
                    catch (Exception e) { api.Logger.Error("[Figurines] Cannot read trade list {0}: {1}", path, e.Message); continue; }

                    // The count before this line shows whether anything was appended, so an
                    // untouched list is not rewritten.
                    int before = added;
                    foreach (string key in new[] { "selling", "buying" })
                    {
                        JArray entries = line[key] as JArray;
                        if (entries == null || entries.Count == 0) continue;
                        // Entries go into the list array under the selling or buying section; a
                        // list without that section skips only that side.
                        JArray target = listJson[key]?["list"] as JArray;
                        if (target == null)
                        {
                            api.Logger.Warning("[Figurines] Trade list {0} has no {1} list - our {1} entries skipped", path, key);
                            continue;
                        }
                        foreach (JToken entry in entries)
                        {
                            // A copy is appended, leaving the patch file's own array unchanged.
                            target.Add(entry.DeepClone());
                            added++;
                        }
                    }
                    if (added == before) continue;

                    // The extended list is written back as compact JSON, replacing the asset's
                    // bytes for every later reader.
                    listAsset.Data = Encoding.UTF8.GetBytes(listJson.ToString(Newtonsoft.Json.Formatting.None));
                    lists++;
                }
            }
            if (added > 0) api.Logger.Event("[Figurines] {0} trade entries added to {1} trader list(s)", added, lists);
        }
    }
}

// Stand-in for the game's API (Vintagestory.API.Datastructures): tree attributes and JSON wrappers.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.API.Datastructures
{
    public interface ITreeAttribute
    {
        void SetString(string key, string value);
        string GetString(string key, string defaultValue = null);
        void SetFloat(string key, float value);
        float GetFloat(string key, float defaultValue = 0);
        void SetInt(string key, int value);
        int GetInt(string key, int defaultValue = 0);
        void SetBool(string key, bool value);
        bool GetBool(string key, bool defaultValue = false);
        void SetItemstack(string key, ItemStack stack);
        ItemStack GetItemstack(string key);
        ITreeAttribute GetTreeAttribute(string key);
        ITreeAttribute GetOrAddTreeAttribute(string key);
        bool HasAttribute(string key);
        void RemoveAttribute(string key);
        string ToJsonToken();
        ITreeAttribute Clone();
    }

    /// <summary>Named values, nested trees and item stacks, as the game keeps them on stacks, entities and block entities.</summary>
    public class TreeAttribute : ITreeAttribute
    {
        protected readonly Dictionary<string, object> values = new();

        public void SetString(string key, string value) => Set(key, value);
        public string GetString(string key, string defaultValue = null) => values.GetValueOrDefault(key) as string ?? defaultValue;
        public void SetFloat(string key, float value) => Set(key, value);
        public float GetFloat(string key, float defaultValue = 0) => values.GetValueOrDefault(key) is float f ? f : defaultValue;
        public void SetInt(string key, int value) => Set(key, value);
        public int GetInt(string key, int defaultValue = 0) => values.GetValueOrDefault(key) is int i ? i : defaultValue;
        public void SetBool(string key, bool value) => Set(key, value);
        public bool GetBool(string key, bool defaultValue = false) => values.GetValueOrDefault(key) is bool b ? b : defaultValue;
        public void SetItemstack(string key, ItemStack stack) => Set(key, stack?.Clone());
        public ItemStack GetItemstack(string key) => values.GetValueOrDefault(key) as ItemStack;
        public ITreeAttribute GetTreeAttribute(string key) => values.GetValueOrDefault(key) as ITreeAttribute;
        public ITreeAttribute GetOrAddTreeAttribute(string key)
        {
            if (GetTreeAttribute(key) is { } tree) return tree;
            var added = new TreeAttribute();
            Set(key, added);
            return added;
        }
        public bool HasAttribute(string key) => values.ContainsKey(key);
        public void RemoveAttribute(string key) => values.Remove(key);
        protected virtual void Set(string key, object value) => values[key] = value;

        public ITreeAttribute Clone()
        {
            var copy = new TreeAttribute();
            foreach (var (key, value) in values)
                copy.values[key] = value is ITreeAttribute t ? t.Clone() : value is ItemStack s ? s.Clone() : value;
            return copy;
        }

        public string ToJsonToken() => ToJson().ToString(Formatting.None);

        JObject ToJson() => new(values.Select(kv => new JProperty(kv.Key, kv.Value switch
        {
            TreeAttribute t => t.ToJson(),
            ItemStack s => new JObject { ["code"] = s.Collectible?.Code?.ToString(), ["attributes"] = ((TreeAttribute)s.Attributes).ToJson() },
            _ => JToken.FromObject(kv.Value),
        })));

        /// <summary>The tree a JSON object describes: objects become subtrees, numbers floats or ints.</summary>
        public static TreeAttribute FromJson(JObject json)
        {
            var tree = new TreeAttribute();
            foreach (var p in json?.Properties() ?? Enumerable.Empty<JProperty>())
                tree.values[p.Name] = p.Value switch
                {
                    JObject o => FromJson(o),
                    { Type: JTokenType.Integer } v => (int)v,
                    { Type: JTokenType.Float } v => (float)v,
                    { Type: JTokenType.Boolean } v => (bool)v,
                    var v => (object)(string)v,
                };
            return tree;
        }

        /// <summary>Same keys and values, leaving out the named subtrees.</summary>
        public bool Equals(ITreeAttribute other, params string[] ignore)
        {
            var a = JObject.Parse(ToJsonToken());
            var b = JObject.Parse(other?.ToJsonToken() ?? "{}");
            foreach (var key in ignore ?? Array.Empty<string>()) { a.Remove(key); b.Remove(key); }
            return JToken.DeepEquals(a, b);
        }
    }

    /// <summary>A tree whose changes the server sends to the client once a path is marked dirty.</summary>
    public class SyncedTreeAttribute : TreeAttribute
    {
        /// <summary>Where the marked values go: the same entity's tree on the client.</summary>
        public SyncedTreeAttribute Partner { get; set; }

        /// <summary>
        /// Copies the value at once into Partner under its top-level key, or removes it there, and
        /// does nothing when Partner is null; the game instead records the dirty path and sends it
        /// to clients in a later sync.
        /// </summary>
        public void MarkPathDirty(string path)
        {
            if (Partner == null) return;
            if (values.TryGetValue(path, out var value)) Partner.values[path] = value is ITreeAttribute t ? t.Clone() : value;
            else Partner.values.Remove(path);
        }
    }

    /// <summary>Read-only access to a piece of JSON, missing parts reading as not existing.</summary>
    [JsonConverter(typeof(JsonObjectConverter))]
    public class JsonObject
    {
        public JsonObject(JToken token) { Token = token; }

        public JToken Token { get; }
        public bool Exists => Token != null && Token.Type != JTokenType.Null;

        public JsonObject this[string key] => new(Token is JObject o ? o.GetValue(key, StringComparison.OrdinalIgnoreCase) : null);

        public float AsFloat(float defaultValue = 0) => Exists && Token.Type is JTokenType.Float or JTokenType.Integer ? (float)Token : defaultValue;
        public int AsInt(int defaultValue = 0) => Exists && Token.Type is JTokenType.Float or JTokenType.Integer ? (int)Token : defaultValue;
        public string AsString(string defaultValue = null) => Exists ? (string)Token : defaultValue;
        public T AsObject<T>(T defaultValue = default) => Exists ? Token.ToObject<T>() : defaultValue;
        public override string ToString() => Token?.ToString();
    }

    class JsonObjectConverter : JsonConverter<JsonObject>
    {
        public override JsonObject ReadJson(JsonReader reader, Type objectType, JsonObject existingValue, bool hasExistingValue, JsonSerializer serializer)
            => new(JToken.Load(reader));
        public override void WriteJson(JsonWriter writer, JsonObject value, JsonSerializer serializer) => (value?.Token ?? JValue.CreateNull()).WriteTo(writer);
    }
}

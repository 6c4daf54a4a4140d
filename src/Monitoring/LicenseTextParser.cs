/*
 * Reads single members from licence JSON and rebuilds the text that gets signed. Every reader
 * parses the whole text again through Member, and a JsonException at any point becomes null.
 * A(string) rewrites the object compactly without one member, and A(Dictionary) serialises a flat
 * payload that the same readers can parse back.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Monitoring
{
    /// <summary>
    /// Reads and writes the licence messages, which are JSON objects. Readers return null (or
    /// false) for a member that is absent or of another kind, and for text that is not an object.
    /// </summary>
    internal static class LicenseTextParser
    {
        private static JsonElement? Member(string json, string key)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty(key, out JsonElement value))
                {
                    // Clone is needed because the JsonDocument is disposed on return, and an
                    // uncloned element would refer to its released memory.
                    return value.Clone();
                }
            }
            catch (JsonException)
            {
            }
            return null;
        }

        public static string A(string json, string key)
        {
            JsonElement? value = Member(json, key);
            // A value of any other kind gives null rather than its text; for example, "max":12
            // read as a string is null.
            return value?.ValueKind == JsonValueKind.String ? value.Value.GetString() : null;
        }

        /// <summary>
        /// The signed body: the message without its signature member, written compactly.
        /// </summary>
        public static string A(string json)
        {
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }
                using MemoryStream stream = new MemoryStream();
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    writer.WriteStartObject();
                    // Members keep their original order and their values are written as parsed;
                    // only the member named Labels.fH() is dropped, wherever it appears.
                    foreach (JsonProperty property in doc.RootElement.EnumerateObject())
                    {
                        if (property.Name != Labels.fH())
                        {
                            property.WriteTo(writer);
                        }
                    }
                    writer.WriteEndObject();
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
            catch (JsonException)
            {
                return null;
            }
        }

        public static bool a(string json, string key)
        {
            // True only for a literal JSON true; false, an absent member and the string "true" all
            // give false.
            return Member(json, key)?.ValueKind == JsonValueKind.True;
        }

        public static int? B(string json, string key)
        {
            JsonElement? value = Member(json, key);
            // A number with a fraction or outside the Int32 range fails TryGetInt32 and gives
            // null, as does a number sent as a string such as "7".
            return value?.ValueKind == JsonValueKind.Number && value.Value.TryGetInt32(out int number) ? number : null;
        }

        public static string A(Dictionary<string, string> payload)
        {
            // Every value is a string; the serializer escapes characters such as quotes, so the
            // test's x"y reads back unchanged.
            return JsonSerializer.Serialize(payload);
        }
    }
}

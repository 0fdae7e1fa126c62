// Stand-in for the game's engine: content loading. Parameter files are plain JSON in the
// Content folder beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Engine.Asset
{
    internal static class CContent
    {
        public static JsonElement Load(string name)
        {
            string folder = Engine.Device.CConsole.Current.ContentFolder ?? Path.Combine(AppContext.BaseDirectory, "Content");
            string path = Path.Combine(folder, name + ".json");
            JsonDocumentOptions options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(path), options))
            {
                return document.RootElement.Clone();
            }
        }

        //---- Reading helpers ---

        public static string Str(this JsonElement element, string name, string fallback = null)
        {
            JsonElement value;
            return Find(element, name, out value) && value.ValueKind == JsonValueKind.String ? value.GetString() : fallback;
        }

        public static float Num(this JsonElement element, string name, float fallback = 0f)
        {
            JsonElement value;
            return Find(element, name, out value) && value.ValueKind == JsonValueKind.Number ? (float)value.GetDouble() : fallback;
        }

        public static bool Flag(this JsonElement element, string name, bool fallback = false)
        {
            JsonElement value;
            return Find(element, name, out value) && value.ValueKind != JsonValueKind.Undefined ? value.ValueKind == JsonValueKind.True : fallback;
        }

        public static IEnumerable<JsonElement> List(this JsonElement element, string name)
        {
            JsonElement value;
            if (Find(element, name, out value) && value.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in value.EnumerateArray())
                {
                    yield return item;
                }
            }
        }

        public static JsonElement Get(this JsonElement element, string name)
        {
            JsonElement value;
            return Find(element, name, out value) ? value : default(JsonElement);
        }

        private static bool Find(JsonElement element, string name, out JsonElement value)
        {
            value = default(JsonElement);
            return element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value);
        }

        public static TVector3 Vec(this JsonElement element, string name)
        {
            return element.Get(name).Vec();
        }

        /// <summary>
        /// A vector written as [x, y, z]; a missing one is zero.
        /// </summary>
        public static TVector3 Vec(this JsonElement vector)
        {
            float[] v = new float[3];
            for (int i = 0; vector.ValueKind == JsonValueKind.Array && i < vector.GetArrayLength(); i++)
            {
                v[i] = (float)vector[i].GetDouble();
            }
            return new TVector3(v[0], v[1], v[2]);
        }
    }
}

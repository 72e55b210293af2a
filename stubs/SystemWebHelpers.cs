// Stand-in for System.Web.Helpers (Microsoft.AspNet.WebPages does not restore here): Json handed on to
// System.Text.Json, with public fields included.
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Text.Json;

namespace System.Web.Helpers
{
    public static class Json
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        public static string Encode(object value)
        {
            return JsonSerializer.Serialize(value, value == null ? typeof(object) : value.GetType(), Options);
        }

        /// <summary>
        /// Objects read as DynamicJsonObject, arrays as DynamicJsonArray, whole numbers as int.
        /// </summary>
        public static dynamic Decode(string json)
        {
            return Wrap(JsonDocument.Parse(json).RootElement);
        }

        internal static object Wrap(JsonElement e)
        {
            int i;
            switch (e.ValueKind)
            {
                case JsonValueKind.Object: return new DynamicJsonObject(e);
                case JsonValueKind.Array: return new DynamicJsonArray(e);
                case JsonValueKind.String: return e.GetString();
                // A number that is not an int comes back as a double here, whereas
                // System.Web.Helpers (through JavaScriptSerializer) gives long for larger whole
                // numbers and decimal for the rest.
                case JsonValueKind.Number: return e.TryGetInt32(out i) ? i : (object)e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }
    }

    /// <summary>
    /// A JSON object whose members read as properties; a missing member reads null.
    /// </summary>
    public class DynamicJsonObject : DynamicObject
    {
        private readonly JsonElement mElement;
        public DynamicJsonObject(JsonElement element) { mElement = element; }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            JsonElement value;
            result = mElement.TryGetProperty(binder.Name, out value) ? Json.Wrap(value) : null;
            return true;
        }
    }

    /// <summary>
    /// Only Length and enumeration work in this stub; the library's DynamicJsonArray can also be
    /// indexed.
    /// </summary>
    public class DynamicJsonArray : DynamicObject, IEnumerable<object>
    {
        private readonly JsonElement mElement;
        public DynamicJsonArray(JsonElement element) { mElement = element; }

        public int Length { get { return mElement.GetArrayLength(); } }

        public IEnumerator<object> GetEnumerator() { return mElement.EnumerateArray().Select(Json.Wrap).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}

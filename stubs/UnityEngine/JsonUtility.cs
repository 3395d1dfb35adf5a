// Stand-in for Unity: JsonUtility, JSON with Unity's serializer rules (public and [SerializeField]
// fields of [Serializable] types, arrays and List<T>, no properties, no dictionaries), written and
// read with System.Text.Json.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>Turns objects into JSON and back, field by field as Unity's serializer sees them.</summary>
    public static class JsonUtility
    {
        /// <summary>The object's serialized fields as compact JSON; "" for null.</summary>
        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        /// <summary>
        /// The object's serialized fields as JSON, indented by four spaces when prettyPrint is set.
        /// Enums are written as numbers, a null string as "", a null array or list as [], a null
        /// object as one with default fields; references to engine objects are left out.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            JsonWriterOptions options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                SkipValidation = true,
            };
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, options))
                {
                    WriteObject(writer, obj, obj.GetType(), 0);
                }
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>
        /// A new T filled from JSON: fields named in the JSON are set, others keep their initial
        /// values. The JSON must be an object; a null or empty text gives default(T).
        /// </summary>
        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return default(T);
            }
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new ArgumentException("JSON must represent an object type.");
                }
                object result = Serialization.Create(typeof(T));
                ReadFields(doc.RootElement, result, typeof(T), 0);
                return (T)result;
            }
        }

        private static void WriteObject(Utf8JsonWriter writer, object obj, Type type, int depth)
        {
            writer.WriteStartObject();
            if (obj == null && depth < Serialization.MaxDepth)
            {
                obj = Serialization.Create(type);
            }
            if (obj != null && depth < Serialization.MaxDepth)
            {
                foreach (FieldInfo f in Serialization.FieldsOf(type))
                {
                    // Fields holding engine objects, or arrays and lists of them, are left out of
                    // the JSON here, unlike Unity, which writes each such reference as an object
                    // holding its instance ID.
                    if (IsEngineReference(f.FieldType))
                    {
                        continue;
                    }
                    writer.WritePropertyName(f.Name);
                    WriteValue(writer, f.GetValue(obj), f.FieldType, depth + 1);
                }
            }
            writer.WriteEndObject();
        }

        private static bool IsEngineReference(Type t)
        {
            Type element = Serialization.ElementType(t);
            return typeof(Object).IsAssignableFrom(element ?? t);
        }

        private static void WriteValue(Utf8JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string))
            {
                writer.WriteStringValue((string)value ?? "");
                return;
            }
            if (type == typeof(bool))
            {
                writer.WriteBooleanValue((bool)value);
                return;
            }
            if (type.IsEnum)
            {
                writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return;
            }
            if (type == typeof(float))
            {
                WriteFloat(writer, (float)value);
                return;
            }
            if (type == typeof(double))
            {
                double d = (double)value;
                if (double.IsFinite(d))
                {
                    writer.WriteNumberValue(d);
                }
                else
                {
                    writer.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
                }
                return;
            }
            if (type == typeof(ulong))
            {
                writer.WriteNumberValue((ulong)value);
                return;
            }
            if (type == typeof(char))
            {
                writer.WriteNumberValue((int)(char)value);
                return;
            }
            if (type.IsPrimitive)
            {
                writer.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                return;
            }
            Type element = Serialization.ElementType(type);
            if (element != null)
            {
                writer.WriteStartArray();
                IList list = value as IList;
                if (list != null)
                {
                    foreach (object item in list)
                    {
                        WriteValue(writer, item, element, depth + 1);
                    }
                }
                writer.WriteEndArray();
                return;
            }
            WriteObject(writer, value, type, depth);
        }

        private static void WriteFloat(Utf8JsonWriter writer, float f)
        {
            if (float.IsFinite(f))
            {
                writer.WriteNumberValue(f);
            }
            else
            {
                writer.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>Sets the fields of target that the JSON object names; unknown names and mismatched values are skipped.</summary>
        private static void ReadFields(JsonElement json, object target, Type type, int depth)
        {
            if (depth >= Serialization.MaxDepth)
            {
                return;
            }
            foreach (FieldInfo f in Serialization.FieldsOf(type))
            {
                if (IsEngineReference(f.FieldType))
                {
                    continue;
                }
                JsonElement value;
                if (!json.TryGetProperty(f.Name, out value))
                {
                    continue;
                }
                object current = f.GetValue(target);
                object read;
                if (TryRead(value, f.FieldType, current, depth + 1, out read))
                {
                    f.SetValue(target, read);
                }
            }
        }

        private static bool TryRead(JsonElement json, Type type, object current, int depth, out object result)
        {
            result = null;
            switch (json.ValueKind)
            {
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return false;
            }
            if (type == typeof(string))
            {
                if (json.ValueKind != JsonValueKind.String)
                {
                    return false;
                }
                result = json.GetString();
                return true;
            }
            if (type == typeof(bool))
            {
                if (json.ValueKind == JsonValueKind.True || json.ValueKind == JsonValueKind.False)
                {
                    result = json.GetBoolean();
                    return true;
                }
                return false;
            }
            if (type.IsEnum)
            {
                if (json.ValueKind == JsonValueKind.Number)
                {
                    result = Enum.ToObject(type, json.GetInt64());
                    return true;
                }
                return false;
            }
            if (type.IsPrimitive)
            {
                return TryReadNumber(json, type, out result);
            }
            Type element = Serialization.ElementType(type);
            if (element != null)
            {
                if (json.ValueKind != JsonValueKind.Array)
                {
                    return false;
                }
                int count = json.GetArrayLength();
                IList list = type.IsArray ? (IList)Array.CreateInstance(element, count) : (IList)Activator.CreateInstance(type);
                int i = 0;
                foreach (JsonElement item in json.EnumerateArray())
                {
                    object value;
                    if (!TryRead(item, element, null, depth + 1, out value))
                    {
                        value = element.IsValueType ? Activator.CreateInstance(element) : (element == typeof(string) ? "" : null);
                    }
                    if (type.IsArray)
                    {
                        list[i] = value;
                    }
                    else
                    {
                        list.Add(value);
                    }
                    i++;
                }
                result = list;
                return true;
            }
            if (json.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            object target = Serialization.Create(type);
            ReadFields(json, target, type, depth);
            result = target;
            return true;
        }

        private static bool TryReadNumber(JsonElement json, Type type, out object result)
        {
            result = null;
            double d;
            if (json.ValueKind == JsonValueKind.Number)
            {
                if (type == typeof(ulong) && json.TryGetUInt64(out ulong u))
                {
                    result = u;
                    return true;
                }
                if (type == typeof(long) && json.TryGetInt64(out long l))
                {
                    result = l;
                    return true;
                }
                d = json.GetDouble();
            }
            else if (json.ValueKind == JsonValueKind.String
                && double.TryParse(json.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                // NaN and infinities are written as text.
            }
            else
            {
                return false;
            }
            if (type == typeof(float))
            {
                result = (float)d;
            }
            else if (type == typeof(double))
            {
                result = d;
            }
            else if (type == typeof(char))
            {
                result = (char)(int)d;
            }
            else
            {
                result = Convert.ChangeType(Math.Truncate(d), type, CultureInfo.InvariantCulture);
            }
            return true;
        }
    }
}

/*
 * Wraps an object as a type name plus its JSON text, so it can be stored and later rebuilt. The
 * one-argument constructor and ToObject map that name through TypeResolver.Default, and ToObject
 * falls back to a default when the JSON is empty or fails to parse.
 */
using System;
using Newtonsoft.Json;
using SOLRITRA.Core.Common;

namespace SOLRITRA.Core.Entities
{
    public class JsonObject
    {
        public JsonObject()
        {
        }

        public JsonObject(object obj)
        {
            Type = TypeResolver.Default.ToSimpleName(obj.GetType());
            Json = JsonConvert.SerializeObject(obj);
        }

        public JsonObject(string typeName, object obj)
        {
            // A null type name is stored as "object".
            Type = typeName ?? "object";
            Json = JsonConvert.SerializeObject(obj);
        }

        public string Type { get; set; }

        public string Json { get; set; }

        public object ToObject()
        {
            Type type = SOLRITRA.Core.Common.TypeResolver.Default.GetTypeFromSimpleName(Type);
            object obj = null;
            if (!string.IsNullOrEmpty(Json))
            {
                // Parse errors are swallowed, which leaves obj null.
                try
                {
                    obj = JsonConvert.DeserializeObject(Json, type);
                }
                catch { }
            }

            if (obj == null)
            {
                if (type.IsValueType)
                {
                    // Non-nullable value types return their default, so an int gives 0 rather than
                    // null.
                    if (Nullable.GetUnderlyingType(type) == null)
                        return Activator.CreateInstance(type);
                    return null;
                }

                return null;
            }

            return obj;
        }

        public T ToObject<T>()
        {
            // Type is ignored here, and empty or invalid JSON yields default(T).
            T obj = default(T);
            if (!string.IsNullOrEmpty(Json))
            {
                try
                {
                    obj = JsonConvert.DeserializeObject<T>(Json);
                }
                catch { }
            }
            return obj;
        }
    }
}

/*
 * A Json.NET contract resolver that turns every instance property and field of a type, public or
 * non-public, into a serialized member. It then marks each one as both readable and writable. This
 * lets objects round-trip through their private state rather than only their public API.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DravoVo.Utils
{
    public class AllFieldsContractResolver : DefaultContractResolver
    {
        protected override IList<JsonProperty> CreateProperties(System.Type type, MemberSerialization memberSerialization)
        {
            // Only the Instance flag is set, so static members are excluded. Properties and fields
            // are each passed through the base CreateProperty and then combined into one list.
            List<JsonProperty> list = type.GetProperties(
                  BindingFlags.NonPublic
                | BindingFlags.Instance
                | BindingFlags.Public)
            .Select(
                p => CreateProperty(p, memberSerialization)
            )
            .Union(
                type.GetFields(
                     BindingFlags.NonPublic
                    | BindingFlags.Public
                    | BindingFlags.Instance)
                    .Select(
                         f => CreateProperty(f, memberSerialization)
                    )
            )
            .ToList();
            // Forcing both flags overrides what CreateProperty derived from accessors and
            // attributes, so members with non-public accessors still take part in both
            // serialization and deserialization.
            list.ForEach(
                delegate(JsonProperty p)
                {
                    p.Writable = true;
                    p.Readable = true;
                }
            );
            return list;
        }
    }
}

/*
 * Converts between C# style type names and .NET Type objects in both directions, using one
 * dictionary of lower-case names that every public method reads or writes under the same lock.
 * GetTypeFromSimpleName tries a direct lookup first. Failing that, it strips one List<...>,
 * trailing [] or trailing ? wrapper, resolves the inner name recursively and rebuilds the
 * container type from its assembly-qualified name. ToSimpleName works the other way: it searches
 * the table by value, reports enums as int, and writes List, array and Nullable types by recursing
 * on their inner type. Names or types that can't be matched come back as typeof(object) or
 * "object", and AddOrUpdateKnowTypes can extend or repoint the table at run time.
 */
using SOLRITRA.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SOLRITRA.Core.Common
{
    /// <summary>
    /// Resolve .NET Type from Name, Short Name (C# type name).
    /// </summary>
    public class TypeResolver
    {
        /// <summary>
        /// Keys are trimmed, lower-case names; several keys may point at the same Type.
        /// </summary>
        Dictionary<string, Type> knowTypes;
        /// <summary>
        /// Guards every read and write of knowTypes for this instance only; separate TypeResolver
        /// instances do not share it.
        /// </summary>
        object locker;

        /// <summary>
        /// Lazy creates the shared instance on first use of Default, so all callers of Default see
        /// the same table, including entries added later.
        /// </summary>
        private static readonly Lazy<TypeResolver> defaultInstance = new Lazy<TypeResolver>(() => new TypeResolver());
        public static TypeResolver Default => defaultInstance.Value;

        /// <summary>
        /// Starts with the C# names of the types that JsonObject carries between client and server.
        /// </summary>
        public TypeResolver()
        {
            locker = new object();
            knowTypes = new Dictionary<string, Type>()
            {
                { "string", typeof(string) },
                { "int", typeof(int) },
                { "short", typeof(Int16) },
                { "long", typeof(Int64) },
                { "timespan", typeof(TimeSpan) },
                { "ushort", typeof(UInt16) },
                { "uint", typeof(UInt32) },
                { "ulong", typeof(UInt64) },
                { "decimal", typeof(decimal) },
                { "double", typeof(double) },
                { "float", typeof(float) },
                { "bool", typeof(bool) },
                { "datetime", typeof(DateTime) },
                { "datetimeoffset", typeof(DateTimeOffset) },
                { "char", typeof(Char) },
                { "byte", typeof(byte) },
                { "sbyte", typeof(sbyte) },
                { "object", typeof(object) },
                { "guid", typeof(Guid) },
                { "uri", typeof(Uri) },
                { "jarray", typeof(Newtonsoft.Json.Linq.JArray) }
            };
        }

        /// <summary>
        /// Names a type (kept lower-cased, as lookups try it), or points a known name at another type.
        /// </summary>
        public bool AddOrUpdateKnowTypes(string typeName, Type type)
        {
            // Rejects a blank name or null type and leaves the table unchanged.
            if (String.IsNullOrWhiteSpace(typeName) || type == null)
                return false;

            // An existing key is overwritten, so " Money " replaces whatever "money" pointed to.
            lock (locker)
                knowTypes[typeName.ToLower().Trim()] = type;
            return true;
        }

        /// <summary>
        /// Resolve a Type from its string name
        /// </summary>
        /// <param name="typeName">type in string format: PLUItems[], PluItems[]</param>
        /// <returns></returns>
        public Type GetTypeFromSimpleName(string typeName)
        {
            // A blank name yields null, while a non-blank unknown name falls through to
            // typeof(object).
            if (string.IsNullOrWhiteSpace(typeName))
            {
                return null;
            }

            lock (locker)
            {
                typeName = typeName.Trim();

                // Exact key first, then the lower-cased name, so both "string" and "String" find
                // typeof(string).
                if (knowTypes.ContainsKey(typeName)) // implicit : "string"
                {
                    return knowTypes[typeName];
                }
                else if (knowTypes.ContainsKey(typeName.ToLower())) // "String"
                {
                    return knowTypes[typeName.ToLower()];
                }
                else
                {
                    bool isListType = false;
                    bool isArray = false;
                    bool isNullableType = false;

                    // Only the outermost wrapper is detected, tested in this order: List<, then
                    // [], then ?.
                    if (typeName.StartsWith("List<", System.StringComparison.OrdinalIgnoreCase))
                    {
                        isListType = true;
                    }
                    else if (typeName.EndsWith("[]"))
                    {
                        isArray = true;
                    }
                    else if (typeName.EndsWith("?"))
                    {
                        isNullableType = true;
                    }

                    string validTypeName = string.Empty;

                    if (isNullableType)
                    {
                        validTypeName = typeName.LeftToLast("?", false, StringComparison.OrdinalIgnoreCase);

                    }
                    else if (isListType)
                    {
                        // Takes the text between "List<" and the last ">", e.g. "List<Guid>" has
                        // its last ">" at index 9, giving Substring(5, 4) = "Guid".
                        validTypeName = typeName.Substring(5, typeName.LastIndexOf(">") - 5);
                    }
                    else if (isArray)
                    {
                        validTypeName = typeName.LeftToLast("[]", false, StringComparison.OrdinalIgnoreCase);
                    }

                    Type buildType = null;
                    
                    // The recursive call re-enters the lock on the same thread, which C# lock
                    // allows. An unknown inner name resolves to object, so "List<Foo>" becomes
                    // List<object>.
                    if (!string.IsNullOrEmpty(validTypeName))
                    {
                        // Create valid type body
                        Type bodyType = GetTypeFromSimpleName(validTypeName);

                        // Create valid container type: List<...> - for List / Nullable <...> - for Nullable
                        try
                        {
                            if (isListType)
                            {
                                // Example: "List<int?>" resolves "int?" to Nullable<int> first,
                                // then wraps it here in List<Nullable<int>>.
                                buildType = Type.GetType($"System.Collections.Generic.List`1[[{bodyType.AssemblyQualifiedName}]]");
                            }
                            else if (isNullableType)
                            {
                                buildType = Type.GetType($"System.Nullable`1[[{bodyType.AssemblyQualifiedName}]]");
                            }
                            else
                            {
                                // Inserts "[]" after the element's full name inside its
                                // assembly-qualified name, keeping the assembly part, so
                                // System.Int32 becomes System.Int32[].
                                buildType = Type.GetType(bodyType.AssemblyQualifiedName.Replace(bodyType.FullName, $"{bodyType.FullName}[]"));
                            }
                        }
                        catch
                        {
                        }
                    }


                    // Reached by plain unknown names with no wrapper, and by any build that threw
                    // in the try block above, since both leave buildType null.
                    Type result = buildType ?? typeof(object);

                    return result;
                }
            }
        }
        /// <summary>
        /// Method for extract short name by C# rules from Type.FullName.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public string ToSimpleName(Type type)
        {
            // A null type is named "object", matching the fallback used when nothing else
            // resolves.
            if (type == null)
            {
                return "object";
            }

            string result;
            // Reverse lookup returns the first key whose value is this type. When several keys
            // share a type, dictionary enumeration order decides which name is returned.
            lock (locker)
            {
                // LinQ find
                string nativeResult = this.knowTypes.Where(o => o.Value == type).Select(o => o.Key).FirstOrDefault();

                // Enums that are not registered are named "int" whatever their underlying type.
                if (String.IsNullOrEmpty(nativeResult) && type.IsEnum)
                {
                    nativeResult = "int";
                }

                if (String.IsNullOrEmpty(nativeResult))
                {
                    bool isListType = false;
                    bool isNullable = false;
                    bool isArray = false;

                    string bodyPart = null;

                    string typeFullName = type.FullName;

                    // A generic List full name embeds its argument in brackets. The generic
                    // argument's assembly-qualified name is resolved on its own.
                    if (typeFullName.StartsWith("System.Collections.Generic.List`1[", System.StringComparison.OrdinalIgnoreCase))
                    {
                        isListType = true;
                        // Uses the generic argument's assembly-qualified name, so Type.GetType at
                        // the resolve step below can load it.
                        bodyPart = type.GetGenericArguments()[0].AssemblyQualifiedName;
                    }
                    else if (typeFullName.EndsWith("[]"))
                    {
                        isArray = true;
                        bodyPart = typeFullName.LeftToLast("[]", false, StringComparison.OrdinalIgnoreCase);
                    }
                    else if (Nullable.GetUnderlyingType(type) != null)
                    {
                        isNullable = true;
                        // Nullable types are detected through their underlying type rather than by
                        // name.
                        bodyPart = Nullable.GetUnderlyingType(type).AssemblyQualifiedName;
                    }

                    if (!String.IsNullOrEmpty(bodyPart))
                    {
                        // If the inner type can't be loaded, nativeResult stays null and the
                        // result becomes "object".
                        Type bodyType = Type.GetType(bodyPart);
                        if (bodyType != null)
                        {
                            string genericPart = ToSimpleName(bodyType);

                            if (isListType)
                            {
                                // Written in lower case, which GetTypeFromSimpleName still accepts
                                // because its List< test ignores case; List<int?> comes out as
                                // "list<int?>".
                                nativeResult = $"list<{genericPart}>";
                            }
                            else if (isNullable)
                            {
                                nativeResult = $"{genericPart}?";
                            }
                            else if (isArray)
                            {
                                nativeResult = $"{genericPart}[]";
                            }
                        }
                    }
                }

                string outline = nativeResult;
                // Covers every path that found no name: unmatched types, unloadable inner types,
                // or wrappers that produced nothing.
                if (nativeResult == null)
                {
                    outline = "object";
                }

                result = outline;
            }
            return result;
        }
    }
}

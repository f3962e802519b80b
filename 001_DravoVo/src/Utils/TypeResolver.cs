/*
 * Maps short type names such as "int", "guid", "List<int>", "int?" or "int[]" to CLR types and
 * back, using a dictionary of known names that callers can extend. Parsing a compound name strips
 * one wrapper, resolves the item name recursively, then builds the generic or array type from the
 * item's assembly-qualified name. Every read and write of the dictionary happens under one lock,
 * and a lazily built shared instance sits alongside public construction.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DravoVo.Utils
{
	public class TypeResolver
	{
		/// <summary>
		/// Used to associate c# type to a type string value.
		/// </summary>
		private Dictionary<string, Type> knowTypes;
		/// <summary>
		/// Guards knowTypes, since a Dictionary can't take a write while other threads read it.
		/// </summary>
		private readonly object locker = new object();

		/// <summary>
		/// Lazy&lt;T&gt; with the default mode builds the shared instance once, even when first
		/// asked for from several threads.
		/// </summary>
		private static readonly Lazy<TypeResolver> defaultInstance = new Lazy<TypeResolver>(() => new TypeResolver());

		public static TypeResolver Default
		{
			[MethodImpl(MethodImplOptions.NoInlining)]

			get { return defaultInstance.Value; }
		}

		[MethodImpl(MethodImplOptions.NoInlining)]

		public TypeResolver()
		{
			lock (locker)
			{
				knowTypes = new Dictionary<string, Type>() {
					{ "string", typeof(string) },
					{ "int", typeof(int)},
					{ "short", typeof(Int16)},
					{ "long", typeof(Int64)},
					{ "timespan", typeof(TimeSpan)},
					{ "ushort", typeof(UInt16)},
					{ "uint", typeof(UInt32)},
					{ "ulong", typeof(UInt64)},
					{ "decimal", typeof(decimal)},
					{ "double", typeof(double)},
					{ "float", typeof(float)},
					{ "bool", typeof(bool)},
					{ "datetime", typeof(DateTime)},
					{ "datetimeoffset", typeof(DateTimeOffset)},
					{ "char", typeof(Char)},
					{ "byte", typeof(byte)},
					{ "sbyte", typeof(sbyte)},
					{ "object", typeof(object)},					
					{ "guid", typeof(Guid)},
					{ "uri", typeof(Uri)},
					{ "jarray",typeof(JArray)}
				};
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]

		public Type GetTypeFromSimpleName(string typeName)
		{
			if (string.IsNullOrWhiteSpace(typeName)) return null;

			lock (locker)
			{
				Type type = null;
				typeName = typeName.Trim();
				//check in know types.
				if (knowTypes.ContainsKey(typeName)) return knowTypes[typeName];

				bool isArray = false, isNullable = false, isListType = false;
				string itemTypeSimpleName = null;

				// Retries in lowercase because every key is stored lowercase, so "Int" still finds
				// "int".
				if (knowTypes.ContainsKey(typeName.ToLower())) return knowTypes[typeName.ToLower()];

				if (typeName.StartsWith("List<", StringComparison.OrdinalIgnoreCase))
				{
					// For "List<int>", LastIndexOf(">") is 8, so Substring(5, 3) yields "int".
					itemTypeSimpleName = typeName.Substring(5, typeName.LastIndexOf(">") - 5);
					isListType = true;
				}
				else if (typeName.EndsWith("?")) //nullable
				{
					itemTypeSimpleName = typeName.LeftToLast("?", false, StringComparison.OrdinalIgnoreCase);
					isNullable = true;
				}
				else if (typeName.EndsWith("[]")) //array
				{
					itemTypeSimpleName = typeName.LeftToLast("[]", false, StringComparison.OrdinalIgnoreCase);
					isArray = true;
				}

				if (!String.IsNullOrEmpty(itemTypeSimpleName))
				{
					try
					{
						// Recursion lets nested names such as "List<int?>" resolve; an unknown
						// item name comes back as object, giving List<object>.
						var itemType = GetTypeFromSimpleName(itemTypeSimpleName);					
						if (isListType) type = Type.GetType("System.Collections.Generic.List`1[[" + itemType.AssemblyQualifiedName + "]]");
						else if (isNullable) type = Type.GetType("System.Nullable`1[[" + itemType.AssemblyQualifiedName + "]]");
						else if (isArray) type = Type.GetType(itemType.AssemblyQualifiedName.Replace(itemType.FullName, itemType.FullName + "[]"));
					}
					catch { } //safe.
				}

				// Blank input gives null, but an unrecognised name or a failed build gives object.
				return type ?? typeof(object);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]

		public string ToSimpleName(Type type)
		{
			if (type is null) return null;
			lock (locker)
			{
				string typeStringName = type.FullName;

				//List<TypeName>
				var isListType = typeStringName.StartsWith("System.Collections.Generic.List`1[", StringComparison.OrdinalIgnoreCase);
				var isArray = isListType ? false : typeStringName.EndsWith("[]");

				// Linear scan of the values; the first matching key in enumeration order wins.
				// Enums then map to "int" whatever their underlying type.
				string simpleTypeName = knowTypes.Where(o => o.Value == type).Select(o => o.Key).FirstOrDefault();
				if (String.IsNullOrEmpty(simpleTypeName) && type.IsEnum) simpleTypeName = "int";
				if (!String.IsNullOrEmpty(simpleTypeName)) return simpleTypeName;

				string itemType = null;

				if (isListType) itemType = type.GetGenericArguments()[0].AssemblyQualifiedName;
				else if (isArray) itemType = typeStringName.LeftToLast("[]", false, StringComparison.OrdinalIgnoreCase);
				else if (Nullable.GetUnderlyingType(type) != null) itemType = Nullable.GetUnderlyingType(type).AssemblyQualifiedName;

				if (!String.IsNullOrEmpty(itemType))
				{
					string itemTypeSimpleName = null;
					Type iType = Type.GetType(itemType);
					// Stops recursion when the item resolves to the same type being named.
					if (iType != type)
					{
						itemTypeSimpleName = ToSimpleName(iType);

						// Writes lowercase "list<", which parsing accepts because its prefix check
						// ignores case.
						if (isListType) simpleTypeName = "list<" + itemTypeSimpleName + ">";
						else if (isArray) simpleTypeName = itemTypeSimpleName + "[]";
						else simpleTypeName = itemTypeSimpleName + "?";
					}
				}

				return simpleTypeName ?? "object";
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]

		public bool AddOrUpdateKnowTypes(string typeName, Type type)
		{
			if (String.IsNullOrWhiteSpace(typeName) || type == null) return false;

			lock (locker)
			{
				// Lowercased and trimmed so the key matches the lowercase lookup in
				// GetTypeFromSimpleName.
				return knowTypes.AddOrUpdate(typeName.ToLower().Trim(), type);
			}
		}
	}
}

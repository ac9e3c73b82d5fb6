/*
 * Converts between CLR objects and the JSON value tree using reflection over public instance
 * fields. Saving walks an object into JSONVal nodes. Loading first dispatches on the JSON kind,
 * then on the requested CLR type, and recurses through LoadArray, LoadGenericList, LoadList,
 * LoadDictionary and LoadObject. Every load step returns a Result, and the first error stops the
 * walk. Field keys come from JsonFieldName on both sides, so saved objects read back under the
 * same names. The original JSON text is threaded through only to report error positions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SOLBENIX.JSON
{
	/// <summary>
	/// Plain old CLR objects (POCO) JSON serializer and deserializer for .NET.
	/// This is not so simple because of the limitations of .NET type system.
	/// Use the <see cref="JsonNameAttribute"/> to provide the explicit field names.
	/// </summary>
	public static class ObjectParser
	{
		/// <summary>
		/// Serialize the POCO object to JSON string.
		/// </summary>
		/// <param name="obj">The source CLR object</param>
		/// <returns>The generated JSON</returns>
		public static string Save(object obj)
		{
			var json = SaveValue(obj);
			// Only a top-level object becomes text; a top-level array or scalar yields an empty
			// string.
			if (json.type == JSONType.obj) {
				var dict = (Dictionary<string, JSONVal>)json.val;
				return JSON.Parse(dict);
			} else {
				return "";
			}
		}

		public static JSONVal SaveToJSONVal(object obj)
		{
			return SaveValue(obj);
		}
		
		/// <summary>
		/// Deserialize the JSON to POCO object.
		/// </summary>
		/// <param name="input">The source JSON string</param>
		/// <returns>The result of parse operation, usually <code>Ok</code>.</returns>
		/// <typeparam name="ObjectType">Type of the CLR object to convert to.</typeparam>
		public static Result<ObjectType, Error> Load<ObjectType>(string input)
		{
			try {
				// Tokenizing and typing are two stages, and a tokenizer error is passed through
				// unchanged.
				return JSON.Parse(input).Match(
					val => Load<ObjectType>(val, input),
					err => Result<ObjectType, Error>.Err(err));
			} catch (Exception e) {
				// Any exception thrown while loading, such as Enum.Parse on an unknown name,
				// becomes an OP-0 error carrying the message and stack trace.
				return Result<ObjectType, Error>.Err(new ObjectParserError(e.Message + "\n" + e.StackTrace, "OP-0"));
			}
		}
		
		public static Result<ObjectType, Error> Load<ObjectType>(JSONVal input, string json="")
		{
			try {
				return LoadValue(typeof(ObjectType), input, json).Match(
					val => Result<ObjectType, Error>.Ok((ObjectType)val),
					err => Result<ObjectType, Error>.Err(err));
			} catch (Exception e) {
				return Result<ObjectType, Error>.Err(new ObjectParserError(e.Message + "\n" + e.StackTrace, "OP-1"));
			}
		}
		
		static JSONVal SaveValue(object obj)
		{
			// Null is stored as an object-kind node with a null value, which LoadValue reads back
			// as null.
			if (obj == null) {
				return new JSONVal(null, JSONType.obj);
			}

			var type = obj.GetType();
			// Enums are written by name and read back with Enum.Parse.
			if (type.IsEnum) return new JSONVal(((Enum)obj).ToString()); // .NET ENUM
			if (type == typeof(Byte)) return new JSONVal((Byte)obj); // .NET BYTE
			if (type == typeof(SByte)) return new JSONVal((SByte)obj); // .NET SBYTE
			if (type == typeof(Int16)) return new JSONVal((Int16)obj); // .NET INT16
			if (type == typeof(UInt16)) return new JSONVal((UInt16)obj); // .NET UINT16
			if (type == typeof(Int32)) return new JSONVal((Int32)obj); // .NET INT32
			if (type == typeof(UInt32)) return new JSONVal((UInt32)obj); // .NET UINT32
			if (type == typeof(Int64)) return new JSONVal((Int64)obj); // .NET INT64
			if (type == typeof(UInt64)) return new JSONVal((Int64)(UInt64)obj); // .NET UINT64
			if (type == typeof(char)) return new JSONVal((Int64)(char)obj); // .NET CHAR, loaded back from its code
			if (type == typeof(float)) return new JSONVal((float)obj); // .NET FLOAT
			if (type == typeof(double)) return new JSONVal((double)obj); // .NET DOUBLE
			if (type == typeof(bool)) return new JSONVal((bool)obj); // .NET BOOL
			if (type == typeof(string)) return new JSONVal((string)obj); // .NET STRING
			if (type == typeof(System.Uri)) return new JSONVal(((System.Uri)obj).ToString()); // .NET URI
			// Written as ISO 8601 with its offset from K, for example 2020-01-02T03:04:05Z for a
			// UTC value.
			if (type == typeof(DateTime)) return new JSONVal(((DateTime)obj).ToString("yyyy-MM-dd'T'HH':'mm':'ssK"));
			// Tested before IEnumerable because dictionaries and strings are enumerable too;
			// strings are already handled above.
			if (type.GetInterface("IDictionary`2") != null && type.GetGenericArguments()[0] == typeof(string)) { // .NET IDictionary<string, _>
				var dict = (IDictionary)obj;
				var content = new Dictionary<string, JSONVal>();
				foreach (string key in dict.Keys) {
					content[key] = SaveValue(dict[key]);
				}
				return new JSONVal(content);
			}
			// Any other sequence becomes a JSON array, each item saved recursively.
			if (type.GetInterface("IEnumerable") != null) { // .NET IEnumerable
				var content = new List<JSONVal>();
				foreach (var val in (IEnumerable)obj) {
					content.Add(SaveValue(val));
				}
				return new JSONVal(content);
			}
			// A POCO object
			var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy);
			var properties = new Dictionary<string, JSONVal>();
			// Only public instance fields are written; properties are not.
			foreach (var field in fields) {
				properties[JsonFieldName(field)] = SaveValue(field.GetValue(obj));
			}
			
			return new JSONVal(properties);
		}

		/// <summary>
		/// The key a field is saved and loaded under, so LoadObject finds what SaveValue wrote.
		/// </summary>
		static string JsonFieldName(FieldInfo field)
		{
			// A JsonName attribute overrides the field name, and one leading underscore is then
			// dropped, so a field named _id maps to the key id.
			var name = field.Name;
			var attr = (JsonNameAttribute)field.GetCustomAttributes(true).SingleOrDefault(attr2 => attr2 is JsonNameAttribute);
			if (attr != null) name = attr.Name;

			if (name[0] == '_') {
				name = name.Substring(1);
			}
			return name;
		}
		
		private static Result<object, Error> LoadValue(Type type, JSONVal source, string input)
		{
			// A JSON integer may fill any integral type, char, float or double, and the same
			// Nullable forms. For example, 3 loaded into a float gives 3.0f.
			if (source.type == JSONType.intNum) {
				if (type == typeof(Byte) || type == typeof(Byte?)) return Result<object, Error>.Ok((Byte)(Int64)source.val);
				if (type == typeof(SByte) || type == typeof(SByte?)) return Result<object, Error>.Ok((SByte)(Int64)source.val);
				if (type == typeof(Int16) || type == typeof(Int16?)) return Result<object, Error>.Ok((Int16)(Int64)source.val);
				if (type == typeof(UInt16) || type == typeof(UInt16?)) return Result<object, Error>.Ok((UInt16)(Int64)source.val);
				if (type == typeof(Int32) || type == typeof(Int32?)) return Result<object, Error>.Ok((Int32)(Int64)source.val);
				if (type == typeof(UInt32) || type == typeof(UInt32?)) return Result<object, Error>.Ok((UInt32)(Int64)source.val);
				if (type == typeof(Int64) || type == typeof(Int64?)) return Result<object, Error>.Ok((Int64)source.val);
				if (type == typeof(UInt64) || type == typeof(UInt64?)) return Result<object, Error>.Ok((UInt64)(Int64)source.val);
				if (type == typeof(char) || type == typeof(char?)) return Result<object, Error>.Ok((char)(Int64)source.val);
				if (type == typeof(float) || type == typeof(float?)) return Result<object, Error>.Ok((float)(Int64)source.val);
				if (type == typeof(double) || type == typeof(double?)) return Result<object, Error>.Ok((double)(Int64)source.val);
				return Result<object, Error>.Err(new ObjectParserError(JSON.ParseError(ObjectParserError.NotNumericType, input, source.lineNum, source.charNum, source.offset), "OP-2"));
			}
			// A JSON number with a fraction fits only float or double; an integral target gives
			// OP-3.
			if (source.type == JSONType.floatNum) {
				if (type == typeof(float) || type == typeof(float?)) return Result<object, Error>.Ok((float)(double)source.val);
				if (type == typeof(double) || type == typeof(double?)) return Result<object, Error>.Ok((double)source.val);
				return Result<object, Error>.Err(new ObjectParserError(JSON.ParseError(ObjectParserError.NotFloatType, input, source.lineNum, source.charNum, source.offset), "OP-3"));
			}			
			if (source.type == JSONType.boolean) {
				if (type == typeof(bool) || type == typeof(bool?)) return Result<object, Error>.Ok((bool)source.val);
				return Result<object, Error>.Err(new ObjectParserError(JSON.ParseError(ObjectParserError.NotBooleanType, input, source.lineNum, source.charNum, source.offset), "OP-4"));
			}
			if (source.type == JSONType.str) {
				// Enum strings must match a member name exactly, otherwise Enum.Parse throws.
				if (type.IsEnum) return Result<object, Error>.Ok(Enum.Parse(type, (string)source.val));
				if (type == typeof(string)) return Result<object, Error>.Ok((string)source.val);
				if (type == typeof(System.Uri)) {
					var str = (string)source.val;
					if (str.StartsWith("//")) {
						str = "https:" + str;
					}
					return Result<object, Error>.Ok(new System.Uri(System.Uri.EscapeUriString(str), System.UriKind.RelativeOrAbsolute));
				}
				// Parsed times are adjusted to UTC.
				if (type == typeof(DateTime) || type == typeof(DateTime?)) return Result<object, Error>.Ok(DateTime.Parse((string)source.val, null, System.Globalization.DateTimeStyles.AdjustToUniversal));
				return Result<object, Error>.Err(new ObjectParserError(JSON.ParseError(ObjectParserError.NotStringType, input, source.lineNum, source.charNum, source.offset), "OP-5"));
			}
			if (source.type == JSONType.array) {
				// Checked in this order: arrays, then generic IList<T>, then non-generic IList,
				// whose items are loaded as object.
				if (type.IsArray) return LoadArray(type, (List<JSONVal>)source.val, input);
				if (type.GetInterface("IList`1") != null) return LoadGenericList(type, (List<JSONVal>)source.val, input);
				if (type.GetInterface("IList") != null) return LoadList(type, (List<JSONVal>)source.val, input);
				return Result<object, Error>.Err(new ObjectParserError(JSON.ParseError(ObjectParserError.NotListType, input, source.lineNum, source.charNum, source.offset), "OP-6"));
			}
			if (source.type == JSONType.obj) {
				// A JSON null may fill Nullable<T>, string or any reference type. Other value
				// types give OP-7.
				if (source.val == null) {
					if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)) // A nullable CLR type
						return Result<object,Error>.Ok(null);
					if (type == typeof(string)) return Result<object,Error>.Ok(null); // (string)null
					if (type.IsValueType) return Result<object, Error>.Err(new ObjectParserError(JSON.ParseError(ObjectParserError.NullValueType, input, source.lineNum, source.charNum, source.offset), "OP-7")); // .NET non-"Nullable<>" type with NULL value
					return Result<object,Error>.Ok(null); // NULL
				}
				// A dictionary's keys are taken from the JSON keys, and only its value type drives
				// conversion.
				if (type.GetInterface("IDictionary`2") != null)
					return LoadDictionary(type, (Dictionary<string, JSONVal>)source.val, input); // IDictionary
				// A POCO object
				return LoadObject(type, source, input);
			}
			// Reached only by a JSON kind that none of the branches above handles.
			return Result<object, Error>.Err(new ObjectParserError("", "OP-8"));
		}
		
		static Result<object, Error> LoadArray(Type listType, List<JSONVal> source, string input)
		{
			var elementType = listType.GetElementType();
			// The array is sized to the JSON list, and the first failing element returns its error
			// instead of a partial array.
			var arr = Array.CreateInstance(elementType, source.Count);
			for (var i = 0; i < source.Count; i++) {
				var result = LoadValue(elementType, source[i], input);
				if (result.IsErr()) return result;
				result.IfOk(val => arr.SetValue(val, i));
			}
			return Result<object,Error>.Ok(arr);
		}
		
		static Result<object, Error> LoadGenericList(Type listType, List<JSONVal> source, string input)
		{
			var elementType = listType.GetGenericArguments()[0];
			// The list type must have a parameterless constructor, and Add is found by name
			// through reflection.
			var list = Activator.CreateInstance(listType);
			var addMethod = listType.GetMethod("Add");
			foreach (var jsonVal in source) {
				var result = LoadValue(elementType, jsonVal, input);
				if (result.IsErr()) return result;
				result.IfOk(val => addMethod.Invoke(list, new[]{ val }));
			}
			return Result<object,Error>.Ok(list);
		}
		
		static Result<object, Error> LoadList(Type listType, List<JSONVal> source, string input)
		{
			var list = (IList)Activator.CreateInstance(listType);
			foreach (var jsonVal in source) {
				// Items load with target type object, so JSON nulls load as null and numbers or
				// strings give errors.
				var result = LoadValue(typeof(object), jsonVal, input);
				if (result.IsErr()) return result;
				result.IfOk(val => list.Add(val));
			}
			return Result<object,Error>.Ok(list);
		}
		
		private static Result<object, Error> LoadDictionary(Type dictionaryType, Dictionary<string, JSONVal> source, string input)
		{
			// The second generic argument is taken as the value type.
			var elementType = dictionaryType.GetGenericArguments()[1];
			var dict = Activator.CreateInstance(dictionaryType);
			var addMethod = dictionaryType.GetMethod("Add");
			foreach (var element in source) {
				var result = LoadValue(elementType, element.Value, input);
				if (result.IsErr()) return result;
				result.IfOk(val => addMethod.Invoke(dict, new[]{ element.Key, val }));
			}
			return Result<object,Error>.Ok(dict);
		}

		private static Result<object, Error> LoadObject(Type fieldType, JSONVal source, string input)
		{
			var objDictionary = (Dictionary<string, JSONVal>)source.val;
			
			// The target needs a parameterless constructor; fields absent from the JSON keep their
			// defaults.
			var obj = Activator.CreateInstance(fieldType);
			
			// Two fields mapping to the same key, such as _id and id, make ToDictionary throw,
			// which Load reports as OP-1.
			Dictionary<string, FieldInfo> objFields = obj.GetType()
				.GetFields (BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy)
				.ToDictionary(field => JsonFieldName(field), field => field);

			foreach (var element in objDictionary) {
				FieldInfo field;
				// JSON keys with no matching field are ignored rather than treated as errors.
				if (!objFields.TryGetValue(element.Key, out field)) continue;
				var result = LoadValue(field.FieldType, element.Value, input);
				if (result.IsErr()) return result;
				result.IfOk(val => field.SetValue(obj, val));
			}
			return Result<object, Error>.Ok (obj);
		}

	}
}

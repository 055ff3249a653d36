// Stand-in for Unity's engine, written for this project: JsonUtility (ToJson, FromJson, FromJsonOverwrite) following Unity's serialization rules.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;

namespace UnityEngine
{
    /// <summary>
    /// Converts objects to and from JSON with the rules of Unity's serializer: public instance
    /// fields and [SerializeField] non-public ones (base classes first, declaration order) whose
    /// type Unity can serialize. Properties, static, const, readonly and [NonSerialized] fields,
    /// dictionaries and other unsupported types are skipped.
    /// </summary>
    public static class JsonUtility
    {
        /// <summary>Nested class objects deeper than this are not written or read.</summary>
        const int MaxDepth = 10;

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        /// <summary>
        /// An engine object other than a MonoBehaviour or ScriptableObject is written here like any
        /// other object, while Unity's ToJson does not support those engine types.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var text = new StringWriter(new StringBuilder(256), CultureInfo.InvariantCulture) { NewLine = "\n" };
            using (var writer = new JsonTextWriter(text))
            {
                writer.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                writer.Indentation = 4;
                writer.IndentChar = ' ';
                writer.CloseOutput = false;
                WriteObject(writer, obj, Describe(obj.GetType()), 0);
            }
            return text.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (typeof(Object).IsAssignableFrom(typeof(T)))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + typeof(T).Name + ".'");
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            TypeShape shape = Describe(typeof(T));
            object target = shape.CreateInstance();
            Parse(json, ref target, shape);
            return (T)target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrWhiteSpace(json)) return;
            if (objectToOverwrite.GetType().IsValueType)
                throw new ArgumentException("Cannot overwrite a boxed value type; pass a class instance.");
            // Any engine object is overwritten here, while Unity's FromJsonOverwrite supports only
            // MonoBehaviour and ScriptableObject among engine types.
            object target = objectToOverwrite;
            Parse(json, ref target, Describe(objectToOverwrite.GetType()));
        }

        // ------------------------------------------------------------------ type description

        enum Kind : byte
        {
            Unsupported, Bool, Signed, Unsigned, Char, Single, Double, String, Enum,
            Composite, UnityObject, Array, List
        }

        sealed class Member
        {
            public FieldInfo Field;
            public string Name;
            public Kind Kind;
            public Type Type;
            public Kind ElementKind;      // Array / List only
            public Type ElementType;      // Array / List only
        }

        sealed class TypeShape
        {
            public Type Type;
            public Member[] Members;
            public Dictionary<string, Member> ByName;
            public bool IsClass;

            public object CreateInstance()
            {
                if (Type.IsValueType) return Activator.CreateInstance(Type);
                try { return Activator.CreateInstance(Type, true); }
                catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(Type); }
            }
        }

        static readonly ConcurrentDictionary<Type, TypeShape> shapes = new ConcurrentDictionary<Type, TypeShape>();
        static readonly Func<Type, TypeShape> buildShape = BuildShape;

        static TypeShape Describe(Type type)
        {
            return shapes.GetOrAdd(type, buildShape);
        }

        /// <summary>The fields that Unity serializes for a type, as ToJson writes them; Instantiate copies these.</summary>
        internal static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            foreach (Member m in Describe(type).Members) yield return m.Field;
        }

        static TypeShape BuildShape(Type type)
        {
            // Walk the hierarchy from the most basic type down so base fields come first; the
            // engine's own classes (UnityEngine.Object, MonoBehaviour, ...) contribute nothing.
            var chain = new List<Type>();
            Assembly engine = typeof(Object).Assembly;
            bool engineObject = typeof(Object).IsAssignableFrom(type);
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                if (engineObject && t.Assembly == engine) break;
                chain.Add(t);
            }
            chain.Reverse();
            var members = new List<Member>();
            foreach (Type t in chain)
            {
                FieldInfo[] fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                 BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                Array.Sort(fields, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                foreach (FieldInfo f in fields)
                {
#pragma warning disable SYSLIB0050 // [NonSerialized] is exactly what Unity's serializer honours
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
#pragma warning restore SYSLIB0050
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    Kind kind = Classify(f.FieldType);
                    if (kind == Kind.Unsupported) continue;
                    var m = new Member { Field = f, Name = f.Name, Kind = kind, Type = f.FieldType };
                    if (kind == Kind.Array || kind == Kind.List)
                    {
                        m.ElementType = kind == Kind.Array ? f.FieldType.GetElementType() : f.FieldType.GetGenericArguments()[0];
                        m.ElementKind = Classify(m.ElementType);
                    }
                    members.Add(m);
                }
            }
            var byName = new Dictionary<string, Member>(StringComparer.Ordinal);
            foreach (Member m in members) byName[m.Name] = m;
            return new TypeShape { Type = type, Members = members.ToArray(), ByName = byName, IsClass = !type.IsValueType };
        }

        static Kind Classify(Type type)
        {
            Kind kind = ClassifyElement(type);
            if (kind != Kind.Unsupported) return kind;
            Type element = null;
            if (type.IsArray && type.GetArrayRank() == 1 && type == type.GetElementType().MakeArrayType()) { element = type.GetElementType(); kind = Kind.Array; }
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) { element = type.GetGenericArguments()[0]; kind = Kind.List; }
            if (element == null) return Kind.Unsupported;
            // Arrays and lists of arrays or lists are not serialized.
            return ClassifyElement(element) == Kind.Unsupported ? Kind.Unsupported : kind;
        }

        static Kind ClassifyElement(Type type)
        {
            if (type.IsEnum) return Kind.Enum;
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return Kind.Bool;
                case TypeCode.SByte: case TypeCode.Int16: case TypeCode.Int32: case TypeCode.Int64: return Kind.Signed;
                case TypeCode.Byte: case TypeCode.UInt16: case TypeCode.UInt32: case TypeCode.UInt64: return Kind.Unsigned;
                case TypeCode.Char: return Kind.Char;
                case TypeCode.Single: return Kind.Single;
                case TypeCode.Double: return Kind.Double;
                case TypeCode.String: return Kind.String;
            }
            if (typeof(Object).IsAssignableFrom(type)) return Kind.UnityObject;
            if (IsSerializableComposite(type)) return Kind.Composite;
            return Kind.Unsupported;
        }

        internal static bool IsSerializableComposite(Type type)
        {
            if (type.IsPrimitive || type.IsPointer || type.IsByRef || type.IsArray || type.IsInterface ||
                type.IsAbstract || type.ContainsGenericParameters || typeof(Delegate).IsAssignableFrom(type))
                return false;
            // The framework's own [Serializable] types (Dictionary, DateTime, KeyValuePair, ...)
            // are not something Unity's serializer handles.
            string ns = type.Namespace;
            if (ns != null && (ns == "System" || ns.StartsWith("System.", StringComparison.Ordinal) ||
                               ns.StartsWith("Newtonsoft.", StringComparison.Ordinal) || ns.StartsWith("Microsoft.", StringComparison.Ordinal)))
                return false;
#pragma warning disable SYSLIB0050 // [Serializable] is exactly what Unity's serializer requires
            if ((type.Attributes & TypeAttributes.Serializable) != 0) return true;
#pragma warning restore SYSLIB0050
            // Unity's math structs (Vector3, Color, Rect, ...) are serializable without the attribute.
            return type.IsValueType && type.Assembly == typeof(Object).Assembly && ns == "UnityEngine";
        }

        // ------------------------------------------------------------------ writing

        static void WriteObject(JsonTextWriter writer, object obj, TypeShape shape, int depth)
        {
            writer.WriteStartObject();
            foreach (Member m in shape.Members)
            {
                if ((m.Kind == Kind.Composite || ((m.Kind == Kind.Array || m.Kind == Kind.List) && m.ElementKind == Kind.Composite)) &&
                    !(m.Kind == Kind.Composite ? m.Type : m.ElementType).IsValueType && depth + 1 > MaxDepth)
                    continue; // nested class beyond the depth limit
                writer.WritePropertyName(m.Name);
                object value = m.Field.GetValue(obj);
                if (m.Kind == Kind.Array || m.Kind == Kind.List)
                {
                    writer.WriteStartArray();
                    if (value is IList list)
                    {
                        TypeShape elementShape = m.ElementKind == Kind.Composite ? Describe(m.ElementType) : null;
                        for (int i = 0; i < list.Count; i++)
                            WriteValue(writer, list[i], m.ElementKind, m.ElementType, elementShape, depth);
                    }
                    writer.WriteEndArray();
                }
                else
                {
                    WriteValue(writer, value, m.Kind, m.Type, m.Kind == Kind.Composite ? Describe(m.Type) : null, depth);
                }
            }
            writer.WriteEndObject();
        }

        static void WriteValue(JsonTextWriter writer, object value, Kind kind, Type type, TypeShape shape, int depth)
        {
            switch (kind)
            {
                case Kind.Bool: writer.WriteValue((bool)value); break;
                case Kind.Signed: writer.WriteValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); break;
                case Kind.Unsigned: writer.WriteValue(Convert.ToUInt64(value, CultureInfo.InvariantCulture)); break;
                case Kind.Char: writer.WriteValue((long)(char)value); break;
                case Kind.Single: writer.WriteRawValue(FormatFloat((float)value)); break;
                case Kind.Double: writer.WriteRawValue(FormatDouble((double)value)); break;
                case Kind.String: writer.WriteValue((string)value ?? ""); break;
                case Kind.Enum:
                    if (IsUnsignedEnum(type)) writer.WriteValue(Convert.ToUInt64(value, CultureInfo.InvariantCulture));
                    else writer.WriteValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    break;
                case Kind.UnityObject:
                    writer.WriteStartObject();
                    writer.WritePropertyName("instanceID");
                    writer.WriteValue(InstanceId(value as Object));
                    writer.WriteEndObject();
                    break;
                case Kind.Composite:
                    // A null class is written as a freshly constructed one, as Unity does.
                    WriteObject(writer, value ?? shape.CreateInstance(), shape, type.IsValueType ? depth : depth + 1);
                    break;
            }
        }

        static bool IsUnsignedEnum(Type enumType)
        {
            switch (Type.GetTypeCode(Enum.GetUnderlyingType(enumType)))
            {
                case TypeCode.Byte: case TypeCode.UInt16: case TypeCode.UInt32: case TypeCode.UInt64: return true;
                default: return false;
            }
        }

        static string FormatFloat(float value)
        {
            if (float.IsNaN(value)) return "NaN";
            if (float.IsPositiveInfinity(value)) return "Infinity";
            if (float.IsNegativeInfinity(value)) return "-Infinity";
            return EnsureDecimalPoint(value.ToString("R", CultureInfo.InvariantCulture));
        }

        static string FormatDouble(double value)
        {
            if (double.IsNaN(value)) return "NaN";
            if (double.IsPositiveInfinity(value)) return "Infinity";
            if (double.IsNegativeInfinity(value)) return "-Infinity";
            return EnsureDecimalPoint(value.ToString("R", CultureInfo.InvariantCulture));
        }

        static string EnsureDecimalPoint(string text)
        {
            return text.IndexOfAny(DecimalMarks) >= 0 ? text : text + ".0";
        }

        static readonly char[] DecimalMarks = { '.', 'E', 'e' };

        // Object references are written as {"instanceID":N}: 0 for null, otherwise the object's
        // GetInstanceID() when the stand-in Object offers one, or an id kept here per object.
        static readonly ConditionalWeakTable<Object, object> ids = new ConditionalWeakTable<Object, object>();
        static int lastId;
        static readonly MethodInfo getInstanceId = typeof(Object).GetMethod("GetInstanceID",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);

        static int InstanceId(Object obj)
        {
            if ((object)obj == null) return 0;
            if (getInstanceId != null && getInstanceId.ReturnType == typeof(int))
                return (int)getInstanceId.Invoke(obj, null);
            return (int)ids.GetValue(obj, _ => (object)System.Threading.Interlocked.Decrement(ref lastId));
        }

        // ------------------------------------------------------------------ reading

        sealed class Source
        {
            public readonly string Text;
            public readonly JsonTextReader Reader;
            int[] lineStarts;

            public Source(string text)
            {
                Text = text;
                Reader = new JsonTextReader(new StringReader(text))
                {
                    DateParseHandling = DateParseHandling.None,
                    FloatParseHandling = FloatParseHandling.Double,
                    MaxDepth = 256,
                };
            }

            /// <summary>Moves to the next token that is not a comment.</summary>
            public bool Read()
            {
                while (Reader.Read())
                    if (Reader.TokenType != JsonToken.Comment) return true;
                return false;
            }

            /// <summary>Like Read, inside an object or array, where the text may not end yet.</summary>
            public void Next()
            {
                if (!Read())
                    throw new JsonReaderException("Unexpected end of JSON text. Line " + Reader.LineNumber + ", position " + Reader.LinePosition + ".");
            }

            public void Skip()
            {
                if (Reader.TokenType == JsonToken.PropertyName) Next();
                if (Reader.TokenType == JsonToken.StartObject || Reader.TokenType == JsonToken.StartArray)
                {
                    int depth = Reader.Depth;
                    do Next(); while (Reader.Depth > depth);
                }
            }

            /// <summary>
            /// The literal text of the number just read, so a float field is parsed straight from
            /// the digits instead of through a double (which could round twice).
            /// </summary>
            public string NumberText()
            {
                if (lineStarts == null)
                {
                    var starts = new List<int> { 0 };
                    for (int i = 0; i < Text.Length; i++)
                    {
                        char c = Text[i];
                        if (c == '\n' || (c == '\r' && (i + 1 >= Text.Length || Text[i + 1] != '\n'))) starts.Add(i + 1);
                    }
                    lineStarts = starts.ToArray();
                }
                int line = Reader.LineNumber - 1;
                if (line < 0 || line >= lineStarts.Length) return null;
                int end = lineStarts[line] + Reader.LinePosition;
                if (end > Text.Length) end = Text.Length;
                int start = end;
                while (start > 0 && IsNumberChar(Text[start - 1])) start--;
                while (end > start && !IsNumberChar(Text[end - 1])) end--;
                return end > start ? Text.Substring(start, end - start) : null;
            }

            static bool IsNumberChar(char c)
            {
                return (c >= '0' && c <= '9') || c == '.' || c == '-' || c == '+' || c == 'e' || c == 'E';
            }
        }

        static void Parse(string json, ref object target, TypeShape shape)
        {
            var source = new Source(json);
            try
            {
                if (!source.Read()) return;
                if (source.Reader.TokenType != JsonToken.StartObject)
                    throw new ArgumentException("JSON must represent an object type.");
                ReadObject(source, target, shape, 0);
                if (source.Read())
                    throw new ArgumentException("JSON parse error: The document root must not be followed by other values.");
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        /// <summary>Reads the object the reader stands on (StartObject) into target.</summary>
        static void ReadObject(Source source, object target, TypeShape shape, int depth)
        {
            JsonTextReader reader = source.Reader;
            while (true)
            {
                source.Next();
                if (reader.TokenType == JsonToken.EndObject) break;
                string key = (string)reader.Value;
                source.Next();
                if (!shape.ByName.TryGetValue(key, out Member m)) { source.Skip(); continue; }
                switch (m.Kind)
                {
                    case Kind.UnityObject:
                        source.Skip(); // references are left as they are
                        break;
                    case Kind.Array:
                    case Kind.List:
                        if (m.ElementKind == Kind.Composite && !m.ElementType.IsValueType && depth + 1 > MaxDepth) { source.Skip(); break; }
                        if (reader.TokenType == JsonToken.StartArray) m.Field.SetValue(target, ReadArray(source, m, depth));
                        else if (reader.TokenType == JsonToken.Null) m.Field.SetValue(target, EmptyCollection(m));
                        else source.Skip();
                        break;
                    case Kind.Composite:
                        bool isClass = !m.Type.IsValueType;
                        if (isClass && depth + 1 > MaxDepth) { source.Skip(); break; }
                        if (reader.TokenType == JsonToken.StartObject)
                        {
                            TypeShape inner = Describe(m.Type);
                            object current = m.Field.GetValue(target) ?? inner.CreateInstance();
                            ReadObject(source, current, inner, isClass ? depth + 1 : depth);
                            m.Field.SetValue(target, current);
                        }
                        else source.Skip(); // null or a mismatched value: the field keeps its object
                        break;
                    default:
                        if (ReadScalar(source, m.Kind, m.Type, out object value)) m.Field.SetValue(target, value);
                        else source.Skip();
                        break;
                }
            }
            FillNullClasses(target, shape, depth);
        }

        /// <summary>Gives every null serializable class field a new instance, as Unity does.</summary>
        static void FillNullClasses(object target, TypeShape shape, int depth)
        {
            if (depth + 1 > MaxDepth) return;
            foreach (Member m in shape.Members)
            {
                if (m.Kind != Kind.Composite || m.Type.IsValueType || m.Field.GetValue(target) != null) continue;
                TypeShape inner = Describe(m.Type);
                object created = inner.CreateInstance();
                FillNullClasses(created, inner, depth + 1);
                m.Field.SetValue(target, created);
            }
        }

        static object EmptyCollection(Member m)
        {
            return m.Kind == Kind.Array ? Array.CreateInstance(m.ElementType, 0) : Activator.CreateInstance(m.Type);
        }

        static object ReadArray(Source source, Member m, int depth)
        {
            JsonTextReader reader = source.Reader;
            IList list = m.Kind == Kind.List ? (IList)Activator.CreateInstance(m.Type) : new List<object>();
            TypeShape elementShape = m.ElementKind == Kind.Composite ? Describe(m.ElementType) : null;
            int elementDepth = elementShape != null && elementShape.IsClass ? depth + 1 : depth;
            while (true)
            {
                source.Next();
                if (reader.TokenType == JsonToken.EndArray) break;
                object element;
                switch (m.ElementKind)
                {
                    case Kind.Composite:
                        element = elementShape.CreateInstance();
                        if (reader.TokenType == JsonToken.StartObject) ReadObject(source, element, elementShape, elementDepth);
                        else { source.Skip(); if (elementShape.IsClass) FillNullClasses(element, elementShape, elementDepth); }
                        break;
                    case Kind.UnityObject:
                        source.Skip();
                        element = null; // references cannot be resolved outside the engine
                        break;
                    default:
                        if (!ReadScalar(source, m.ElementKind, m.ElementType, out element))
                        {
                            source.Skip();
                            element = m.ElementKind == Kind.String ? "" : Activator.CreateInstance(m.ElementType);
                        }
                        break;
                }
                list.Add(element);
            }
            if (m.Kind == Kind.List) return list;
            Array array = Array.CreateInstance(m.ElementType, list.Count);
            for (int i = 0; i < list.Count; i++) array.SetValue(list[i], i);
            return array;
        }

        /// <summary>Converts the current token to a scalar of the field's type, if it can.</summary>
        static bool ReadScalar(Source source, Kind kind, Type type, out object value)
        {
            JsonTextReader reader = source.Reader;
            JsonToken token = reader.TokenType;
            object raw = reader.Value;
            value = null;
            if (kind == Kind.String)
            {
                switch (token)
                {
                    case JsonToken.String: value = (string)raw; return true;
                    case JsonToken.Null: value = ""; return true;
                    default: return false;
                }
            }
            if (kind == Kind.Bool)
            {
                switch (token)
                {
                    case JsonToken.Boolean: value = (bool)raw; return true;
                    case JsonToken.Integer: value = !IsZero(raw); return true;
                    case JsonToken.Float: value = (double)raw != 0; return true;
                    case JsonToken.String:
                        if (bool.TryParse((string)raw, out bool b)) { value = b; return true; }
                        return false;
                    default: return false;
                }
            }
            if (kind == Kind.Single)
            {
                string text = null;
                switch (token)
                {
                    case JsonToken.Float:
                        double d = (double)raw;
                        if (double.IsNaN(d) || double.IsInfinity(d)) { value = (float)d; return true; }
                        text = source.NumberText();
                        if (text != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float exact)) { value = exact; return true; }
                        value = (float)d; return true;
                    case JsonToken.Integer: value = (float)ToDouble(raw); return true;
                    case JsonToken.Boolean: value = (bool)raw ? 1f : 0f; return true;
                    case JsonToken.String:
                        if (float.TryParse((string)raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) { value = f; return true; }
                        return false;
                    default: return false;
                }
            }
            // Remaining kinds are numeric: read the token as a double or an exact integer.
            double number; bool integral; long signed = 0; ulong unsigned = 0; bool isUnsignedBig = false;
            switch (token)
            {
                case JsonToken.Integer:
                    integral = true;
                    if (raw is BigInteger big)
                    {
                        if (big.Sign >= 0 && big <= ulong.MaxValue) { unsigned = (ulong)big; isUnsignedBig = true; }
                        else signed = (long)(big & ulong.MaxValue);
                        number = (double)big;
                    }
                    else { signed = Convert.ToInt64(raw, CultureInfo.InvariantCulture); number = signed; }
                    break;
                case JsonToken.Float: number = (double)raw; integral = false; break;
                case JsonToken.Boolean: number = (bool)raw ? 1 : 0; signed = (long)number; integral = true; break;
                case JsonToken.String:
                    if (!double.TryParse((string)raw, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return false;
                    integral = false; break;
                default: return false;
            }
            if (kind == Kind.Double) { value = integral ? (isUnsignedBig ? (double)unsigned : (double)signed) : number; return true; }
            if (!integral)
            {
                if (double.IsNaN(number) || double.IsInfinity(number)) number = 0;
                number = Math.Truncate(number);
                if (number >= 0 && number >= long.MaxValue) { unsigned = number >= ulong.MaxValue ? ulong.MaxValue : (ulong)number; isUnsignedBig = true; }
                else signed = number <= long.MinValue ? long.MinValue : (long)number;
            }
            if (isUnsignedBig) signed = unchecked((long)unsigned);
            else unsigned = unchecked((ulong)signed);
            unchecked
            {
                Type target = kind == Kind.Enum ? Enum.GetUnderlyingType(type) : type;
                object converted;
                switch (Type.GetTypeCode(target))
                {
                    case TypeCode.SByte: converted = (sbyte)signed; break;
                    case TypeCode.Byte: converted = (byte)unsigned; break;
                    case TypeCode.Int16: converted = (short)signed; break;
                    case TypeCode.UInt16: converted = (ushort)unsigned; break;
                    case TypeCode.Char: converted = (char)unsigned; break;
                    case TypeCode.Int32: converted = (int)signed; break;
                    case TypeCode.UInt32: converted = (uint)unsigned; break;
                    case TypeCode.Int64: converted = signed; break;
                    case TypeCode.UInt64: converted = unsigned; break;
                    default: return false;
                }
                value = kind == Kind.Enum ? Enum.ToObject(type, converted) : converted;
            }
            return true;
        }

        static bool IsZero(object integer)
        {
            return integer is BigInteger big ? big.IsZero : Convert.ToInt64(integer, CultureInfo.InvariantCulture) == 0;
        }

        static double ToDouble(object integer)
        {
            return integer is BigInteger big ? (double)big : Convert.ToInt64(integer, CultureInfo.InvariantCulture);
        }
    }
}

// Stand-in for Unity's engine, written for this project: Object identity, Unity's null rules,
// ScriptableObject, Instantiate and Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextInstanceId;
        /// <summary>
        /// Every object gets a new negative id here, whereas in Unity assets loaded from disk carry
        /// positive ids.
        /// </summary>
        readonly int instanceId = --nextInstanceId;
        internal bool destroyed;
        string objectName = "";

        public Object() { Host.Count(this, 1); }
        public string name { get { return objectName; } set { objectName = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return instanceId; }

        static bool IsNull(Object o) { return o is null || o.destroyed; }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o ? this == o : other is null && IsNull(this); }
        public override int GetHashCode() { return instanceId; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        /// <summary>Destroys at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj) { if (obj is null) return; Host.QueueDestroy(obj); }
        public static void DestroyImmediate(Object obj) { if (obj is null) return; Host.DestroyNow(obj); }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            foreach (GameObject go in Host.Objects)
                if (go && go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is T t && (!(c is Behaviour b) || b.enabled)) return t;
            return null;
        }

        /// <summary>A copy of the original's serialized fields (object references are kept; serializable
        /// classes, lists and arrays are copied), as Unity's Instantiate makes it.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            // Unity's Instantiate clones GameObjects and Components along with their hierarchy,
            // but this stub throws an ArgumentException for them and only copies other Objects
            // such as ScriptableObjects.
            if (original is GameObject || original is Component) throw new ArgumentException("Instantiate of scene objects is not supported by this stand-in.");
            var copy = (T)Activator.CreateInstance(original.GetType(), true);
            CopySerialized(original, copy, 0);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static void CopySerialized(object from, object to, int depth)
        {
            foreach (FieldInfo field in JsonUtility.SerializedFields(from.GetType()))
                field.SetValue(to, CopyValue(field.GetValue(from), field.FieldType, depth + 1));
        }

        static object CopyValue(object value, Type type, int depth)
        {
            if (value == null || type.IsPrimitive || type.IsEnum || value is string || value is Object) return value;
            if (type.IsArray)
            {
                var source = (Array)value;
                Array array = Array.CreateInstance(type.GetElementType(), source.Length);
                for (int i = 0; i < source.Length; i++) array.SetValue(CopyValue(source.GetValue(i), type.GetElementType(), depth), i);
                return array;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                Type element = type.GetGenericArguments()[0];
                foreach (object item in (IList)value) list.Add(CopyValue(item, element, depth));
                return list;
            }
            if (!JsonUtility.IsSerializableComposite(type) || depth > 10) return value;
            object copy = type.IsValueType ? value : Activator.CreateInstance(type, true);
            if (!type.IsValueType) CopySerialized(value, copy, depth);
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)CreateInstance(typeof(T)); }
        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = "";
            Host.SendMessage(instance, "Awake");
            Host.SendMessage(instance, "OnEnable");
            return instance;
        }
    }
}

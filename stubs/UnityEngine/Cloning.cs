// Stand-in for Unity's Object.Instantiate copying, written from the plug-in's calls.
// Copies a GameObject hierarchy with its components and their serialized fields, as Unity's serializer does:
// public or [SerializeField] fields of values, strings, Unity object references, arrays, lists and [Serializable]
// classes. References to objects inside the copied hierarchy point to the copies.
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloning
    {
        private sealed class Identity : IEqualityComparer<Object>
        {
            public bool Equals(Object? a, Object? b) => ReferenceEquals(a, b);
            public int GetHashCode(Object o) => o.GetInstanceID();
        }

        internal static Object Clone(Object original, Transform? parent, bool worldPositionStays, (Vector3 Position, Quaternion Rotation)? placement)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject? source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>(new Identity());
            if (source == null)
            {
                var asset = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, asset, map);
                asset.name = original.name + "(Clone)";
                return asset;
            }

            GameObject copy = Build(source, map);
            copy.name = source.name + "(Clone)";
            if (parent != null)
            {
                copy.transform.parentTransform = parent;
                parent.children.Add(copy.transform);
            }
            foreach (var pair in map.ToArray())
                if (pair.Key is Component from) CopyFields(from, pair.Value, map);
            if (placement is { } place)
            {
                copy.transform.position = place.Position;
                copy.transform.rotation = place.Rotation;
            }
            else if (worldPositionStays)
            {
                copy.transform.position = source.transform.position;
                copy.transform.rotation = source.transform.rotation;
            }
            Lifecycle.Refresh(copy);
            return map[original];
        }

        /// <summary>Makes the GameObjects and empty components of the copy, without Awake.</summary>
        private static GameObject Build(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            copy.SetActiveQuietly(source.activeSelf);
            Transform from = source.transform, to = from is RectTransform ? copy.transform.BecomeRect() : copy.transform;
            to.m_LocalPosition = from.m_LocalPosition;
            to.m_LocalRotation = from.m_LocalRotation;
            to.m_LocalScale = from.m_LocalScale;
            map[source] = copy;
            map[from] = to;
            foreach (Component c in source.components.Skip(1).Where(c => !c.destroyed))
            {
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(made);
                map[c] = made;
            }
            foreach (Transform child in from.children.Where(c => !c.destroyed))
            {
                GameObject childCopy = Build(child.gameObject, map);
                childCopy.transform.parentTransform = to;
                to.children.Add(childCopy.transform);
            }
            return copy;
        }

        private static bool Serialized(FieldInfo field)
        {
            if (field.IsStatic || field.IsInitOnly || field.IsLiteral || field.IsNotSerialized) return false;
            if (typeof(Delegate).IsAssignableFrom(field.FieldType)) return false;
            return field.DeclaringType!.Assembly == typeof(Object).Assembly || field.IsPublic || field.IsDefined(typeof(SerializeField), true);
        }

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            for (Type? t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (Serialized(field) && TryCopy(field.GetValue(from), map, depth, out object? value))
                        field.SetValue(to, value);
        }

        /// <summary>Copies one serialized value; false for what Unity does not serialize (dictionaries, events, delegates…).</summary>
        private static bool TryCopy(object? value, Dictionary<Object, Object> map, int depth, out object? copy)
        {
            copy = value;
            switch (value)
            {
                // Null stays null here, even in a field of a [Serializable] class type, where
                // Unity's copy would hold a new default instance instead.
                case null:
                case string:
                    return true;
                case Object o:
                    copy = map.TryGetValue(o, out Object? mapped) ? mapped : o;
                    return true;
                case Array array:
                {
                    Array made = Array.CreateInstance(array.GetType().GetElementType()!, array.Length);
                    for (int i = 0; i < array.Length; i++)
                        if (TryCopy(array.GetValue(i), map, depth + 1, out object? item)) made.SetValue(item, i);
                    copy = made;
                    return true;
                }
            }
            Type type = value.GetType();
            // Structs are copied as they are, so Unity objects inside a [Serializable] struct
            // still point to the originals, where Unity would point them to the copies.
            if (type.IsValueType) return true;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var made = (IList)Activator.CreateInstance(type);
                foreach (object? item in (IList)value)
                    made.Add(TryCopy(item, map, depth + 1, out object? itemCopy) ? itemCopy : null);
                copy = made;
                return true;
            }
            if (!type.IsSerializable || depth > 10 || type.Namespace?.StartsWith("System") == true || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null)
                return false;
            object nested = Activator.CreateInstance(type, true);
            CopyFields(value, nested, map, depth + 1);
            copy = nested;
            return true;
        }
    }
}

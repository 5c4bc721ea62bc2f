// Stand-in for Unity's JsonUtility.FromJson: reads the fields Unity's serializer would (public
// fields and [SerializeField] private ones, not [NonSerialized] ones, of [Serializable] types),
// matching JSON names to field names exactly. The parsing itself is System.Text.Json's.
using System;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions
        {
            IncludeFields = true,
            PropertyNameCaseInsensitive = false,
            PropertyNamingPolicy = null,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { UnityFieldsOnly } },
        };

        public static T FromJson<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, s_Options);
        }

        // Replaces System.Text.Json's members of an object type with the fields Unity serializes.
        static void UnityFieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            var type = info.Type;
            info.Properties.Clear();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerializedField(field)) continue;
                    var property = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    var f = field;
                    property.Get = owner => f.GetValue(owner);
                    property.Set = (owner, value) => f.SetValue(owner, value);
                    info.Properties.Add(property);
                }
            }
            // A new instance runs its constructor (field initialisers included), public or not.
            if (!type.IsValueType && !type.IsAbstract && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                info.CreateObject = () => Activator.CreateInstance(type, true);
        }

        static bool IsSerializedField(FieldInfo field)
        {
            if (field.IsInitOnly || field.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!field.IsPublic && !field.IsDefined(typeof(SerializeField), false)) return false;
            return IsSerializableType(field.FieldType, true);
        }

        // The types Unity's serializer writes that the game reads: plain values, strings,
        // [Serializable] classes, and one level of arrays of those.
        static bool IsSerializableType(Type type, bool allowCollection)
        {
            if (type.IsPrimitive || type == typeof(string)) return true;
            if (type.IsArray)
                return allowCollection && type.GetArrayRank() == 1 && IsSerializableType(type.GetElementType(), false);
            return type.IsDefined(typeof(SerializableAttribute), false);
        }
    }
}

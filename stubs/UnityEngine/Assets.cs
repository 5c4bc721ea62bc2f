// Stand-in for Unity's asset types Shader, Material, Font and TextAsset, and for Resources: this
// build has no Resources folder, so Load gives null; built-in resources exist, one per path.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>(StringComparer.Ordinal);

        Shader() { }

        // The shader files are missing art here, so any name gives a (cached) shader of that name.
        public static Shader Find(string name)
        {
            string key = name ?? "";
            if (s_Found.TryGetValue(key, out var shader) && !IsNull(shader)) return shader;
            shader = new Shader { name = key };
            s_Found[key] = shader;
            return shader;
        }
    }

    public class Material : Object
    {
        [SerializeField] Color m_Color = Color.white;

        public Material(Shader shader)
        {
            objectName = "";
        }

        public Color color { get { return m_Color; } set { m_Color = value; } }
    }

    public sealed class Font : Object
    {
        internal Font() { }
    }

    public class TextAsset : Object
    {
        [SerializeField] string m_Text = "";

        public TextAsset(string text) { m_Text = text ?? ""; }

        public string text { get { return m_Text; } }
    }

    public static class Resources
    {
        static readonly Dictionary<(Type, string), Object> s_Builtin = new Dictionary<(Type, string), Object>();

        // The build has no Resources folder: every path is a missing asset.
        public static T Load<T>(string path) where T : Object { return null; }

        // A built-in resource of that type, one per path, named by the path without extension
        // (Unity's "LegacyRuntime.ttf" is a Font named "LegacyRuntime").
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            string key = path ?? "";
            if (s_Builtin.TryGetValue((typeof(T), key), out var found) && !Object.IsNull(found)) return (T)found;
            T made = (T)Activator.CreateInstance(typeof(T), true);
            made.name = System.IO.Path.GetFileNameWithoutExtension(key);
            s_Builtin[(typeof(T), key)] = made;
            return made;
        }
    }
}

/*
 * Stand-in for Unity's Resources: loads from the Resources folder beside the program, where the
 * build merges every Resources folder. A ScriptableObject is read from a JSON file of its fields;
 * any other asset is read as text.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            var full = Path.Combine(AppContext.BaseDirectory, "Resources", path);
            var dir = Path.GetDirectoryName(full);
            var file = Directory.Exists(dir)
                ? Directory.GetFiles(dir, Path.GetFileName(full) + ".*").FirstOrDefault()
                : null;
            if (file == null)
            {
                return null;
            }

            var text = File.ReadAllText(file);
            Object asset = typeof(ScriptableObject).IsAssignableFrom(typeof(T))
                ? (Object)JsonConvert.DeserializeObject(text, typeof(T))
                : new TextAsset { text = text };
            asset.name = Path.GetFileName(full);
            return asset as T;
        }
    }
}

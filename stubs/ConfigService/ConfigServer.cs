/*
 * Stand-in for the game's remote config service: serves JSON documents, each carrying its
 * "revision", from the folder that CONFIG_SERVER_DIR names (by default config/ beside the program,
 * which the build fills from stubs/config). It answers on another thread, as a network call does.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ConfigService
{
    public class ConfigServerException : Exception
    {
        public readonly int code;

        public ConfigServerException(int code, string message) : base(message)
        {
            this.code = code;
        }
    }

    public static class ConfigServer
    {
        public const int DocumentNotFound = 404;

        public static Task<string> GetDocumentAsync(string documentName, string version)
        {
            return Task.Run(() =>
            {
                var path = Path.Combine(Environment.GetEnvironmentVariable("CONFIG_SERVER_DIR") ?? Path.Combine(AppContext.BaseDirectory, "config"), documentName + ".json");
                if (!File.Exists(path))
                {
                    throw new ConfigServerException(DocumentNotFound, $"document '{documentName}' (version {version}) not found");
                }
                return File.ReadAllText(path);
            });
        }

        public static async Task<string> GetRevisionAsync(string documentName)
        {
            return (string)JObject.Parse(await GetDocumentAsync(documentName, "0.0"))["revision"];
        }
    }
}

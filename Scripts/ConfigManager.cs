/*
 * Fetches configuration documents from the config server and keeps the last JSON and revision of
 * each, so that managers read their data from the cache and ask the server only whether a newer
 * revision exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using ConfigService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SharedLogicUtils.DataTypes;

namespace SharedLogicUtils.Config
{
    public static class ConfigManager
    {
        public enum ConfigDocumentType
        {
            card_filters,
            deck_import_data,
            card_databases_manifest,
        }

        private static readonly Dictionary<ConfigDocumentType, string> documentNames = new Dictionary<ConfigDocumentType, string>
        {
            { ConfigDocumentType.card_filters, "cardFilters" },
            { ConfigDocumentType.deck_import_data, "deckImportData" },
            { ConfigDocumentType.card_databases_manifest, "cardDatabasesManifest" },
        };

        // Read objects replace what a static member already holds, so no entry outlives its revision.
        private static readonly JsonSerializer replacingSerializer = JsonSerializer.Create(new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });

        private static readonly ConcurrentDictionary<string, (string json, string revision)> cache = new ConcurrentDictionary<string, (string json, string revision)>();

        /// <summary>
        /// Gives the document's JSON and caches it with its revision; on a server error onError
        /// gets the code and message, and the result is null.
        /// </summary>
        public static async Task<string> GetDocumentAsync(string documentName, string version, Action<ErrorResponse> onError)
        {
            try
            {
                var json = await ConfigServer.GetDocumentAsync(documentName, version);
                cache[documentName] = (json, (string)JObject.Parse(json)["revision"]);
                return json;
            }
            catch (ConfigServerException e)
            {
                onError?.Invoke(new ErrorResponse(e.code, e.Message));
                return null;
            }
        }

        /// <summary>
        /// Deserializes the member key of the cached document; path selects a token inside that
        /// member, and "" takes the member itself.
        /// </summary>
        public static T GetDataFromCachedConfig<T>(ConfigDocumentType type, string key, string path)
        {
            return JObject.Parse(cache[documentNames[type]].json)[key].SelectToken(path).ToObject<T>(replacingSerializer);
        }

        public static string GetRevisionFromCachedConfig(ConfigDocumentType type)
        {
            return cache.TryGetValue(documentNames[type], out var cached) ? cached.revision : null;
        }

        /// <summary>
        /// True when the server holds a newer revision than the cached one, or when none is cached.
        /// </summary>
        public static async Task<bool> IsNewerRevisionAvailable(ConfigDocumentType type)
        {
            var serverRevision = await ConfigServer.GetRevisionAsync(documentNames[type]);
            var cachedRevision = GetRevisionFromCachedConfig(type);
            return cachedRevision == null || long.Parse(serverRevision) > long.Parse(cachedRevision);
        }
    }
}

/*
 * One language's strings, read from its language file in Resources on another thread when they
 * are first asked for.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace LANNOLIX.Localization
{
    public class LocalizationTable : ILocalizationTable
    {
        public readonly string languageTag;
        /// <summary>
        /// All callers share one load task, which is created under the lock so that concurrent
        /// first calls start only one load.
        /// </summary>
        private Task<Dictionary<string, string>> loadTask;

        public LoadingStatus Status { get; private set; } = LoadingStatus.NotLoaded;

        public LocalizationTable(string languageTag)
        {
            this.languageTag = languageTag;
        }

        public static string ResourcePath(string languageTag) => "Localization/" + languageTag;

        public Task<Dictionary<string, string>> GetLocalizationsAsync(CancellationToken cancellationToken)
        {
            lock (this)
            {
                loadTask ??= Task.Run(Load);
            }
            // Cancelling ends only this caller's wait, not the load; a failed load keeps its
            // faulted task, so later calls fail again without a retry.
            return loadTask.WaitAsync(cancellationToken);
        }

        private Dictionary<string, string> Load()
        {
            // Status is written on the worker thread that runs the load.
            Status = LoadingStatus.Loading;
            var asset = Resources.Load<TextAsset>(ResourcePath(languageTag));
            if (asset == null)
            {
                Status = LoadingStatus.Failed;
                throw new FileNotFoundException($"No language file for '{languageTag}'");
            }
            var strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(asset.text);
            Status = LoadingStatus.Loaded;
            return strings;
        }
    }
}

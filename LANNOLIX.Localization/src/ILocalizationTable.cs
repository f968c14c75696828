/*
 * Describes a language's raw translation table, whose resource-id-to-string map is awaited through
 * a cancellable task. LoadingStatus names the stages a table load can be in.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace LANNOLIX.Localization
{
    /// <summary>
    /// Failed is kept apart from NotLoaded, so a load that went wrong can be told from one not yet
    /// started.
    /// </summary>
    public enum LoadingStatus
    {
        NotLoaded,
        Loading,
        Loaded,
        Failed,
    }

    /// <summary>
    /// Interface for the raw data returned by loading in the localization data for a language.
    /// </summary>
    public interface ILocalizationTable
    {
        /// <br>
        /// Waits until the source table is loaded and returns its resource ids and strings.<br>
        ///<br>
        /// Example usage:<br>
        /// myTable.GetLocalizationsAsync().ContinueWith(task => m_Localizations = task.Result);<br>
        /// Raises an AggregateException with an inner TaskCancelledException if cancelled while waiting.
        Task<Dictionary<string, string>> GetLocalizationsAsync(System.Threading.CancellationToken cancellationToken);
    }
}

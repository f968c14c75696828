/*
 * Keeps one deck-import rule set that is refreshed from the remote configuration service through a
 * time-gated request created in Awake, with at least 60 seconds between fetches. Start performs
 * only the first refresh. A fetch awaits the document while errors are collected into a static
 * error object, and success is judged by that list being empty. Only then is the cached
 * DeckImportData replaced and the callback invoked.
 */
using SharedLogicUtils.Config.Models;
using SharedLogicUtils.Config;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LANNOLIX;
using LANNOLIX.Commands;
using UnityEngine;

public class DeckImportDataManager : MonoSingleton<DeckImportDataManager>
{
    public DeckImportData DeckImportInfo => deckImportData;
    private DeckImportData deckImportData;

    /// <summary>
    /// Built in Awake, and RequestDeckImportData returns immediately while it is null.
    /// </summary>
    private ProfileServiceManager.TimeGatedRequest deckImportDataRequest;
    private Coroutine deckImportDataRequestCo;

    private void Awake()
    {
        base.Awake();

        deckImportDataRequest = new ProfileServiceManager.TimeGatedRequest(
            FetchDeckImportDataFromConfigService,
            timeToElapseBetweenRequests: 60f
        );
    }

    public IEnumerator Start()
    {
        yield return RequestDeckImportData(null);
    }

    /// <summary>
    /// Static collector that is cleared at the start of each fetch so earlier errors do not count.
    /// </summary>
    private static readonly SharedLogicUtils.DataTypes.ErrorResponse deckImportDataErr = new SharedLogicUtils.DataTypes.ErrorResponse();

    private static async Task<bool> FetchDeckImportDataFromConfigService()
    {
        deckImportDataErr.errors.Clear();
        var errHandler = ParamCommand.Obtain<SharedLogicUtils.DataTypes.ErrorResponse, SharedLogicUtils.DataTypes.ErrorResponse>(
            deckImportDataErr,
            (self, response) => { self.errors.AddRange(response.errors); }
        );
        // Automatic recycling is off so the command is still usable after the await and is
        // recycled explicitly.
        errHandler.AutoRecycle = false;
        await ConfigManager.GetDocumentAsync("deckImportData", "0.0", errHandler.Execute);
        errHandler.Recycle();
        return deckImportDataErr.errors.Count == 0;
    }
    
    public IEnumerator RequestDeckImportData(System.Action onDataRefreshed)
    {
        if (deckImportDataRequest == null)
        {
            yield break;
        }

        yield return deckImportDataRequest.DoRequest();

        // Anything other than REQUEST_SUCCESS keeps the previous deckImportData and skips the
        // callback.
        switch (deckImportDataRequest.GetResult())
        {
            case ProfileServiceManager.TimeGatedRequest.ResultCode.REQUEST_FAILED:
            {
                break;
            }
            case ProfileServiceManager.TimeGatedRequest.ResultCode.REQUEST_SUCCESS:
            {
                // Unlike the card filters, no runtime setup follows, so the deserialized object is
                // used as is.
                deckImportData = ConfigManager.GetDataFromCachedConfig<DeckImportData>(
                    ConfigManager.ConfigDocumentType.deck_import_data,
                    "deckImportData",
                    ""
                );
                onDataRefreshed?.Invoke();
                break;
            }
        }
    }
}

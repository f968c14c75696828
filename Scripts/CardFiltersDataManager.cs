/*
 * Keeps one card-filter configuration object that is refreshed from the remote configuration
 * service through a time-gated request built in Awake, with at least 60 seconds between fetches.
 * Start runs the first refresh and then sets default option states for one game mode. Each refresh
 * awaits a document fetch that gathers errors into a static error object. Only a successful result
 * replaces the cached data, builds its runtime data and notifies the caller.
 */
using SharedLogicUtils.Config;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SharedLogicUtils.Config.Models;
using LANNOLIX;
using LANNOLIX.Commands;
using UnityEngine;

public class CardFiltersDataManager : MonoSingleton<CardFiltersDataManager>
{
    public CardFiltersData CardFilters => cardFiltersData;
    private CardFiltersData cardFiltersData;

    /// <summary>
    /// Built in Awake, and RequestCardFiltersData exits at once while it is still null.
    /// </summary>
    private ProfileServiceManager.TimeGatedRequest cardFiltersRequest;
    private Coroutine cardFiltersRequestCo;

    private void Awake()
    {
        base.Awake();

        cardFiltersRequest = new ProfileServiceManager.TimeGatedRequest(
            FetchCardFiltersDataFromConfigService,
            timeToElapseBetweenRequests: 60f
        );
    }

    public IEnumerator Start()
    {
        yield return RequestCardFiltersData(null);
        CardFilters?.SetDefaultOptionStates(MatchLogic.GameMode.GOMARAE);
    }

    public IEnumerator RequestCardFiltersData(System.Action onCardFiltersDataRefreshed)
    {
        if (cardFiltersRequest == null)
        {
            yield break;
        }

        // GetResult is read only after this yield, so the switch sees the outcome of the request
        // just made.
        yield return cardFiltersRequest.DoRequest();

        // Only REQUEST_SUCCESS changes state, so on any other code the previous cardFiltersData
        // and its runtime data stay in place and the callback is not run.
        switch (cardFiltersRequest.GetResult())
        {
            case ProfileServiceManager.TimeGatedRequest.ResultCode.REQUEST_FAILED:
            {
                break;
            }
            case ProfileServiceManager.TimeGatedRequest.ResultCode.REQUEST_SUCCESS:
            {
                // Data is read from the cached config rather than fetched again, and runtime data
                // is built before the callback so listeners see a ready object.
                cardFiltersData = ConfigManager.GetDataFromCachedConfig<CardFiltersData>(
                    ConfigManager.ConfigDocumentType.card_filters,
                    "cardFilters",
                    ""
                );
                cardFiltersData.InitializeRuntimeData();
                onCardFiltersDataRefreshed?.Invoke();
                break;
            }
        }
    }

    /// <summary>
    /// Static collector that the error callback appends to; it is cleared at the start of each
    /// fetch so old errors do not count.
    /// </summary>
    private static readonly SharedLogicUtils.DataTypes.ErrorResponse cardFiltersErr = new SharedLogicUtils.DataTypes.ErrorResponse();

    private static async Task<bool> FetchCardFiltersDataFromConfigService()
    {
        cardFiltersErr.errors.Clear();
        var errHandler = ParamCommand.Obtain<SharedLogicUtils.DataTypes.ErrorResponse, SharedLogicUtils.DataTypes.ErrorResponse>(
            cardFiltersErr,
            (self, response) => { self.errors.AddRange(response.errors); }
        );
        // Automatic recycling is off so the command stays alive through the await and is recycled
        // explicitly afterwards.
        errHandler.AutoRecycle = false;
        await ConfigManager.GetDocumentAsync("cardFilters", "0.0", errHandler.Execute);
        errHandler.Recycle();
        // An empty error list counts as success, and the time-gated request was built around this
        // bool.
        return cardFiltersErr.errors.Count == 0;
    }
}

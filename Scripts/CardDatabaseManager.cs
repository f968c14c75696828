/*
 * Loads the card databases: Start fetches the cardDatabasesManifest document through ConfigManager,
 * then each card database document that it lists, and indexes their cards by id.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using CardDatabase.DataAccess;
using Newtonsoft.Json.Linq;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using UnityEngine;

public class CardDatabaseManager : ManagerSingleton<CardDatabaseManager>
{
    private readonly Dictionary<string, CardDataRow> cards = new Dictionary<string, CardDataRow>();

    /// <summary>
    /// The names of the card database documents, set once all of them have been loaded.
    /// </summary>
    public List<string> cardDbConfigDocs { get; private set; }

    private IEnumerator Start()
    {
        var manifestTask = ConfigManager.GetDocumentAsync("cardDatabasesManifest", "0.0", OnConfigError);
        yield return WaitFor(manifestTask);
        if (manifestTask.Result == null)
        {
            yield break;
        }

        var docs = ConfigManager.GetDataFromCachedConfig<List<string>>(ConfigManager.ConfigDocumentType.card_databases_manifest, "cardDatabases", "");
        foreach (var doc in docs)
        {
            var docTask = ConfigManager.GetDocumentAsync(doc, "0.0", OnConfigError);
            yield return WaitFor(docTask);
            foreach (var row in JObject.Parse(docTask.Result ?? "{\"cards\":[]}")["cards"].ToObject<List<CardDataRow>>())
            {
                cards[row.CardID] = row;
            }
        }
        cardDbConfigDocs = docs;
    }

    private static IEnumerator WaitFor(Task task)
    {
        while (!task.IsCompleted)
        {
            yield return null;
        }
    }

    private static void OnConfigError(ErrorResponse response)
    {
        Debug.LogError($"CardDatabaseManager: {response}");
    }

    /// <summary>
    /// The card with that id, or null when no loaded database holds it.
    /// </summary>
    public CardDataRow TryGetCardFromDatabase(string cardId)
    {
        return cards.TryGetValue(cardId, out var row) ? row : null;
    }
}

/*
 * Stand-ins for the renderer, audio, asset bundles, scene loading, transitions and the match engine.
 * Each prints the call it receives with its arguments; scene loads and transitions run over frames,
 * and MatchNetworkParser.ParseBoard records each board card so that CardInfo.Get finds it.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RainierClientSDK;
using UnityEngine;

public enum AvatarLighting
{
    BattleIntro,
    Match,
}

public enum AvatarCameraViewMode
{
    FullBody,
    Head,
}

public class AvatarManager : MonoBehaviour
{
    public void PauseAvatarCameras() => Console.WriteLine("[AvatarManager] PauseAvatarCameras()");
    public void ResumeAvatarCameras(bool inMatch) => Console.WriteLine($"[AvatarManager] ResumeAvatarCameras({inMatch})");
    public void ParentAvatars() => Console.WriteLine("[AvatarManager] ParentAvatars()");
    public void LoadLighting(bool local, AvatarLighting lighting) => Console.WriteLine($"[AvatarManager] LoadLighting({local}, {lighting})");
    public void SetAvatarViewMode(AvatarCameraViewMode mode) => Console.WriteLine($"[AvatarManager] SetAvatarViewMode({mode})");
    public void PlayEmote(string emoteName) => Console.WriteLine($"[AvatarManager] PlayEmote({emoteName})");
}

public class RainierAudioParam
{
    public enum EvolveOrTimerParam
    {
        Neither,
    }
}

public class RainierAudio : MonoBehaviour
{
    public void SetAmbientEvolveParamTimer(RainierAudioParam.EvolveOrTimerParam param) => Console.WriteLine($"[RainierAudio] SetAmbientEvolveParamTimer({param})");
    public void SetParamEvolveTimerToAmbient() => Console.WriteLine("[RainierAudio] SetParamEvolveTimerToAmbient()");
}

public class GlobalAudioCollection : ManagerSingleton<GlobalAudioCollection>
{
    public enum MusicState
    {
        ToBattleFromFrontEnd,
        VersusMusic,
    }

    public void SetMusicState(MusicState state) => Console.WriteLine($"[GlobalAudioCollection] SetMusicState({state})");
}

public enum TransitionType
{
    FadeInOut,
}

public class TransitionManager : MonoBehaviour
{
    private bool inTransition;

    /// <summary>
    /// Runs the action inside the transition; InTransition is true until it has finished.
    /// </summary>
    public void PerformTransitionAction(TransitionType type, IEnumerator action)
    {
        inTransition = true;
        StartCoroutine(Transition(type, action));
    }

    private IEnumerator Transition(TransitionType type, IEnumerator action)
    {
        Console.WriteLine($"[TransitionManager] {type} start");
        yield return action;
        Console.WriteLine($"[TransitionManager] {type} end");
        inTransition = false;
    }

    public bool InTransition() => inTransition;
}

public class MatchManager : MonoSingleton<MatchManager>
{
    public NetworkMatchController.MatchDetails startedMatch;

    public void StartGame(NetworkMatchController.MatchDetails match)
    {
        startedMatch = match;
        Console.WriteLine($"[MatchManager] StartGame(match {match.matchID}, {match.matchOrientation})");
    }
}

public class CardInfo
{
    internal static readonly ConcurrentDictionary<string, CardInfo> boardCards = new ConcurrentDictionary<string, CardInfo>();

    public bool isPlayer1;

    public static CardInfo Get(string entityId) => boardCards.TryGetValue(entityId, out var card) ? card : null;
}

public static class MatchNetworkParser
{
    public static void QueueNetworkOperation(MatchOperationResult result, List<ActionModification> modifications) =>
        Console.WriteLine($"[MatchNetworkParser] QueueNetworkOperation({result.operation}, {modifications.Count} modifications)");

    public static void ParseBoard(MatchBoard board)
    {
        foreach (var card in board.cards)
        {
            CardInfo.boardCards[card.entityID] = new CardInfo { isPlayer1 = card.isPlayer1 };
        }
        Console.WriteLine($"[MatchNetworkParser] ParseBoard({board.cards.Count} cards)");
    }

    public static void UpdateCardCount(int[] deckCounts) => Console.WriteLine($"[MatchNetworkParser] UpdateCardCount({string.Join(", ", deckCounts)})");
    public static void OnInputRequested(PlayerSelection selection) => Console.WriteLine($"[MatchNetworkParser] OnInputRequested({selection.prompt})");
    public static void OnOpponentInputRequested(OpponentSelectionInfo info) => Console.WriteLine($"[MatchNetworkParser] OnOpponentInputRequested({info.count})");
    public static void MessageSent(string message, MessageType type) => Console.WriteLine($"[MatchNetworkParser] MessageSent({message}, {type})");
}

public class TestSetBoardState : MonoBehaviour
{
    public void SetState(object[] info) => Console.WriteLine($"[TestSetBoardState] SetState({string.Join(", ", info)})");
}

public class OperationSaver : MonoBehaviour
{
    public void SetOperation(string[] info) => Console.WriteLine($"[OperationSaver] SetOperation({string.Join(", ", info)})");
}

namespace LANNOLIX.SceneManagement
{
    public class SceneLoad
    {
        public static readonly SceneLoad Instance = new SceneLoad();

        public IEnumerator LoadSceneAsync(string sceneName) => Load("LoadSceneAsync", sceneName);
        public IEnumerator LoadSceneAdditiveAsync(string sceneName) => Load("LoadSceneAdditiveAsync", sceneName);
        public IEnumerator UnloadSceneAsync(string sceneName) => Load("UnloadSceneAsync", sceneName);

        private static IEnumerator Load(string operation, string sceneName)
        {
            Console.WriteLine($"[SceneLoad] {operation}({sceneName})");
            yield return null;
            Console.WriteLine($"[SceneLoad] {operation}({sceneName}) done");
        }
    }
}

namespace LANNOLIX.AssetBundleSystem
{
    public class AssetBundleManager
    {
        public struct LoadParams
        {
            public string bundleName;
            public bool keepAlive;
            public string bundleKey;
        }
    }

    public class ResourceManager : MonoBehaviour
    {
        public IEnumerator PreloadSleeves(AssetBundleManager.LoadParams loadParams, bool isLocal)
        {
            Console.WriteLine($"[ResourceManager] PreloadSleeves({loadParams.bundleKey}/{loadParams.bundleName}, keepAlive {loadParams.keepAlive}, local {isLocal})");
            yield return null;
        }
    }
}

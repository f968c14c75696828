/*
 * Stand-ins for the hub screen's UI (matchmaking overlay, error popups, mode selection) and for the
 * third-party main-thread dispatcher. The UI stand-ins print each call they receive.
 */
using System;
using System.Collections.Generic;
using MatchLogic;
using SharedLogicUtils.DataTypes;
using UnityEngine;

namespace LANNOLIX.UI
{
    public class MatchmakingOverlay
    {
        public void OnJoinGame() => Console.WriteLine("[Overlay] OnJoinGame()");
        public void OnRequeue() => Console.WriteLine("[Overlay] OnRequeue()");
        public void MatchCreated() => Console.WriteLine("[Overlay] MatchCreated()");
    }

    public class OverlayManager : MonoBehaviour
    {
        public readonly MatchmakingOverlay matchmakingOverlay = new MatchmakingOverlay();

        public void CloseOverlay(MatchmakingOverlay overlay) => Console.WriteLine("[Overlay] CloseOverlay(matchmakingOverlay)");
    }
}

/// <summary>
/// The mode and queue that the player picked on the hub screen.
/// </summary>
public static class HUBGameModeController
{
    public static GameMode gameMode = GameMode.NotSet;
    public static GameplayType gameplayType = GameplayType.NotSet;
}

public static class MatchErrorController
{
    public static readonly ErrorResponse debugErrorResponse = new ErrorResponse(99999, "forced debug error");

    public static void Initialize() => Console.WriteLine("[MatchErrorController] Initialize()");

    /// <summary>
    /// Off unless MATCH_FORCE_DEBUG_ERROR is set to true.
    /// </summary>
    public static bool IsForcingDebugError() => Environment.GetEnvironmentVariable("MATCH_FORCE_DEBUG_ERROR") == "true";

    public static void OpenCardDataMismatchPopup() => Console.WriteLine("[MatchErrorController] OpenCardDataMismatchPopup()");

    public static void HandleMatchmakeError(NetworkMatchController.MatchmakeErrorContext context, ErrorResponse response) =>
        Console.WriteLine($"[MatchErrorController] HandleMatchmakeError({response})");
}

/// <summary>
/// Runs actions queued from any thread on the main thread, in Update.
/// </summary>
public class UnityMainThreadDispatcher : MonoBehaviour
{
    private static UnityMainThreadDispatcher sceneInstance;
    private readonly Queue<Action> queue = new Queue<Action>();

    public static UnityMainThreadDispatcher Instance() => sceneInstance;

    private void Awake()
    {
        sceneInstance = this;
    }

    public void Enqueue(Action action)
    {
        lock (queue)
        {
            queue.Enqueue(action);
        }
    }

    private void Update()
    {
        while (true)
        {
            Action action;
            lock (queue)
            {
                if (queue.Count == 0)
                {
                    return;
                }
                action = queue.Dequeue();
            }
            action();
        }
    }
}

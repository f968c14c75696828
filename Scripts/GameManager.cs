/*
 * Game-wide queries about the device.
 */
using UnityEngine;

public static class GameManager
{
    public static bool IsLandscapeAspectRatio() => Screen.width > Screen.height;
}

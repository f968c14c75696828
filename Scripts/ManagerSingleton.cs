/*
 * Base for managers that live for the whole session: the static instance is the one found in the
 * scene, or one created on its own object on first use.
 */
using UnityEngine;

public class ManagerSingleton<T> : MonoBehaviour where T : MonoBehaviour, new()
{
    private static T cachedInstance;

    public static T instance
    {
        get
        {
            if (!cachedInstance)
            {
                cachedInstance = FindObjectOfType<T>() ?? new GameObject(typeof(T).Name).AddComponent<T>();
            }
            return cachedInstance;
        }
    }
}

/*
 * Base for scene components of which one is placed in the scene: Awake records the component as
 * the static instance.
 */
using UnityEngine;

public class MonoSingleton<T> : MonoBehaviour where T : MonoBehaviour
{
    /// <summary>
    /// The component whose Awake ran last; null until one has been added to the scene.
    /// </summary>
    public static T instance { get; private set; }

    protected void Awake()
    {
        instance = this as T;
    }
}

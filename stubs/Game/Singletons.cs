// Stand-in for the game's singleton base classes, written from what the mod calls.
using Mirror;
using UnityEngine;

/// <summary>A behaviour of which one instance is live at a time, reachable through Instance while enabled.</summary>
public abstract class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
{
    private static T instance;

    // Unity's null check: a destroyed instance reads as absent.
    public static bool HasInstance => instance != null;

    public static T Instance => instance;

    // Registered while enabled, so a level being unloaded stops answering at once.
    protected virtual void Awake() => instance = (T)this;

    protected virtual void OnEnable() => instance = (T)this;

    protected virtual void OnDisable()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }
}

/// <summary>The networked variant: one instance at a time, reachable through Instance.</summary>
public abstract class SingletonNetworkBehaviour<T> : NetworkBehaviour where T : SingletonNetworkBehaviour<T>
{
    private static T instance;

    public static bool HasInstance => instance != null;

    public static T Instance => instance;

    // Registered while enabled, so a level being unloaded stops answering at once.
    protected virtual void Awake() => instance = (T)this;

    protected virtual void OnEnable() => instance = (T)this;

    protected virtual void OnDisable()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }
}

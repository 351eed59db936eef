namespace SysInfoWpf.UI;

/// <summary>Small helpers for building UI in code.</summary>
public static class FluentExtensions
{
    /// <summary>Runs <paramref name="set"/> on the object and returns it, for use inside an initializer.</summary>
    public static T With<T>(this T obj, Action<T> set)
    {
        set(obj);
        return obj;
    }
}

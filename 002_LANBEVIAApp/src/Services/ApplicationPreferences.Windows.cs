/*
 * Stores preferences in the Windows local settings container and reads them back as the requested
 * type, returning the caller's fallback when a key is missing or its value cannot be converted.
 */
using LANBEVIA.Core.Services;
using Windows.Storage;

namespace LANBEVIA.App.Services;

public sealed class WindowsApplicationPreferences : IApplicationPreferences
{
    private ApplicationDataContainer Container => ApplicationData.Current.LocalSettings;

    public T Get<T>(string key, T fallback)
    {
        return Container.Values.TryGetValue(key, out var value)
            ? Convert(value, fallback)
            : fallback;
    }

    public void Set<T>(string key, T value)
    {
        Container.Values[key] = value;
    }

    public void Remove(string key)
    {
        Container.Values.Remove(key);
    }

    private static T Convert<T>(object? value, T fallback)
    {
        try
        {
            if (value is null)
            {
                return fallback;
            }
            if (value is T typed)
            {
                return typed;
            }
            // Values not already of type T go through ChangeType, so a stored int can be read as
            // double; conversion failures reach the catch.
            return (T)System.Convert.ChangeType(value, typeof(T));
        }
        catch
        {
            return fallback;
        }
    }
}

/*
 * The picture files the game's web UI can load, indexed once by name from the web UI folder under
 * the game's streaming assets. Resolve turns an item's WebIcon or Icon name into the address the
 * page loads it by, relative to that folder.
 */
using UnityEngine;

namespace Notifications.Adapters;

internal sealed class IconIndex
{
    private static readonly string[] Pictures = [".png", ".jpg", ".jpeg", ".webp"];
    private readonly Dictionary<string, string> _addresses;

    public IconIndex(Dictionary<string, string> addresses)
    {
        _addresses = addresses;
    }

    public static IconIndex Empty { get; } = new(new Dictionary<string, string>());

    /// <summary>The address of the picture named raw, with or without a folder or ending, or null.</summary>
    public string? Resolve(string? raw) =>
        string.IsNullOrEmpty(raw) ? null : _addresses.GetValueOrDefault(Path.GetFileNameWithoutExtension(raw));

    /// <summary>Every picture under the folder, by its name; the first found of a name wins.</summary>
    public static IconIndex Of(string folder)
    {
        var addresses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
        {
            if (Pictures.Contains(Path.GetExtension(file).ToLowerInvariant()))
            {
                addresses.TryAdd(Path.GetFileNameWithoutExtension(file), Path.GetRelativePath(folder, file).Replace('\\', '/'));
            }
        }

        return new IconIndex(addresses);
    }
}

internal static class WebIcons
{
    private static IconIndex? _shared;

    /// <summary>One index for the process, built on first use; a folder that can't be read is logged once and gives Empty.</summary>
    public static IconIndex Shared(Action<string> log)
    {
        if (_shared is not null)
        {
            return _shared;
        }

        string folder = Path.Combine(Application.streamingAssetsPath, "WebUI");
        try
        {
            _shared = IconIndex.Of(folder);
        }
        catch (Exception ex)
        {
            log("could not read the web UI's pictures in " + folder + ", so notices show none: " + ex.Message);
            _shared = IconIndex.Empty;
        }

        return _shared;
    }
}

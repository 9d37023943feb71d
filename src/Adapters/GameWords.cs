/*
 * Looks up display names for items, buffs, survivors and system locks in the game's ConfigManager.
 * Each lookup goes through the same guarded Read, so a missing manager or a table that throws
 * gives null instead of an exception. Every name first tries its localized key through Localized,
 * which rejects the key echoed back, and then falls back to the row's _Local field. NonEmpty turns
 * empty strings into null, so callers test for one case only. Item icons are resolved through the
 * IconIndex passed in, or IconIndex.Empty when none is given.
 */
using GameCore.HotUpdate;
using Notifications.Core;
using System;

namespace Notifications.Adapters;

/// <summary>
/// Names for the notices, read from the game's own config tables in the game's
/// current language.
/// </summary>
internal sealed class GameWords : IViewWords, IGameWords
{
    private readonly IconIndex _icons;

    public GameWords(IconIndex? icons = null)
    {
        // Read once at construction, so a language change later is not reflected by this instance.
        IsChinese = GameState.IsChinese();
        _icons = icons ?? IconIndex.Empty;
    }

    public bool IsChinese { get; }

    /// <summary>
    /// A constant_text id's own display text, or null when it has none.
    /// </summary>
    public string Constant(string id)
    {
        try
        {
            // Any exception from the constant-text lookup becomes null, the same answer as an id
            // with no text.
            return NonEmpty(ConstantTextTools.ToConstantTextOrEmpty(id));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public string? ItemName(int configId)
    {
        return Read(config =>
        {
            Config_Item item = config.Get_Config_Item(configId);
            if (item is null)
            {
                return null;
            }

            // Example: an item whose ItemName key is missing from the current table gets the key
            // back from GetLocalTxt, Localized returns null, and ItemName_Local is used instead.
            return Localized(config, item.ItemName) ?? NonEmpty(item.ItemName_Local);
        });
    }

    /// <summary>
    /// The item's <c>WebIcon</c>, or its <c>Icon</c> when it has none, resolved
    /// through the icon index.
    /// </summary>
    public string? ItemIcon(int configId)
    {
        string? raw = Read(config =>
        {
            Config_Item item = config.Get_Config_Item(configId);
            if (item is null)
            {
                return null;
            }

            return NonEmpty(item.WebIcon) ?? NonEmpty(item.Icon);
        });

        // Resolve is handed null when the manager or the item row is missing or both icon fields
        // are empty.
        return _icons.Resolve(raw);
    }

    /// <summary>
    /// A buff's name; an id of 0 or less means no buff.
    /// </summary>
    public string? BuffName(int buffId)
    {
        if (buffId <= 0)
        {
            return null;
        }

        return Read(config =>
        {
            Config_Buff buff = config.Get_Config_Buff(buffId);
            if (buff is null)
            {
                return null;
            }

            return Localized(config, buff.Name) ?? NonEmpty(buff.Name_Local);
        });
    }

    public string? SurvivorName(int playerSelectId)
    {
        return Read(config =>
        {
            Config_PlayerSelect survivor = config.Get_Config_PlayerSelect(playerSelectId);
            if (survivor is null)
            {
                return null;
            }

            return Localized(config, survivor.Name) ?? NonEmpty(survivor.Name_Local);
        });
    }

    /// <summary>
    /// A lock's name and the text under it, through the system's own
    /// SysName/Tips keys.
    /// </summary>
    public (string? Name, string? Tips) SystemLock(int systemId)
    {
        // Set inside the lambda so one Read call yields both values; it stays null when the
        // manager or the lock row is missing.
        string? tips = null;
        string? name = Read(config =>
        {
            Config_SystemLock system = config.Get_Config_SystemLock(systemId);
            if (system is null)
            {
                return null;
            }

            tips = Localized(config, system.Tips) ?? NonEmpty(system.Tips_Local);
            return Localized(config, system.SysName) ?? NonEmpty(system.SysName_Local);
        });

        return (name, tips);
    }

    private static string? Read(Func<ConfigManager, string?> read)
    {
        try
        {
            // A null manager gives null without calling read.
            ConfigManager config = GameSingleton.Existing<ConfigManager>();
            return config is null ? null : read(config);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// <c>GetLocalTxt</c>'s own answer; it returns the key unchanged for a key
    /// not in the current language's table, and that answer is not a name.
    /// </summary>
    private static string? Localized(ConfigManager config, string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        string text = config.GetLocalTxt(key);
        // The comparison with key is what rejects an echoed key: GetLocalTxt("X") returning "X"
        // counts as no translation.
        if (!string.IsNullOrEmpty(text) && text != key)
        {
            return text;
        }

        return null;
    }

    private static string? NonEmpty(string text)
    {
        return string.IsNullOrEmpty(text) ? null : text;
    }
}

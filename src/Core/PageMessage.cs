/*
 * Turns the page's text reports into a closed set of records. Parse strips the shared prefix if
 * present, splits a command from its argument at the first bar, and picks a record by command.
 * Numeric commands become a record only when their argument parses; any other text becomes Unknown
 * rather than throwing.
 */
using System;
using System.Globalization;

namespace Notifications.Core;

/// <summary>
/// A report from the phone's page.
/// </summary>
public abstract record PageMessage
{
    public const string Prefix = "slmod|notifications|";

    /// <summary>
    /// The private constructor means only the nested records can derive, so a switch over them sees
    /// every case.
    /// </summary>
    private PageMessage()
    {
    }

    /// <summary>One of our reports, told by the prefix every one of them shares.</summary>
    public static bool IsOurs(string message) => message is not null && message.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// Reads a report, with or without its prefix; one that cannot be read
    /// becomes <see cref="Unknown"/>.
    /// </summary>
    public static PageMessage Parse(string message)
    {
        // A null message is not ours, so body stays null and IndexOf throws a
        // NullReferenceException; Parse needs a non-null message.
        string body = IsOurs(message) ? message[Prefix.Length..] : message;
        int gap = body.IndexOf('|');
        string command = gap < 0 ? body : body[..gap];
        // Only the first bar splits, so later bars stay in the argument: "diag|a|b" gives
        // Diag("a|b"), and a bare "resync" gets an empty argument.
        string argument = gap < 0 ? "" : body[(gap + 1)..];
        // NumberStyles.None rejects signs, spaces and separators, so "open|-3", "open|" or a value
        // beyond long's range falls through to Unknown, which holds the body without the prefix.
        return command switch
        {
            "open" when long.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out long seq) => new Open(seq),
            "seen" when long.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out long mark) => new Seen(mark),
            "read" when long.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out long read) => new Read(read),
            "clear" when long.TryParse(argument, NumberStyles.None, CultureInfo.InvariantCulture, out long cleared) => new Clear(cleared),
            "noscript" => new NoScript(),
            "resync" => new Resync(),
            "diag" => new Diag(argument),
            _ => new Unknown(body),
        };
    }

    /// <summary>The page was opened at this report.</summary>
    public sealed record Open(long Seq) : PageMessage;
    /// <summary>How much of the store the page has now seen.</summary>
    public sealed record Seen(long Mark) : PageMessage;
    /// <summary>One report was opened and read on the phone.</summary>
    public sealed record Read(long Seq) : PageMessage;
    /// <summary>Everything through this much of the store is dismissed from here.</summary>
    public sealed record Clear(long Mark) : PageMessage;
    /// <summary>JavaScript is off in the page.</summary>
    public sealed record NoScript : PageMessage;
    /// <summary>The page lost its board and wants it sent again.</summary>
    public sealed record Resync : PageMessage;
    /// <summary>Anything else the page had to say.</summary>
    public sealed record Diag(string Text) : PageMessage;
    /// <summary>A report that could not be read.</summary>
    public sealed record Unknown(string Text) : PageMessage;
}

/*
 * Sends each note to the BepInEx log and appends it, timestamped, to the mod's own file. Write
 * picks error or info level with HookFailure.Is and then hands the line to WriteFileOnly, which
 * serializes file access under _gate. The writer is opened lazily on the first line and dropped
 * after any write failure, so the next line tries to open it again.
 */
using BepInEx.Logging;
using Notifications.Core;
using System;
using System.IO;

namespace Notifications.Adapters;

/// <summary>
/// The game's log plus a file of the mod's own.
///
/// The file is opened once and left open rather than opened for every line.
/// </summary>
internal sealed class NoteLog
{
    private readonly ManualLogSource _bepinex;
    private readonly string _path;
    private readonly object _gate = new object();
    /// <summary>
    /// Null until the first line and after any failure; only touched under _gate.
    /// </summary>
    private StreamWriter _file;

    public NoteLog(ManualLogSource bepinex, string path)
    {
        _bepinex = bepinex;
        _path = path;
    }

    /// <summary>
    /// Writes to the game's log, as an error when <see cref="HookFailure.Is"/>,
    /// and then to the file.
    /// </summary>
    public void Write(string message)
    {
        try
        {
            if (HookFailure.Is(message))
            {
                _bepinex.LogError(message);
            }
            else
            {
                _bepinex.LogInfo(message);
            }
        }
        catch (Exception)
        {
            // The game's log can be closed during teardown while our file is still
            // good; no note is worth a second error in the game.
        }

        WriteFileOnly(message);
    }

    /// <summary>
    /// The file alone, with a timestamp.
    /// </summary>
    public void WriteFileOnly(string message)
    {
        lock (_gate)
        {
            // Local time to the millisecond, so lines written within the same second can still be
            // told apart.
            AppendToFile($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
        }
    }

    private void AppendToFile(string line)
    {
        try
        {
            _file ??= OpenFile();
            _file.WriteLine(line);
        }
        catch (Exception)
        {
            // No writable file is not a reason to stop telling the game's log.
            // The handle will reopen at the next line.
            CloseFile();
        }
    }

    /// <summary>
    /// Append-only and shared with other readers and writers. AutoFlush puts each
    /// line on disk as it is written.
    /// </summary>
    private StreamWriter OpenFile()
    {
        return new StreamWriter(
            new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
        {
            AutoFlush = true,
        };
    }

    private void CloseFile()
    {
        try
        {
            _file?.Dispose();
        }
        catch (Exception)
        {
        }

        // Cleared even when Dispose threw, so the next AppendToFile opens a fresh handle.
        _file = null;
    }
}

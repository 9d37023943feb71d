/*
 * Persists each save's history snapshot as a UTF-8 file in one folder and reads it back. Write
 * only queues the snapshot under _gate and starts a thread-pool worker when none is running.
 * WriteWaiting drains the queue one file at a time, and WriteNow serializes each snapshot and
 * swaps it in through a .tmp file. Read and SetAside first call Settle, which waits on the same
 * gate until the worker pulses that it is done. A write failure stays in _failure until
 * TakeFailure hands it out.
 */
using Notifications.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Notifications.Adapters;

/// <summary>
/// One file per save, written whole and atomically so a crash mid-write leaves the
/// old file rather than half of one.
///
/// The write never runs on the game loop: snapshots are queued and a single worker
/// on the thread pool serializes and writes them. The lock is held only while the
/// queue is touched, never across serialization or disk.
/// </summary>
internal sealed class HistoryFiles : IHistoryStore
{
    /// <summary>
    /// No byte-order mark is written, and reads decode with the same encoding.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private readonly object _gate = new object();
    private readonly string _folder;
    /// <summary>
    /// Keyed by file name, so two writes to one file before the worker reaches it leave only the
    /// later snapshot.
    /// </summary>
    private readonly Dictionary<string, HistorySnapshot> _waiting = new Dictionary<string, HistorySnapshot>();
    /// <summary>
    /// True from the moment Write claims the worker until WriteWaiting finds the queue empty;
    /// Settle waits on this flag.
    /// </summary>
    private bool _isWriting;
    /// <summary>
    /// Only the most recent failure is kept; an earlier one not yet taken is overwritten.
    /// </summary>
    private string _failure;

    public HistoryFiles(string folder)
    {
        _folder = folder;
    }

    /// <summary>
    /// How long a read or a move waits for a write in flight.
    /// </summary>
    private static readonly TimeSpan ReadWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Waits out whatever write is in flight before reading, so a write-then-read
    /// returns that save rather than the one before it. A timeout reads whatever is
    /// on disk.
    /// </summary>
    public StoredText Read(string fileName)
    {
        // Without this, reopening a save mid-write could read the older file.
        Settle(ReadWait);
        try
        {
            string path = PathOf(fileName);
            return File.Exists(path)
                ? new StoredText.Found(File.ReadAllText(path, Utf8))
                : new StoredText.Missing();
        }
        catch (Exception ex)
        {
            // Unreadable carries the exception message, while an absent file is Missing rather
            // than an error.
            return new StoredText.Unreadable(ex.Message);
        }
    }

    /// <summary>
    /// Queues the newest snapshot for the file, replacing any not yet written, and
    /// keeps one worker whenever there is work. Failures while writing are reported
    /// by <see cref="TakeFailure"/> rather than raised.
    /// </summary>
    public string Write(string fileName, HistorySnapshot snapshot)
    {
        lock (_gate)
        {
            _waiting[fileName] = snapshot;
            // The worker ends only once nothing is waiting, under this gate, so a
            // snapshot queued while it runs is always written by it.
            if (_isWriting)
            {
                return null;
            }

            _isWriting = true;
        }

        try
        {
            ThreadPool.QueueUserWorkItem(_ => WriteWaiting());
            return null;
        }
        catch (Exception ex)
        {
            // The pool refused the work, so no worker is running after all.
            lock (_gate)
            {
                // The pulse wakes any Settle blocked on the flag, which would otherwise wait out
                // its full timeout.
                _waiting.Remove(fileName);
                _isWriting = false;
                Monitor.PulseAll(_gate);
            }

            return ex.Message;
        }
    }

    public string TakeFailure()
    {
        // The lock-free check lets the common no-failure case skip the gate; the read and clear
        // under the lock hand each failure out once.
        if (Volatile.Read(ref _failure) is null)
        {
            return null;
        }

        lock (_gate)
        {
            string failure = _failure;
            _failure = null;
            return failure;
        }
    }

    /// <summary>
    /// Moves the file aside so it stops being read back, and returns the error if
    /// that failed too.
    /// </summary>
    public string SetAside(string fileName)
    {
        Settle(ReadWait);
        try
        {
            string path = PathOf(fileName);
            // The moved file keeps its name plus a local-time stamp in yyyyMMdd-HHmmss form and a
            // .bad suffix, so set-asides in different seconds do not collide.
            File.Move(path, path + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".bad");
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    /// <summary>
    /// Waits until nothing is waiting and no worker is running, or [most] passes.
    /// </summary>
    public bool Settle(TimeSpan most)
    {
        // Monitor.Wait is given only the time left, so an early wakeup loops back without
        // stretching the total wait past most; false means a write was still running at the
        // deadline.
        DateTime end = DateTime.UtcNow + most;
        lock (_gate)
        {
            while (_isWriting)
            {
                TimeSpan left = end - DateTime.UtcNow;
                if (left <= TimeSpan.Zero || !Monitor.Wait(_gate, left))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Writes what is waiting, newest of each file, until nothing is left. Only one
    /// of these runs at a time, so the files are written one at a time too.
    /// </summary>
    private void WriteWaiting()
    {
        while (true)
        {
            string fileName;
            HistorySnapshot snapshot;
            lock (_gate)
            {
                if (_waiting.Count == 0)
                {
                    _isWriting = false;
                    // PulseAll wakes every Settle caller waiting for this moment, not just one.
                    Monitor.PulseAll(_gate);
                    return;
                }

                // Order among different files follows the dictionary's enumeration, not the order
                // they were queued.
                KeyValuePair<string, HistorySnapshot> picked = _waiting.First();
                fileName = picked.Key;
                snapshot = picked.Value;
                _waiting.Remove(fileName);
            }

            string failure = WriteNow(fileName, snapshot);
            if (failure is not null)
            {
                lock (_gate)
                {
                    // Stored with the file name in front; the loop goes on with the remaining
                    // files.
                    _failure = fileName + ": " + failure;
                }
            }
        }
    }

    private string WriteNow(string fileName, HistorySnapshot snapshot)
    {
        try
        {
            // Serialized here, on the worker, rather than on the game loop.
            string text = HistoryJson.Write(snapshot);
            string path = PathOf(fileName);
            string temp = path + ".tmp";
            // Created on every write, so a folder removed while the game runs is made again.
            Directory.CreateDirectory(_folder);
            File.WriteAllText(temp, text, Utf8);
            // Replace is used when the target exists because File.Move with two arguments does not
            // overwrite an existing file.
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }

            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }

    private string PathOf(string fileName)
    {
        return Path.Combine(_folder, fileName);
    }
}

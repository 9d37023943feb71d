/*
 * Decides each turn whether to wait, install the board, send an update or probe the page. It keeps
 * an install flag, the last sent revision and two deadlines between calls. Next reads and advances
 * that state, and ScriptMissing, Resend and NotSent let page reports push it back toward
 * installing or resending.
 */
namespace Notifications.Core;

/// <summary>
/// Keeps the board on the phone's page: installs it while missing and resends
/// while the page lives. Methods take the clock in, so it never reads one.
/// </summary>
public sealed class PhoneSync
{
    /// <summary>How long to wait between asking the page whether to install.</summary>
    public const double ProbeSeconds = 2;

    /// <summary>How long to wait between resends while the page lives.</summary>
    public const double UpdateSeconds = 1;

    private bool _needsInstall = true;
    /// <summary>
    /// long.MinValue stands for nothing sent, so any real revision differs from it and goes out
    /// once the send wait has passed.
    /// </summary>
    private long _sentRevision = long.MinValue;
    private double _nextProbeAt;
    private double _nextSendAt;

    /// <summary>The decision for the turn at `now` over the board at `revision`.</summary>
    public PhoneStep Next(double now, long revision)
    {
        if (_needsInstall)
        {
            // The send deadline starts at zero, so the first call installs at once; after NotSent
            // at 5.0, installs wait until 7.0.
            return now < _nextSendAt ? PhoneStep.Wait : Sent(now, revision, PhoneStep.Install);
        }
        // A revision changed at 10.0 after a send at 9.5 waits until 10.5, since the send set the
        // deadline one second on.
        if (revision != _sentRevision && now >= _nextSendAt)
        {
            return Sent(now, revision, PhoneStep.Update);
        }
        if (now < _nextProbeAt)
        {
            return PhoneStep.Wait;
        }
        // Probes only happen when nothing is due to send, and each one pushes the next probe two
        // seconds on.
        _nextProbeAt = now + ProbeSeconds;
        return PhoneStep.Probe;
    }

    /// <summary>The page has no install script, so the next turn installs again.</summary>
    public void ScriptMissing() => _needsInstall = true;

    /// <summary>The board must be written again, even where it was already sent.</summary>
    public void Resend() => _sentRevision = long.MinValue;

    /// <summary>Where the page's window would not take text, try the install again after a probe's wait.</summary>
    public void NotSent(double now)
    {
        _needsInstall = true;
        _nextSendAt = now + ProbeSeconds;
    }

    /// <summary>
    /// Installs and updates share this bookkeeping, so either one also postpones the next probe.
    /// </summary>
    private PhoneStep Sent(double now, long revision, PhoneStep step)
    {
        _needsInstall = false;
        _sentRevision = revision;
        _nextSendAt = now + UpdateSeconds;
        _nextProbeAt = now + ProbeSeconds;
        return step;
    }
}

/*
 * Runs install at most once, on the first Use(true); the flag is set before install runs, so an
 * install that throws is never retried.
 */
using System;

namespace Notifications.Adapters;

/// <summary>
/// A hook installed the first time its switch is on, and tried only once.
/// </summary>
internal sealed class SwitchedHook
{
    private readonly Action _install;
    private bool _isTried;

    public SwitchedHook(Action install)
    {
        _install = install;
    }

    public void Use(bool isOn)
    {
        if (!isOn || _isTried)
        {
            return;
        }

        _isTried = true;
        _install();
    }
}

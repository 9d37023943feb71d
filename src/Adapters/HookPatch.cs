/*
 * Wraps each Harmony.Patch call so every outcome ends as a log line rather than an exception that
 * would stop the hooks after it.
 */
using HarmonyLib;
using System;
using System.Reflection;

namespace Notifications.Adapters;

/// <summary>
/// The mod's Harmony call, once per hook. A method that is not on the installed
/// game throws inside <see cref="Harmony.Patch"/>; each call is contained so one
/// missing method leaves the other hooks in place instead of none.
/// </summary>
internal static class HookPatch
{
    /// <summary>
    /// <c>Harmony.Patch</c> with an optional prefix and postfix from
    /// <paramref name="hooks"/>, logging either the success or what is lost.
    /// </summary>
    /// <param name="target">Null records the miss rather than throwing one.</param>
    /// <param name="on">Logged once it is in place.</param>
    public static void Apply(
        Harmony harmony,
        MethodBase target,
        Type hooks,
        string prefix,
        string postfix,
        string on,
        string off,
        Action<string> log)
    {
        try
        {
            if (target is null)
            {
                // A null target is turned into an exception so it reaches the same catch and log
                // line as a patch that fails.
                throw new MissingMethodException("the game method was not found");
            }

            // A null prefix or postfix name means that side is not patched.
            harmony.Patch(
                target,
                prefix is null ? null : new HarmonyMethod(hooks, prefix),
                postfix is null ? null : new HarmonyMethod(hooks, postfix));
            log(on);
        }
        catch (Exception ex)
        {
            // The null-conditional operators keep a null target from throwing here; off
            // tells the reader what the player loses without the hook.
            log("could not hook " + target?.DeclaringType?.Name + "." + target?.Name + ", " + off + ": " + ex.Message);
        }
    }
}

/*
 * Formats amounts, with negatives clamped to zero, as "$…K" run-cash strings, plus a "+"-prefixed
 * reward form.
 */
using UnityEngine;

namespace Repo2Mod;

internal static class Repo2DoorsCurrency
{
    internal static string FormatRunCurrency(int value)
    {
        return "$" + SemiFunc.DollarGetString(Mathf.Max(0, value)) + "K";
    }

    internal static string FormatReward(int value)
    {
        return "+" + FormatRunCurrency(value);
    }
}

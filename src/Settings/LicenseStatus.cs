namespace Garmeza.Gui.Settings;

using System;
using System.Collections.Generic;

/// <summary>
/// What the daemon says about its own licence, parsed from its <c>key=value</c> lines.
/// </summary>
public sealed record LicenseStatus(
    string State, string Machine, string Key, string Kind,
    long PeriodEnd, long Expires, long DaysLeft,
    string Problem, string BuyUrl = "", string Waiting = "", bool Lapsed = false,
    bool Online = false, bool CheckedOut = false, long OfflineUntil = 0, long HeldUntil = 0,
    bool Overtime = false, int Renews = -1, bool Unreachable = false, bool SamePc = false,
    bool Extend = false, bool ServerTrouble = false, bool Overdue = false)
{
    /// <summary>
    /// "none" from the daemon either before anything has been installed, or because the last
    /// install is gone - "waiting=removed" tells the latter apart from a fresh machine.
    /// </summary>
    public bool Removed => State == "none" && Waiting == "removed";

    /// <summary>
    /// An expired paid licence whose server cannot be reached while its period end still lies
    /// ahead. A trial passes straight through.
    /// </summary>
    public bool OfflineTooLong(DateTimeOffset now)
        => State == "expired" && Kind == "paid" && Unreachable && PeriodEnd > now.ToUnixTimeSeconds();

    /// <summary>
    /// Whether the client may offer "Extend trial": extend must be on, kind must be trial, and
    /// the licence must either have lapsed or be within three calendar days of its end.
    /// </summary>
    public bool CanAddDays(DateTime now)
        => Extend && Kind == "trial" && (State == "expired" || TrialEndingSoon(now));

    /// <summary>Whether a running trial ends within three calendar days.</summary>
    public bool TrialEndingSoon(DateTime now)
    {
        // Only a trial that is still running counts; an expired trial is left to CanAddDays, which
        // checks the expired state itself.
        if (Kind != "trial" || State is not ("active" or "expiring")) return false;
        // Prefer the period end and fall back to the expiry time; when both are zero or negative
        // there is no end date, so the trial is never treated as ending soon.
        long end = PeriodEnd > 0 ? PeriodEnd : Expires;
        if (end <= 0) return false;

        // Both sides are compared as local calendar dates, so the time of day does not matter. For
        // example, an end at 00:30 on the 10th, checked at 23:00 on the 7th, is 3 days away and
        // counts as ending soon.
        DateTimeOffset local = DateTimeOffset.FromUnixTimeSeconds(end).ToLocalTime();
        // A past end date gives a negative number of days, which also passes this check.
        return (local.Date - now.Date).TotalDays <= 3;
    }

    /// <summary>
    /// Shared fallback value: the state is "unknown", strings are empty, times are zero, and renews
    /// keeps its default of -1.
    /// </summary>
    public static readonly LicenseStatus Unknown =
        new("unknown", "", "", "", 0, 0, 0, "");

    public static LicenseStatus Parse(IEnumerable<string> lines)
    {
        string state = "unknown", machine = "", key = "", kind = "", problem = "", buyUrl = "";
        string waiting = "";
        long periodEnd = 0, expires = 0, daysLeft = 0;
        bool lapsed = false, online = false, checkedOut = false;
        long offlineUntil = 0, heldUntil = 0;
        bool overtime = false;
        // Only an exact "1" or "0" changes this value. Any other value, including a malformed one,
        // sets it back to -1.
        int renews = -1;                                    // -1 when unknown
        bool unreachable = false, samePc = false, extend = false, trouble = false, overdue = false;

        foreach (string line in lines)
        {
            // The split is made at the first '=', so a value such as a URL may itself contain '='.
            // Lines with no '=' are skipped, and unknown names fall through the switch.
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string name = line[..eq], value = line[(eq + 1)..];
            switch (name)
            {
                case "state": state = value; break;
                case "machine": machine = value; break;
                case "key": key = value; break;
                case "kind": kind = value; break;
                // A value that fails to parse sets the field to 0 rather than keeping an earlier
                // value. When a name is repeated, the last line wins.
                case "period_end": long.TryParse(value, out periodEnd); break;
                case "expires": long.TryParse(value, out expires); break;
                case "days_left": long.TryParse(value, out daysLeft); break;
                case "problem": problem = value; break;
                case "buy_url": buyUrl = value; break;
                case "waiting": waiting = value; break;
                // Only "1" counts as true; "true", "yes" and anything else read as false.
                case "lapsed": lapsed = value == "1"; break;
                case "online": online = value == "1"; break;
                case "checked_out": checkedOut = value == "1"; break;
                case "offline_until": long.TryParse(value, out offlineUntil); break;
                case "held_until": long.TryParse(value, out heldUntil); break;
                case "overtime": overtime = value == "1"; break;
                case "renews": renews = value == "1" ? 1 : value == "0" ? 0 : -1; break;
                case "unreachable": unreachable = value == "1"; break;
                case "same_pc": samePc = value == "1"; break;
                case "extend": extend = value == "1"; break;
                case "server_trouble": trouble = value == "1"; break;
                case "overdue": overdue = value == "1"; break;
            }
        }
        return new LicenseStatus(state, machine, key, kind, periodEnd, expires,
            daysLeft, problem, buyUrl, waiting, lapsed, online, checkedOut, offlineUntil, heldUntil,
            overtime, renews, unreachable, samePc, extend, trouble, overdue);
    }
}

namespace Garmeza.Gui.Settings;

/// <summary>
/// Two questions asked of a setting. Allows(), whether it can be edited now:
/// the switches it waits on are on, the one that turns it off is not, and its
/// EnabledWhen clauses hold. Shows(), whether it is shown at all.
/// </summary>
public static class SettingGate
{
    public static bool Allows(SettingDescriptor setting, Func<string, string> value)
    {
        // EnabledBy lists switches split on '|': any one of them on is enough, and an empty list
        // waits on nothing.
        if (setting.EnabledBy.Length > 0 && !setting.EnabledBy.Split('|').Any(key => IsOn(value(key))))
        {
            return false;
        }

        return (setting.DisabledBy.Length == 0 || !IsOn(value(setting.DisabledBy)))
            && Holds(setting.EnabledWhen, value);
    }

    /// <summary>
    /// Whether the setting is shown at the present values — ShownWhen's
    /// clauses, and none else. DisabledBy stays out of it: it dims an item
    /// rather than hiding it.
    /// </summary>
    public static bool Shows(SettingDescriptor setting, Func<string, string> value) => Holds(setting.ShownWhen, value);

    private static bool Holds(string conditions, Func<string, string> value)
    {
        foreach (var clause in conditions.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = clause.IndexOf('=');
            // A clause with no '=' or nothing before it is skipped, so it neither allows nor
            // blocks.
            if (equals <= 0)
            {
                continue;
            }

            var negated = clause[equals - 1] == '!';
            var key = clause[..(negated ? equals - 1 : equals)];
            var matched = string.Equals(value(key), clause[(equals + 1)..], StringComparison.OrdinalIgnoreCase);
            // A plain clause fails when unmatched, a "!=" clause when matched; both cases reduce
            // to negated equal to matched.
            if (negated == matched)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only the text "true", in any case, counts as on; empty or unknown values are off.
    /// </summary>
    private static bool IsOn(string value) => string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
}

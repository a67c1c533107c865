namespace Garmeza.Gui.Ipc;

/// <summary>
/// One notice the service reported, fetched by the sequence number STATS gives. The words are
/// the service's; <see cref="Garmeza.Gui.Views.ServiceNotices"/> turns it into a notice to show.
/// </summary>
public sealed record ServiceNotice
{
    /// <summary>settled, replay_saved, export_done, update_available, trial_ending, …</summary>
    public string Kind { get; init; } = "";
    /// <summary>What a later notice of the same key replaces, or "settled" clears.</summary>
    public string Key { get; init; } = "";
    public string Title { get; init; } = "";
    public string Detail { get; init; } = "";
    /// <summary>The file the notice is about.</summary>
    public string Path { get; init; } = "";
    /// <summary>For updates: available, downloaded or install_failed.</summary>
    public string Update { get; init; } = "";
    /// <summary>Where the answer to a problem is: dont_record, storage, hotkeys, …</summary>
    public string Fix { get; init; } = "";
    /// <summary>The program a problem is about.</summary>
    public string Program { get; init; } = "";
    /// <summary>What a click on the notice opens: changelog, library, folder, player, editor or file.</summary>
    public string Click { get; init; } = "";
    public bool Warning { get; init; }
    public bool Progress { get; init; }
}

using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garmeza.Gui.Settings;
using Garmeza.Gui.Views;

namespace Garmeza.Gui.Tests;

// The history page as the window opens it, over a clip and a match file made here.
[Collection("games")]
public class HistoryViewTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("garmeza-history-").FullName;
    readonly SettingsModel _settings = new();
    readonly string? _data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    Window? _window;

    public HistoryViewTests()
    {
        Matches.Folder = Path.Combine(_dir, "matches");
        Directory.CreateDirectory(Matches.Folder);
        // The folder is watched from the first reading on: this test's folder is the one watched.
        typeof(Matches).GetField("_watcher", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        _settings.Load($"[storage]\nreplay_directory={_dir}/videos\nrecording_directory={_dir}/videos\nscreenshot_directory={_dir}/shots\n");
    }

    public void Dispose()
    {
        _window?.Close();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);
        Motion.Use("");
        Directory.Delete(_dir, true);
    }

    void Made(string relative, DateTime written)
    {
        var path = Path.Combine(_dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, [0, 1, 2, 3]);
        File.SetLastWriteTimeUtc(path, written);
    }

    static long Ms(DateTime time) => new DateTimeOffset(time).ToUnixTimeMilliseconds();

    [AvaloniaFact]
    public async Task A_games_history_lists_its_match_under_its_day_and_leaves_other_games_out()
    {
        var at = DateTime.UtcNow.AddHours(-3);
        Made("videos/League of Legends/a.mp4", at);
        Made("videos/Other Game/b.mp4", at);
        File.WriteAllText(Path.Combine(Matches.Folder, "EUW1_9.json"), $$"""
            { "id": "EUW1_9", "game": "lol", "result": "win", "mode": "CLASSIC", "length": 1500,
              "started": {{Ms(at.AddMinutes(-20))}}, "ended": {{Ms(at.AddMinutes(2))}},
              "players": [ { "me": true, "champion": "Ahri", "key": "Ahri", "team": "ORDER", "kills": 7, "deaths": 1, "assists": 9 } ] }
            """);
        // The history page of the program's window, as a first start has it (no size saved).
        var window = GamesViewTests.FirstStart(_dir);
        _window = window;
        window.KeyPress(Key.D4, RawInputModifiers.Control, PhysicalKey.Digit4, "4");
        var view = GamesViewTests.Page<HistoryView>(window);
        view.Show("League of Legends", at.ToLocalTime(), _settings);
        IEnumerable<string> Keys() => view.GetVisualDescendants().OfType<Control>().Select(one => one.Tag).OfType<string>();
        for (var tries = 0; tries < 200 && !Keys().Contains("EUW1_9"); tries++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }

        Assert.Contains("EUW1_9", Keys());
        Assert.DoesNotContain(Keys(), key => key.StartsWith("Other Game|"));
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), line => line.Text == PlayRows.Day(at.ToLocalTime().Date));

        // A click on the match opens it in the side pane, and the window grows for it.
        var width = window.Width;
        GamesViewTests.Click(window, view.GetVisualDescendants().OfType<Control>().First(one => one.Tag as string == "EUW1_9"));
        Assert.Equal(PaneOver.Room, view.SideRoom);
        Assert.Equal(width + PaneOver.Room, window.Width);
        // While shown, the page follows the matches folder: a match removed goes from it.
        File.Delete(Path.Combine(Matches.Folder, "EUW1_9.json"));
        for (var tries = 0; tries < 200 && Keys().Contains("EUW1_9"); tries++)
        {
            await Task.Delay(25);
            Dispatcher.UIThread.RunJobs();
        }
        Assert.DoesNotContain("EUW1_9", Keys());
    }
}

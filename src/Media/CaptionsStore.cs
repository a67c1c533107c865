using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using static Garmeza.Gui.KnownFolders;
using System.Security.Cryptography;
using Avalonia.Threading;
using static Garmeza.Gui.Settings.Language;

namespace Garmeza.Gui.Media;

/// <summary>
/// Captions made for clips, kept so the next look is instant.
///
/// Lives under the local data folder: it's a cache.
/// Keyed on a clip's full path, size and last write time.
/// </summary>
public static class CaptionsStore {
  static string _folder = System.IO.Path.Combine(Local, "captions", "clips");
  public static string Folder => _folder;

  /// Edited captions, whatever clip they came from.
  public static string EditsFolder => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Folder) ?? Folder, "edits");
  static bool _editsTidied;

  /// Writes an edited caption to a file named after its content and returns its path.
  /// The same edit twice writes nothing. Edits older than 30 days are cleared once a run.
  public static string? Edited(CaptionsFile file, IReadOnlyList<CaptionsLine> lines) {
    // The key covers track, language, done flag, times with round-trip precision and word spans,
    // so any change makes a new file name and an identical edit hits the same one.
    var key = new System.Text.StringBuilder(System.FormattableString.Invariant($"{file.Track}|{file.Language}|{file.Done}"));
    foreach (var line in lines) {
      key.Append(System.FormattableString.Invariant($"\n{line.From:R}|{line.To:R}|{line.Text}|{line.Words.Count}"));
      foreach (var word in line.Words) {
        key.Append(System.FormattableString.Invariant($"|{word.From:R},{word.To:R},{word.Start},{word.Length}"));
      }
    }
    var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key.ToString()));
    // 24 hex characters, 96 bits of the hash, keep names short.
    var name = System.Convert.ToHexString(hash).Substring(0, 24).ToLowerInvariant() + ".captions";
    var path = System.IO.Path.Combine(EditsFolder, name);
    try {
      System.IO.Directory.CreateDirectory(EditsFolder);
      // The flag is set before the sweep, so a failed delete isn't retried this run.
      if (!_editsTidied) {
        _editsTidied = true;
        foreach (var old in new System.IO.DirectoryInfo(EditsFolder).EnumerateFiles("*.captions")
          .Where(one => one.LastWriteTimeUtc < System.DateTime.UtcNow.AddDays(-30))) {
          old.Delete();
        }
      }
      // An existing file counts as written; a failed write gives null.
      return System.IO.File.Exists(path) || (file with { Lines = lines }).Write(path) ? path : null;
    }
    catch (System.Exception) {
      return null;
    }
  }

  /// Where a clip's caption for this track and language lives.
  ///
  /// An older caption or one that came with the clip is taken up first.
  public static string? PathOf(string clip, int track, string language, bool english) {
    var name = NameOf(clip);
    if (name == null) {
      return null;
    }
    var path = System.IO.Path.Combine(Folder, name + "." + Variant(track, language, english) + ".captions");
    TakeUpOlder(name, path, track, language, english);
    TakeUpCarried(clip, path, track, language, english);
    return path;
  }

  /// Looked for once a run.
  static readonly System.Collections.Generic.HashSet<string> CarriedLooked = new(System.StringComparer.OrdinalIgnoreCase);

  /// A caption that came down with the clip, filed under this track and marked done.
  ///
  /// Where English is wanted and the carried caption isn't English, it's left alone.
  static void TakeUpCarried(string clip, string path, int track, string language, bool english) {
    lock (CarriedLooked) {
      if (!CarriedLooked.Add(path)) {
        return;
      }
    }
    try {
      // When a caption already exists at the path, a carried one is ignored.
      var text = System.IO.File.Exists(path) ? null : Clips.CarriedCaptions(clip);
      if (text == null) {
        return;
      }
      System.IO.Directory.CreateDirectory(Folder);
      // Written beside the target and read back through CaptionsFile so it parses like any
      // caption; the temporary file is then removed.
      System.IO.File.WriteAllText(path + ".carried", text, new System.Text.UTF8Encoding(false));
      var carried = CaptionsFile.Read(path + ".carried");
      System.IO.File.Delete(path + ".carried");
      // A carried caption with no lines is kept even when English is asked for, since it has no
      // language to clash with.
      if (carried == null || (english && carried.Lines.Count > 0 && carried.Language != "en")) {
        return;
      }
      (carried with { Track = track, Language = english ? "en" : language, Done = true }).Write(path);
    }
    catch (System.Exception) {
    }
  }

  /// A finished caption from before files were named by track and language,
  /// copied over when its track and language fit.
  static readonly System.Collections.Generic.HashSet<string> OlderLooked = new(System.StringComparer.OrdinalIgnoreCase);

  static void TakeUpOlder(string name, string path, int track, string language, bool english) {
    lock (OlderLooked) {
      if (!OlderLooked.Add(path)) {
        return;
      }
    }
    try {
      var older = System.IO.Path.Combine(Folder, name + ".captions");
      if (System.IO.File.Exists(path) || !System.IO.File.Exists(older)) {
        return;
      }
      var file = CaptionsFile.Read(older);
      if (file == null || !file.Done) {
        return;
      }
      var wanted = english ? "en" : language;
      // A finished older caption without lines counts for any language.
      if (file.Track == track && (Heard(file.Language, wanted) || file.Lines.Count == 0)) {
        System.IO.File.Copy(older, path);
      }
    }
    catch (System.Exception) {
    }
  }

  static string Variant(int track, string language, bool english) =>
    System.FormattableString.Invariant($"t{track}-{language.Replace(',', '+')}{(english ? "-english" : "")}");

  // A short hash of the clip's full path, size and last write time.
  static string? NameOf(string clip) {
    try {
      var info = new System.IO.FileInfo(clip);
      if (!info.Exists) {
        return null;
      }
      // Path upper-cased so case-only differences map to one name; size and write time change the
      // name whenever the clip is replaced.
      var name = $"{System.IO.Path.GetFullPath(clip).ToUpperInvariant()}|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
      return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(name))).Substring(0, 24).ToLowerInvariant();
    }
    catch (System.Exception) {
      return null;
    }
  }

  /// The newest caption for a clip, whatever it's in.
  public static string? Latest(string clip) {
    var name = NameOf(clip);
    if (name == null || !System.IO.Directory.Exists(Folder)) {
      return null;
    }
    try {
      return new System.IO.DirectoryInfo(Folder)
        .EnumerateFiles($"{name}*.captions")
        .OrderByDescending(file => file.LastWriteTimeUtc)
        .Select(file => file.FullName)
        .FirstOrDefault(path => CaptionsFile.Read(path)?.Lines?.Count > 0);
    }
    catch (System.Exception) {
      return null;
    }
  }

  /// The newest caption that was finished, whatever it is in.
  public static string? Whole(string clip) {
    var name = NameOf(clip);
    if (name == null || !System.IO.Directory.Exists(Folder)) {
      return null;
    }
    try {
      return new System.IO.DirectoryInfo(Folder)
        .EnumerateFiles($"{name}*.captions")
        .OrderByDescending(file => file.LastWriteTimeUtc)
        .Select(file => file.FullName)
        .FirstOrDefault(path => CaptionsFile.Read(path)?.Done == true);
    }
    catch (System.Exception) {
      return null;
    }
  }

  /// Which track, languages and English setting a caption is made for.
  ///
  /// Mixed audio reads track 0; otherwise the voice track, or track 1 of two.
  /// English is only asked for when the languages aren't English already.
  public static (int Track, string Language, bool English) Asked(string from, string languages, bool english, int voiceTrack, int audioTracks) {
    // Without a known voice track, two audio tracks take track 1, else track 0.
    var fallback = voiceTrack >= 0 ? voiceTrack : audioTracks == 2 ? 1 : 0;
    return (from == "mix" ? 0 : fallback, languages, english && languages != "en");
  }

  /// The caption that was asked for when it exists, else the newest one.
  public static string? Shown(string clip, (int Track, string Language, bool English) asked) {
    var path = PathOf(clip, asked.Track, asked.Language, asked.English);
    return path != null && CaptionsFile.Read(path) != null ? path : Latest(clip);
  }

  /// Whole, for the same reason.
  public static string? ShownWhole(string clip, (int Track, string Language, bool English) asked) {
    var path = PathOf(clip, asked.Track, asked.Language, asked.English);
    if (path != null && CaptionsFile.Read(path) is { } file) {
      // A caption that exists but isn't done gives null rather than falling back to another.
      return file.Done ? path : null;
    }
    return Whole(clip);
  }

  /// Something was written underneath a clip.
  public static event System.Action<string>? Written;

  public static (bool Now, double Done) Progress(string clip) {
    // Reports progress for any pass on this clip, whatever its track or language.
    if (_making is not { } now || !string.Equals(now.Clip, clip, System.StringComparison.OrdinalIgnoreCase)) {
      return (false, 0);
    }
    return (true, _done);
  }

  /// How far the pass for this clip, track and language has got, 0 to 1, while it's being made.
  public static (bool Now, double Done) Progress(string clip, int track, string language, bool english) {
    if (_making is not { } now
        || !string.Equals(now.Clip, clip, System.StringComparison.OrdinalIgnoreCase) || now.Asked != Variant(track, language, english)) {
      return (false, 0);
    }
    return (true, _done);
  }

  /// Something went wrong underneath a clip.
  public static event System.Action<string, string>? Failed;

  /// Captions a clip, if nobody has, and says so as it goes.
  ///
  /// No-ops when the file is done or this track has been started already. A pass for
  /// another caption is stopped and queued again when this one is shown; otherwise
  /// this one waits its turn.
  public static void Ensure(string clip, int track, string language, bool english, bool shown = true) {
    // Also files any older or carried caption first, so the check below sees it.
    if (PathOf(clip, track, language, english) is not { } path || !Speech.Supported) {
      return;
    }
    // The model has to be here before anything is started.
    bool present;
    if (!english) {
      var card = Speech.CardAsync();
      // Before the card has been measured, either model being present is enough.
      present = card != null && card.IsCompletedSuccessfully
        ? Speech.ModelFor(card.Result, english: false).Present
        : SpeechModel.Small.Present || SpeechModel.Turbo.Present;
    }
    else {
      present = SpeechModel.Small.Present;
    }
    if (!present) {
      return;
    }
    var file = CaptionsFile.Read(path);
    var wanted = english ? "en" : language;
    // A done file with no lines fits any language, as with older captions.
    if (file is { Done: true } && file.Track == track) {
      if (Heard(file.Language, wanted) || file.Lines.Count == 0) {
        return;
      }
    }
    string asked = Variant(track, language, english);
    if (_held) {
      Wait(clip, track, language, english);
      return;
    }
    // A clip's passes go one at a time, so this pass begins only once the running one has returned.
    var prior = System.Threading.Tasks.Task.CompletedTask;
    if (_making is { } now) {
      var sameClip = string.Equals(now.Clip, clip, System.StringComparison.OrdinalIgnoreCase);
      // A pass already being stopped doesn't count, so asking again restarts it.
      if (sameClip && now.Asked == asked && !now.CancelWhenDone.IsCancellationRequested) {
        return;
      }
      // Queued rather than interrupting when not shown or while a range runs; a viewer still
      // wanting work means the model shouldn't be let go afterwards.
      if (!shown || _rangeMaking) {
        Wait(clip, track, language, english);
        _letGoWhenDone = false;
        return;
      }
      now.CancelWhenDone.Cancel();
      prior = now.Task;
      // The stopped pass is queued again only for another clip; for the same clip it is replaced
      // by this ask.
      if (!sameClip) {
        Wait(now.Clip, now.Track, now.Language, now.English);
      }
    }
    // This ask now runs, so a queued copy would start it twice.
    _waiting.RemoveAll(one => string.Equals(one.Clip, clip, System.StringComparison.OrdinalIgnoreCase) && Variant(one.Track, one.Language, one.English) == asked);
    Start(clip, asked, track, language, english, prior, stop => MakeAsync(clip, path, track, language, english, stop));
  }

  /// Captions one stretch of a clip and hands the lines inside it back.
  ///
  /// One range pass runs at a time; a further ask waits in line. A pass already
  /// running is stopped and queued again.
  public static void MakeRange(string clip, int track, string language, bool english, double from, double to, System.Action<System.Collections.Generic.IReadOnlyList<CaptionsLine>> heard) {
    // Stretches shorter than 0.2 s are ignored.
    if (PathOf(clip, track, language, english) == null || !Speech.Supported || to - from < 0.2) {
      return;
    }
    if (_rangeMaking) {
      _rangesWaiting.Add((clip, track, language, english, from, to, heard));
      return;
    }
    var prior = System.Threading.Tasks.Task.CompletedTask;
    // Unlike Ensure, a range always preempts a whole-clip pass, which is queued again.
    if (_making is { } now) {
      now.CancelWhenDone.Cancel();
      prior = now.Task;
      Wait(now.Clip, now.Track, now.Language, now.English);
    }
    // A clip whose whole caption isn't done yet is queued for it after the stretch.
    if (Needs(clip, track, language, english)) {
      Wait(clip, track, language, english);
    }
    _rangeMaking = true;
    Start(clip, Variant(track, language, english), track, language, english, prior, stop => MakeRangeAsync(clip, track, language, english, from, to, heard, stop));
  }

  /// The stretch being made, if this clip is the one being made.
  public static (double From, double To)? MakingRange(string clip) =>
    _making is { } now && string.Equals(now.Clip, clip, System.StringComparison.OrdinalIgnoreCase) ? _range : null;

  static void Start(string clip, string asked, int track, string language, bool english, System.Threading.Tasks.Task before, System.Func<System.Threading.CancellationToken, System.Threading.Tasks.Task> make) {
    _idle?.Stop();
    _letGoWhenDone = false;
    var stop = new System.Threading.CancellationTokenSource();
    // Chains after the pass being stopped so two passes never run on the one model at once; the
    // continuation is posted back to the caller's context, else the thread pool.
    var task = before.IsCompleted ? make(stop.Token) : before.ContinueWith(_ => make(stop.Token), System.Threading.CancellationToken.None, System.Threading.Tasks.TaskContinuationOptions.None, System.Threading.SynchronizationContext.Current == null ? System.Threading.Tasks.TaskScheduler.Default : System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
    _making = (clip, asked, track, language, english, stop, task);
    StartsForTest++;
    task.ContinueWith(_ => {
      // Only the pass that is still current clears the state; a pass replaced meanwhile by a newer
      // Start leaves `_making` alone and just disposes its own source.
      if (_making is { } now && ReferenceEquals(now.CancelWhenDone, stop)) {
        _making = null;
        _rangeMaking = false;
        // A waiting range goes before whole-clip work, and nothing queued starts once the model is
        // being let go.
        if (_rangesWaiting.Count > 0 && !_letGoWhenDone) {
          var next = _rangesWaiting[0];
          _rangesWaiting.RemoveAt(0);
          MakeRange(next.Clip, next.Track, next.Language, next.English, next.From, next.To, next.Heard);
        }
        MakeNext();
        // MakeRange or MakeNext started another pass, so the model stays loaded and the idle timer
        // isn't armed.
        if (_making != null) {
          stop.Dispose();
          return;
        }
        // With captions held on a card under 8 GB the model is dropped at once; otherwise it waits
        // out the idle timer.
        if (_letGoWhenDone || (_held && !Roomy)) {
          LetGoOfModel();
        }
        else {
          LetGoLater();
        }
      }
      stop.Dispose();
    }, System.Threading.SynchronizationContext.Current == null ? System.Threading.Tasks.TaskScheduler.Default : System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
  }

  static void MakeNext() {
    while (_waiting.Count > 0 && _making == null && !_letGoWhenDone && !_held) {
      // Last in, first out: the most recently queued ask goes first.
      var next = _waiting[_waiting.Count - 1];
      _waiting.RemoveAt(_waiting.Count - 1);
      // Ensure may return without starting, which leaves `_making` null so the loop tries the
      // next.
      Ensure(next.Clip, next.Track, next.Language, next.English);
    }
  }

  /// Whether new captions are held back.
  ///
  /// Holding stops a whole-clip pass under way and queues it again; a range pass runs on.
  /// Letting go starts what was waiting.
  public static bool Held {
    get => _held;
    set {
      if (_held == value) {
        return;
      }
      _held = value;
      if (value) {
        // A range pass or one already stopping is left alone.
        if (_making is { } now && !_rangeMaking && !now.CancelWhenDone.IsCancellationRequested) {
          now.CancelWhenDone.Cancel();
          Wait(now.Clip, now.Track, now.Language, now.English);
        }
        else if (_making is null && !Roomy) {
          // A finished clip keeps the model rather than paying for its load again,
          // but only where there's room for it.
          _idle?.Stop();
          LetGoOfModel();
        }
      }
      else if (_making is null) {
        MakeNext();
      }
    }
  }

  // A card with 8 GB or more has room to keep the model between passes.
  static bool Roomy => !_kept.HasValue || Speech.CardAsync() is not { IsCompletedSuccessfully: true } card || card.Result is not { } measured || measured.Memory >= 8L << 30;

  static void Wait(string clip, int track, string language, bool english) {
    _waiting.RemoveAll(one => string.Equals(one.Clip, clip, System.StringComparison.OrdinalIgnoreCase) && Variant(one.Track, one.Language, one.English) == Variant(track, language, english));
    _waiting.Add((clip, track, language, english));
  }

  /// Stops work the viewer has left behind, and lets go of the model once it's done.
  public static void LetGo() {
    _idle?.Stop();
    _waiting.Clear();
    _rangesWaiting.Clear();
    if (_making is { } now) {
      now.CancelWhenDone.Cancel();
      // The model goes when the running pass returns, from Start's continuation.
      _letGoWhenDone = true;
    }
    else {
      LetGoOfModel();
    }
  }

  static void LetGoLater() {
    if (!_kept.HasValue) {
      return;
    }
    // One timer is made and restarted, so each finished pass resets the 60 second wait.
    if (_idle == null) {
      _idle = new DispatcherTimer { Interval = KeptIdle };
      _idle.Tick += (_, _) => {
        _idle.Stop();
        // A pass started after the timer was armed keeps the model.
        if (_making is null) {
          LetGoOfModel();
        }
      };
    }
    _idle.Stop();
    _idle.Start();
  }

  static void LetGoOfModel() {
    _letGoWhenDone = false;
    _kept?.Speech.Dispose();
    _kept = null;
  }

  /// How many passes have been begun. A test reads it rather than sleeping.
  public static int StartsForTest { get; private set; }

  static bool Heard(string have, string wanted) =>
    wanted == "auto" || have == wanted || (wanted.Contains(',') && wanted.Split(',').Contains(have, System.StringComparer.OrdinalIgnoreCase));

  /// Whether a clip needs caption work started for this track and language.
  public static bool Needs(string clip, int track, string language, bool english) {
    if (PathOf(clip, track, language, english) is not { } path) {
      return false;
    }
    var file = CaptionsFile.Read(path);
    var wanted = english ? "en" : language;
    return file == null || !file.Done || file.Track != track || (!Heard(file.Language, wanted) && file.Lines.Count > 0);
  }

  /// Lets the operator retype one line of a caption, keeping everything else in the file.
  ///
  /// The file is read from disk rather than kept from when the editor was opened.
  /// Returns false when the file or the line is no longer there.
  public static bool PutRight(string clip, string path, CaptionsLine was, string words) {
    if (CaptionsFile.Read(path) is not { } file) {
      return false;
    }
    var lines = file.Lines.ToList();
    // The line is found by its times and text, so a line changed or moved since the editor opened
    // returns false.
    var at = lines.FindIndex(line => line.From == was.From && line.To == was.To && line.Text == was.Text);
    if (at < 0) {
      return false;
    }
    // Re-spread over the line's own duration.
    lines[at] = new CaptionsLine(was.From, was.To, words, Spread(words, was.From, was.To));
    if (!(file with { Lines = lines }).Write(path)) {
      return false;
    }
    Written?.Invoke(clip);
    return true;
  }

  /// Spreads a line's words over its duration, each in proportion to its length.
  public static IReadOnlyList<SpeechWord> Spread(string text, double from, double to) {
    var spans = new System.Collections.Generic.List<(int Start, int Length)>();
    for (int i = 0; i < text.Length;) {
      while (i < text.Length && char.IsWhiteSpace(text[i])) {
        i++;
      }
      int start = i;
      while (i < text.Length && !char.IsWhiteSpace(text[i])) {
        i++;
      }
      if (i > start) {
        spans.Add((start, i - start));
      }
    }
    // At least 1, so a blank line divides by nothing and yields no words.
    int total = Math.Max(1, spans.Sum(word => word.Length));
    var words = new System.Collections.Generic.List<SpeechWord>(spans.Count);
    int consumed = 0;
    foreach (var (start, word_length) in spans) {
      // Each word's share follows its character count; e.g. "hi there" over 0 to 7 s gives "hi" 0
      // to 2 and "there" 2 to 7.
      double word_from = from + (to - from) * consumed / total;
      consumed += word_length;
      words.Add(new SpeechWord(word_from, from + (to - from) * consumed / total, start, word_length));
    }
    return words;
  }

  /// The model the card and language call for, opened, and kept for the next pass.
  /// Throws a SpeechException carrying the sentence to show when it can't be had.
  static async System.Threading.Tasks.Task<Speech> KeptAsync(bool english) {
    var card = await Speech.CardAsync();
    var model = Speech.ModelFor(card, english);
    if (!model.Present) {
      throw new SpeechException(Of("The speech model isn't downloaded yet. Turn captions on in Settings, Overlays."));
    }
    // The same model path reuses the open model; another one replaces it below.
    if (_kept is { } kept && kept.Model == model.PathOf) {
      return kept.Speech;
    }
    Speech opened;
    try {
      opened = await Speech.OpenAsync(model.PathOf, card);
    }
    catch (SpeechException) {
      // A model that fails to open is checked, which may show it needs downloading again.
      if (model.Present) {
        await model.CheckAsync();
      }
      throw;
    }
    _kept?.Speech.Dispose();
    _kept = (opened, model.PathOf);
    return opened;
  }

  static async System.Threading.Tasks.Task MakeRangeAsync(string clip, int track, string language, bool english, double from, double to, System.Action<System.Collections.Generic.IReadOnlyList<CaptionsLine>> heard, System.Threading.CancellationToken stop) {
    _done = 0;
    _range = (from, to);
    try {
      var speech = await KeptAsync(english);
      var found = new System.Collections.Generic.List<CaptionsLine>();
      var progress = new System.Progress<double>(done => _done = done);
      // Half a second either side, so words at the edges aren't cut; only lines
      // centred inside the stretch are handed back.
      // Run off the window's thread, so the lines are handed over as they are found rather than
      // posted back to land after the result is read.
      var result = await System.Threading.Tasks.Task.Run(() => speech.TranscribeAsync(clip, track, System.Math.Max(0, from - 0.5), to + 0.5, language == "auto" ? null : language, english, 42, progress, line => found.Add(new CaptionsLine(line.From, line.To, line.Text, line.Words)), stop));
      if (result.Stopped) {
        return;
      }
      // A line counts when its midpoint is in [from, to); e.g. a line from 9.8 to 10.6 has
      // midpoint 10.2 and falls into a stretch starting at 10.
      var inside = found.Where(line => (line.From + line.To) / 2 >= from && (line.From + line.To) / 2 < to).OrderBy(line => line.From).ToList();
      Dispatcher.UIThread.Post(() => heard(inside));
    }
    catch (SpeechException stumbles) {
      if (stumbles.OfTheModel) {
        DropAfterFailure();
      }
      Dispatcher.UIThread.Post(() => Failed?.Invoke(clip, stumbles.Message));
    }
    catch (System.ObjectDisposedException) {
    }
    finally {
      _range = null;
    }
  }

  /// A model that failed is dropped, so the next pass opens it afresh.
  static void DropAfterFailure() {
    _kept?.Speech.Dispose();
    _kept = null;
  }

  static async System.Threading.Tasks.Task MakeAsync(string clip, string path, int track, string language, bool english, System.Threading.CancellationToken stop) {
    _done = 0;
    _range = null;
    var wanted = english ? "en" : language;
    // An unfinished caption for the same track and language carries on from its last line.
    var last = CaptionsFile.Read(path);
    // Resumes only an unfinished file with lines on the same track; an empty language means none
    // was detected yet, so it fits any ask.
    bool resume = last is { Done: false, Lines.Count: > 0 } && last.Track == track && (last.Language.Length == 0 || Heard(last.Language, wanted));
    var lines = resume ? last!.Lines.ToList() : new System.Collections.Generic.List<CaptionsLine>();
    // Carries on from the latest end time, not the last line's, since lines may not be in order.
    double from = resume ? lines.Max(line => line.To) : 0;
    // An empty language is stored when detection is left to the model, either "auto" or a list
    // such as "en,fr", until the result names one.
    string heard = resume && last!.Language.Length > 0 ? last.Language : english ? "en" : language == "auto" || language.Contains(',') ? "" : language;
    var lastWrite = System.DateTime.MinValue;
    // Writes at most every half second unless told to write now.
    void Save(bool now, bool done = false) {
      if (!now && (System.DateTime.UtcNow - lastWrite).TotalSeconds < 0.5) {
        return;
      }
      lastWrite = System.DateTime.UtcNow;
      if (new CaptionsFile(track, heard, lines.ToList(), done).Write(path)) {
        Dispatcher.UIThread.Post(() => Written?.Invoke(clip));
      }
    }
    try {
      var speech = await KeptAsync(english);
      if (!resume) {
        Save(true);
      }
      // The clip's length tells how far a resumed pass already is.
      double duration = resume ? await System.Threading.Tasks.Task.Run(() => Clips.Probe(clip, out _, out _)?.Duration.TotalSeconds ?? 0) : 0;
      // Progress starts where the earlier pass stopped; e.g. resuming at 30 s of a 120 s clip
      // begins at 0.25 and spreads the rest over 0.75. An unknown length of 0 starts from 0.
      double before = duration > from ? from / duration : 0;
      _done = before;
      var progress = new System.Progress<double>(done => _done = before + (1 - before) * done);
      // An end of 1e9 seconds stands for the rest of the clip.
      // Off the window's thread, as for a range: every line is in before the pass is saved as done.
      var result = await System.Threading.Tasks.Task.Run(() => speech.TranscribeAsync(clip, track, from, 1e9, language == "auto" ? null : language, english, 42, progress, line => { lines.Add(new CaptionsLine(line.From, line.To, line.Text, line.Words)); Save(false); }, stop));
      if (!english && result.Language.Length > 0) {
        heard = result.Language;
      }
      if (!result.Stopped) {
        _done = 1;
        Save(true, true);
        return;
      }
      // A pass stopped before any line leaves nothing to resume, so its empty file goes instead of
      // passing for a caption.
      if (lines.Count == 0) {
        try { System.IO.File.Delete(path); } catch (System.Exception) { }
        return;
      }
      // A stopped pass with lines is saved not done, so the next Ensure resumes it.
      Save(true);
    }
    catch (SpeechException stumbles) {
      if (stumbles.OfTheModel) {
        DropAfterFailure();
      }
      Dispatcher.UIThread.Post(() => Failed?.Invoke(clip, stumbles.Message));
    }
    catch (System.ObjectDisposedException) {
    }
  }

  static readonly System.Collections.Generic.List<(string Clip, int Track, string Language, bool English)> _waiting = new();
  static readonly System.Collections.Generic.List<(string Clip, int Track, string Language, bool English, double From, double To, System.Action<System.Collections.Generic.IReadOnlyList<CaptionsLine>> Heard)> _rangesWaiting = new();
  static (string Clip, string Asked, int Track, string Language, bool English, System.Threading.CancellationTokenSource CancelWhenDone, System.Threading.Tasks.Task Task)? _making;
  static double _done;
  static bool _rangeMaking;
  // The stretch `_making` was asked for, when the ask wasn't a whole clip.
  static (double From, double To)? _range;
  /// <summary>
  /// Volatile, since the flag may be read off the UI thread.
  /// </summary>
  static volatile bool _held;
  static readonly System.TimeSpan KeptIdle = System.TimeSpan.FromSeconds(60);
  /// Lets go of a kept model once it has sat idle.
  static DispatcherTimer? _idle;
  static bool _letGoWhenDone;
  // The opened model and the path it came from, kept between passes.
  static (Speech Speech, string Model)? _kept = null;
}

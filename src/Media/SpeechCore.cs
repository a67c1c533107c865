using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Media;

/// <summary>One word the model heard: when, and where it sits in its own line.</summary>
public readonly record struct SpeechWord(double From, double To, int Start, int Length);

/// <summary>A phrase with the words that said it.</summary>
public readonly record struct SpeechLine(double From, double To,
                                         string Text,
                                         IReadOnlyList<SpeechWord> Words);

/// <summary>What a transcription heard, and how it ended.</summary>
public sealed record SpeechResult(IReadOnlyList<SpeechLine> Lines,
                                  string Language,
                                  bool Stopped);

/// <summary>
/// Speech recognition over <c>garmeza_speech</c>, guarded like <see cref="Sampler"/>:
/// <see cref="Available"/> says whether the library and the hardware it was cut for
/// are here at all, so a build or a machine without either never finds a method
/// that would enter it. One model stays resident; each clip is a go over it, and a
/// second go waits its turn. Only ever used from the dispatcher.
/// </summary>
public sealed class Speech : IDisposable
{
    private static bool? _loaded;
    private static bool? _runnable;
    private static IntPtr _library;

    private readonly IntPtr _model;
    private readonly CloseGate _gate;
    private readonly SemaphoreSlim _turn = new(1, 1);
    private volatile bool _closing;

    /// <summary>
    /// Whether the library loaded — which is also whether this machine can run it at
    /// all, since it is cut for one instruction set and loading it is the test of that.
    /// </summary>
    public static bool Available => _loaded ??= Loads();

    /// <summary>
    /// Whether a model can be run here at all — library and processor, as the
    /// library itself answers it.
    /// </summary>
    public static bool Supported => _runnable ??= Runs();

    /// <summary>
    /// Whether captions cannot work here at all: no processor that will run the
    /// library, no way to obtain it, or a library that is here but will not run.
    /// </summary>
    public static bool Unable => !Capable || !SpeechEngine.Obtainable
                              || (SpeechEngine.Present && !Supported);

    /// <summary>Whether the library is here but won't load — a reason to rebuild it.</summary>
    public static bool Refused { get; private set; }

    /// <summary>Start checking again, for when the model has just arrived.</summary>
    public static void Refresh()
    {
        // Only a false answer is forgotten. A library that has loaded stays loaded, and its handle
        // is still the one the resolver hands out.
        if (_loaded is not true) { _loaded = null; Refused = false; }
        if (_runnable is not true) { _runnable = null; }

        // A look for the card that found nothing is made again.
        if (_card is { IsCompleted: true, Result: null }) { _card = null; }
    }

    static Speech()
    {
        // The library is loaded from Speech.Native rather than into it on purpose:
        // [DllImport] otherwise resolves the PATH of the assembly it is declared in,
        // so a library that need not exist here would make the type unloadable.
        NativeLibrary.SetDllImportResolver(typeof(Speech).Assembly, static (name, _, _) =>
            name == "garmeza_speech" && Available && _library != IntPtr.Zero
                ? _library : IntPtr.Zero);
    }

    private static bool Capable => System.Runtime.Intrinsics.X86.Avx2.IsSupported
                                && System.Runtime.Intrinsics.X86.Fma.IsSupported;

    private static bool Loads()
    {
        // Nowhere to look means no library has been built for this process, and that
        // is said the same way as one that is built and will not load.
        string? path = SpeechEngine.PathOf;
        if (path is null) return false;

        // The library is built for AVX2 and FMA: loading it on a processor without
        // them does not fail cleanly, it dies on an instruction. Left unloaded here,
        // the menu item stays unusable instead of crashing the app at startup.
        if (!Capable) return true;

        // Asking for it by name would look beside this executable and then along the PATH,
        // where a DLL with the same name could be anywhere. Given the full path, loading
        // is specific: that exact file, with dependencies next to it.
        if (!NativeLibrary.TryLoad(path, out IntPtr handle))
        {
            Refused = true;
            return false;
        }

        // Every entry point the wrapper imports, checked before the library is
        // trusted — so a build missing any of them never leaves Available true and
        // then dies with EntryPointNotFoundException the first time one is called.
        foreach (string name in new[] { "rs_supported", "rs_gpu", "rs_open",
                                        "rs_close", "rs_transcribe", "rs_licence" })
        {
            if (!NativeLibrary.TryGetExport(handle, name, out _))
            {
                NativeLibrary.Free(handle);
                Refused = true;
                return false;
            }
        }

        _library = handle;
        return true;
    }

    /// <summary>
    /// Whether the library will run here, asked of it outright.
    /// </summary>
    private static bool Runs()
    {
        // rs_supported is only called once the library is loaded, and only on a processor with
        // AVX2 and FMA.
        if (!Capable || !Available) return false;

        try { return Native.rs_supported() != 0; }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
                                                         or BadImageFormatException)
        { return false; }
    }

    private Speech(IntPtr model)
    {
        _model = model;
        // rs_close is left to the gate, so the model is freed only once no go is still inside it.
        _gate = new(delegate { Native.rs_close(model); });
    }

    /// <summary>The card a model would run on: its number, its name and its memory.</summary>
    public sealed record Card(int Number, string Name, long Memory);

    // Kept once it has been won: the same Task comes back to every caller.
    private static Task<Card?>? _card;

    /// <summary>
    /// The card of this machine, asked on a worker so the dispatcher never waits for
    /// the driver. Null where there is no model to run at all or no card was found.
    /// </summary>
    public static Task<Card?> CardAsync()
        => _card ??= Task.Run<Card?>(() =>
        {
            // This goes through Supported, so a machine that cannot run the library gets no card
            // and never calls into it.
            if (!Supported) return null;

            try
            {
                var name = new StringBuilder(256);
                int number = Native.rs_gpu(name, name.Capacity, out long memory);
                // A number of 0 or less means no card was found; card numbers start at 1, leaving
                // 0 for rs_open to mean the processor.
                return number > 0 ? new Card(number, name.ToString(), memory) : null;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
                                                             or BadImageFormatException)
            { return null; }
        });

    /// <summary>The model to use on this card: the one wanted, or the small one if that is all there is.</summary>
    public static SpeechModel ModelFor(Card? card, bool english = false)
    {
        SpeechModel wanted = WantedFor(card, english);
        // If the wanted model has not been fetched, the small one is used where present; if
        // neither is present, the wanted one is returned, so opening it still fails with its own
        // path.
        if (!wanted.Present && SpeechModel.Small.Present) return SpeechModel.Small;
        return wanted;
    }

    /// <summary>The model this card deserves: the large one with a card, unless only English is wanted.</summary>
    public static SpeechModel WantedFor(Card? card, bool english = false)
        => card is not null && !english ? SpeechModel.Turbo : SpeechModel.Small;

    /// <summary>Loads a model on a worker, on the card given or on the processor.</summary>
    public static Task<Speech> OpenAsync(string modelPath, Card? card)
        => Task.Run(() =>
        {
            if (!Supported)
                throw new SpeechException(Available
                    ? Settings.Language.Of("This processor cannot run the speech model: it needs AVX2.")
                    : Settings.Language.Of("The captions library is missing from this build."));

            var error = new StringBuilder(512);
            IntPtr model;
            try
            {
                // With no card, 0 is passed, which runs the model on the processor.
                model = Native.rs_open(modelPath, card?.Number ?? 0, error, error.Capacity);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
                                                             or BadImageFormatException)
            {
                throw new SpeechException(Settings.Language.Of("The captions library is missing from this build."), e);
            }

            if (model == IntPtr.Zero)
                throw new SpeechException(Said(error, "The speech model could not be opened."));

            return new Speech(model);
        });

    /// <summary>
    /// Transcribes a stretch of one track. Lines are handed to <paramref name="line"/> on
    /// the caller's context as they are heard; a cancelled wait for the turn ends stopped.
    /// </summary>
    public async Task<SpeechResult> TranscribeAsync(string path, int track, double from, double to,
                                                    string? language, bool translate, int mostLetters,
                                                    IProgress<double>? progress, Action<SpeechLine>? line,
                                                    CancellationToken cancel)
    {
        ObjectDisposedException.ThrowIf(_closing, this);
        // The context is taken before the first await, since ConfigureAwait(false) means the code
        // after it may run without this context.
        SynchronizationContext? context = SynchronizationContext.Current;

        // Only one go runs over the resident model at a time. A cancel while waiting returns an
        // empty, stopped result instead of throwing, and since the turn was never taken, the
        // finally below is never reached.
        try { await _turn.WaitAsync(cancel).ConfigureAwait(false); }
        catch (OperationCanceledException)
        { return new SpeechResult(Array.Empty<SpeechLine>(), "", true); }

        try
        {
            // LongRunning gives the native call a thread of its own, so a long clip does not hold
            // up a pool thread. The token is not passed here because cancelling is done through
            // the progress callback, and a go that has started must still release the turn.
            return await Task.Factory.StartNew(
                () => Transcribe(path, track, from, to, language, translate, mostLetters,
                                 progress, line, context, cancel),
                CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default)
                .ConfigureAwait(false);
        }
        finally { _turn.Release(); }
    }

    private SpeechResult Transcribe(string path, int track, double from, double to,
                                    string? language, bool translate, int mostLetters,
                                    IProgress<double>? progress, Action<SpeechLine>? line,
                                    SynchronizationContext? context, CancellationToken cancel)
    {
        // The gate keeps the model from being closed while a go is inside it; once it is closed,
        // entering fails and the call throws instead of using a freed model.
        if (!_gate.TryEnter()) throw new ObjectDisposedException(nameof(Speech));

        try
        {
            var lines = new List<SpeechLine>();
            ExceptionDispatchInfo? thrown = null;

            // Nothing may escape into the library: a failure is kept and thrown once it returns.
            var found = new Native.LineFound((user, start, end, text, words, word) =>
            {
                try
                {
                    SpeechLine said = Said(start, end, text, words, word);
                    lines.Add(said);
                    if (line is not { } tell) return;

                    if (context is null) tell(said);
                    else context.Post(_ => tell(said), null);
                }
                catch (Exception e) { thrown ??= ExceptionDispatchInfo.Capture(e); }
            });

            var going = new Native.Going((user, done) =>
            {
                // Returning 0 asks the library to stop early. An earlier callback failure, a
                // Dispose or a cancel all end the go the same way, and a stop of this kind comes
                // back as result 1, which sets Stopped.
                if (thrown is not null || _closing || cancel.IsCancellationRequested) return 0;

                try
                {
                    // Progress is clamped to 0..1 whatever the library reports, for example 1.02
                    // reports as 1.
                    progress?.Report(Math.Clamp(done, 0d, 1d));
                    return 1;
                }
                catch (Exception e)
                {
                    thrown ??= ExceptionDispatchInfo.Capture(e);
                    return 0;
                }
            });

            var heard = new byte[64];
            var error = new StringBuilder(512);
            int result;
            try
            {
                // An empty language is sent as null, which leaves the language to the library; a
                // negative letter limit is sent as 0.
                result = Native.rs_transcribe(_model, path, track, from, to,
                                              string.IsNullOrEmpty(language) ? null : language,
                                              translate ? 1 : 0, Math.Max(0, mostLetters),
                                              found, going, IntPtr.Zero,
                                              heard, heard.Length, error, error.Capacity);
            }
            finally
            {
                // The delegates are built on the managed side and only their pointers cross into
                // the library, so nothing else keeps them reachable during the call; without
                // these, a collection mid-transcription could free a callback the library is still
                // about to invoke.
                GC.KeepAlive(found);
                GC.KeepAlive(going);
            }

            // A failure captured in a callback is rethrown here with its original stack, before
            // the result code is looked at.
            thrown?.Throw();

            // A negative result is a failure; -1 is set apart as the model's own failure through
            // OfTheModel. Any other value is treated as success, and 1 means it stopped early.
            if (result < 0)
                throw new SpeechException(Said(error, "The speech model failed on this clip."))
                      { OfTheModel = result == -1 };

            // The language code is a NUL-terminated UTF-8 string in a fixed 64-byte buffer. If no
            // terminator is found, all 64 bytes are read instead of running past the end.
            int end = Array.IndexOf(heard, (byte)0);
            string spoken = Encoding.UTF8.GetString(heard, 0, end < 0 ? heard.Length : end);
            return new SpeechResult(lines, spoken, result == 1);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException
                                                         or BadImageFormatException)
        {
            throw new SpeechException(Settings.Language.Of("The captions library is missing from this build."), e);
        }
        finally { _gate.Leave(); }
    }

    /// <summary>A line as the library hands it over: UTF-8 text and its words, offsets in bytes.</summary>
    private static SpeechLine Said(double from, double to, IntPtr text, int count, IntPtr word)
    {
        int length = 0;
        while (text != IntPtr.Zero && Marshal.ReadByte(text, length) != 0) length++;

        var bytes = new byte[length];
        if (length > 0) Marshal.Copy(text, bytes, 0, length);
        string said = Encoding.UTF8.GetString(bytes);

        // Word offsets come in bytes; the line is read in characters.
        var words = new List<SpeechWord>(Math.Max(0, count));
        int size = Marshal.SizeOf<Native.Word>();
        for (int i = 0; i < count && word != IntPtr.Zero; i++)
        {
            Native.Word w = Marshal.PtrToStructure<Native.Word>(word + i * size);
            // Words whose byte range is empty, negative or past the end of the line are dropped
            // rather than trusted, so the character offsets below always fall inside the line's
            // text.
            if (w.At < 0 || w.Length <= 0 || w.At + w.Length > length) continue;

            // Offsets are turned from UTF-8 bytes into characters by counting the characters in
            // the bytes before them. For example, with "héllo wörld" the second word starts at
            // byte 7 but at character 6, because "é" takes two bytes.
            int start = Encoding.UTF8.GetCharCount(bytes, 0, w.At);
            int chars = Encoding.UTF8.GetCharCount(bytes, w.At, w.Length);
            words.Add(new SpeechWord(w.From, w.To, start, chars));
        }

        return new SpeechLine(from, to, said, words);
    }

    /// <summary>
    /// The library's own message is preferred when it wrote one; either text is passed through the
    /// translation lookup.
    /// </summary>
    private static string Said(StringBuilder error, string otherwise)
        => Settings.Language.Of(error.Length > 0 ? error.ToString() : otherwise);

    public void Dispose()
    {
        // Setting this first makes the running go's next progress callback ask the library to
        // stop, and makes new calls throw, before the gate closes.
        _closing = true;
        _gate.Close();
    }

    private static class Native
    {
        [DllImport("garmeza_speech", EntryPoint = "rs_supported", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rs_supported();

        [DllImport("garmeza_speech", EntryPoint = "rs_gpu", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rs_gpu([MarshalAs(UnmanagedType.LPUTF8Str)] StringBuilder name,
                                        int nameSize, out long memory);

        [DllImport("garmeza_speech", EntryPoint = "rs_open", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr rs_open([MarshalAs(UnmanagedType.LPUTF8Str)] string path,
                                            int gpu,
                                            [MarshalAs(UnmanagedType.LPUTF8Str)] StringBuilder error, int errorSize);

        [DllImport("garmeza_speech", EntryPoint = "rs_close", CallingConvention = CallingConvention.Cdecl)]
        public static extern void rs_close(IntPtr model);

        [DllImport("garmeza_speech", EntryPoint = "rs_transcribe", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rs_transcribe(IntPtr model,
                                               [MarshalAs(UnmanagedType.LPUTF8Str)] string path,
                                               int track, double from, double to,
                                               [MarshalAs(UnmanagedType.LPUTF8Str)] string? language,
                                               int translate, int mostLetters,
                                               LineFound line, Going progress, IntPtr user,
                                               [Out] byte[] heard, int heardSize,
                                               [MarshalAs(UnmanagedType.LPUTF8Str)] StringBuilder error, int errorSize);

        [StructLayout(LayoutKind.Sequential)]
        public struct Word
        {
            public double From;
            public double To;
            public int At;
            public int Length;
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void LineFound(IntPtr user, double from, double to, IntPtr text,
                                       int words, IntPtr word);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int Going(IntPtr user, double done);
    }
}

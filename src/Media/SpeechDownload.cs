using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Media;

// The speech engine and its caption model are downloaded once for the whole app,
// so every page shows the one download that is running rather than starting its own.
// When the engine is missing it is fetched first, then the model the machine's
// card calls for.
public static class SpeechDownload
{
    static CancellationTokenSource _stop;

    // The better model is only picked when it was asked for.
    public static SpeechModel Which(Speech.Card card, bool english, bool better)
        => better ? Speech.WantedFor(card, english) : Speech.ModelFor(card, english);

    // What a download is fetching now, what fraction of it has arrived, and its
    // size in bytes. Fetching goes back to null once the download has ended.
    public static SpeechModel Fetching { get; private set; }
    public static double Done { get; private set; }
    public static long Bytes { get; private set; }

    // What stopped the last download. Null once something is running.
    public static string Problem { get; private set; }

    public static event Action Changed;

    // Raised once a download has finished, with the model that arrived.
    public static event Action<SpeechModel> Arrived;

    // How many times a download has been asked for.
    public static int AskedForTest { get; private set; }

    public static async Task StartAsync(bool english = false, bool better = false)
    {
        AskedForTest++;
        // The counter goes up even for calls turned away here, whether a download is already
        // running or speech cannot work at all.
        if (Fetching != null || Speech.Unable) return;

        bool needEngine = !SpeechEngine.Present;
        // Without the engine, the model is picked for no card. When the engine arrives, it is
        // picked again at the card read below.
        SpeechModel model = needEngine ? Speech.ModelFor(null, english) : Which(await Speech.CardAsync(), english, better);

        // Nothing to do when the engine and the model are both here already.
        if (!(!needEngine && model.Present) && Fetching == null)
        {
            // Held so that exit can cancel a fetch that is still running.
            var stop = new CancellationTokenSource();
            _stop = stop;
            try
            {
                Fetching = model;
                Done = 0;
                // While the engine is fetched, its packed size is shown. It is 0 when no pinned
                // engine is known.
                Bytes = !needEngine ? model.Bytes : SpeechEngine.Pinned?.Packed ?? 0;
                Problem = null;
                Changed?.Invoke();

                // Which of the downloads is under way. A refetch is its own round,
                // so the other one's progress cannot land on top of it.
                int round = 0;
                bool arrived = false;

                // It is the round running now that is shown, so a refetch shows
                // its own progress going back to zero.
                IProgress<double> Progress(int which)
                    => new Progress<double>(done =>
                    {
                        // Progress reports are posted back later and can arrive after the finally
                        // block below has cleared Fetching, or after the round has moved on. Such
                        // late reports are dropped.
                        if (Fetching != null && round == which)
                        {
                            Done = done;
                            Changed?.Invoke();
                        }
                    });

                // A cancel from Stop is swallowed and leaves Problem null, so exit is not reported
                // as a failure.
                try
                {
                    bool more = true;
                    if (needEngine)
                    {
                        await SpeechEngine.DownloadAsync(Progress(0), stop.Token);
                        Speech.Refresh();
                        more = !Speech.Unable;
                        // A Problem is set only when the library was refused. If it is unable for
                        // any other reason, the download ends with no message.
                        if (!more && Speech.Refused) Problem = Language.Of("The captions library could not start on this PC.");

                        if (more)
                        {
                            // With the engine in place the card is read again, and
                            // the model picked for it is what is fetched next.
                            Speech.Card card = await Speech.CardAsync();
                            model = Which(card, english, better);
                            // Moving to round 1 before the model starts means any engine progress
                            // still queued for round 0 is ignored.
                            round = 1;
                            Fetching = model;
                            Done = 0;
                            Bytes = model.Bytes;
                            Changed?.Invoke();
                        }
                    }

                    if (more)
                    {
                        await model.DownloadAsync(Progress(1), stop.Token);
                        // This is set only once the model has fully downloaded. A cancel or a
                        // SpeechException leaves it false, so Arrived is not raised.
                        arrived = true;
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (SpeechException x)
                {
                    Problem = x.Message;
                }
                finally
                {
                    // This is cleared before the source is disposed below, so Stop finds no source
                    // once this fetch is over.
                    _stop = null;
                    Fetching = null;
                }

                // Dispatched, so it lands after the state above rather than
                // inside the same observer pass that still reads it.
                Dispatcher.UIThread.Post(() =>
                {
                    Changed?.Invoke();
                    if (arrived) Arrived?.Invoke(model);
                });
            }
            finally
            {
                stop.Dispose();
            }
        }
    }

    /// <summary>
    /// With nothing running this does nothing.
    /// </summary>
    public static void Stop() => _stop?.Cancel();
}

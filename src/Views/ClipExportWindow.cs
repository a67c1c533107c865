/*
 * Gathers one clip's path, request text, sizes and media details together with callbacks for
 * sending requests, handling a replace, renaming and fetching a still image. Facts builds a new
 * ClipFacts on every read. The clip counts as silent when Silent is set or Request contains a
 * newline followed by "audio=-".
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using Garmeza.Gui.Ipc;
namespace Garmeza.Gui.Views;
/// <summary>All that the export dialog needs to know about one clip.</summary>
public sealed record ExportSource(string Path, string Request, double Seconds, long LosslessBytes, Func<string, string, Task<GarmezaResponse>> Send, Action BeforeReplace, Action<bool> AfterReplace, int Width = 0, int Height = 0, double Fps = 0, string Codec = "", IReadOnlyList<string>? Encodable = null, bool Hdr = false, bool TenBit = false, Func<Task<Bitmap?>>? Still = null, bool CanEncode = true, bool Measured = false, bool Silent = false, bool Joins = false, string? CannotCopy = null, long OriginalBytes = 0, Action<string>? Renamed = null, bool HasWebcam = false, bool HasPresses = false, Func<VerticalLayout, string>? VerticalHead = null, bool HasCaptions = false, bool Untouched = false, IReadOnlyList<string>? Others = null)
{
    /// <summary>Everything the window is allowed to know about the clip.</summary>
    public ClipFacts Facts => new(Seconds, LosslessBytes, Measured, Width, Height, Fps, Codec, Hdr, TenBit, Encodable, Silent || Request.Contains("\naudio=-", StringComparison.Ordinal));
}
/// <summary>
/// Facts fills Bytes from LosslessBytes and never sets Composites, so that value stays false.
/// Measured defaults to true here but false in ExportSource.
/// </summary>
public sealed record ClipFacts(double Seconds, long Bytes, bool Measured = true, int Width = 0, int Height = 0, double Fps = 0, string Codec = "", bool Hdr = false, bool TenBit = false, IReadOnlyList<string>? Encodable = null, bool Silent = false, bool Composites = false);

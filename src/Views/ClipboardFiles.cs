using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Garmeza.Gui.Ipc;

namespace Garmeza.Gui.Views;

/// <summary>The things you copy or cut together - file paths, a picture, what DROPEFFECT to
/// announce - as one clipboard transfer, plus the service's own copy of all of it.</summary>
public sealed class ClipboardFiles : IAsyncDataTransfer, IDisposable
{
    private readonly List<IAsyncDataTransferItem> _items;

    /// <summary>The drop effect as content: the bytes of the effect's drop bits.</summary>
    public static readonly DataFormat<byte[]> DropEffect = DataFormat.CreateBytesPlatformFormat("Preferred DropEffect");

    /// <summary>Plasma's own mark of cut rather than copied files.</summary>
    public static readonly DataFormat<byte[]> KdeCut = DataFormat.CreateBytesPlatformFormat("application/x-kde-cutselection");

    // GNOME's list of copied or cut files.
    private static readonly DataFormat<byte[]> GnomeFiles = DataFormat.CreateBytesPlatformFormat("x-special/gnome-copied-files");

    // xdg-desktop-portal's own format for a file transfer, first then the older spelling.
    private static readonly DataFormat<byte[]> Portal = DataFormat.CreateBytesPlatformFormat("application/vnd.portal.filetransfer");
    private static readonly DataFormat<byte[]> OlderPortal = DataFormat.CreateBytesPlatformFormat("application/vnd.portal.files");

    /// <summary>A picture's PNG bytes.</summary>
    public static readonly DataFormat<byte[]> Png = DataFormat.CreateBytesPlatformFormat("image/png");

    /// <summary>Whether the file begins with the PNG signature.</summary>
    private static bool StartsAsPng(string path)
    {
        try { using FileStream file = File.OpenRead(path); Span<byte> head = stackalloc byte[8];
            // Needs all eight bytes read; a shorter file returns false, as does any open or read
            // failure.
            return file.ReadAtLeast(head, 8, throwOnEndOfStream: false) == 8 && ExportCard.IsPng(head);
        }
        catch (Exception) { return false; }
    }

    /// <summary>A PNG copy of a picture that is not already PNG, kept in <see cref="MadeFolder"/>;
    /// null when it cannot be decoded or written.</summary>
    private static string MadePng(string path)
    {
        try
        {
            using Bitmap image = new(path);
            // A fresh GUID name per copy, so a copy still held by the service is never
            // overwritten; the "picture-" prefix is what Tidy matches.
            string made = Path.Combine(MadeFolder, "picture-" + Guid.NewGuid().ToString("N") + ".png");
            Directory.CreateDirectory(MadeFolder);
            image.Save(made);
            // The saved file is checked for the PNG signature, not trusted from the extension;
            // anything else is deleted and counts as a failed conversion.
            if (StartsAsPng(made)) return made;
            File.Delete(made);
            return null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Only ever the picture last handed over is kept - any other made copy is deleted,
    /// so the folder holds one at a time.</summary>
    private static void Tidy(string kept)
    {
        try
        {
            if (!Directory.Exists(MadeFolder)) return;
            // Only names matching "picture-*.png" are touched, so other files in the folder
            // survive; with kept null every made copy goes.
            foreach (string file in Directory.EnumerateFiles(MadeFolder, "picture-*.png"))
                if (file != kept) File.Delete(file);
        }
        catch (Exception) { }
    }

    /// <summary>Where the PNG copies made for the service are kept.</summary>
    public static string MadeFolder => Path.Combine(SocketTransport.Folder, "clipboard");

    public ClipboardFiles(IEnumerable<IStorageItem> files, int effect, Bitmap picture = null, byte[] png = null)
    {
        List<IStorageItem> list = files.ToList();
        _items = list.Select(file => new Item(DataFormat.File, file)).ToList<IAsyncDataTransferItem>();
        // PNG bytes when given, otherwise the bitmap itself.
        if (png != null) _items.Add(new Item(Png, png));
        else if (picture is not null) _items.Add(new Item(DataFormat.Bitmap, picture));
        // The effect is offered as four little-endian bytes, so IsCutAsync reads its low bits from
        // byte 0.
        _items.Add(new Item(DropEffect, BitConverter.GetBytes(effect)));
        // Distinct keeps one entry per format even when several files all offer DataFormat.File.
        Formats = _items.SelectMany(item => item.Formats).Distinct().ToList();
    }

    public IReadOnlyList<DataFormat> Formats { get; }

    public IReadOnlyList<IAsyncDataTransferItem> Items => _items;

    public void Dispose()
    {
    }

    /// <summary>Whether the clipboard is holding CUT files rather than copied ones.</summary>
    public static async Task<bool> IsCutAsync(IClipboard clipboard)
    {
        byte[] effect = await clipboard.TryGetValueAsync(DropEffect);
        // Bit 2 of the first byte marks a move; an absent or empty value counts as copy.
        return effect != null && effect.Length > 0 && (effect[0] & 2) != 0;
    }

    /// <summary>Hands the selection to the service to keep. If the picture is not already PNG, the
    /// service gets a PNG copy instead - see <see cref="MadePng"/>.</summary>
    public static async Task<bool> ToServiceAsync(IReadOnlyList<string> paths, int effect, string picture = null)
    {
        // A new transport is created for each send.
        Func<string, Task<bool>> send = payload => new SocketTransport().GiveAsync(payload);
        try
        {
            // The image work - the already-PNG probe and the decode-and-write - runs off the UI thread.
            string kept = picture is not null && await Task.Run(() => StartsAsPng(picture)) ? picture : null;
            // A conversion is tried only when the probe said not PNG; if it fails, made stays null
            // and the payload carries no picture line.
            string made = picture is not null && kept is null ? await Task.Run(() => MadePng(picture)) : null;
            bool ok = await send(ServicePayload(paths, effect, kept, made));
            // On success every older made copy is deleted and the one just sent stays; on failure
            // all made copies go, including this one.
            Tidy(ok ? made : null);
            return ok;
        }
        catch (Exception) { Tidy(null); return false; }
    }

    /// <summary>The descriptor as the service receives it: the effect, the picture or its made PNG
    /// copy, then one line per path.</summary>
    public static string ServicePayload(IReadOnlyList<string> paths, int effect, string picture, string made = null)
    {
        // Only effect 2 maps to "cut"; any other value, including combined bits such as 3, is sent
        // as "copy".
        List<string> lines = new()
        {
            "effect=" + (effect == 2 ? "cut" : "copy")
        };
        // An already-PNG original wins over a made copy, so at most one picture line is written.
        if (picture is not null) lines.Add("picture=" + picture);
        else if (made is not null) lines.Add("picture_made=" + made);
        lines.AddRange(paths.Select(path => "path=" + path));
        // Lines are joined with a bare newline and nothing is escaped, so a path holding a newline
        // would split into separate lines.
        return string.Join("\n", lines);
    }

    /// <summary>One value offered in one format.</summary>
    private sealed class Item : IAsyncDataTransferItem
    {
        private readonly DataFormat _format;
        private readonly object _value;

        public Item(DataFormat format, object value)
        {
            _format = format;
            _value = value;
            Formats = new[] { format };
        }

        public IReadOnlyList<DataFormat> Formats { get; }

        /// <summary>
        /// Returns the value only for the exact format it was built with; any other format gets
        /// null.
        /// </summary>
        public Task<object> TryGetRawAsync(DataFormat format)
            => Task.FromResult(format == _format ? _value : null);
    }
}

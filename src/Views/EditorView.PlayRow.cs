using Avalonia.Controls;
using Avalonia.Layout;
using Garmeza.Gui.Settings;

namespace Garmeza.Gui.Views;

public sealed partial class EditorView
{
    /// <summary>The editor's row under the picture: the version switch (landscape, portrait, both) in the middle,
    /// with the portrait's look keys beside it, or under the other version while both are shown.</summary>
    private void BuildPlayRow()
    {
        _versionKeys = new Segments();
        _versionKeys.Add(null, () => Language.Of("Landscape"));
        _versionKeys.Add(null, () => Language.Of("Portrait"));
        _versionKeys.Add(null, () => Language.Of("Both"));
        _versionKeys.Picked += OnShapePicked;
        _lookKeys = new Segments();
        _lookKeys.Add(null, () => Language.Of("Fill"));
        _lookKeys.Add(null, () => Language.Of("Fit over blur"));
        _lookKeys.Picked += OnPortraitLookPicked;
        _blurKey = ToolKey("\uE233", () => Language.Of("Backdrop blur"), ShowBlurSettings, 16);
        _portraitKeys = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _lookKeys, _blurKey } };
        _portraitKeys.SizeChanged += OnPortraitKeysResized;
        _format = new StackPanel { Orientation = Orientation.Horizontal, IsVisible = false, Children = { _versionKeys } };
        _middleKeys = new StackPanel { Orientation = Orientation.Horizontal, Children = { _format } };
        _sideKeys = new Beneath { IsVisible = false };
        Grid.SetColumn(_middleKeys, 1);
        _playRow.Children.Add(_middleKeys);
        Grid.SetRow(_sideKeys, 1);
        Grid.SetColumn(_sideKeys, 2);
        _body!.Children.Add(_sideKeys);
    }
}

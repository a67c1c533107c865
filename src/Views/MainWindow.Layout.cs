/*
 * Gives the window typed handles on the controls of its layout: InitializeComponent builds the
 * tree first, then finds each part by name and stores it. These properties hold null until that
 * call has run.
 */
using Avalonia.Controls;

namespace Garmeza.Gui.Views;

public partial class MainWindow
{
    // The parts of the window the code reaches by name; InitializeLayout builds and names them.
    internal Grid Shell { get; private set; } = null!;
    internal Border NavColumn { get; private set; } = null!;
    internal StackPanel NavPanel { get; private set; } = null!;
    internal RailTarget TargetRow { get; private set; } = null!;
    internal RailActions Actions { get; private set; } = null!;
    internal SidebarStats SidebarInfo { get; private set; } = null!;
    internal Button ExportAway { get; private set; } = null!;
    internal TextBox PageSearch { get; private set; } = null!;
    internal CapsText PageTitle { get; private set; } = null!;
    /// <summary>
    /// A fold that moves the page pins this grid's width and left alignment during the sweep. It
    /// clears them afterwards unless another hold of the page has been taken since.
    /// </summary>
    internal Grid PageArea { get; private set; } = null!;
    internal PageColumnPanel PageColumn { get; private set; } = null!;
    internal ContentControl PageHost { get; private set; } = null!;
    internal NoticeStack Notices { get; private set; } = null!;

    /// <summary>Builds the window's tree and takes hold of its named parts.</summary>
    private void InitializeComponent()
    {
        InitializeLayout();
        Shell = this.FindControl<Grid>("Shell")!;
        NavColumn = this.FindControl<Border>("NavColumn")!;
        NavPanel = this.FindControl<StackPanel>("NavPanel")!;
        TargetRow = this.FindControl<RailTarget>("TargetRow")!;
        Actions = this.FindControl<RailActions>("Actions")!;
        SidebarInfo = this.FindControl<SidebarStats>("SidebarInfo")!;
        ExportAway = this.FindControl<Button>("ExportAway")!;
        PageSearch = this.FindControl<TextBox>("PageSearch")!;
        PageTitle = this.FindControl<CapsText>("PageTitle")!;
        PageArea = this.FindControl<Grid>("PageArea")!;
        PageColumn = this.FindControl<PageColumnPanel>("PageColumn")!;
        PageHost = this.FindControl<ContentControl>("PageHost")!;
        Modals = this.FindControl<ModalLayer>("Modals")!;
        Notices = this.FindControl<NoticeStack>("Notices")!;
    }
}

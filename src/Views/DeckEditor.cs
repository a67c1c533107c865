/*
 * Mirrors the visible editor's deck state to a plugin and runs the plugin's deck commands on that
 * editor. A 100 ms timer calls PushAsync, which reads DeckState from the view given by _showing
 * (None when there is no view) and sends its payload only when it differs from the last one sent,
 * while _busy skips ticks that come during a send. Attach hooks the window procedure for a
 * registered window message whose wParam carries a DeckEditorCommand.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using Garmeza.Gui.Ipc;

namespace Garmeza.Gui.Views;

/// <summary>Keeps the plugin's command lamps aligned with the visible editor layer.</summary>
internal sealed class DeckEditor
{
	private readonly Func<EditorView?> _showing;
	private readonly Func<string, Task<GarmezaResponse>> _send;
	private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(100) };
	private uint _message;
	private bool _hooked;
	private bool _busy;
	private DeckEditorState? _sent;

	[DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
	[SupportedOSPlatform("windows")]
	private static extern uint RegisterWindowMessageW(string name);

	public DeckEditor(Func<EditorView?> showing, Func<string, Task<GarmezaResponse>> send)
	{
		_showing = showing;
		_send = send;
		_timer.Tick += async (_, _) => await PushAsync();
	}

	public void Attach(Window window)
	{
		// _hooked is set before registering, so a failed or throwing registration is never
		// retried.
		if (_hooked) return;
		_hooked = true;
		try
		{
			_message = RegisterWindowMessageW("GARMEZA.DeckEditor");
			if (_message == 0) return;
			Win32Properties.AddWndProcHookCallback(window, OnMessage);
		}
		catch (Exception)
		{
		}
	}

	public void Start()
	{
		_sent = null;
		_timer.Start();
		_ = PushAsync();
	}

	public void Stop() => _timer.Stop();

	private nint OnMessage(nint handle, uint message, nint wParam, nint lParam, ref bool handled)
	{
		if (message != _message || _message == 0) return 0;
		handled = true;
		var command = (DeckEditorCommand)(int)wParam;
		if (!Enum.IsDefined(command)) return 0;
		Dispatcher.UIThread.Post(() => _showing()?.RunDeckCommand(command));
		return 0;
	}

	private async Task PushAsync()
	{
		if (_busy) return;
		var current = _showing()?.DeckState ?? DeckEditorState.None;
		if (_sent == current) return;
		// Recording the state before sending means a failed send is not repeated until the state
		// changes or Start clears _sent.
		_sent = current;
		_busy = true;
		try { await _send(current.Payload()); }
		catch (Exception e) when (e is System.IO.IOException or InvalidOperationException) { }
		finally { _busy = false; }
	}
}

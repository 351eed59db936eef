using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using SysInfoWpf.Services;

namespace SysInfoWpf.Controls;

/// <summary>
/// Dims the owner window while a dialog or the spotlight is open over it: a borderless,
/// half-transparent window laid over the owner, kept just above the owner and below the window
/// that asked for it, and never activated. <see cref="Show"/> returns the layer (dispose to remove);
/// <see cref="AttachTo"/> ties one to a dialog's lifetime.
/// </summary>
public sealed class Backdrop : IDisposable
{
    private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010;

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

    private readonly Window _owner;
    private readonly Window _layer;
    private bool _disposed;

    private Backdrop(Window owner, bool active)
    {
        _owner = owner;
        _layer = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = active,
            Focusable = false,
            Background = new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0)),
            Owner = owner,
        };
        Fit();
        _owner.LocationChanged += OnOwnerMoved;
        _owner.SizeChanged += OnOwnerMoved;
        _owner.StateChanged += OnOwnerMoved;
        _layer.Show();
        KeepBelowOthers();
    }

    /// <summary>Dims <paramref name="owner"/> until the returned layer is disposed; null when there is nothing to dim.</summary>
    public static IDisposable? Show(Window? owner, bool active = false)
    {
        if (owner == null || !owner.IsVisible || owner.WindowState == WindowState.Minimized) return null;
        return new Backdrop(owner, active);
    }

    /// <summary>Dims the dialog's owner from the moment the dialog opens until it closes.</summary>
    public static void AttachTo(Window dialog)
    {
        if (dialog == null) return;
        IDisposable? layer = null;
        // SourceInitialized comes before the dialog is shown, so the dialog lands above the layer.
        dialog.SourceInitialized += (_, _) =>
        {
            try { layer = Show(dialog.Owner, active: false); }
            catch (Exception ex) { Diag.Silent("Backdrop.Attach", ex); }
        };
        dialog.Closed += (_, _) => { try { layer?.Dispose(); } catch (Exception ex) { Diag.Silent("Backdrop.Detach", ex); } };
    }

    private void OnOwnerMoved(object? sender, EventArgs e)
    {
        if (_disposed) return;
        if (_owner.WindowState == WindowState.Minimized) { _layer.Hide(); return; }
        Fit();
        if (!_layer.IsVisible) { _layer.Show(); KeepBelowOthers(); }
    }

    /// <summary>Covers the owner's client and frame area.</summary>
    private void Fit()
    {
        if (_owner.WindowState == WindowState.Maximized)
        {
            var wa = SystemParameters.WorkArea;
            _layer.Left = wa.Left; _layer.Top = wa.Top; _layer.Width = wa.Width; _layer.Height = wa.Height;
            return;
        }
        _layer.Left = _owner.Left; _layer.Top = _owner.Top;
        _layer.Width = Math.Max(0, _owner.ActualWidth); _layer.Height = Math.Max(0, _owner.ActualHeight);
    }

    /// <summary>Owned windows always stay above their owner, so "after the owner" is just above it, under the dialog.</summary>
    private void KeepBelowOthers()
    {
        try
        {
            var layer = new WindowInteropHelper(_layer).Handle;
            var owner = new WindowInteropHelper(_owner).Handle;
            if (layer != IntPtr.Zero && owner != IntPtr.Zero)
                SetWindowPos(layer, owner, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
        }
        catch (Exception ex) { Diag.Silent("Backdrop.ZOrder", ex); }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _owner.LocationChanged -= OnOwnerMoved;
        _owner.SizeChanged -= OnOwnerMoved;
        _owner.StateChanged -= OnOwnerMoved;
        try { _layer.Close(); } catch (Exception ex) { Diag.Silent("Backdrop.Close", ex); }
    }
}

/*
 * The main window: restores its saved size, position, maximized state and sidebar width on start
 * (moved back onto the screen through WindowPlacement) and writes them, with the view model's
 * state, when it closes.
 */
using System.ComponentModel;
using System.Windows;
using SwitchBotWin.Services;
using SwitchBotWin.ViewModels;

namespace SwitchBotWin;

public partial class MainWindow : Window
{
    /// <summary>
    /// SourceInitialized fires during Show, after App's object initializer has set DataContext, so
    /// the handler sees the view model and sets the saved bounds before the window first appears.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        ThemeManager.ApplyDarkTitleBar(this);
        SourceInitialized += (_, _) =>
        {
            if (DataContext is not MainViewModel vm) return;
            var state = vm.WindowState;
            var desktop = new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
            // Restore gets the bounds of the whole virtual screen, the primary work area and the
            // minimum size, and its rectangle is copied into the window's position and size.
            var rect = WindowPlacement.Restore(state, desktop, SystemParameters.WorkArea, MinWidth, MinHeight);
            (Left, Top, Width, Height) = (rect.Left, rect.Top, rect.Width, rect.Height);
            SidebarColumn.Width = new GridLength(state.SidebarWidth);
            // Maximizing after the bounds are set keeps those bounds as the size the window
            // returns to when it is un-maximized.
            if (state.IsMaximized) WindowState = System.Windows.WindowState.Maximized;
        };
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            var state = vm.WindowState;
            // RestoreBounds holds the normal-state rectangle while maximized or minimized, so the
            // un-maximized size is saved; when it is empty the current bounds are used.
            var bounds = RestoreBounds.IsEmpty ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            (state.Left, state.Top, state.Width, state.Height) = (bounds.Left, bounds.Top, bounds.Width, bounds.Height);
            state.IsMaximized = WindowState == System.Windows.WindowState.Maximized;
            // The rendered pixel width is saved, and at start it comes back as a fixed-width
            // GridLength.
            state.SidebarWidth = SidebarColumn.ActualWidth;
            // SaveWindowState adds the view model's expander flags and selection to this same
            // WindowState object and writes it.
            vm.SaveWindowState();
        }
        base.OnClosing(e);
    }
}

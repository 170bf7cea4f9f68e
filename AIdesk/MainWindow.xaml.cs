/*
 * Turns mouse, wheel and key events on the Remote element into guest input for the view model,
 * with pointer positions given as fractions of Remote's rendered size. A button press focuses
 * Remote and captures the mouse, and the capture is released once both left and right buttons are
 * up, so a drag that leaves the picture keeps reporting. Closing the window calls the view model's
 * Shutdown.
 */
using System.Windows;
using System.Windows.Input;
using AIdesk.ViewModels;

namespace AIdesk;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Closed += (_, _) => Vm.Shutdown();
    }

    /// <summary>
    /// Casts DataContext on every use, so DataContext must be a MainViewModel whenever a handler or
    /// Closed runs.
    /// </summary>
    private MainViewModel Vm => (MainViewModel)DataContext;

    // ---------- الصورة البعيدة: إحداثيات 0..1 على الصورة كما تُرسم ----------
    private (double X, double Y) At(MouseEventArgs e)
    {
        var p = e.GetPosition(Remote);
        // For example, a point at (480, 270) on a 960x540 element gives (0.5, 0.5). Nothing is
        // clamped here, so under mouse capture the values can fall below 0 or above 1, and
        // Input.Apply clamps them on the host.
        return (p.X / Remote.ActualWidth, p.Y / Remote.ActualHeight);
    }

    private void Remote_MouseMove(object sender, MouseEventArgs e) { var (x, y) = At(e); Vm.GuestMove(x, y); }

    private void Remote_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Remote.Focus();   // لتصل المفاتيح إلى الصورة
        Remote.CaptureMouse();
        SendButton(e, true);
    }

    private void Remote_MouseUp(object sender, MouseButtonEventArgs e)
    {
        SendButton(e, false);
        if (Mouse.LeftButton == MouseButtonState.Released && Mouse.RightButton == MouseButtonState.Released) Remote.ReleaseMouseCapture();
    }

    private void SendButton(MouseButtonEventArgs e, bool down)
    {
        var button = e.ChangedButton switch { MouseButton.Left => "left", MouseButton.Right => "right", MouseButton.Middle => "middle", _ => null };
        if (button == null) return;
        var (x, y) = At(e);
        Vm.GuestButton(button, down, x, y);
        e.Handled = true;
    }

    // WPF's wheel delta is positive upwards; the protocol's is positive downwards.
    private void Remote_MouseWheel(object sender, MouseWheelEventArgs e) { Vm.GuestScroll(0, -e.Delta); e.Handled = true; }

    private void Remote_Key(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey. A key with no
        // virtual-key code (0) is dropped and left unhandled.
        int vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        if (vk == 0) return;
        Vm.GuestKey(vk, e.IsDown);
        e.Handled = true;
    }
}

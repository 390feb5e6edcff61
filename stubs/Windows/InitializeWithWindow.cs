// Stand-in for WinRT.Interop.InitializeWithWindow, which binds a WinRT object to a desktop window.
// There is no window system here, so it does nothing.
namespace WinRT.Interop;

public static class InitializeWithWindow
{
    public static void Initialize(object target, IntPtr hwnd)
    {
    }
}

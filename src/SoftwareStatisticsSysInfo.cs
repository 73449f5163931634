using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace StatService
{
  /// <summary>
  /// Reads the foreground window and the cursor for the statistics events.
  /// </summary>
  internal static class SoftwareStatisticsSysInfo
  {
    /// <summary>
    /// The foreground window's caption and rectangle and the cursor position, in pixels.
    /// </summary>
    internal struct WindowCursorInfo
    {
      /// <summary>
      /// The caption as a Unicode string in global memory; whoever receives it frees it with Marshal.FreeHGlobal.
      /// </summary>
      public IntPtr WindowCaption;
      /// <summary>
      /// The window on the screen.
      /// </summary>
      public Rectangle WindowRect;
      /// <summary>
      /// The cursor relative to the window's top-left corner.
      /// </summary>
      public Point CursorPoint;

      public bool IsEmpty()
      {
        return WindowRect.IsEmpty;
      }
    }

    /// <summary>
    /// Reads the foreground window and the cursor. Returns false, with nothing allocated, when there is no
    /// foreground window or a read fails.
    /// </summary>
    internal static bool GetWindowCursorInfo(out WindowCursorInfo info)
    {
      info = new WindowCursorInfo();
      IntPtr handle = SafeNativeMethods.GetForegroundWindow();
      if (handle == IntPtr.Zero)
      {
        return false;
      }

      SafeNativeMethods.WINDOWINFO windowInfo = new SafeNativeMethods.WINDOWINFO(true);
      SafeNativeMethods.POINT cursor;
      if (!SafeNativeMethods.GetWindowInfo(handle, ref windowInfo) || !SafeNativeMethods.GetCursorPos(out cursor))
      {
        return false;
      }

      StringBuilder caption = new StringBuilder(SafeNativeMethods.GetWindowTextLength(handle) + 1);
      SafeNativeMethods.GetWindowText(handle, caption, caption.Capacity);

      SafeNativeMethods.RECT rect = windowInfo.rcWindow;
      info.WindowCaption = Marshal.StringToHGlobalUni(caption.ToString());
      info.WindowRect = new Rectangle(rect.Left, rect.Top, rect.Width, rect.Height);
      info.CursorPoint = new Point(cursor.X - rect.Left, cursor.Y - rect.Top);
      return true;
    }

    /// <summary>
    /// Converts a position in pixels to device-independent units (96 an inch) at the screen's DPI.
    /// </summary>
    internal static Point ConvertPixelsToUnits(int x, int y)
    {
      using (Graphics screen = Graphics.FromHwnd(IntPtr.Zero))
      {
        return new Point((int)Math.Round(x * 96 / screen.DpiX), (int)Math.Round(y * 96 / screen.DpiY));
      }
    }
  }
}

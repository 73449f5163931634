/*
 * Builds statistics events for window activation, window deactivation, application failure and
 * application finish. Activation and deactivation events record the caption of the window and,
 * when a parent handle is found, of its parent; deactivation also records window size and mouse
 * position if the cursor lies inside the window. Parent lookup prefers the WPF Owner of the window
 * behind the handle, read through its dispatcher, and otherwise uses
 * SafeNativeMethods.GetRealParent. Finish and failure events store the elapsed time since
 * application start as their value.
 */
using System;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace StatService
{
  /// <summary>
  /// Immutable carrier of the new and previous active window handles plus click and minimized
  /// flags, all fixed at construction.
  /// </summary>
  internal class WindowActivationEventArgs : EventArgs
  {
    private readonly IntPtr m_ActiveHandle;
    private readonly IntPtr m_OldActiveHandle;
    private readonly bool m_IsMouseClickActive;
    private readonly bool m_IsWindowMinimized;

    public WindowActivationEventArgs(IntPtr activeHandle, IntPtr oldActiveHandle, bool isMouseClickActive, bool isWindowMinimized)
    {
      m_ActiveHandle = activeHandle;
      m_OldActiveHandle = oldActiveHandle;
      m_IsMouseClickActive = isMouseClickActive;
      m_IsWindowMinimized = isWindowMinimized;
    }

    public IntPtr ActiveHandle
    {
      get { return m_ActiveHandle; }
    }

    public bool IsMouseClickActive
    {
      get { return m_IsMouseClickActive; }
    }

    public IntPtr OldActiveHandle
    {
      get { return m_OldActiveHandle; }
    }

    public bool IsWindowMinimized
    {
      get { return m_IsWindowMinimized; }
    }
  }

  internal class SoftwareStatisticsEventWindowActivationDeactivation : SoftwareStatisticsEvent
  {
    /// <summary>
    /// Every activation or deactivation event is stamped with the local time at which it is
    /// constructed.
    /// </summary>
    protected SoftwareStatisticsEventWindowActivationDeactivation(string eventName) : base(eventName, DateTime.Now, null, false) { }
    private delegate Window GetParentWindow(Window window);
    protected static Window GetParent(Window window)
    {
      return window.Owner;
    }

    private delegate IntPtr GetParentWindowHandle(Window window);
    protected static IntPtr GetParentHandle(Window window)
    {
      return new WindowInteropHelper(window).Handle;
    }

    /// <summary>
    /// Falls back to SafeNativeMethods.GetRealParent whenever the handle has no HwndSource, its
    /// root visual is not a Window, or that Window has no Owner.
    /// </summary>
    protected static IntPtr GetWindowParentHandle(IntPtr handle)
    {
      IntPtr parentHandle;
      HwndSource handleSource = HwndSource.FromHwnd(handle);
      if (handleSource != null)
      {
        Window rootWindow = handleSource.RootVisual as Window;
        if (rootWindow != null)
        {
          // Owner is read through Dispatcher.Invoke because WPF windows may only be accessed from
          // the thread that owns them.
          Window parentWindow = rootWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new GetParentWindow(GetParent), rootWindow) as Window;
          if (parentWindow != null)
          {
            // The owner's handle is likewise fetched on the owner's own dispatcher thread.
            object parentWindowHandle = parentWindow.Dispatcher.Invoke(DispatcherPriority.Normal, new GetParentWindowHandle(GetParentHandle), parentWindow);
            if (parentWindowHandle != null)
            {
              parentHandle = (IntPtr)parentWindowHandle;
            }
            else
            {
              parentHandle = SafeNativeMethods.GetRealParent(handle);
            }
          }
          else
          {
            parentHandle = SafeNativeMethods.GetRealParent(handle);
          }
        }
        else
        {
          parentHandle = SafeNativeMethods.GetRealParent(handle);
        }
      }
      else
      {
        parentHandle = SafeNativeMethods.GetRealParent(handle);
      }
      return parentHandle;
    }
  }

  internal class SoftwareStatisticsEventWindowActivation : SoftwareStatisticsEventWindowActivationDeactivation
  {
    internal SoftwareStatisticsEventWindowActivation(IntPtr handle) : base(WindowActivationName)
    {
      // A zero handle yields an event with a name and time but no caption parameters.
      if (handle == IntPtr.Zero)
      {
        return;
      }

      IntPtr parentHandle = GetWindowParentHandle(handle);

      // The buffer holds one extra character for the terminating null, so a four-character caption
      // gets capacity 5 and is copied whole.
      int switchCaptionLength = SafeNativeMethods.GetWindowTextLength(handle);
      StringBuilder switchCaption = new StringBuilder(switchCaptionLength + 1);
      SafeNativeMethods.GetWindowText(handle, switchCaption, switchCaption.Capacity);

      // The parent caption parameter is added only when a parent handle was found, and before the
      // window caption.
      if (parentHandle != IntPtr.Zero)
      {
        int parentCaptionLength = SafeNativeMethods.GetWindowTextLength(parentHandle);
        StringBuilder parentCaption = new StringBuilder(parentCaptionLength + 1);
        SafeNativeMethods.GetWindowText(parentHandle, parentCaption, parentCaption.Capacity);
        AddNonCustomParam(ParamParentWindowCaption, parentCaption.ToString());
      }
      AddNonCustomParam(ParamWindowCaption, switchCaption.ToString());
    }
  }

  internal class SoftwareStatisticsEventWindowDeactivation : SoftwareStatisticsEventWindowActivationDeactivation
  {
    internal SoftwareStatisticsEventWindowDeactivation(IntPtr handle) : base(WindowDeactivationName)
    {
      // Unlike activation, a zero handle is not rejected here.
      IntPtr parentHandle = GetWindowParentHandle(handle);

      int switchCaptionLength = SafeNativeMethods.GetWindowTextLength(handle);
      StringBuilder switchCaption = new StringBuilder(switchCaptionLength + 1);
      SafeNativeMethods.GetWindowText(handle, switchCaption, switchCaption.Capacity);

      if (parentHandle != IntPtr.Zero)
      {
        int parentCaptionLength = SafeNativeMethods.GetWindowTextLength(parentHandle);
        StringBuilder parentCaption = new StringBuilder(parentCaptionLength + 1);
        SafeNativeMethods.GetWindowText(parentHandle, parentCaption, parentCaption.Capacity);
        AddNonCustomParam(ParamParentWindowCaption, parentCaption.ToString());
      }
      AddNonCustomParam(ParamWindowCaption, switchCaption.ToString());

      SafeNativeMethods.WINDOWINFO windowInfo = new SafeNativeMethods.WINDOWINFO(true);
      // If window info cannot be read, the event keeps only its caption parameters.
      if (!SafeNativeMethods.GetWindowInfo(handle, ref windowInfo))
      {
        return;
      }

      // GetMessagePos returns the cursor position of the last retrieved message in screen
      // coordinates, x in the low word and y in the high word.
      uint mousePos = SafeNativeMethods.GetMessagePos();
      SafeNativeMethods.POINT mouseCursorScreen = new SafeNativeMethods.POINT((int)mousePos);
      if (!SafeNativeMethods.ScreenToClient(handle, ref mouseCursorScreen))
      {
        return;
      }
      // Adding the client area's offset within the window rectangle turns client coordinates into
      // window coordinates; for example client x 20 with client left 108 and window left 100 gives
      // 28 before unit conversion.
      System.Drawing.Point mouseCursor = SoftwareStatisticsSysInfo.ConvertPixelsToUnits(mouseCursorScreen.X + (windowInfo.rcClient.Left - windowInfo.rcWindow.Left), mouseCursorScreen.Y + (windowInfo.rcClient.Top - windowInfo.rcWindow.Top));

      // Size and cursor parameters are recorded only when the converted cursor lies within the
      // window bounds, edges included.
      if (mouseCursor.X < 0 || mouseCursor.X > windowInfo.rcWindow.Size.Width || mouseCursor.Y < 0 || mouseCursor.Y > windowInfo.rcWindow.Size.Height)
      {
        return;
      }

      AddNonCustomParam(ParamWindowWidth, windowInfo.rcWindow.Width.ToString(CultureInfo.InvariantCulture));
      AddNonCustomParam(ParamWindowHeight, windowInfo.rcWindow.Height.ToString(CultureInfo.InvariantCulture));
      AddNonCustomParam(ParamMouseCursorX, mouseCursor.X.ToString(CultureInfo.InvariantCulture));
      AddNonCustomParam(ParamMouseCursorY, mouseCursor.Y.ToString(CultureInfo.InvariantCulture));
    }
  }

  internal class SoftwareStatisticsEventAppFailure : SoftwareStatisticsEvent
  {
    public SoftwareStatisticsEventAppFailure(DateTime appStartTime, DateTime appFailureTime) : base(AppFailureName, appFailureTime, Int32.MaxValue)
    {
      // The value is the elapsed TimeSpan as text, so a start of 10:00:00 and a failure at
      // 10:05:30 store "00:05:30".
      Value = (appFailureTime - appStartTime).ToString();
    }
  }

  internal class SoftwareStatisticsEventAppFinish : SoftwareStatisticsEvent
  {
    public SoftwareStatisticsEventAppFinish(DateTime appStartTime, DateTime appFinishTime) : base(AppFinishName, appFinishTime)
    {
      // Stores run duration the same way as the failure event, measured to the finish time.
      Value = (appFinishTime - appStartTime).ToString();
    }
  }
}

using System;
using System.Runtime.InteropServices;

namespace LetterAgent;

/// <summary>user32 calls that bring a window to the front.</summary>
internal static class NativeMethods {
  [DllImport("user32.dll")]
  public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

  [DllImport("user32.dll")]
  public static extern bool SetForegroundWindow(IntPtr hWnd);
}

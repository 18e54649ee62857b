/*
 * The Win32 calls that Strip makes: it pushes its bitmap with per-pixel alpha to the layered window and keeps the
 * window top-most.
 */
using System;
using System.Runtime.InteropServices;

internal static class Native {
  /// <summary>
  /// Passing this handle as hWndInsertAfter to SetWindowPos puts the window above all windows that
  /// are not top-most.
  /// </summary>
  public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
  /// <summary>
  /// Op and Format of BLENDFUNCTION take AC_SRC_OVER and AC_SRC_ALPHA; with ULW_ALPHA,
  /// UpdateLayeredWindow blends by that BLENDFUNCTION, and per-pixel alpha expects premultiplied
  /// colours.
  /// </summary>
  public const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1; public const uint ULW_ALPHA = 2;
  [StructLayout(LayoutKind.Sequential)] public struct POINT { public int x, y; public POINT(int x, int y) { this.x = x; this.y = y; } }
  [StructLayout(LayoutKind.Sequential)] public struct SIZE { public int cx, cy; public SIZE(int cx, int cy) { this.cx = cx; this.cy = cy; } }
  /// <summary>
  /// Pack = 1 keeps the four bytes in the Win32 layout; Alpha scales the whole window on top of
  /// each pixel's own alpha.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)] public struct BLENDFUNCTION { public byte Op, Flags, Alpha, Format; }
  [DllImport("user32.dll", SetLastError = true)]
  public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);
  /// <summary>
  /// Each DC from GetDC is handed back with ReleaseDC.
  /// </summary>
  [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hWnd);
  [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
  [DllImport("user32.dll", SetLastError = true)]
  public static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize, IntPtr hdcSrc,
      ref POINT pptSrc, uint crKey, ref BLENDFUNCTION pblend, uint dwFlags);
  /// <summary>
  /// A DC from CreateCompatibleDC is freed with DeleteDC, not ReleaseDC.
  /// </summary>
  [DllImport("gdi32.dll", SetLastError = true)] public static extern IntPtr CreateCompatibleDC(IntPtr hDC);
  /// <summary>
  /// Returns the object selected before, which goes back in before the DC or the new object is
  /// deleted.
  /// </summary>
  [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
  [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr hObject);
  [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hDC);
}

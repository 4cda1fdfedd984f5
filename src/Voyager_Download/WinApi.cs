/*
 * Exposes winmm.dll calls that raise and restore the system timer resolution in milliseconds; each
 * begin call needs a matching end call with the same value.
 */
using System;
using System.Runtime.InteropServices;

namespace Voyager_Download
{
  /// <summary>
  /// Windows XP compatible code
  /// </summary>
  public static class WinApi
  {
    [DllImport("winmm.dll", EntryPoint = "timeBeginPeriod", SetLastError = true)]
    public static extern UInt32 TimeBeginPeriod(UInt32 uMilliseconds);

    /// <summary>
    /// Pass the same period used in TimeBeginPeriod; zero is returned on success.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "timeEndPeriod", SetLastError = true)]
    public static extern UInt32 TimeEndPeriod(UInt32 uMilliseconds);

  }
}

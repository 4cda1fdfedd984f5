/*
 * Runs the built Voyager_Download.exe end to end under mono against the unit in stubs/, and checks
 * its exit code and the files that unit writes into a dump folder. xUnit makes a new instance for
 * each test, so every test gets its own empty dump folder from the constructor, and Dispose
 * deletes it. Run builds the child's environment from NAME=VALUE settings, collects its standard
 * error for the timeout message, and can hand the live process to a callback such as CloseWindow,
 * which finds the program's top-level X window and asks it to close. Resource and Dumped give the
 * expected images and what the unit actually received.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Voyager;
using Xunit;

namespace Voyager.Tests
{
    // Starts the built program as a user does: under mono, on the display of the test run, with the
    // stand-in unit on LD_LIBRARY_PATH and an argument, so that it closes after one run.
    public class ExecutableTests : IDisposable
    {
        readonly string m_strExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Voyager_Download.exe");
        /// <summary>
        /// A fresh GUID per instance keeps parallel or leftover runs from sharing dump files.
        /// </summary>
        readonly string m_strDump = Path.Combine(Path.GetTempPath(), "voyager-dump-" + Guid.NewGuid().ToString("N"));

        public ExecutableTests()
        {
            Directory.CreateDirectory(m_strDump);
        }

        public void Dispose()
        {
            // Recursive delete, because the stub leaves files such as firmware.bin and clock.txt
            // inside.
            Directory.Delete(m_strDump, true);
        }

        int Run(params string[] astrSettings)
        {
            return Run(null, astrSettings);
        }

        int Run(Action<Process> actWhileRunning, string[] astrSettings)
        {
            // The "once" argument makes the program close after one update, so WaitForExit can
            // return.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + m_strExe + "\" once");
            // UseShellExecute must be false both to redirect standard error and to set
            // EnvironmentVariables.
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            // Tells the stub library where to write what it is sent; the assertions read it back
            // through Dumped.
            psi.EnvironmentVariables["VOYAGER_STUB_DUMP"] = m_strDump;
            foreach (string strSetting in astrSettings)
            {
                // Each setting is NAME=VALUE and becomes an environment variable of the child
                // only, e.g. "VOYAGER_STUB_BLE=0" sets VOYAGER_STUB_BLE to "0".
                psi.EnvironmentVariables[strSetting.Split('=')[0]] = strSetting.Split('=')[1];
            }
            StringBuilder sbUnit = new StringBuilder();
            using (Process p = Process.Start(psi))
            {
                // The handler is attached before BeginErrorReadLine so no line is missed; lines
                // arrive on other threads, hence the lock.
                p.ErrorDataReceived += (o, e) => { lock (sbUnit) sbUnit.AppendLine(e.Data); };
                p.BeginErrorReadLine();
                // Runs on the test thread while the program is still going; its return does not
                // end the wait below.
                actWhileRunning?.Invoke(p);
                // Two minutes; past that the child is killed and its collected standard error goes
                // into the exception.
                if (!p.WaitForExit(120000))
                {
                    p.Kill();
                    throw new TimeoutException("Voyager_Download did not close:\n" + sbUnit);
                }
                return p.ExitCode;
            }
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr pName);
        [DllImport("libX11.so.6")] static extern IntPtr XDefaultRootWindow(IntPtr pDisplay);
        [DllImport("libX11.so.6")] static extern int XQueryTree(IntPtr pDisplay, IntPtr w, out IntPtr wRoot, out IntPtr wParent, out IntPtr pChildren, out int nChildren);
        [DllImport("libX11.so.6")] static extern int XFetchName(IntPtr pDisplay, IntPtr w, out IntPtr pName);
        [DllImport("libX11.so.6")] static extern IntPtr XInternAtom(IntPtr pDisplay, string strName, bool bOnlyIfExists);
        [DllImport("libX11.so.6")] static extern int XSendEvent(IntPtr pDisplay, IntPtr w, bool bPropagate, IntPtr nMask, long[] alEvent);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr pDisplay);

        // Closes the program's window as a window manager does for a user: WM_DELETE_WINDOW
        static void CloseWindow(Process p)
        {
            // A null name opens the display named by DISPLAY, the same one the program draws on.
            IntPtr pDisplay = XOpenDisplay(IntPtr.Zero);
            IntPtr w = IntPtr.Zero;
            // Polls every 100 ms until the window appears; if the program exits first, the loop
            // ends with w still zero.
            while (w == IntPtr.Zero && !p.HasExited)
            {
                Thread.Sleep(100);
                XQueryTree(pDisplay, XDefaultRootWindow(pDisplay), out _, out _, out IntPtr pChildren, out int nChildren);
                for (int i = 0; i < nChildren; i++)
                {
                    // The children come back as an array of window IDs, read one pointer-sized
                    // slot at a time.
                    IntPtr wChild = Marshal.ReadIntPtr(pChildren, i * IntPtr.Size);
                    // Matches on the window title; when several windows match, the last one listed
                    // wins.
                    if (XFetchName(pDisplay, wChild, out IntPtr pName) != 0 && Marshal.PtrToStringAnsi(pName) == "Voyager_Download")
                    {
                        w = wChild;
                    }
                }
            }
            // XClientMessageEvent: type, serial, send_event, display, window, message_type, format, data
            long[] alEvent = new long[24];
            alEvent[0] = 33;
            alEvent[4] = (long)w;
            alEvent[5] = (long)XInternAtom(pDisplay, "WM_PROTOCOLS", false);
            // Format 32 makes the data words longs, so the protocol atom goes in the first data
            // slot.
            alEvent[6] = 32;
            alEvent[7] = (long)XInternAtom(pDisplay, "WM_DELETE_WINDOW", false);
            // With an empty event mask, Xlib delivers the event to the client that created the
            // window, that is, the program itself.
            XSendEvent(pDisplay, w, false, IntPtr.Zero, alEvent);
            XCloseDisplay(pDisplay);
        }

        Stream Resource(string strName)
        {
            // Loads the exe into the test process only to read its embedded hex files, so the
            // expected images come from exactly what the program ships.
            return Assembly.LoadFrom(m_strExe).GetManifestResourceStream(strName);
        }

        byte[] Dumped(string strName)
        {
            return File.ReadAllBytes(Path.Combine(m_strDump, strName));
        }

        [Fact]
        public void UpdatesTheWholeUnit()
        {
            Assert.Equal(0, Run());

            FirmwareObject fo = new FirmwareObject();
            fo.TryParse(Resource("VG_Firmware.X.production.hex"));
            // The firmware image is compared from 0x2000 for GetLength bytes, the same window
            // HexParserTests checks.
            Assert.Equal(fo.m_acHex_Vu.Skip(0x2000).Take(fo.GetLength()), Dumped("firmware.bin"));

            byte[] abLanguage = Dumped("language.bin");
            // The header bytes and the 'A' glyph slot show the language image arrived with its
            // header and its font area.
            Assert.Equal(new byte[] { 0x00, 1 }, abLanguage.Skip(LanguageObject.m_LANG_AREA_BASE).Take(2));
            Assert.Equal(new LanguageObject().m_abData.Skip('A' * 7).Take(7), abLanguage.Skip('A' * 7).Take(7));

            BLEObject bo = new BLEObject();
            bo.TryParse(Resource("VLogBLE.X.production.unified.hex"));
            bo.GetUsableArea(out uint uOffset, out uint uLength, out uint uStartAddress);
            // Only the usable area is compared, since bytes outside it are not part of what is
            // sent.
            Assert.Equal(bo.m_acMemory.Skip((int)uOffset).Take((int)uLength), Dumped("ble.bin").Skip((int)uOffset).Take((int)uLength));

            // The stub writes the clock it was given; the date prefix must be today's date on the
            // test machine.
            Assert.StartsWith(DateTime.Now.ToString("yy-MM-dd "), File.ReadAllText(Path.Combine(m_strDump, "clock.txt")));
        }

        [Fact]
        public void UpdatesAUnitThatStartsInItsBootloader()
        {
            // The stub starts in its bootloader, and the update must still end with exit code 0.
            Assert.Equal(0, Run("VOYAGER_STUB_BOOTLOADER=1"));
        }

        [Fact]
        public void UpdatesAUnitWithoutBluetooth()
        {
            Assert.Equal(0, Run("VOYAGER_STUB_BLE=0"));
            Assert.True(File.Exists(Path.Combine(m_strDump, "clock.txt")));
            // Without Bluetooth the clock is still set, but no Bluetooth image is sent.
            Assert.False(File.Exists(Path.Combine(m_strDump, "ble.bin")));
        }

        [Fact]
        public void ClosingTheWindowWhileUpdatingFails()
        {
            // Exit code 1, and no clock.txt shows the run stopped before the clock was set.
            Assert.Equal(1, Run(CloseWindow, new string[0]));
            Assert.False(File.Exists(Path.Combine(m_strDump, "clock.txt")));
        }

        [Fact]
        public void RefusesAnotherKindOfUnit()
        {
            // An unknown version is refused before any firmware is written.
            Assert.Equal(1, Run("VOYAGER_STUB_VERSION=42"));
            Assert.False(File.Exists(Path.Combine(m_strDump, "firmware.bin")));
        }
    }
}

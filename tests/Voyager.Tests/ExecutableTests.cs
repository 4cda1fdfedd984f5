using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Voyager;
using Xunit;

namespace Voyager.Tests
{
    // Starts the built program as a user does: under mono, on the display of the test run, with the
    // stand-in unit on LD_LIBRARY_PATH and an argument, so that it closes after one run.
    public class ExecutableTests : IDisposable
    {
        readonly string m_strExe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Voyager_Download.exe");
        readonly string m_strDump = Path.Combine(Path.GetTempPath(), "voyager-dump-" + Guid.NewGuid().ToString("N"));

        public ExecutableTests()
        {
            Directory.CreateDirectory(m_strDump);
        }

        public void Dispose()
        {
            Directory.Delete(m_strDump, true);
        }

        int Run(params string[] astrSettings)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + m_strExe + "\" once");
            psi.UseShellExecute = false;
            psi.RedirectStandardError = true;
            psi.EnvironmentVariables["VOYAGER_STUB_DUMP"] = m_strDump;
            foreach (string strSetting in astrSettings)
            {
                psi.EnvironmentVariables[strSetting.Split('=')[0]] = strSetting.Split('=')[1];
            }
            StringBuilder sbUnit = new StringBuilder();
            using (Process p = Process.Start(psi))
            {
                p.ErrorDataReceived += (o, e) => { lock (sbUnit) sbUnit.AppendLine(e.Data); };
                p.BeginErrorReadLine();
                if (!p.WaitForExit(120000))
                {
                    p.Kill();
                    throw new TimeoutException("Voyager_Download did not close:\n" + sbUnit);
                }
                return p.ExitCode;
            }
        }

        Stream Resource(string strName)
        {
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
            Assert.Equal(fo.m_acHex_Vu.Skip(0x2000).Take(fo.GetLength()), Dumped("firmware.bin"));

            byte[] abLanguage = Dumped("language.bin");
            Assert.Equal(new byte[] { 0x00, 1 }, abLanguage.Skip(LanguageObject.m_LANG_AREA_BASE).Take(2));
            Assert.Equal(new LanguageObject().m_abData.Skip('A' * 7).Take(7), abLanguage.Skip('A' * 7).Take(7));

            BLEObject bo = new BLEObject();
            bo.TryParse(Resource("VLogBLE.X.production.unified.hex"));
            bo.GetUsableArea(out uint uOffset, out uint uLength, out uint uStartAddress);
            Assert.Equal(bo.m_acMemory.Skip((int)uOffset).Take((int)uLength), Dumped("ble.bin").Skip((int)uOffset).Take((int)uLength));

            Assert.StartsWith(DateTime.Now.ToString("yy-MM-dd "), File.ReadAllText(Path.Combine(m_strDump, "clock.txt")));
        }

        [Fact]
        public void UpdatesAUnitThatStartsInItsBootloader()
        {
            Assert.Equal(0, Run("VOYAGER_STUB_BOOTLOADER=1"));
        }

        [Fact]
        public void UpdatesAUnitWithoutBluetooth()
        {
            Assert.Equal(0, Run("VOYAGER_STUB_BLE=0"));
            Assert.True(File.Exists(Path.Combine(m_strDump, "clock.txt")));
            Assert.False(File.Exists(Path.Combine(m_strDump, "ble.bin")));
        }

        [Fact]
        public void RefusesAnotherKindOfUnit()
        {
            Assert.Equal(1, Run("VOYAGER_STUB_VERSION=42"));
            Assert.False(File.Exists(Path.Combine(m_strDump, "firmware.bin")));
        }
    }
}

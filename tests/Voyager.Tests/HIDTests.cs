/*
 * Opens the HID device from the stub library, sends one 64-byte output report and checks bytes 4
 * to 6 of the input report that comes back.
 */
using System.Linq;
using Voyager;
using Xunit;

namespace Voyager.Tests
{
    // Runs against the stand-in unit in stubs/, which must be on LD_LIBRARY_PATH
    public class HIDTests
    {
        [Fact]
        public void FindsTheUnitAndAnswersAVersionRequest()
        {
            HID hid = new HID();
            Assert.True(hid.DetectHid());

            byte[] abRequest = new byte[64];
            // Only the first eight bytes are set; the rest of the 64-byte report stays zero.
            new byte[] { 65, 65, 0, 0, 0, 0, 0, 130 }.CopyTo(abRequest, 0);
            Assert.True(hid.WriteHIDPIC2OpReport(abRequest));
            Assert.True(hid.ReadHIDPIC2IpReport(out byte[] abReply));
            Assert.Equal(new byte[] { 83, 86, 28 }, abReply.Skip(4).Take(3));
            hid.CloseHidHandle();
        }
    }
}

using System;
using System.Windows.Forms;
using Xunit;

namespace PSnap.Tests
{
    public class HostTests
    {
        [Fact]
        public void Smoke()
        {
            Assert.NotEqual(IntPtr.Zero, Native.GetModuleHandle(null));
        }
    }
}

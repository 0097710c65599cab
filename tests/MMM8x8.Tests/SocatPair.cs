using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace MMM8x8.Tests
{
    /// <summary>
    /// Two linked pseudo-terminals made by socat: what is written to one end is read at the other,
    /// as over the module's serial line.
    /// </summary>
    internal sealed class SocatPair : IDisposable
    {
        private Process socat;
        private string folder;

        public SocatPair()
        {
            this.folder = Path.Combine(Path.GetTempPath(), "mmm8x8-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(this.folder);
            this.ModuleEnd = Path.Combine(this.folder, "module");
            this.PcEnd = Path.Combine(this.folder, "pc");
            this.socat = Process.Start("socat", "pty,raw,echo=0,link=" + this.ModuleEnd + " pty,raw,echo=0,link=" + this.PcEnd);
            Assert.True(SpinWait.SpinUntil(() => File.Exists(this.ModuleEnd) && File.Exists(this.PcEnd), 5000), "socat made no pseudo-terminals");
        }

        public string ModuleEnd { get; private set; }

        public string PcEnd { get; private set; }

        public void Dispose()
        {
            this.socat.Kill();
            this.socat.WaitForExit();
            Directory.Delete(this.folder, true);
        }
    }
}

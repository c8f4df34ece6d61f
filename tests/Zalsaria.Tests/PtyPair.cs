/*
 * Starts socat to join two pseudo-terminals, linked as A and B in a temp folder that is unique to
 * each instance. The constructor waits for both links. Dispose kills socat and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Zalsaria.Tests
{
    /// <summary>
    /// A serial line for the tests: two pseudo-terminals joined by socat, at PortA and PortB.
    /// </summary>
    public sealed class PtyPair : IDisposable
    {
        private readonly Process socat;
        private readonly string dir;
        public string PortA { get; }
        public string PortB { get; }

        public PtyPair()
        {
            dir = Path.Combine(Path.GetTempPath(), "zalsaria-pty-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            PortA = Path.Combine(dir, "A");
            PortB = Path.Combine(dir, "B");
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={PortA} pty,raw,echo=0,link={PortB}")
            { UseShellExecute = false, RedirectStandardError = true });
            // Waits up to 100 × 50 ms, about five seconds, for socat to create both link files.
            for (int i = 0; i < 100 && !(File.Exists(PortA) && File.Exists(PortB)); i++)
                Thread.Sleep(50);
            if (!File.Exists(PortA) || !File.Exists(PortB))
                throw new InvalidOperationException("socat did not make the pty pair");
        }

        public void Dispose()
        {
            // Cleanup swallows every error, so a socat process that has already exited or a locked
            // folder cannot fail a test.
            try { if (!socat.HasExited) socat.Kill(); socat.WaitForExit(2000); } catch { }
            try { Directory.Delete(dir, true); } catch { }
        }
    }
}

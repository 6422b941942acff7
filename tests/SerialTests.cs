/*
 * Exercises the serial line reader against a virtual port pair, and the settling observer. Each
 * SerialTests instance has socat link two pseudo-terminals under a fresh temp folder and kills it
 * in Dispose. The test opens one end with SerialReader and the other with SerialPort. Lines handed
 * to Callback are queued so the test thread can wait for them with a timeout. ObserverTests feeds
 * readings through Observer.Tick.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using ELRARIO;
using ELRARIO_Test;
using Xunit;

namespace Tests
{
    public class SerialTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly Process _socat;

        public SerialTests()
        {
            _socat = Process.Start("socat", "pty,raw,echo=0,link=" + _folder + "/a pty,raw,echo=0,link=" + _folder + "/b");
            // Polls up to 100 × 50 ms = 5 s for both links; it never fails itself, so a missing
            // link only surfaces when a port is opened.
            for (int i = 0; i < 100 && !(File.Exists(_folder + "/a") && File.Exists(_folder + "/b")); i++) Thread.Sleep(50);
        }

        public void Dispose()
        {
            // Waiting for exit ensures this socat is gone before the next test starts its own.
            _socat.Kill();
            _socat.WaitForExit();
        }

        private static string Take(BlockingCollection<string> lines)
        {
            string line;
            Assert.True(lines.TryTake(out line, 5000), "no line reached Callback");
            return line;
        }

        [Fact]
        public void SerialReaderHandsOnEachLineAtTheStartOfTheBuffer()
        {
            BlockingCollection<string> lines = new BlockingCollection<string>();
            using (SerialReader reader = new SerialReader(_folder + "/a", 9600))
            using (SerialPort other = new SerialPort(_folder + "/b", 9600))
            {
                other.Open();
                other.ReadTimeout = 5000;
                other.NewLine = "\r\n";
                // Decodes from index 0 through the first byte 13, so "12.5\r\n" gives "12.5\r".
                // With no 13, IndexOf gives -1 and the string is empty.
                reader.Callback = delegate(byte[] buffer) { lines.Add(Encoding.UTF8.GetString(buffer, 0, Array.IndexOf(buffer, (byte)13) + 1)); };
                reader.Start();

                other.Write("12.5\r\n");
                Assert.Equal("12.5\r", Take(lines));
                other.Write("7\r\n");
                Assert.Equal("7\r", Take(lines));

                reader.Send("settled\r\n");
                Assert.Equal("settled", other.ReadLine());

                // "9" is written while stopped and must never reach Callback, as checked at the
                // end.
                reader.Stop();
                other.Write("9\r\n");
                Thread.Sleep(500);
                reader.Start();
                // On Linux, System.IO.Ports raises DataReceived only when more bytes wait than it last saw, and a
                // discard does not lower that count: the line after the restart is longer than the dropped one.
                other.Write("80.5\r\n");
                Assert.Equal("80.5\r", Take(lines));
                Assert.Empty(lines);
            }
        }
    }

    public class ObserverTests
    {
        [Fact]
        public void ObserverSettlesOnlyAfterStayingInTheBand()
        {
            Observer observer = new Observer(10, 0.5, 2);
            bool[] expected = { false, false, false, false, true };

            // The fifth reading is the first to return true, after four in-band readings.
            Assert.Equal(expected, Array.ConvertAll(new[] { 10.0, 10.2, 9.8, 10.0, 10.1 }, observer.Tick));
            // 11 lies 1 away from 10, so Tick returns false.
            Assert.False(observer.Tick(11));
            // The same sequence repeats the same results, so leaving the band starts the count
            // over.
            Assert.Equal(expected, Array.ConvertAll(new[] { 10.0, 10.2, 9.8, 10.0, 10.1 }, observer.Tick));
        }
    }
}

/*
 * Test helper: runs one of Debian's dcmtk tools as a DICOM peer on a free loopback port, collects
 * its log, and stops it on Dispose; also runs dcmtk command line tools to completion.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LiveView.Dicom.Model;

namespace LiveView.Tests.Dicom
{
    /// <summary>
    /// Each instance owns one tool process, and Dispose kills it if it is still running, so
    /// instances belong in using blocks.
    /// </summary>
    internal sealed class DcmtkPeer : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Filled by the output and error callbacks, which run on other threads; hence the lock
        /// here and in Log.
        /// </summary>
        private readonly StringBuilder _log = new StringBuilder();

        /// <summary>
        /// Starts tool with arguments in which {0} stands for the port, and waits until it listens.
        /// </summary>
        public DcmtkPeer(string aeTitle, string tool, string arguments)
        {
            AeTitle = aeTitle;
            // Chosen before the start so it can replace {0}; for example, arguments "-aet X {0}"
            // with port 40123 become "-aet X 40123".
            Port = FreePort();
            _process = Process.Start(new ProcessStartInfo("/usr/bin/" + tool, string.Format(arguments, Port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // e.Data is null once a stream ends; AppendLine(null) then adds only a line break.
            _process.OutputDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_log) _log.AppendLine(e.Data); };
            // Asynchronous reading keeps the redirected pipes drained, so a talkative tool does
            // not block on a full pipe.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Polls at most 100 times, 100 ms apart, about 10 s; if the tool never listens, the
            // constructor still returns without error.
            for (var i = 0; i < 100 && !IsListening(Port); i++)
                Thread.Sleep(100);
        }

        public string AeTitle { get; }

        public int Port { get; }

        public string Log
        {
            get { lock (_log) return _log.ToString(); }
        }

        /// <summary>
        /// Connects as LIVEVIEW to this peer on loopback, under the peer's AE title and port.
        /// </summary>
        public DicomConnectionParameter Connection => new DicomConnectionParameter
        {
            LocalAE = "LIVEVIEW", RemoteAE = AeTitle, RemoteHost = "127.0.0.1", RemotePort = Port
        };

        /// <summary>
        /// Port 0 lets the system pick a free loopback port; the listener is stopped at once so the
        /// tool can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Reads all standard output before waiting for exit, so a full pipe cannot hold the tool
        /// back; standard error is not redirected.
        /// </summary>
        public static string Run(string tool, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("/usr/bin/" + tool, arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// A connect succeeds only once something accepts on the port; a refusal raises
        /// SocketException and gives false.
        /// </summary>
        private static bool IsListening(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            // Kills only a process still running; WaitForExit then makes sure it is gone before
            // the handle is released.
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}

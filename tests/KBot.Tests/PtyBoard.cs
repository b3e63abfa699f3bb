using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace KBot.Tests
{
    /// <summary>
    /// The robot's board as a test plays it: the far end of a socat pseudo-terminal pair whose near end,
    /// PortName, the controller under test opens. Records every command line and answers the telemetry
    /// requests it has a reply for.
    /// </summary>
    internal sealed class PtyBoard : IDisposable
    {
        /// <summary>
        /// A fresh folder per board, so boards in tests running at once do not share link names.
        /// </summary>
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "kbot-" + Guid.NewGuid().ToString("N"));
        private readonly Process m_Socat;
        private readonly SerialPort m_Port;
        private readonly Thread m_Reader;
        private readonly BlockingCollection<string> m_Lines = new BlockingCollection<string>();
        private readonly ConcurrentDictionary<string, string> m_Replies = new ConcurrentDictionary<string, string>();
        private volatile bool m_Closing;

        public PtyBoard()
        {
            Directory.CreateDirectory(m_Folder);
            string boardEnd = Path.Combine(m_Folder, "board");
            PortName = Path.Combine(m_Folder, "kbot");
            m_Socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + boardEnd + " pty,raw,echo=0,link=" + PortName) { UseShellExecute = false });
            // Waits up to 5 s (100 x 50 ms) for socat to create both links.
            for (int i = 0; i < 100 && !(File.Exists(boardEnd) && File.Exists(PortName)); i++)
                Thread.Sleep(50);

            // NewLine "\r" matches the command terminator. The 100 ms ReadTimeout makes the reader
            // check m_Closing at least that often.
            m_Port = new SerialPort(boardEnd, 19200) { NewLine = "\r", ReadTimeout = 100 };
            m_Port.Open();
            m_Reader = new Thread(Read) { IsBackground = true };
            m_Reader.Start();
        }

        public string PortName { get; private set; }

        /// <summary>Answers the request line (e.g. ">RKT1\r") with reply + "\r"; a null reply: no answer.</summary>
        public void Reply(string request, string reply)
        {
            // A null reply removes the entry, so the request goes unanswered.
            if (reply == null)
                m_Replies.TryRemove(request, out reply);
            else
                m_Replies[request] = reply;
        }

        /// <summary>The next lines received, "\r" included; a line not received in time reads null.</summary>
        public List<string> Take(int count, int millisecondsTimeout = 3000)
        {
            List<string> lines = new List<string>();
            for (int i = 0; i < count; i++)
            {
                string line;
                // A line that times out still fills its slot with null, so the list always has
                // count entries.
                lines.Add(m_Lines.TryTake(out line, millisecondsTimeout) ? line : null);
            }
            return lines;
        }

        /// <summary>Skips lines until this one comes; false when it does not come in time.</summary>
        public bool WaitFor(string line, int millisecondsTimeout = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            string next;
            // The timeout shrinks with each line, so the whole wait stays within
            // millisecondsTimeout. Skipped lines are lost to later Take calls.
            while (m_Lines.TryTake(out next, Math.Max(0, millisecondsTimeout - (int)watch.ElapsedMilliseconds)))
            {
                if (next == line)
                    return true;
            }
            return false;
        }

        private void Read()
        {
            while (!m_Closing)
            {
                string line;
                try
                {
                    // ReadLine strips the "\r". Adding it back makes lines match the reply keys
                    // and the tests' strings.
                    line = m_Port.ReadLine() + "\r";
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    // Any other failure, such as the port closing, ends the reader.
                    return;
                }
                m_Lines.Add(line);
                string reply;
                // The reply goes out on this thread, right after the line is recorded.
                if (m_Replies.TryGetValue(line, out reply))
                    m_Port.Write(reply + "\r");
            }
        }

        public void Dispose()
        {
            m_Closing = true;
            // The reader stops within one read timeout, before the port is closed under it.
            m_Reader.Join();
            m_Port.Close();
            if (!m_Socat.HasExited)
                m_Socat.Kill();
            // socat must have exited before the folder holding its links is deleted.
            m_Socat.WaitForExit();
            Directory.Delete(m_Folder, true);
        }
    }
}

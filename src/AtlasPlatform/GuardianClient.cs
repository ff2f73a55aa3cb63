using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace AtlasPlatform
{
    /// <summary>
    /// The app's end of the local named pipe to Guardian, the suite's background companion.
    /// Lines are UTF-8 and tab-separated: the app sends "hello" and "health" lines, Guardian
    /// sends one command a line.
    /// </summary>
    public class GuardianClient
    {
        private readonly string _pipeName;
        private readonly object _sendLock = new object();
        private volatile StreamWriter _writer;

        public GuardianClient(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// Tries for about two seconds; once connected, says hello and hands every non-empty line
        /// that arrives to onCommand on a background thread until the pipe closes.
        /// </summary>
        public bool Connect(string appId, string appVer, Action<string> onCommand)
        {
            var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try { pipe.Connect(2000); }
            catch (Exception) { pipe.Dispose(); return false; }
            var utf8 = new UTF8Encoding(false);
            var reader = new StreamReader(pipe, utf8);
            _writer = new StreamWriter(pipe, utf8) { AutoFlush = true, NewLine = "\n" };
            WriteLine("hello", appId, appVer);
            var thread = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        if (line.Length > 0) onCommand(line);
                }
                catch (IOException) { }
                _writer = null;
                pipe.Dispose();
            });
            thread.IsBackground = true;
            thread.Start();
            return true;
        }

        public void Send(string[] pairs)
        {
            var fields = new string[pairs.Length + 1];
            fields[0] = "health";
            Array.Copy(pairs, 0, fields, 1, pairs.Length);
            WriteLine(fields);
        }

        private void WriteLine(params string[] fields)
        {
            var writer = _writer;
            if (writer == null) return;
            for (int i = 0; i < fields.Length; i++)
                fields[i] = fields[i].Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
            lock (_sendLock) writer.WriteLine(string.Join("\t", fields));
        }
    }
}

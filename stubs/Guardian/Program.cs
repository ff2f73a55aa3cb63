// Stand-in for Guardian, the suite's background companion program, which is not part of this
// project: it serves Guardian's named pipe (name: first argument, default "atlas-guardian"),
// prints each line a connected app sends and sends each line typed on its input to that app.
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

string pipeName = args.Length > 0 ? args[0] : "atlas-guardian";
var utf8 = new UTF8Encoding(false);
StreamWriter app = null;

var server = new Thread(() =>
{
    while (true)
    {
        using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        pipe.WaitForConnection();
        Console.WriteLine("# app connected");
        app = new StreamWriter(pipe, utf8) { AutoFlush = true, NewLine = "\n" };
        var reader = new StreamReader(pipe, utf8);
        try
        {
            string line;
            while ((line = reader.ReadLine()) != null) Console.WriteLine(line);
        }
        catch (IOException) { }
        app = null;
        Console.WriteLine("# app disconnected");
    }
});
server.IsBackground = true;
server.Start();
Console.WriteLine("# Guardian stand-in serving pipe " + pipeName + "; type a command to send it");

string typed;
while ((typed = Console.ReadLine()) != null)
{
    var writer = app;
    if (writer == null) Console.WriteLine("# no app connected");
    else try { writer.WriteLine(typed); } catch (IOException) { Console.WriteLine("# the app has gone"); }
}

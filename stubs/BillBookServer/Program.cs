// The local replacement of the program's web service: starts BillBookServer on the address given
// on the command line (default http://127.0.0.1:5080/) until the process is stopped.
using BillBook.Stubs;

string prefix = (args.Length > 0 ? args[0] : "http://127.0.0.1:5080").TrimEnd('/') + "/";
using var server = new BillBookServer(prefix);
server.Start();
Console.WriteLine($"Bill Book web service replacement listening on {prefix}; point the program at it with BILLBOOK_SERVER={prefix.TrimEnd('/')}");
await Task.Delay(Timeout.Infinite);

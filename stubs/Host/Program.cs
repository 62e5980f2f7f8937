// The phone as a console program: `dotnet run --project stubs/Host -- [--data DIR]` starts the app in the data folder
// and shows each screen as text; commands come from standard input, typed or piped (see the README).
using System;

var at = Array.IndexOf(args, "--data");
using var phone = new Host.Phone(at >= 0 && at + 1 < args.Length ? args[at + 1] : Simulated.Phone.DataRoot);
Console.Write(phone.Start());
for (var line = Console.ReadLine(); line != null && line.Trim() != "quit"; line = Console.ReadLine())
{
    if (line.Trim().Length == 0)
    {
        continue;
    }
    if (Console.IsInputRedirected)
    {
        Console.WriteLine("> " + line.Trim());
    }
    Console.Write(phone.Run(line));
}

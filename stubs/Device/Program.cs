// Stands in for the phone: `dotnet run --project stubs/Device -- [--data DIR]` boots the app on the Android stand-in
// (a fresh temporary data folder, or the kept DIR), prints its screen, then reads one command a line from standard input
// and prints what changed on the screen after each (see PhoneConsole.Commands).
using System;
using System.IO;

namespace StandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            string dir = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) dir = args[++i];
                else { Console.Error.WriteLine("usage: ZendaLia.Device [--data DIR]\ncommands: " + PhoneConsole.Commands); return 2; }
            }
            dir ??= Path.Combine(Path.GetTempPath(), "zendalia-phone-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Console.WriteLine("data: " + Path.GetFullPath(dir));
            using (var phone = PhoneConsole.Boot(dir))
            {
                Console.Write(phone.Screen());
                string line;
                while (!phone.Quit && (line = Console.ReadLine()) != null)
                {
                    if (Console.IsInputRedirected && line.Trim().Length > 0 && line.Trim()[0] != '#') Console.WriteLine("> " + line.Trim());
                    Console.Write(phone.Run(line));
                }
            }
            return 0;
        }
    }
}

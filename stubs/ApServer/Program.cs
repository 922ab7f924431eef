// Stand-in for an Archipelago server, as a console program:
//   dotnet run --project stubs/ApServer [--port N] [--room path]
// It serves the room on ws://127.0.0.1:N/ and prints every event; lines typed on its console act for a slot
// (type help).
using System;
using System.Threading;

namespace ApServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var port = 38281;
            string roomPath = null;
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out port)) i++;
                else if (args[i] == "--room" && i + 1 < args.Length) roomPath = args[++i];
                else
                {
                    Console.Error.WriteLine("Usage: ApServer [--port N] [--room path/to/room.json]");
                    return 2;
                }
            }

            Server server;
            try { server = Server.Start(port, roomPath ?? Room.FindDefault()); }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Could not start the server: {e.Message}");
                return 1;
            }
            Console.WriteLine(Server.CONSOLE_HELP);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() is "quit" or "exit") { server.Stop(); return 0; }
                server.RunCommand(line);
            }
            // Standard input closed (started in the background): go on serving until the process is stopped.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}

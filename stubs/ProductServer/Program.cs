// Starts the stand-in product server (Server.cs) from the command line:
//   ProductServer.exe [--port N] [--offer a.b.p.B] [--messages file.xml]
// --messages reads a list of ApplicationMessageInfo in the XML the program reads.
using AppAndSiteShared.Messaging;
using System;
using System.IO;
using System.Threading;

namespace ProductServer
{
	static class Program
	{
		static void Main(string[] args)
		{
			int port = 5123;
			string offer = null, messages = null;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
					case "--port": port = int.Parse(args[i + 1]); break;
					case "--offer": offer = args[i + 1]; break;
					case "--messages": messages = args[i + 1]; break;
					default: throw new ArgumentException("Unknown option: " + args[i]);
				}
			}

			using (var server = new Server(port))
			{
				if (offer != null)
					server.OfferedVersion = AppAndSiteShared.Version.Parse(offer);
				if (messages != null)
					server.Messages.AddRange(ApplicationMessageInfo.DeserialiseXMLToList(File.ReadAllText(messages)));

				Console.WriteLine("Stand-in product server at " + server.BaseAddress + " (Enter stops it)");
				Console.WriteLine("Set FENVARO_SERVICE_ADDRESS=" + server.BaseAddress + " for the program.");
				// Without a console to read (stdin closed) it runs until killed.
				if (Console.ReadLine() == null)
					Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}

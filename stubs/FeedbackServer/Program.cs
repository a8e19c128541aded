// Stand-in for the feedback and issue web service (stubs/FeedbackServer): runs the server from the command line.
using System;
using System.Threading;

namespace FeedbackService
{
	/// <summary>FeedbackServer --secret SECRET --dir DIR [--port PORT]; Ctrl+C stops it.</summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			string secret = null, dir = null;
			int port = 0;
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				switch (args[i])
				{
				case "--port": port = int.Parse(args[i + 1]); break;
				case "--secret": secret = args[i + 1]; break;
				case "--dir": dir = args[i + 1]; break;
				}
			}
			if (secret == null || dir == null)
			{
				Console.Error.WriteLine("usage: FeedbackServer --secret SECRET --dir DIR [--port PORT]");
				return 2;
			}
			var server = new FeedbackServer(secret, dir, port);
			server.Start();
			Console.WriteLine("Listening on " + server.Url + "api/feedback/ and " + server.Url + "api/issue/, storing posts in " + dir);
			var done = new ManualResetEventSlim();
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; done.Set(); };
			done.Wait();
			server.Stop();
			return 0;
		}
	}
}

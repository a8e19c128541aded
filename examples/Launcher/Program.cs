using System;
using System.Globalization;
using Android.StandIn;

namespace Launcher
{
	/// <summary>
	/// Starts the app as Android would (--data DIR, default ./appdata; --open FILE for "open with"),
	/// then runs typed commands, one a line: tap X Y | tap ID, drag X1 Y1 X2 Y2, longpress X Y |
	/// longpress ID, type ID TEXT, back, wait MS, dump, quit. Each activity that the app starts is
	/// printed (action and data) after the command that started it.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			string data = "appdata", open = null;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
				else if (args[i] == "--open" && i + 1 < args.Length) open = args[++i];
				else
				{
					Console.Error.WriteLine("usage: Launcher [--data DIR] [--open FILE]");
					return 2;
				}
			}
			AndroidHost host;
			try
			{
				host = AndroidHost.Launch(data, open);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("error: " + e);
				return 1;
			}
			Console.WriteLine("started");
			int shown = ShowStarted(host, 0);
			string line;
			while (!host.Finished && (line = Console.ReadLine()) != null)
			{
				string[] parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length == 0) continue;
				try
				{
					if (parts[0] == "quit") break;
					Run(host, parts, line.Trim());
					shown = ShowStarted(host, shown);
					Console.WriteLine("ok");
				}
				catch (Exception e)
				{
					Console.WriteLine("error: " + e);
				}
			}
			if (host.Finished) Console.WriteLine("finished");
			host.Quit();
			return 0;
		}

		static void Run(AndroidHost host, string[] parts, string line)
		{
			string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			switch (parts[0])
			{
				case "tap":
					if (words.Length == 3) host.Tap(F(words[1]), F(words[2]));
					else host.Tap(words[1]);
					break;
				case "longpress":
					if (words.Length == 3) host.LongPress(F(words[1]), F(words[2]));
					else host.LongPress(words[1]);
					break;
				case "drag":
					host.Drag(F(words[1]), F(words[2]), F(words[3]), F(words[4]));
					break;
				case "type":
					host.Type(parts[1], parts.Length > 2 ? parts[2] : "");
					break;
				case "back":
					host.Back();
					break;
				case "wait":
					host.Wait(int.Parse(words[1], CultureInfo.InvariantCulture));
					break;
				case "dump":
					Console.Write(host.Dump());
					break;
				default:
					throw new ArgumentException("unknown command " + parts[0]);
			}
		}

		/// <summary>Prints the activities started since the first `shown` ones, as Android would show the other app.</summary>
		static int ShowStarted(AndroidHost host, int shown)
		{
			var started = host.Activity.StartedIntents;
			lock (started)
				for (; shown < started.Count; shown++)
					Console.WriteLine("activity " + started[shown].Action + " " + started[shown].DataString);
			return shown;
		}

		static float F(string s)
		{
			return float.Parse(s, CultureInfo.InvariantCulture);
		}
	}
}

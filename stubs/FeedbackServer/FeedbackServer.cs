// Stand-in for the feedback and issue web service (stubs/FeedbackServer): takes the form posts of HomeView.SendFeedback and EvtelioIssue.Submit on a loopback port.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Web;

namespace FeedbackService
{
	/// <summary>
	/// Takes POSTs at /api/feedback/ and /api/issue/, checks "__token" (lowercase hex SHA-1 of __sdk + secret +
	/// __version + prefix, then the prefix) and stores each accepted post as &lt;kind&gt;-&lt;time&gt;-&lt;n&gt;.json (the form
	/// fields as a JSON object) in the folder. A bad token gets 403 and nothing is stored.
	/// </summary>
	public class FeedbackServer
	{
		private readonly string secret;
		private readonly string directory;
		private HttpListener listener;
		private Thread thread;
		private int count;

		public int Port { get; private set; }

		/// <summary>The service root the app's addresses go under, e.g. http://127.0.0.1:PORT/.</summary>
		public string Url
		{
			get { return "http://127.0.0.1:" + Port + "/"; }
		}

		/// <summary>Port 0 picks a free one.</summary>
		public FeedbackServer(string secret, string directory, int port = 0)
		{
			this.secret = secret;
			this.directory = directory;
			Port = port;
		}

		public void Start()
		{
			Directory.CreateDirectory(directory);
			if (Port == 0)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				Port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
			}
			listener = new HttpListener();
			listener.Prefixes.Add(Url);
			listener.Start();
			thread = new Thread(Loop) { IsBackground = true, Name = "FeedbackServer" };
			thread.Start();
		}

		public void Stop()
		{
			listener.Close();
			thread.Join();
		}

		private void Loop()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					context.Response.StatusCode = Handle(context.Request);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("FeedbackServer: " + e.Message);
					context.Response.StatusCode = 500;
				}
				context.Response.Close();
			}
		}

		private int Handle(HttpListenerRequest request)
		{
			string path = request.Url.AbsolutePath;
			string kind = path == "/api/feedback/" ? "feedback" : path == "/api/issue/" ? "issue" : null;
			if (kind == null)
				return 404;
			if (request.HttpMethod != "POST")
				return 405;
			string body;
			using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
				body = reader.ReadToEnd();
			var form = HttpUtility.ParseQueryString(body);
			string token = form["__token"] ?? "";
			if (token.Length < 40 || token.Substring(0, 40) != Hash(form["__sdk"] + secret + form["__version"] + token.Substring(40)))
				return 403;
			var fields = new Dictionary<string, string>();
			foreach (string key in form.AllKeys)
				fields[key] = form[key];
			int n = Interlocked.Increment(ref count);
			string file = Path.Combine(directory, kind + "-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + n + ".json");
			File.WriteAllText(file, JsonSerializer.Serialize(fields, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
			return 200;
		}

		private static string Hash(string s)
		{
			return Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(s)));
		}
	}
}

/*
 * Hosts a local WebDAV endpoint over an IBridge. An HttpListener on the server's URL feeds a
 * background loop, which passes each local request to the handler whose Name matches its method,
 * then adds no-cache headers and closes the response. Handlers are found once per process by
 * reflection and reach the bridge and home path through this instance. Start first stops any
 * previous run; Stop wakes the loop, closes the listener, waits for the loop and disconnects the
 * bridge.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Dranovel.DavServer
{
	public class Server
	{
		private const string LocalHost = "localhost";

		/// <summary>
		/// Instantiates every concrete class in the Methods namespace whose direct base is
		/// HttpMethod, keyed by Name; two handlers with the same Name make Add throw and fail type
		/// initialization.
		/// </summary>
		static Server()
		{
			var handlers = new Dictionary<string, HttpMethod>();
			var ns = typeof(Server).Namespace + ".Methods";
			var types = typeof(Server).Assembly.GetTypes();
			foreach (var type in types)
			{
				if (type.Namespace != ns)
				{
					continue;
				}
				if (!type.IsClass)
				{
					continue;
				}
				if (type.IsAbstract)
				{
					continue;
				}
				if (type.IsInterface)
				{
					continue;
				}
				if (type.BaseType != typeof(HttpMethod))
				{
					continue;
				}

				var handler = Activator.CreateInstance(type) as HttpMethod;
				if (handler == null)
				{
					continue;
				}
				handlers.Add(handler.Name, handler);
			}
			Server.Handlers = handlers;

			// The characters forbidden in file names, used as a set to reject host names.
			var invalids = new Dictionary<char, object>();
			var chars = Path.GetInvalidFileNameChars();
			for (var i = 0; i < chars.Length; ++i)
			{
				var c = chars[i];
				if (!invalids.ContainsKey(c))
				{
					invalids.Add(c, null);
				}
			}
			Invalids = invalids;
		}

		public Server(IBridge bridge) : this(bridge, Server.LocalHost)
		{
		}

		public Server(IBridge bridge, string host) : this(bridge, host, Server.GetFreePort())
		{
		}

		public Server(IBridge bridge, string host, int port) : this(bridge, host, port, false)
		{
		}

		public string Unc { get; } = string.Empty;

		public string Url { get; } = string.Empty;

		public string Host { get; } = string.Empty;

		public Server(IBridge bridge, string host, int port, bool readOnly)
		{
			if (bridge == null)
			{
				throw new ArgumentNullException(nameof(bridge));
			}
			this.Bridge = bridge;

			if (string.IsNullOrEmpty(host))
			{
				host = Server.LocalHost;
			}
			foreach (var c in host)
			{
				if (Server.Invalids.ContainsKey(c))
				{
					throw new ArgumentException();
				}
			}

			if ((port < IPEndPoint.MinPort) || (port > IPEndPoint.MaxPort))
			{
				throw new ArgumentOutOfRangeException(nameof(port));
			}
			if (port == 0)
			{
				port = Server.GetFreePort();
			}
			this.Port = port;
			this.Unc = @"\\" + host + @"@" + Port.ToString() + @"\DavWWWRoot\";
			this.Url = Uri.UriSchemeHttp + Uri.SchemeDelimiter + Uri.EscapeDataString(host) + ":" + Port.ToString() + "/";
			this.Host = host;
			this.InnerReadOnly = readOnly;
		}

		~Server()
		{
			Stop();
		}

		public IBridge Bridge { get; }

		public int Port { get; }

		/// <summary>
		/// A new value is stored only while the server is running; while stopped, writes are
		/// ignored.
		/// </summary>
		public bool ReadOnly
		{
			get
			{
				return InnerReadOnly;
			}
			set
			{
				if (!Stopped)
				{
					InnerReadOnly = value;
				}
			}
		}

		/// <summary>
		/// True before the first Start and after Stop, when Task or Listener is null.
		/// </summary>
		public bool Stopped { get { return (Task == null) || (Listener == null); } }

		/// <summary>
		/// Calls Connect once, caches its result as the home path, and disconnects right after. If
		/// Connect throws, null is returned and nothing is cached, so the next read tries again.
		/// </summary>
		internal string Home
		{
			get
			{
				if (HomeDirectory == null)
				{
					try
					{
						HomeDirectory = Bridge?.Connect();
					}
					catch
					{
						return null;
					}
					try
					{
						Bridge?.Disconnect();
					}
					catch
					{
					}
				}
				return HomeDirectory;
			}
		}

		private static IReadOnlyDictionary<string, HttpMethod> Handlers { get; }

		private static Dictionary<char, object> Invalids { get; }

		private HttpListener Listener { get; set; }

		private Task Task { get; set; }

		private AutoResetEvent Reset { get; set; }

		private bool InnerReadOnly { get; set; }

		private string HomeDirectory { get; set; }

		/// <summary>
		/// Binds a loopback socket to port 0 so the operating system assigns a port, reads it and
		/// releases the socket.
		/// </summary>
		public static int GetFreePort()
		{
			var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			var endPoint = new IPEndPoint(IPAddress.Loopback, 0);
			socket.Bind(endPoint);
			var port = ((IPEndPoint)socket.LocalEndPoint).Port;

			socket.Close();

			return port;
		}

		public void Start()
		{
			Stop();

			Listener = new HttpListener();
			Listener.Prefixes.Add(Url);
			Listener.Start();
			Reset = new AutoResetEvent(false);
			Task = Task.Run(() =>
			{
				Listen();
			});
			// Triggers Preparation's type initializer on the first start only.
			new Preparation();
		}

		public void Wait()
		{
			Task?.Wait();
		}

		public void Stop()
		{
			// Listener is cleared before the event is set, so a loop pass either finds no listener
			// or is woken by the quit task.
			var listener = Listener;
			Listener = null;
			Reset?.Set();
			listener?.Close();
			Task?.Wait();
			Task?.Dispose();
			Task = null;
			Reset?.Dispose();
			Reset = null;

			try
			{
				Bridge?.Disconnect();
			}
			catch
			{
			}
		}

		internal static void SetOkStatus(HttpListenerContext context)
		{
			context.Response.StatusCode = (int)HttpStatusCode.OK;
			context.Response.StatusDescription = "OK";
		}

		internal static void SetCreatedStatus(HttpListenerContext context)
		{
			context.Response.StatusCode = (int)HttpStatusCode.Created;
			context.Response.StatusDescription = "Created";
		}

		internal static void SetNoContentStatus(HttpListenerContext context)
		{
			context.Response.StatusCode = (int)HttpStatusCode.NoContent;
			context.Response.StatusDescription = "No Content";
		}

		internal static void SetMultiStatusStatus(HttpListenerContext context)
		{
			context.Response.StatusCode = 207;
			context.Response.StatusDescription = "Multi-Status";
		}

		internal static void SetForbiddenStatus(HttpListenerContext context)
		{
			context.Response.StatusCode = (int)HttpStatusCode.Forbidden;
			context.Response.StatusDescription = "Forbidden";
		}

		internal static void SetNotFoundStatus(HttpListenerContext context)
		{
			context.Response.StatusCode = (int)HttpStatusCode.NotFound;
			context.Response.StatusDescription = "Not Found";
		}

		internal static void SetMethodNotAllowedStatus(HttpListenerContext context)
		{
			context.Response.StatusCode = (int)HttpStatusCode.MethodNotAllowed;
			context.Response.StatusDescription = "Method Not Allowed";
		}

		internal static void SetConflictStatus(HttpListenerContext context)
		{
			context.Response.StatusCode = (int)HttpStatusCode.Conflict;
			context.Response.StatusDescription = "Conflict";
		}

		internal static void SetPreconditionFailedStatus(HttpListenerContext context)
		{
			context.Response.StatusCode = (int)HttpStatusCode.PreconditionFailed;
			context.Response.StatusDescription = "Precondition Failed";
		}

		internal static void SetInternalServerErrorStatus(HttpListenerContext context)
		{
			context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
			context.Response.StatusDescription = "Internal Server Error";
		}

		internal static void SetBadGatewayStatus(HttpListenerContext context)
		{
			context.Response.StatusCode = (int)HttpStatusCode.BadGateway;
			context.Response.StatusDescription = "Bad Gateway";
		}

		/// <summary>
		/// Each pass races the next request against the quit task; the quit task winning, or a null
		/// Listener, ends the loop.
		/// </summary>
		private void Listen()
		{
			var quit = Task.Run(() =>
			{
				return Reset.WaitOne();
			});

			while (true)
			{
				var context = default(HttpListenerContext);
				try
				{
					var http = Listener?.GetContextAsync();
					if (http == null)
					{
						break;
					}

					var tasks = new Task[] { http, quit };
					var index = Task.WaitAny(tasks);
					if (index == 1)
					{
						break;
					}

					context = http.Result;
					if (!context.Request.IsLocal)
					{
						continue;
					}
					// Matched in upper case, so "copy" reaches the COPY handler.
					var method = context.Request.HttpMethod.ToUpper();
					if (!Handlers.ContainsKey(method))
					{
						continue;
					}
					try
					{
						Handlers[method].Handle(context, this);
					}
					catch
					{
						// An exception from a handler becomes 500 and the loop goes on.
						SetInternalServerErrorStatus(context);
					}
					// Set on every handled response, after the handler has run.
					context.Response.KeepAlive = false;
					context.Response.Headers.Set(HttpResponseHeader.Pragma, "no-cache");
					context.Response.Headers.Set(HttpResponseHeader.CacheControl, "no-cache,no-store");
					context.Response.Headers.Set(HttpResponseHeader.Expires, DateTime.UtcNow.ToString("R"));
				}
				catch (Exception)
				{
					// Any other failure skips to the next pass; after Stop that pass finds
					// Listener null and ends the loop.
					continue;
				}
				finally
				{
					// Every context obtained is closed here, including non-local and
					// unknown-method requests that no handler saw; errors from closing are
					// ignored.
					try
					{
						context?.Response.Close();
					}
					catch
					{
					}
				}
			}
		}
	}
}

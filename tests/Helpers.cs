/*
 * Test helpers that serve assemblies over HTTP and build the pieces a test needs. TestServer keeps
 * in-memory byte arrays keyed by path. A background thread accepts requests and hands each one to
 * the thread pool, which records the request and streams the body in 4096-byte chunks. Fixture
 * compiles small versioned libraries, builds section XML and a manager for the current domain,
 * then asks the runtime for assemblies by full name so AssemblyResolve has to run. Data passed to
 * Put must be in place before it is requested, or the server answers 404; Requests and _files are
 * shared across threads and guarded by locks.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml;
using Microsoft.CSharp;
using Xunit;

// The progress form is WinForms and managers stay hooked to the domain: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartAssembly.Tests
{
	/// <summary>
	/// A small HTTP server on 127.0.0.1 that sends Last-Modified and Content-Length, answers
	/// "Range: bytes=N-" with 206 (416 past the end) and a missing path with 404, and logs each request.
	/// </summary>
	public sealed class TestServer : IDisposable
	{
		readonly HttpListener _listener = new HttpListener();
		readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
		public readonly List<HttpListenerRequest> Requests = new List<HttpListenerRequest>();
		/// <summary>
		/// The fixed time gives every response the same Last-Modified header, formatted with "R" as
		/// an RFC 1123 date.
		/// </summary>
		public readonly DateTime LastModified = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
		/// <summary>
		/// Milliseconds to sleep after each chunk is flushed; zero sends the body without pauses.
		/// </summary>
		public int ChunkDelay;
		public readonly string BaseUri;

		public TestServer()
		{
			BaseUri = "http://127.0.0.1:" + FreePort() + "/";
			_listener.Prefixes.Add(BaseUri);
			_listener.Start();
			new Thread(Serve) { IsBackground = true }.Start();
		}

		public static int FreePort()
		{
			// Port 0 lets the system choose a free port, and the listener is stopped so
			// HttpListener can bind that port.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public string Put(string path, byte[] data)
		{
			lock (_files) _files[path] = data;
			return BaseUri + path;
		}

		public int Count(string path)
		{
			// The path is given without its leading slash, the same way Put keys it.
			lock (Requests) return Requests.FindAll(r => r.Url.AbsolutePath == "/" + path).Count;
		}

		void Serve()
		{
			while (true)
			{
				HttpListenerContext ctx;
				// GetContext throws once Dispose has closed the listener, and that ends the loop.
				try { ctx = _listener.GetContext(); }
				catch (Exception) { return; }
				ThreadPool.QueueUserWorkItem(_ => Answer(ctx));
			}
		}

		void Answer(HttpListenerContext ctx)
		{
			HttpListenerResponse resp = ctx.Response;
			lock (Requests) Requests.Add(ctx.Request);
			byte[] data;
			// The key is the URL path without its leading slash, so "/a.dll" finds the data stored
			// by Put("a.dll", ...).
			lock (_files) _files.TryGetValue(ctx.Request.Url.AbsolutePath.Substring(1), out data);
			try
			{
				if (data == null)
				{
					resp.StatusCode = 404;
					resp.Close();
					return;
				}
				int from = 0;
				string range = ctx.Request.Headers["Range"];
				if (range != null)
				{
					// Only the open form "bytes=N-" is parsed. For example, "bytes=1000-" on 3000
					// bytes gives 206, Content-Range "bytes 1000-2999/3000" and a length of 2000.
					from = int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
					if (from >= data.Length)
					{
						resp.StatusCode = 416;
						resp.Close();
						return;
					}
					resp.StatusCode = 206;
					resp.AddHeader("Content-Range", "bytes " + from + "-" + (data.Length - 1) + "/" + data.Length);
				}
				resp.AddHeader("Last-Modified", LastModified.ToString("R"));
				// With no Range header, from stays 0 and the status stays the default 200.
				resp.ContentLength64 = data.Length - from;
				for (int i = from; i < data.Length; i += 4096)
				{
					resp.OutputStream.Write(data, i, Math.Min(4096, data.Length - i));
					// Flushing each chunk lets the client read partial data while this thread
					// sleeps.
					resp.OutputStream.Flush();
					if (ChunkDelay > 0) Thread.Sleep(ChunkDelay);
				}
				resp.Close();
			}
			catch (Exception)
			{
				// The client stopped reading.
			}
		}

		public void Dispose()
		{
			_listener.Close();
		}
	}

	public static class Fixture
	{
		/// <summary>
		/// Each test run gets its own root folder, and NewDir adds a fresh subfolder for every
		/// call.
		/// </summary>
		static readonly string Root = Path.Combine(Path.GetTempPath(), "smartassembly-tests-" + Guid.NewGuid().ToString("N"));

		public static string NewDir()
		{
			string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// Compiles a library NAME of the given version whose class NAME has Hello() returning text.
		/// </summary>
		public static byte[] Library(string name, string version, string text)
		{
			CompilerParameters cp = new CompilerParameters();
			// A separate folder per compile lets two versions of the same name exist side by side.
			cp.OutputAssembly = Path.Combine(NewDir(), name + ".dll");
			string src = "[assembly: System.Reflection.AssemblyVersion(\"" + version + "\")]\n"
				+ "public class " + name + " { public static string Hello() { return \"" + text + "\"; } }";
			CompilerResults r = new CSharpCodeProvider().CompileAssemblyFromSource(cp, src);
			Assert.False(r.Errors.HasErrors, name);
			return File.ReadAllBytes(cp.OutputAssembly);
		}

		public static string Dependent(string name, string version, string href)
		{
			return "<dependentAssembly><assemblyIdentity name='" + name + "'/><codeBase version='" + version
				+ "' href='" + href + "'/></dependentAssembly>";
		}

		/// <summary>
		/// A manager read from the section and hooked to this domain, as an application does.
		/// </summary>
		public static SmartAssemblyManager Hooked(string inner)
		{
			SmartAssemblyManager mgr = SmartAssemblyConfig.Create(Section(inner));
			mgr.CurrentDomain = AppDomain.CurrentDomain;
			return mgr;
		}

		public static XmlNode Section(string inner)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<smartAssemblyConfiguration>" + inner + "</smartAssemblyConfiguration>");
			return doc.DocumentElement;
		}

		/// <summary>
		/// Asks the runtime for an assembly that is not beside the tests, so AssemblyResolve runs.
		/// </summary>
		public static Assembly Load(string name, string version)
		{
			// PublicKeyToken=null matches the unsigned libraries that Library compiles.
			return Assembly.Load(name + ", Version=" + version + ", Culture=neutral, PublicKeyToken=null");
		}

		public static string Hello(Assembly a)
		{
			return (string)a.GetType(a.GetName().Name).GetMethod("Hello").Invoke(null, null);
		}

		public static Exception LoadFails(string name, string version)
		{
			return Assert.ThrowsAny<Exception>(() => Load(name, version));
		}

		public static bool Mentions(Exception e, string text)
		{
			// The inner exceptions are walked too, so text wrapped inside the runtime's load
			// exception is still found.
			for (; e != null; e = e.InnerException)
				if (e.Message.Contains(text)) return true;
			return false;
		}
	}
}

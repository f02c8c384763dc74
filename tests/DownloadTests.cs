/*
 * Drives the download path of the manager against a local TestServer. The tests cover resuming a
 * stopped download from its .par file with a Range request, refusing URIs and hosts that failed
 * before, the progress form and its abort button, and the events that cancel, replace or observe
 * each step. Each test installs a section through Fixture.Hooked, then loads with Fixture.Load or
 * Fixture.LoadFails. It asserts on the files left in the cache and on the requests the server
 * recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SmartAssembly.Tests
{
	public class DownloadTests
	{
		/// <summary>
		/// Pads the library with 30000 characters so that it is large enough to be stopped
		/// part-way, past the 16384-byte cancel point used below.
		/// </summary>
		static byte[] Big(string name)
		{
			return Fixture.Library(name, "1.0.0.0", new string('x', 30000));
		}

		[Fact]
		public void StoppedDownloadIsResumedWithARangeAndFailedUrisAreNotAskedAgain()
		{
			using (TestServer server = new TestServer())
			{
				byte[] lib = Big("Resumed");
				string cache = Fixture.NewDir();
				string dead = "http://127.0.0.1:" + TestServer.FreePort() + "/dead.dll";
				// agentName is asserted later as the User-Agent of the resumed request. The last
				// dependent reuses the name Shrunk, whose remote file is replaced after the first
				// attempt.
				string section = "<cacheDirectory path='" + cache + "'/>"
					+ "<netSetting bufferSize='4096' lestStepsToShowProgress='1' agentName='SA-Test'/>"
					+ Fixture.Dependent("Resumed", "1.0.0.0", server.Put("Resumed.dll", lib))
					+ Fixture.Dependent("Gone", "1.0.0.0", server.BaseUri + "gone.dll")
					+ Fixture.Dependent("GoneAgain", "1.0.0.0", server.BaseUri + "gone.dll")
					+ Fixture.Dependent("DeadServer", "1.0.0.0", dead)
					+ Fixture.Dependent("SameHostLater", "1.0.0.0", server.Put("late.dll", lib))
					+ Fixture.Dependent("Shrunk", "1.0.0.0", server.Put("Shrunk.dll", Big("Shrunk")));
				SmartAssemblyManager first = Fixture.Hooked(section);
				// Cancels once 16384 bytes have been reported, which makes both Resumed and Shrunk
				// fail and leaves their .par files in the cache.
				first.CustomDownloading += (s, e) => e.Cancel = e.Current >= 16384;
				Fixture.LoadFails("Resumed", "1.0.0.0");
				Fixture.LoadFails("Shrunk", "1.0.0.0");
				// The replacement is much smaller than the partial file already saved for Shrunk,
				// so the resume below asks for a range past its end.
				server.Put("Shrunk.dll", Fixture.Library("Shrunk", "1.0.0.0", "small"));
				string par = Path.Combine(cache, "Resumed.dll.par");
				// The expected Range start is the .par length minus 512. For example, a 20480-byte
				// partial file gives the header bytes=19968-.
				long stoppedAt = new FileInfo(par).Length - 512;
				Assert.True(stoppedAt >= 16384 && stoppedAt < lib.Length);

				// The application starts again: a new manager resumes the partial file.
				Fixture.Hooked(section);
				Fixture.Load("Resumed", "1.0.0.0");
				Assert.Equal(lib, File.ReadAllBytes(Path.Combine(cache, "Resumed.dll")));
				Assert.False(File.Exists(par));
				// The Shrunk load comes after this line, so the last recorded request is still the
				// resume of Resumed.
				HttpListenerRequest resumed = server.Requests.Last();
				Assert.Equal("bytes=" + stoppedAt + "-", resumed.Headers["Range"]);
				Assert.Equal("SA-Test", resumed.UserAgent);
				// The server now has fewer bytes than the partial file: its 416 restarts the download.
				Assert.Equal("small", Fixture.Hello(Fixture.Load("Shrunk", "1.0.0.0")));

				// Gone and GoneAgain share one missing URI. After the first failure, the second
				// load is refused with "did not work before" and no new request, so the server
				// counts gone.dll once.
				Fixture.LoadFails("Gone", "1.0.0.0");
				Assert.True(Fixture.Mentions(Fixture.LoadFails("GoneAgain", "1.0.0.0"), "did not work before"));
				Assert.Equal(1, server.Count("gone.dll"));
				Fixture.LoadFails("DeadServer", "1.0.0.0");
				Assert.True(Fixture.Mentions(Fixture.LoadFails("SameHostLater", "1.0.0.0"), "did not work before"));
				Assert.Equal(0, server.Count("late.dll"));
			}
		}

		[Fact]
		public void ProgressFormShowsTheDownloadAndAbortLeavesThePartialFile()
		{
			using (TestServer server = new TestServer())
			{
				server.ChunkDelay = 20;
				byte[] lib = Big("ShownInForm");
				string href = server.Put("ShownInForm.dll", lib);
				string cache = Fixture.NewDir();
				Fixture.Hooked("<cacheDirectory path='" + cache + "'/><netSetting bufferSize='1024' lestStepsToShowProgress='8'/>"
					+ Fixture.Dependent("ShownInForm", "1.0.0.0", href));
				Dictionary<string, string> shown = new Dictionary<string, string>();
				// A WinForms Timer ticks on the thread pumping messages while the progress form is
				// shown. The first tick that finds the visible DownloadProgressForm copies four
				// controls' text and clicks btAbort.
				Timer timer = new Timer();
				timer.Interval = 50;
				timer.Tick += delegate
				{
					foreach (Form form in Application.OpenForms)
					{
						if (form.GetType().Name != "DownloadProgressForm" || !form.Visible)
							continue;
						foreach (string name in new[] { "description", "uri", "localFileName", "bytes" })
							shown[name] = form.Controls.Find(name, true)[0].Text;
						// Stopping before the click makes sure abort is pressed only once.
						timer.Stop();
						((Button)form.Controls.Find("btAbort", true)[0]).PerformClick();
						return;
					}
				};
				timer.Start();
				Fixture.LoadFails("ShownInForm", "1.0.0.0");
				timer.Dispose();

				Assert.StartsWith("ShownInForm, ", shown["description"]);
				Assert.Equal(href, shown["uri"]);
				Assert.Equal(cache + "\\ShownInForm.dll", shown["localFileName"]);
				// The bytes text is current/total with thousands separators. The current part may
				// be any grouped number because the abort can come at any point of the download.
				Assert.Matches("^[0-9,]+/" + lib.Length.ToString("#,##0") + "$", shown["bytes"]);
				// Abort leaves the partial file and never renames it to the finished dll.
				Assert.True(File.Exists(Path.Combine(cache, "ShownInForm.dll.par")));
				Assert.False(File.Exists(Path.Combine(cache, "ShownInForm.dll")));
			}
		}

		[Fact]
		public void HooksCancelReplaceOrHandBackEachStep()
		{
			using (TestServer server = new TestServer())
			{
				byte[] back = Big("HookBack");
				// The 20000 zero bytes are not a library, so a load served from them can succeed
				// only when a hook supplies the assembly.
				byte[] noise = new byte[20000];
				string cache = Fixture.NewDir();
				SmartAssemblyManager mgr = Fixture.Hooked("<cacheDirectory path='" + cache + "'/>"
					+ "<netSetting bufferSize='1024' lestStepsToShowProgress='2'/>"
					+ Fixture.Dependent("HookCancel", "1.0.0.0", server.Put("HookCancel.dll", noise))
					+ Fixture.Dependent("HookProgress", "1.0.0.0", server.Put("HookProgress.dll", noise))
					+ Fixture.Dependent("HookLoad", "1.0.0.0", server.BaseUri + "HookLoad.dll")
					+ Fixture.Dependent("HookFile", "1.0.0.0", server.BaseUri + "HookFile.dll")
					+ Fixture.Dependent("HookLocal", "1.0.0.0", server.Put("HookLocal.dll", noise))
					+ Fixture.Dependent("HookBack", "1.0.0.0", server.Put("HookBack.dll", back)));
				byte[] fileLib = Fixture.Library("HookFile", "1.0.0.0", "by hand");
				Assembly replacement = typeof(FactAttribute).Assembly;
				List<int> progress = new List<int>();
				List<string> completed = new List<string>();
				List<string> after = new List<string>();
				// Cancelling in BeforeDownload stops HookCancel before any file reaches the cache.
				mgr.BeforeDownload += (s, e) => e.Cancel = e.Context.AssemblyIdentity.Name == "HookCancel";
				mgr.CustomDownloading += (s, e) =>
				{
					if (e.Context.AssemblyIdentity.Name != "HookProgress") return;
					progress.Add(e.Current);
					// The third progress report cancels, so exactly three rising values below
					// 20000 are recorded and no HookProgress.dll is kept.
					e.Cancel = progress.Count == 3;
				};
				mgr.CustomDownloadCompleted += (s, e) => completed.Add(e.AssemblyIdentity.Name);
				mgr.AfterDownload += (s, e) => after.Add(e.AssemblyIdentity.Name);
				// Handling CustomLoadAssembly returns an assembly before any download. HookFile is
				// instead written by CustomDownloadFile, so neither of their URIs is ever
				// requested.
				mgr.CustomLoadAssembly += (s, e) =>
				{
					e.Handled = e.AssemblyIdentity.Name == "HookLoad";
					return e.Handled ? replacement : null;
				};
				mgr.CustomDownloadFile += (s, e) =>
				{
					e.Handled = e.AssemblyIdentity.Name == "HookFile";
					if (e.Handled) File.WriteAllBytes(e.LocalFilePath, fileLib);
				};
				// The noise for HookLocal is still downloaded into the cache, but this hook
				// returns the replacement instead of loading that file.
				mgr.CustomLoadLocalAssembly += (s, e) =>
				{
					e.Handled = e.AssemblyIdentity.Name == "HookLocal";
					return e.Handled ? replacement : null;
				};

				Fixture.LoadFails("HookCancel", "1.0.0.0");
				Assert.False(File.Exists(Path.Combine(cache, "HookCancel.dll")));
				Fixture.LoadFails("HookProgress", "1.0.0.0");
				Assert.Equal(3, progress.Count);
				Assert.True(progress[0] < progress[1] && progress[1] < progress[2] && progress[2] < noise.Length);
				Assert.False(File.Exists(Path.Combine(cache, "HookProgress.dll")));

				Assert.Same(replacement, Fixture.Load("HookLoad", "1.0.0.0"));
				Assert.Equal("by hand", Fixture.Hello(Fixture.Load("HookFile", "1.0.0.0")));
				Assert.Same(replacement, Fixture.Load("HookLocal", "1.0.0.0"));
				Assert.True(File.Exists(Path.Combine(cache, "HookLocal.dll")));
				Assert.Equal(0, server.Count("HookLoad.dll") + server.Count("HookFile.dll"));

				Assert.Equal(back, File.ReadAllBytes(Fixture.Load("HookBack", "1.0.0.0").Location));
				// Only finished downloads reach CustomDownloadCompleted. AfterDownload also sees
				// the two cancelled ones, while HookLoad and HookFile, served by hooks, appear in
				// neither list.
				Assert.Equal(new[] { "HookLocal", "HookBack" }, completed);
				Assert.Equal(new[] { "HookCancel", "HookProgress", "HookLocal", "HookBack" }, after);
			}
		}
	}
}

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
		static byte[] Big(string name)
		{
			return Fixture.Library(name, "1.0.0.0", new string('x', 30000));
		}

		[Fact]
		public void StoppedDownloadIsResumedWithARangeAndFailedUrisAreNotAskedAgain()
		{
			using (TestServer server = new TestServer())
			{
				byte[] lib = Big("J10Resume");
				string cache = Fixture.NewDir();
				string dead = "http://127.0.0.1:" + TestServer.FreePort() + "/dead.dll";
				string section = "<cacheDirectory path='" + cache + "'/>"
					+ "<netSetting bufferSize='4096' lestStepsToShowProgress='1' agentName='SA-Test'/>"
					+ Fixture.Dependent("J10Resume", "1.0.0.0", server.Put("J10Resume.dll", lib))
					+ Fixture.Dependent("J10Gone", "1.0.0.0", server.BaseUri + "gone.dll")
					+ Fixture.Dependent("J10GoneAgain", "1.0.0.0", server.BaseUri + "gone.dll")
					+ Fixture.Dependent("J10Dead", "1.0.0.0", dead)
					+ Fixture.Dependent("J10Late", "1.0.0.0", server.Put("late.dll", lib))
					+ Fixture.Dependent("J10Shrunk", "1.0.0.0", server.Put("J10Shrunk.dll", Big("J10Shrunk")));
				SmartAssemblyManager first = Fixture.Hooked(section);
				first.CustomDownloading += (s, e) => e.Cancel = e.Current >= 16384;
				Fixture.LoadFails("J10Resume", "1.0.0.0");
				Fixture.LoadFails("J10Shrunk", "1.0.0.0");
				server.Put("J10Shrunk.dll", Fixture.Library("J10Shrunk", "1.0.0.0", "small"));
				string par = Path.Combine(cache, "J10Resume.dll.par");
				long stoppedAt = new FileInfo(par).Length - 512;
				Assert.True(stoppedAt >= 16384 && stoppedAt < lib.Length);

				// The application starts again: a new manager resumes the partial file.
				Fixture.Hooked(section);
				Fixture.Load("J10Resume", "1.0.0.0");
				Assert.Equal(lib, File.ReadAllBytes(Path.Combine(cache, "J10Resume.dll")));
				Assert.False(File.Exists(par));
				HttpListenerRequest resumed = server.Requests.Last();
				Assert.Equal("bytes=" + stoppedAt + "-", resumed.Headers["Range"]);
				Assert.Equal("SA-Test", resumed.UserAgent);
				// The server now has fewer bytes than the partial file: its 416 restarts the download.
				Assert.Equal("small", Fixture.Hello(Fixture.Load("J10Shrunk", "1.0.0.0")));

				Fixture.LoadFails("J10Gone", "1.0.0.0");
				Assert.True(Fixture.Mentions(Fixture.LoadFails("J10GoneAgain", "1.0.0.0"), "did not work before"));
				Assert.Equal(1, server.Count("gone.dll"));
				Fixture.LoadFails("J10Dead", "1.0.0.0");
				Assert.True(Fixture.Mentions(Fixture.LoadFails("J10Late", "1.0.0.0"), "did not work before"));
				Assert.Equal(0, server.Count("late.dll"));
			}
		}

		[Fact]
		public void ProgressFormShowsTheDownloadAndAbortLeavesThePartialFile()
		{
			using (TestServer server = new TestServer())
			{
				server.ChunkDelay = 20;
				byte[] lib = Big("J11Form");
				string href = server.Put("J11Form.dll", lib);
				string cache = Fixture.NewDir();
				Fixture.Hooked("<cacheDirectory path='" + cache + "'/><netSetting bufferSize='1024' lestStepsToShowProgress='8'/>"
					+ Fixture.Dependent("J11Form", "1.0.0.0", href));
				Dictionary<string, string> shown = new Dictionary<string, string>();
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
						timer.Stop();
						((Button)form.Controls.Find("btAbort", true)[0]).PerformClick();
						return;
					}
				};
				timer.Start();
				Fixture.LoadFails("J11Form", "1.0.0.0");
				timer.Dispose();

				Assert.StartsWith("J11Form, ", shown["description"]);
				Assert.Equal(href, shown["uri"]);
				Assert.Equal(cache + "\\J11Form.dll", shown["localFileName"]);
				Assert.Matches("^[0-9,]+/" + lib.Length.ToString("#,##0") + "$", shown["bytes"]);
				Assert.True(File.Exists(Path.Combine(cache, "J11Form.dll.par")));
				Assert.False(File.Exists(Path.Combine(cache, "J11Form.dll")));
			}
		}

		[Fact]
		public void HooksCancelReplaceOrHandBackEachStep()
		{
			using (TestServer server = new TestServer())
			{
				byte[] back = Big("J12Back");
				byte[] noise = new byte[20000];
				string cache = Fixture.NewDir();
				SmartAssemblyManager mgr = Fixture.Hooked("<cacheDirectory path='" + cache + "'/>"
					+ "<netSetting bufferSize='1024' lestStepsToShowProgress='2'/>"
					+ Fixture.Dependent("J12Cancel", "1.0.0.0", server.Put("J12Cancel.dll", noise))
					+ Fixture.Dependent("J12Progress", "1.0.0.0", server.Put("J12Progress.dll", noise))
					+ Fixture.Dependent("J12Load", "1.0.0.0", server.BaseUri + "J12Load.dll")
					+ Fixture.Dependent("J12File", "1.0.0.0", server.BaseUri + "J12File.dll")
					+ Fixture.Dependent("J12Local", "1.0.0.0", server.Put("J12Local.dll", noise))
					+ Fixture.Dependent("J12Back", "1.0.0.0", server.Put("J12Back.dll", back)));
				byte[] fileLib = Fixture.Library("J12File", "1.0.0.0", "by hand");
				Assembly replacement = typeof(FactAttribute).Assembly;
				List<int> progress = new List<int>();
				List<string> completed = new List<string>();
				List<string> after = new List<string>();
				mgr.BeforeDownload += (s, e) => e.Cancel = e.Context.AssemblyIdentity.Name == "J12Cancel";
				mgr.CustomDownloading += (s, e) =>
				{
					if (e.Context.AssemblyIdentity.Name != "J12Progress") return;
					progress.Add(e.Current);
					e.Cancel = progress.Count == 3;
				};
				mgr.CustomDownloadCompleted += (s, e) => completed.Add(e.AssemblyIdentity.Name);
				mgr.AfterDownload += (s, e) => after.Add(e.AssemblyIdentity.Name);
				mgr.CustomLoadAssembly += (s, e) =>
				{
					e.Handled = e.AssemblyIdentity.Name == "J12Load";
					return e.Handled ? replacement : null;
				};
				mgr.CustomDownloadFile += (s, e) =>
				{
					e.Handled = e.AssemblyIdentity.Name == "J12File";
					if (e.Handled) File.WriteAllBytes(e.LocalFilePath, fileLib);
				};
				mgr.CustomLoadLocalAssembly += (s, e) =>
				{
					e.Handled = e.AssemblyIdentity.Name == "J12Local";
					return e.Handled ? replacement : null;
				};

				Fixture.LoadFails("J12Cancel", "1.0.0.0");
				Assert.False(File.Exists(Path.Combine(cache, "J12Cancel.dll")));
				Fixture.LoadFails("J12Progress", "1.0.0.0");
				Assert.Equal(3, progress.Count);
				Assert.True(progress[0] < progress[1] && progress[1] < progress[2] && progress[2] < noise.Length);
				Assert.False(File.Exists(Path.Combine(cache, "J12Progress.dll")));

				Assert.Same(replacement, Fixture.Load("J12Load", "1.0.0.0"));
				Assert.Equal("by hand", Fixture.Hello(Fixture.Load("J12File", "1.0.0.0")));
				Assert.Same(replacement, Fixture.Load("J12Local", "1.0.0.0"));
				Assert.True(File.Exists(Path.Combine(cache, "J12Local.dll")));
				Assert.Equal(0, server.Count("J12Load.dll") + server.Count("J12File.dll"));

				Assert.Equal(back, File.ReadAllBytes(Fixture.Load("J12Back", "1.0.0.0").Location));
				Assert.Equal(new[] { "J12Local", "J12Back" }, completed);
				Assert.Equal(new[] { "J12Cancel", "J12Progress", "J12Local", "J12Back" }, after);
			}
		}
	}
}

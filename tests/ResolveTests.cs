/*
 * Checks how the manager resolves a requested assembly. It covers which codeBase or baseHref it
 * downloads from, when a cached local copy is loaded instead, how zip packages go to an extract
 * callback, where each cache layout stores the file, how each load method loads it, and how
 * symbols files follow. Tests build the section with Cache and Fixture.Dependent and install it
 * with Fixture.Hooked or the section handler. They then load through Fixture.Load and count server
 * requests to show whether a download happened.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace SmartAssembly.Tests
{
	public class ResolveTests
	{
		/// <summary>
		/// attributes is inserted raw inside the element, so callers pass finished attribute text
		/// such as type='KeepAllVersions'.
		/// </summary>
		static string Cache(string dir, string attributes = "")
		{
			return "<cacheDirectory path='" + dir + "' " + attributes + "/>";
		}

		[Fact]
		public void SectionHandlerHooksTheDomainDownloadsAndPools()
		{
			using (TestServer server = new TestServer())
			{
				string href = server.Put("lib/OnDemand.dll", Fixture.Library("OnDemand", "1.0.0.0", "one"));
				string cache = Fixture.NewDir();
				object mgr = new SmartAssemblyConfig().Create(null, null, Fixture.Section(
					Cache(cache) + Fixture.Dependent("OnDemand", "1.0.0.0", href)));
				// Creating the section through the handler makes the new manager CurrentManager.
				Assert.Same(SmartAssemblyManager.CurrentManager, mgr);

				Assembly a = Fixture.Load("OnDemand", "1.0.0.0");
				Assert.Equal("one", Fixture.Hello(a));
				Assert.True(File.Exists(Path.Combine(cache, "OnDemand.dll")));
				// The second load gives the same Assembly object and the server counts one
				// request, so a loaded assembly is reused instead of fetched again.
				Assert.Same(a, Fixture.Load("OnDemand", "1.0.0.0"));
				Assert.Equal(1, server.Count("lib/OnDemand.dll"));
			}
		}

		[Fact]
		public void NewestCodeBaseServesAVersionWithoutOneUnlessTurnedOff()
		{
			using (TestServer server = new TestServer())
			{
				string href = server.Put("Newest.dll", Fixture.Library("Newest", "2.0.0.0", "new"));
				Fixture.Hooked(Cache(Fixture.NewDir()) +
					"<dependentAssembly><assemblyIdentity name='Newest'/><codeBase version='1.0.0.0' href='" + server.BaseUri + "old.dll'/>" +
					"<codeBase version='2.0.0.0' href='" + href + "'/></dependentAssembly>");
				Assert.Equal("new", Fixture.Hello(Fixture.Load("Newest", "1.5.0.0")));

				Fixture.Hooked(Cache(Fixture.NewDir()) + "<loadLogic tryLatestVersionWhileNotMatch='false'/>" +
					Fixture.Dependent("ExactOnly", "2.0.0.0", server.BaseUri + "ExactOnly.dll"));
				Fixture.LoadFails("ExactOnly", "1.5.0.0");
				Assert.Equal(1, server.Requests.Count);
			}
		}

		[Fact]
		public void SmartMatchTakesAnIdentityWithoutCultureOrTokenAsAny()
		{
			SmartAssemblyManager mgr = SmartAssemblyConfig.Create(Fixture.Section(Cache(Fixture.NewDir())
				+ "<dependentAssembly><assemblyIdentity name='Any'/></dependentAssembly>"
				+ "<dependentAssembly><assemblyIdentity name='English' culture='en'/></dependentAssembly>"));
			// An identity given without culture or token matches any culture and token, while a
			// given culture must match: en does not serve fr.
			Assert.NotNull(mgr.GetDependentAssembly(new AssemblyIdentity("Any", "b77a5c561934e089", "de")));
			Assert.Null(mgr.GetDependentAssembly(new AssemblyIdentity("English", "", "fr")));
		}

		[Fact]
		public void BaseHrefFetchesUnnamedAssembliesAndSkipsSatellitesOrWhatTheCallbackSays()
		{
			using (TestServer server = new TestServer())
			{
				server.Put("pkgs/FromBaseHref.dll", Fixture.Library("FromBaseHref", "1.0.0.0", "base"));
				string cache = Fixture.NewDir();
				// baseHref serves a name with no dependentAssembly entry by fetching the name plus
				// .dll under that URI.
				SmartAssemblyManager mgr = Fixture.Hooked(Cache(cache) + "<loadLogic baseHref='" + server.BaseUri + "pkgs/'/>");
				Assert.Equal("base", Fixture.Hello(Fixture.Load("FromBaseHref", "1.0.0.0")));
				Assert.True(File.Exists(Path.Combine(cache, "FromBaseHref.dll")));

				// A .resources name is not fetched. With ShouldBeIgnoredCallback returning true,
				// the next name is skipped as well, so the server still counts one request.
				Fixture.LoadFails("FromBaseHref.resources", "1.0.0.0");
				mgr.ShouldBeIgnoredCallback = ai => true;
				Fixture.LoadFails("IgnoredByCallback", "1.0.0.0");
				Assert.Equal(1, server.Requests.Count);
			}
		}

		[Fact]
		public void ZipCodeBaseIsDownloadedAndHandedToTheExtractCallback()
		{
			using (TestServer server = new TestServer())
			{
				MemoryStream zip = new MemoryStream();
				// The archive holds Zipped.dll and ZippedByDefault.dll only, each library built
				// with its own name as the greeting.
				using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
				foreach (string name in new[] { "Zipped", "ZippedByDefault" })
					using (Stream entry = archive.CreateEntry(name + ".dll").Open())
					{
						byte[] lib = Fixture.Library(name, "1.0.0.0", name);
						entry.Write(lib, 0, lib.Length);
					}
				string href = server.Put("zips/pkg.zip", zip.ToArray());
				string cache = Fixture.NewDir();
				// The text after '?' names the entry to take from the zip.
				SmartAssemblyManager mgr = Fixture.Hooked(Cache(cache) + Fixture.Dependent("Zipped", "1.0.0.0", href + "?Zipped.dll")
					+ Fixture.Dependent("ZippedWithoutCallback", "1.0.0.0", href + "?ZippedWithoutCallback.dll"));
				// The callback receives the cached zip path, the entry name and the target dll
				// path, and writes the dll itself.
				ExtractFileInZipDelegate extract = (zipFile, entryName, filePath) =>
				{
					using (ZipArchive archive = ZipFile.OpenRead(zipFile))
						archive.GetEntry(entryName).ExtractToFile(filePath, true);
				};
				mgr.ExtractFileInZipCallback = extract;
				Assert.Equal("Zipped", Fixture.Hello(Fixture.Load("Zipped", "1.0.0.0")));
				// Without packageFilePath, the zip is kept under ZipFiles followed by the URI
				// path, here zips/pkg.zip.
				Assert.True(File.Exists(Path.Combine(cache, "ZipFiles", "zips", "pkg.zip")));

				string packages = Fixture.NewDir();
				// The name comes through baseHref with defaultZipFile, and packageFilePath puts
				// pkg.zip directly in that directory.
				SmartAssemblyManager byBase = Fixture.Hooked(Cache(Fixture.NewDir(), "packageFilePath='" + packages + "'")
					+ "<loadLogic baseHref='" + server.BaseUri + "zips/' defaultZipFile='pkg.zip'/>");
				byBase.ExtractFileInZipCallback = extract;
				Assert.Equal("ZippedByDefault", Fixture.Hello(Fixture.Load("ZippedByDefault", "1.0.0.0")));
				Assert.True(File.Exists(Path.Combine(packages, "pkg.zip")));
				byBase.ShouldBeIgnoredCallback = ai => true;

				mgr.ExtractFileInZipCallback = null;
				// With the callback cleared, the zip entry cannot be extracted and the load fails
				// with this message.
				Assert.True(Fixture.Mentions(Fixture.LoadFails("ZippedWithoutCallback", "1.0.0.0"), "Had not implemented ExtractFileInZip callback!"));
			}
		}

		[Fact]
		public void EachCacheLayoutPutsTheFileInItsPlaceAndPathsExpandVariables()
		{
			using (TestServer server = new TestServer())
			{
				string[] types = { "KeepNewestOnly", "KeepAllVersions", "KeepAllByHashCode" };
				string[] caches = new string[3];
				// Each layout gets its own cache and assembly name, so the three files cannot
				// collide.
				for (int i = 0; i < 3; i++)
				{
					string name = "Layout" + i;
					string href = server.Put(name + ".dll", Fixture.Library(name, "1.0.0.0", types[i]));
					caches[i] = Fixture.NewDir();
					Fixture.Hooked(Cache(caches[i], "type='" + types[i] + "'") + Fixture.Dependent(name, "1.0.0.0", href));
					Assert.Equal(types[i], Fixture.Hello(Fixture.Load(name, "1.0.0.0")));
				}
				string hash1 = new AssemblyIdentity("Layout1", "", "").GetHashCode().ToString("x");
				string hash2 = new AssemblyIdentity("Layout2", "", "").GetHashCode().ToString("x");
				Assert.True(File.Exists(Path.Combine(caches[0], "Layout0.dll")));
				Assert.True(File.Exists(Path.Combine(caches[1], "Layout1", hash1, "1.0.0.0", "Layout1.dll")));
				Assert.True(File.Exists(Path.Combine(caches[2], hash2, new Version(1, 0, 0, 0).GetHashCode().ToString("x"), "Layout2.dll")));
			}

			string root = Fixture.NewDir();
			Environment.SetEnvironmentVariable("SA_TEST_ROOT", root);
			// %SA_TEST_ROOT% comes from the environment and %AppBaseDir% becomes the domain's base
			// directory, joined to zip-test with no separator added. Both resulting paths end with
			// a backslash.
			SmartAssemblyManager mgr = SmartAssemblyConfig.Create(Fixture.Section(
				"<cacheDirectory path='%SA_TEST_ROOT%\\cache' packageFilePath='%AppBaseDir%zip-test'/>"));
			Assert.Equal(root + "\\cache\\", mgr.CacheDirectory);
			Assert.Equal(AppDomain.CurrentDomain.BaseDirectory + "zip-test\\", mgr.ZipBaseDirectory);
		}

		[Fact]
		public void LocalCopiesAreLoadedWithoutDownloading()
		{
			using (TestServer server = new TestServer())
			{
				string cache = Fixture.NewDir();
				string[] names = { "Cached", "Unchanged", "NewerLocal", "Offline" };
				foreach (string name in names)
				{
					byte[] local = Fixture.Library(name, "1.0.0.0", "local");
					byte[] remote = Fixture.Library(name, "1.0.0.0", "remot");
					// Local and remote copies differ only in content, not in length, so the
					// greeting shows which copy was loaded.
					Assert.Equal(local.Length, remote.Length);
					server.Put(name + ".dll", remote);
					string file = Path.Combine(cache, name + ".dll");
					File.WriteAllBytes(file, local);
					// Every local file carries the server's Last-Modified time, except NewerLocal,
					// which is dated one day later.
					File.SetLastWriteTime(file, server.LastModified.ToLocalTime().AddDays(name == "NewerLocal" ? 1 : 0));
				}
				string checkRemote = "<dependentAssembly><assemblyIdentity name='{0}' notCheckRemoteWhileMatched='false'/>"
					+ "<codeBase version='1.0.0.0' href='" + server.BaseUri + "{0}.dll'/></dependentAssembly>";
				// Cached leaves notCheckRemoteWhileMatched at its default, so its local file is
				// used without contacting the server. The other three set it to false.
				Fixture.Hooked(Cache(cache) + Fixture.Dependent("Cached", "1.0.0.0", server.BaseUri + "Cached.dll")
					+ string.Format(checkRemote, "Unchanged"));
				Fixture.Hooked(Cache(cache) + "<loadLogic downloadNewerOnly='true'/>" + string.Format(checkRemote, "NewerLocal"));
				Fixture.Hooked(Cache(cache) + "<loadLogic workOffline='true'/>" + string.Format(checkRemote, "Offline"));

				foreach (string name in names)
					Assert.Equal("local", Fixture.Hello(Fixture.Load(name, "1.0.0.0")));
				Assert.Equal(0, server.Count("Cached.dll"));
				// Unchanged and NewerLocal each make one request yet still load their local bytes.
				// Offline, under workOffline, makes none.
				Assert.Equal(1, server.Count("Unchanged.dll"));
				Assert.Equal(1, server.Count("NewerLocal.dll"));
				Assert.Equal(0, server.Count("Offline.dll"));
			}
		}

		[Fact]
		public void EachLoadMethodLoadsTheDownloadedFile()
		{
			using (TestServer server = new TestServer())
			{
				string direct = Fixture.NewDir();
				Fixture.Hooked(Cache(direct) + Fixture.Dependent("LoadedDirectly", "1.0.0.0",
					server.Put("LoadedDirectly.dll", Fixture.Library("LoadedDirectly", "1.0.0.0", "direct"))));
				// The default load method loads the cache file, so Location is its path.
				Assert.Equal(Path.Combine(direct, "LoadedDirectly.dll"), Fixture.Load("LoadedDirectly", "1.0.0.0").Location);

				Fixture.Hooked(Cache(Fixture.NewDir()) + "<loadLogic loadMethod='ViaMemoryStream'/>" + Fixture.Dependent("LoadedFromBytes", "1.0.0.0",
					server.Put("LoadedFromBytes.dll", Fixture.Library("LoadedFromBytes", "1.0.0.0", "bytes"))));
				Assembly bytes = Fixture.Load("LoadedFromBytes", "1.0.0.0");
				Assert.Equal("bytes", Fixture.Hello(bytes));
				// ViaMemoryStream loads from bytes, which leaves Location empty.
				Assert.Equal("", bytes.Location);

				string cache = Fixture.NewDir();
				string shadow = Fixture.NewDir();
				Fixture.Hooked(Cache(cache, "shadowCopyCachePath='" + shadow + "' shadowCopyExtraDirs='extra'")
					+ "<loadLogic loadMethod='ShadowCopy'/>");
				// ShadowCopy changes the current domain's setup: shadow copying is on, CachePath
				// is the shadow path, and the shadow-copy directories are the cache directory plus
				// shadowCopyExtraDirs, joined by ';'.
				AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
				Assert.Equal("true", setup.ShadowCopyFiles);
				Assert.Equal(shadow + "\\", setup.CachePath);
				Assert.Equal(cache + "\\;extra", setup.ShadowCopyDirectories);
			}
		}

		[Fact]
		public void SymbolsAreDownloadedBesideTheDllAndTheirFailureDoesNotStopTheLoad()
		{
			using (TestServer server = new TestServer())
			{
				string cache = Fixture.NewDir();
				// Only WithSymbols.sym is put on the server, so the symbols request for
				// WithoutSymbols fails.
				server.Put("WithSymbols.sym", new byte[] { 1, 2, 3 });
				// symbolsFileExtName replaces the dll extension, so WithSymbols.dll brings
				// WithSymbols.sym into the same cache directory.
				Fixture.Hooked(Cache(cache) + "<loadLogic loadSymbols='true' symbolsFileExtName='sym'/>"
					+ Fixture.Dependent("WithSymbols", "1.0.0.0", server.Put("WithSymbols.dll", Fixture.Library("WithSymbols", "1.0.0.0", "sym")))
					+ Fixture.Dependent("WithoutSymbols", "1.0.0.0", server.Put("WithoutSymbols.dll", Fixture.Library("WithoutSymbols", "1.0.0.0", "nosym"))));
				Assert.Equal("sym", Fixture.Hello(Fixture.Load("WithSymbols", "1.0.0.0")));
				Assert.True(File.Exists(Path.Combine(cache, "WithSymbols.sym")));
				Assert.Equal("nosym", Fixture.Hello(Fixture.Load("WithoutSymbols", "1.0.0.0")));
				// The failed symbols request is made once and the dll still loads.
				Assert.Equal(1, server.Count("WithoutSymbols.sym"));
			}
		}
	}
}

using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace SmartAssembly.Tests
{
	public class ResolveTests
	{
		static string Cache(string dir, string attributes = "")
		{
			return "<cacheDirectory path='" + dir + "' " + attributes + "/>";
		}

		[Fact]
		public void SectionHandlerHooksTheDomainDownloadsAndPools()
		{
			using (TestServer server = new TestServer())
			{
				string href = server.Put("lib/J1Lib.dll", Fixture.Library("J1Lib", "1.0.0.0", "one"));
				string cache = Fixture.NewDir();
				object mgr = new SmartAssemblyConfig().Create(null, null, Fixture.Section(
					Cache(cache) + Fixture.Dependent("J1Lib", "1.0.0.0", href)));
				Assert.Same(SmartAssemblyManager.CurrentManager, mgr);

				Assembly a = Fixture.Load("J1Lib", "1.0.0.0");
				Assert.Equal("one", Fixture.Hello(a));
				Assert.True(File.Exists(Path.Combine(cache, "J1Lib.dll")));
				Assert.Same(a, Fixture.Load("J1Lib", "1.0.0.0"));
				Assert.Equal(1, server.Count("lib/J1Lib.dll"));
			}
		}

		[Fact]
		public void NewestCodeBaseServesAVersionWithoutOneUnlessTurnedOff()
		{
			using (TestServer server = new TestServer())
			{
				string href = server.Put("J4New.dll", Fixture.Library("J4New", "2.0.0.0", "new"));
				Fixture.Hooked(Cache(Fixture.NewDir()) +
					"<dependentAssembly><assemblyIdentity name='J4New'/><codeBase version='1.0.0.0' href='" + server.BaseUri + "old.dll'/>" +
					"<codeBase version='2.0.0.0' href='" + href + "'/></dependentAssembly>");
				Assert.Equal("new", Fixture.Hello(Fixture.Load("J4New", "1.5.0.0")));

				Fixture.Hooked(Cache(Fixture.NewDir()) + "<loadLogic tryLatestVersionWhileNotMatch='false'/>" +
					Fixture.Dependent("J4Exact", "2.0.0.0", server.BaseUri + "J4Exact.dll"));
				Fixture.LoadFails("J4Exact", "1.5.0.0");
				Assert.Equal(1, server.Requests.Count);
			}
		}

		[Fact]
		public void SmartMatchTakesAnIdentityWithoutCultureOrTokenAsAny()
		{
			SmartAssemblyManager mgr = SmartAssemblyConfig.Create(Fixture.Section(Cache(Fixture.NewDir())
				+ "<dependentAssembly><assemblyIdentity name='Any'/></dependentAssembly>"
				+ "<dependentAssembly><assemblyIdentity name='English' culture='en'/></dependentAssembly>"));
			Assert.NotNull(mgr.GetDependentAssembly(new AssemblyIdentity("Any", "b77a5c561934e089", "de")));
			Assert.Null(mgr.GetDependentAssembly(new AssemblyIdentity("English", "", "fr")));
		}

		[Fact]
		public void BaseHrefFetchesUnnamedAssembliesAndSkipsSatellitesOrWhatTheCallbackSays()
		{
			using (TestServer server = new TestServer())
			{
				server.Put("pkgs/J6Base.dll", Fixture.Library("J6Base", "1.0.0.0", "base"));
				string cache = Fixture.NewDir();
				SmartAssemblyManager mgr = Fixture.Hooked(Cache(cache) + "<loadLogic baseHref='" + server.BaseUri + "pkgs/'/>");
				Assert.Equal("base", Fixture.Hello(Fixture.Load("J6Base", "1.0.0.0")));
				Assert.True(File.Exists(Path.Combine(cache, "J6Base.dll")));

				Fixture.LoadFails("J6Base.resources", "1.0.0.0");
				mgr.ShouldBeIgnoredCallback = ai => true;
				Fixture.LoadFails("J6Other", "1.0.0.0");
				Assert.Equal(1, server.Requests.Count);
			}
		}

		[Fact]
		public void ZipCodeBaseIsDownloadedAndHandedToTheExtractCallback()
		{
			using (TestServer server = new TestServer())
			{
				MemoryStream zip = new MemoryStream();
				using (ZipArchive archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
				foreach (string name in new[] { "J7Zip", "J7Default" })
					using (Stream entry = archive.CreateEntry(name + ".dll").Open())
					{
						byte[] lib = Fixture.Library(name, "1.0.0.0", name);
						entry.Write(lib, 0, lib.Length);
					}
				string href = server.Put("zips/pkg.zip", zip.ToArray());
				string cache = Fixture.NewDir();
				SmartAssemblyManager mgr = Fixture.Hooked(Cache(cache) + Fixture.Dependent("J7Zip", "1.0.0.0", href + "?J7Zip.dll")
					+ Fixture.Dependent("J7NoCallback", "1.0.0.0", href + "?J7NoCallback.dll"));
				ExtractFileInZipDelegate extract = (zipFile, entryName, filePath) =>
				{
					using (ZipArchive archive = ZipFile.OpenRead(zipFile))
						archive.GetEntry(entryName).ExtractToFile(filePath, true);
				};
				mgr.ExtractFileInZipCallback = extract;
				Assert.Equal("J7Zip", Fixture.Hello(Fixture.Load("J7Zip", "1.0.0.0")));
				Assert.True(File.Exists(Path.Combine(cache, "ZipFiles", "zips", "pkg.zip")));

				string packages = Fixture.NewDir();
				SmartAssemblyManager byBase = Fixture.Hooked(Cache(Fixture.NewDir(), "packageFilePath='" + packages + "'")
					+ "<loadLogic baseHref='" + server.BaseUri + "zips/' defaultZipFile='pkg.zip'/>");
				byBase.ExtractFileInZipCallback = extract;
				Assert.Equal("J7Default", Fixture.Hello(Fixture.Load("J7Default", "1.0.0.0")));
				Assert.True(File.Exists(Path.Combine(packages, "pkg.zip")));
				byBase.ShouldBeIgnoredCallback = ai => true;

				mgr.ExtractFileInZipCallback = null;
				Assert.True(Fixture.Mentions(Fixture.LoadFails("J7NoCallback", "1.0.0.0"), "Had not implemented ExtractFileInZip callback!"));
			}
		}

		[Fact]
		public void EachCacheLayoutPutsTheFileInItsPlaceAndPathsExpandVariables()
		{
			using (TestServer server = new TestServer())
			{
				string[] types = { "KeepNewestOnly", "KeepAllVersions", "KeepAllByHashCode" };
				string[] caches = new string[3];
				for (int i = 0; i < 3; i++)
				{
					string name = "J8Layout" + i;
					string href = server.Put(name + ".dll", Fixture.Library(name, "1.0.0.0", types[i]));
					caches[i] = Fixture.NewDir();
					Fixture.Hooked(Cache(caches[i], "type='" + types[i] + "'") + Fixture.Dependent(name, "1.0.0.0", href));
					Assert.Equal(types[i], Fixture.Hello(Fixture.Load(name, "1.0.0.0")));
				}
				string hash1 = new AssemblyIdentity("J8Layout1", "", "").GetHashCode().ToString("x");
				string hash2 = new AssemblyIdentity("J8Layout2", "", "").GetHashCode().ToString("x");
				Assert.True(File.Exists(Path.Combine(caches[0], "J8Layout0.dll")));
				Assert.True(File.Exists(Path.Combine(caches[1], "J8Layout1", hash1, "1.0.0.0", "J8Layout1.dll")));
				Assert.True(File.Exists(Path.Combine(caches[2], hash2, new Version(1, 0, 0, 0).GetHashCode().ToString("x"), "J8Layout2.dll")));
			}

			string root = Fixture.NewDir();
			Environment.SetEnvironmentVariable("SA_TEST_ROOT", root);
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
				string[] names = { "J9Cached", "J9Same", "J9Newer", "J9Offline" };
				foreach (string name in names)
				{
					byte[] local = Fixture.Library(name, "1.0.0.0", "local");
					byte[] remote = Fixture.Library(name, "1.0.0.0", "remot");
					Assert.Equal(local.Length, remote.Length);
					server.Put(name + ".dll", remote);
					string file = Path.Combine(cache, name + ".dll");
					File.WriteAllBytes(file, local);
					File.SetLastWriteTime(file, server.LastModified.ToLocalTime().AddDays(name == "J9Newer" ? 1 : 0));
				}
				string checkRemote = "<dependentAssembly><assemblyIdentity name='{0}' notCheckRemoteWhileMatched='false'/>"
					+ "<codeBase version='1.0.0.0' href='" + server.BaseUri + "{0}.dll'/></dependentAssembly>";
				Fixture.Hooked(Cache(cache) + Fixture.Dependent("J9Cached", "1.0.0.0", server.BaseUri + "J9Cached.dll")
					+ string.Format(checkRemote, "J9Same"));
				Fixture.Hooked(Cache(cache) + "<loadLogic downloadNewerOnly='true'/>" + string.Format(checkRemote, "J9Newer"));
				Fixture.Hooked(Cache(cache) + "<loadLogic workOffline='true'/>" + string.Format(checkRemote, "J9Offline"));

				foreach (string name in names)
					Assert.Equal("local", Fixture.Hello(Fixture.Load(name, "1.0.0.0")));
				Assert.Equal(0, server.Count("J9Cached.dll"));
				Assert.Equal(1, server.Count("J9Same.dll"));
				Assert.Equal(1, server.Count("J9Newer.dll"));
				Assert.Equal(0, server.Count("J9Offline.dll"));
			}
		}

		[Fact]
		public void EachLoadMethodLoadsTheDownloadedFile()
		{
			using (TestServer server = new TestServer())
			{
				string direct = Fixture.NewDir();
				Fixture.Hooked(Cache(direct) + Fixture.Dependent("J13Direct", "1.0.0.0",
					server.Put("J13Direct.dll", Fixture.Library("J13Direct", "1.0.0.0", "direct"))));
				Assert.Equal(Path.Combine(direct, "J13Direct.dll"), Fixture.Load("J13Direct", "1.0.0.0").Location);

				Fixture.Hooked(Cache(Fixture.NewDir()) + "<loadLogic loadMethod='ViaMemoryStream'/>" + Fixture.Dependent("J13Bytes", "1.0.0.0",
					server.Put("J13Bytes.dll", Fixture.Library("J13Bytes", "1.0.0.0", "bytes"))));
				Assembly bytes = Fixture.Load("J13Bytes", "1.0.0.0");
				Assert.Equal("bytes", Fixture.Hello(bytes));
				Assert.Equal("", bytes.Location);

				string cache = Fixture.NewDir();
				string shadow = Fixture.NewDir();
				Fixture.Hooked(Cache(cache, "shadowCopyCachePath='" + shadow + "' shadowCopyExtraDirs='extra'")
					+ "<loadLogic loadMethod='ShadowCopy'/>");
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
				server.Put("J14Sym.sym", new byte[] { 1, 2, 3 });
				Fixture.Hooked(Cache(cache) + "<loadLogic loadSymbols='true' symbolsFileExtName='sym'/>"
					+ Fixture.Dependent("J14Sym", "1.0.0.0", server.Put("J14Sym.dll", Fixture.Library("J14Sym", "1.0.0.0", "sym")))
					+ Fixture.Dependent("J14NoSym", "1.0.0.0", server.Put("J14NoSym.dll", Fixture.Library("J14NoSym", "1.0.0.0", "nosym"))));
				Assert.Equal("sym", Fixture.Hello(Fixture.Load("J14Sym", "1.0.0.0")));
				Assert.True(File.Exists(Path.Combine(cache, "J14Sym.sym")));
				Assert.Equal("nosym", Fixture.Hello(Fixture.Load("J14NoSym", "1.0.0.0")));
				Assert.Equal(1, server.Count("J14NoSym.sym"));
			}
		}
	}
}

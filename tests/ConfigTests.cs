/*
 * Builds managers from the configuration section in each way it can arrive: from a file path, from
 * section XML, from a smartConfig href that is downloaded and optionally saved, or from a static
 * callback. It also checks that malformed sections throw ConfigurationException. Each test asserts
 * on properties of the returned SmartAssemblyManager. The callback test sets a static hook, so it
 * clears it afterwards for the tests that follow.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace SmartAssembly.Tests
{
	public class ConfigTests
	{
		[Fact]
		public void SectionIsReadFromAFile()
		{
			string dir = Fixture.NewDir();
			string file = Path.Combine(dir, "smart.config");
			// OuterXml turns the built section node into text, so the file overload of Create
			// parses the section from disk.
			File.WriteAllText(file, Fixture.Section("<cacheDirectory path='" + dir + "' type='KeepAllVersions'/>"
				+ "<netSetting bufferSize='1024'/><loadLogic loadMethod='ViaMemoryStream'/>"
				+ Fixture.Dependent("FromFile", "1.0.0.0", "http://127.0.0.1/FromFile.dll")).OuterXml);
			SmartAssemblyManager mgr = SmartAssemblyConfig.Create(file);
			Assert.Equal(CacheDirectoryType.KeepAllVersions, mgr.CacheDirectoryType);
			Assert.Equal(1024, mgr.DownloadBufferSize);
			Assert.Equal(AssemblyLoadMethod.ViaMemoryStream, mgr.AssemblyLoadMethod);
			Assert.Equal("FromFile", mgr.Assemblies[0].AssemblyIdentity.Name);
		}

		[Fact]
		public void InvalidSectionsAreRefused()
		{
			string cache = "<cacheDirectory path='" + Fixture.NewDir() + "'/>";
			// Each entry must fail on its own: no cacheDirectory, an unknown element, loadLogic
			// placed after a dependentAssembly, the version 'one', and smartMatch='maybe'.
			string[] sections = {
				"<loadLogic/>",
				cache + "<unknown/>",
				cache + "<dependentAssembly><assemblyIdentity name='Bad'/></dependentAssembly><loadLogic/>",
				cache + Fixture.Dependent("Bad", "one", "Bad.dll"),
				cache + "<loadLogic smartMatch='maybe'/>" };
			foreach (string inner in sections)
				Assert.Throws<ConfigurationException>(() => SmartAssemblyConfig.Create(Fixture.Section(inner)));
		}

		[Fact]
		public void RemoteSectionIsDownloadedSavedAndReadFromTheSavedCopyWhenTheServerIsDown()
		{
			string dir = Fixture.NewDir();
			string saved = Path.Combine(dir, "saved.config");
			// The name's last character takes two bytes, the 4096th and the 4097th: a read ends between them.
			string real = "<smartAssemblyConfiguration><cacheDirectory path='" + dir + "\\remote'/><dependentAssembly><assemblyIdentity name='";
			// The padding is counted in UTF-8 bytes, not characters, so a multi-byte character in
			// the directory path still leaves the boundary where it should be.
			real += new string('x', 4095 - Encoding.UTF8.GetByteCount(real)) + "\u00e9'/></dependentAssembly></smartAssemblyConfiguration>";
			using (TestServer server = new TestServer())
			{
				server.ChunkDelay = 50;
				string href = server.Put("smart.config", Encoding.UTF8.GetBytes(real));
				SmartAssemblyManager direct = (SmartAssemblyManager)new SmartAssemblyConfig().Create(null, null,
					Fixture.Section("<smartConfig href='" + href + "'/>"));
				Assert.Equal(dir + "\\remote\\", direct.CacheDirectory);
				Assert.EndsWith("x\u00e9", direct.Assemblies[0].AssemblyIdentity.Name);

				new SmartAssemblyConfig().Create(null, null, Fixture.Section("<smartConfig href='" + href + "' filePath='" + saved + "'/>"));
				// The saved copy keeps the downloaded text byte for byte, including the character
				// that was split across reads.
				Assert.Equal(real, File.ReadAllText(saved));
			}

			// The server is disposed and this href uses a port from FreePort, so the download
			// fails. With filePath, the saved copy is read instead, and tryLocal='false' turns the
			// same failure into an exception.
			string down = "http://127.0.0.1:" + TestServer.FreePort() + "/smart.config";
			SmartAssemblyManager local = (SmartAssemblyManager)new SmartAssemblyConfig().Create(null, null,
				Fixture.Section("<smartConfig href='" + down + "' filePath='" + saved + "'/>"));
			Assert.Equal(dir + "\\remote\\", local.CacheDirectory);
			Assert.ThrowsAny<Exception>(() => new SmartAssemblyConfig().Create(null, null,
				Fixture.Section("<smartConfig href='" + down + "' filePath='" + saved + "' tryLocal='false'/>")));
		}

		[Fact]
		public void DownloadConfigCallbackSuppliesTheSection()
		{
			string dir = Fixture.NewDir();
			// The callback's returned node is used as the section. The href points at an unused
			// port, so the cache path asserted below can only come from the callback.
			SmartAssemblyConfig.DownloadConfigCallback = delegate(ref XmlNode node, ref bool handled)
			{
				return Fixture.Section("<cacheDirectory path='" + dir + "'/>");
			};
			try
			{
				SmartAssemblyManager mgr = (SmartAssemblyManager)new SmartAssemblyConfig().Create(null, null,
					Fixture.Section("<smartConfig href='http://127.0.0.1:" + TestServer.FreePort() + "/none'/>"));
				Assert.Equal(dir + "\\", mgr.CacheDirectory);
			}
			finally
			{
				// The callback is static, so it is cleared in finally even when an assertion
				// fails.
				SmartAssemblyConfig.DownloadConfigCallback = null;
			}
		}
	}
}

using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace SmartAssembly.Tests
{
	public class ResolveTests
	{
		[Fact]
		public void SectionHandlerHooksTheDomainDownloadsAndPools()
		{
			using (TestServer server = new TestServer())
			{
				string href = server.Put("lib/J1Lib.dll", Fixture.Library("J1Lib", "1.0.0.0", "one"));
				string cache = Fixture.NewDir();
				object mgr = new SmartAssemblyConfig().Create(null, null, Fixture.Section(
					"<cacheDirectory path='" + cache + "'/>" +
					"<dependentAssembly><assemblyIdentity name='J1Lib'/>" +
					"<codeBase version='1.0.0.0' href='" + href + "'/></dependentAssembly>"));
				Assert.Same(SmartAssemblyManager.CurrentManager, mgr);

				Assembly a = Fixture.Load("J1Lib", "1.0.0.0");
				Assert.Equal("one", Fixture.Hello(a));
				Assert.True(File.Exists(Path.Combine(cache, "J1Lib.dll")));
				Assert.Same(a, Fixture.Load("J1Lib", "1.0.0.0"));
				Assert.Equal(1, server.Count("lib/J1Lib.dll"));
			}
		}
	}
}

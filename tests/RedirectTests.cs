/*
 * Covers binding redirects: loading the redirected version for an old one, the forms an oldVersion
 * attribute may take, redirects naming another assembly followed as a chain, and refusal of a
 * cycle. The model test builds DependentAssembly and BindingRedirect directly from XML nodes and
 * versions. It then queries them through GetBindingRedirect, GetExactAssemblyUri and
 * GetRedirectString.
 */
using System;
using System.Configuration;
using System.Reflection;
using System.Xml;
using Xunit;

namespace SmartAssembly.Tests
{
	public class RedirectTests
	{
		/// <summary>
		/// The identity carries only a name. inner holds the redirects and any codeBase.
		/// </summary>
		static string Dependent(string name, string inner)
		{
			return "<dependentAssembly><assemblyIdentity name='" + name + "'/>" + inner + "</dependentAssembly>";
		}

		static string Redirect(string oldVersion, string newVersion)
		{
			return "<bindingRedirect oldVersion='" + oldVersion + "' newVersion='" + newVersion + "'/>";
		}

		/// <summary>
		/// Each row: an asked version and the new version its redirect gives (null: no redirect).
		/// </summary>
		static void AssertRedirects(DependentAssembly da, string[,] cases)
		{
			// GetBindingRedirect gives null when no redirect covers the version, which compares
			// equal to a null in the second column.
			for (int i = 0; i < cases.GetLength(0); i++)
			{
				BindingRedirect br = da.GetBindingRedirect(new Version(cases[i, 0]));
				Assert.Equal(cases[i, 1], br == null ? null : br.NewVersion.ToString());
			}
		}

		[Fact]
		public void RedirectedVersionIsLoadedAndEachOldVersionFormMatches()
		{
			using (TestServer server = new TestServer())
			{
				string href = server.Put("Redirected.dll", Fixture.Library("Redirected", "2.0.0.0", "two"));
				SmartAssemblyManager mgr = Fixture.Hooked("<cacheDirectory path='" + Fixture.NewDir() + "'/>" +
					Dependent("Redirected", Redirect("1.0.0.0", "2.0.0.0") + "<codeBase version='2.0.0.0' href='" + href + "'/>") +
					Dependent("OldVersionForms", Redirect("1.0.0.0-1.5.0.0", "2.0.0.0") + Redirect("1.6.0.0;1.7.0.0,1.8.0.0", "3.0.0.0") +
						Redirect("1.9.*", "4.0.0.0")));

				Assembly a = Fixture.Load("Redirected", "1.0.0.0");
				Assert.Equal(new Version(2, 0, 0, 0), a.GetName().Version);

				AssertRedirects(mgr.GetDependentAssembly(new AssemblyIdentity("OldVersionForms", "", "")), new string[,] {
					{ "1.0.0.0", "2.0.0.0" }, { "1.5.0.0", "2.0.0.0" }, { "1.5.0.1", null },
					{ "1.7.0.0", "3.0.0.0" }, { "1.6.5.0", null }, { "1.9.3.7", "4.0.0.0" }, { "1.9.40000.0", "4.0.0.0" }, { "1.10.0.0", null } });
			}
		}

		[Fact]
		public void ChainOfRedirectsToOtherAssembliesResolvesAndACycleIsRefused()
		{
			using (TestServer server = new TestServer())
			{
				string href = server.Put("ChainC.dll", Fixture.Library("ChainC", "1.0.0.0", "C"));
				Fixture.Hooked("<cacheDirectory path='" + Fixture.NewDir() + "'/>" +
					Dependent("ChainA", Redirect("1.0.0.0", "ChainB, Version=1.0.0.0")) +
					Dependent("ChainB", Redirect("1.0.0.0", "ChainC, Version=1.0.0.0")) +
					Dependent("ChainC", "<codeBase version='1.0.0.0' href='" + href + "'/>"));
				Assert.Equal("C", Fixture.Hello(Fixture.Load("ChainA", "1.0.0.0")));

				// The cycle is found while the section is parsed, so Create throws before any load
				// is attempted.
				ConfigurationException e = Assert.Throws<ConfigurationException>(() => SmartAssemblyConfig.Create(Fixture.Section(
					"<cacheDirectory path='" + Fixture.NewDir() + "'/>" +
					Dependent("CycleA", Redirect("1.0.0.0", "CycleB, Version=1.0.0.0")) +
					Dependent("CycleB", Redirect("1.0.0.0", "CycleA, Version=1.0.0.0")))));
				Assert.True(Fixture.Mentions(e, "There are recursive BindingRedirects!"));
			}
		}

		[Fact]
		public void ModelBuiltFromNodesAndVersionsMatchesEachIntervalNotation()
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<dependentAssembly><assemblyIdentity name='Model'/><!-- the usual identity and a comment -->" +
				"<codeBase version='1.0.0.0' href='one.dll'/><codeBase version='9.0.0.0' href='nine.dll'/>" +
				Redirect("1.0.0.0", "9.0.0.1") + Redirect("[2.0.0.0, 2.1.0.0]", "9.0.0.2") +
				Redirect("[3.0.0.0, 3.1.0.0)", "9.0.0.3") + Redirect("(4.0.0.0, 4.1.0.0]", "9.0.0.4") +
				Redirect("(5.0.0.0, 5.1.0.0)", "9.0.0.5") + Redirect("6.0.0.0, 6.2.0.0, 6.4.0.0", "9.0.0.6") +
				"</dependentAssembly>");
			DependentAssembly da = new DependentAssembly(new AssemblyIdentity("Model", "", ""), doc.DocumentElement);
			AssertRedirects(da, new string[,] {
				{ "1.0.0.0", "9.0.0.1" }, { "2.0.0.0", "9.0.0.2" }, { "2.1.0.0", "9.0.0.2" },
				{ "3.0.0.0", "9.0.0.3" }, { "3.1.0.0", null }, { "4.0.0.0", null }, { "4.1.0.0", "9.0.0.4" },
				{ "5.0.0.0", null }, { "5.0.5.0", "9.0.0.5" }, { "5.1.0.0", null },
				{ "6.2.0.0", "9.0.0.6" }, { "6.4.0.0", "9.0.0.6" }, { "6.1.0.0", null } });
			Assert.Equal("nine.dll", da.GetExactAssemblyUri(da.GetNewestVersion()));
			Assert.Equal("one.dll", new DependentAssembly(da.AssemblyIdentity, new Version(1, 0, 0, 0), "one.dll").GetExactAssemblyUri(new Version(1, 0, 0, 0)));

			doc.LoadXml("<bindingRedirect name='Named' publicKeyToken='b77a5c561934e089' oldVersion='1.0.0.0' newVersion='2.0.0.0'/>");
			BindingRedirect named = new BindingRedirect(doc.DocumentElement, true);
			// The node's own name and token form the target identity. GetRedirectString lists
			// Name, Culture, PublicKeyToken and Version, with an empty culture written as
			// 'Culture='.
			Assert.Equal("Named, Culture=, PublicKeyToken=b77a5c561934e089, Version=2.0.0.0", named.GetRedirectString());

			AssemblyIdentity other = new AssemblyIdentity("Other", "b77a5c561934e089", null);
			da.AddBindingRedirect(new BindingRedirect(new Version(7, 0, 0, 0), new Version(8, 0, 0, 0), other));
			BindingRedirect added = da.GetBindingRedirect(new Version(7, 0, 0, 0));
			Assert.Equal("Other, Culture=, PublicKeyToken=b77a5c561934e089, Version=8.0.0.0", added.GetRedirectString());
			// An identity built from a token string reports hex as its encoding.
			Assert.Equal("hex", added.NewIdentity.PublicKeyTokenEncoding);
		}
	}
}

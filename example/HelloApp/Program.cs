using System;
using System.Configuration;
using System.Runtime.CompilerServices;
using SmartAssembly;

namespace HelloApp
{
	public static class Program
	{
		public static void Main()
		{
			// Reading the section makes the configuration system call SmartAssemblyConfig.Create,
			// which hooks the manager to this domain's AssemblyResolve.
			ConfigurationManager.GetSection(SmartAssemblyConfig.SectionName);
			Greet();
		}

		// Kept out of Main so that Greeter is asked for only after the section is read.
		[MethodImpl(MethodImplOptions.NoInlining)]
		static void Greet()
		{
			Console.WriteLine(Greeter.Greeting.For("world"));
		}
	}
}

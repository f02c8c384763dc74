namespace Greeter
{
	/// <summary>
	/// The library that HelloApp does not ship: it is served over HTTP and downloaded on demand.
	/// </summary>
	public static class Greeting
	{
		public static string For(string name)
		{
			return "Hello, " + name + ", from a downloaded library!";
		}
	}
}

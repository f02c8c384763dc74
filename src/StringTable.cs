/*
 * Holds fixed message text for configuration and XML errors; members with {0} or {1} are composite
 * format strings that need that many arguments when formatted.
 */
namespace SmartAssembly
{
	internal sealed partial class InnerHelper
	{
		internal sealed class StringTable
		{
			/// <summary>
			/// The private constructor means no instances can be made, so the constants are only
			/// reached through the type.
			/// </summary>
			private StringTable(){}
			
			public const string InvalidConfigFile = "Invalid Configuration file";
			public const string InvalidNode = "Invalid XmlNode";
			public const string InvalidCacheType = "Invalid CacheType";
			public const string XN_NodeMustBeLast = "XmlNode ({0}) must be the last node!";
			public const string XN_MissNodes = "Missing Node:";
			public const string BindRediRecursed = "There are recursive BindingRedirects!";
			public const string InvalidArgument = "Invalid argument ({0})";
			public const string InvalidEnvVar = "Invalid enviroment variable ({0})";
			/// <summary>
			/// Uses two arguments, and the second is printed on its own line after a CRLF break.
			/// </summary>
			public const string XN_MissAttribute = "Missing attribute ({0}) in the following XmlNode:\r\n{1}";
			public const string XN_InvalidVersion = "There're invalid version ({0}) in the following XmlNode:\r\n{1}";
		}
	}
}

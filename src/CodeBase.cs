using System;
using System.Diagnostics;
using System.Xml;

namespace SmartAssembly
{
	/// <summary>
	/// This type is a way to record a dependent assembly's version, global assembly cache entry,
	/// or a strongly named assembly then hints where the assembly can be found with the URL.
	/// </summary>
	[Serializable]
	public class CodeBase
	{
		/// <summary>
		/// The XML node name in the SmartAssembly.config
		/// </summary>
		public const string XmlNodeName = "codeBase";

		private Version _version;
		/// <summary>
		/// Get the URI of the code base
		/// </summary>
		public string URI
		{
			get{return _uri;}
		}
		/// <summary>
		/// Get the version of assembly in the code base, could be null
		/// </summary>
		public Version Version
		{
			get{return _version;}
		}
		private string _uri;

		/// <summary>
		/// Create an instance of CodeBase type
		/// </summary>
		public CodeBase()
		{
			// A default instance has no version, so it matches only HitTest(null).
			_version = null;
			_uri = string.Empty;
		}
		/// <summary>
		/// Create an instance of CodeBase type
		/// </summary>
		/// <param name="version"></param>
		/// <param name="uri"></param>
		public CodeBase(Version version, string uri)
		{
			_version = version;
			_uri = uri;
		}

		/// <summary>
		/// Instantiate an CodeBase object from an System.Xml.XmlNode
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public static CodeBase Deserialize(XmlNode node)
		{
			if(null == node) return null;
			if (node.Name != XmlNodeName)
				throw new Exception("It's not a codeBase node!");

			// get attribute "version", if it doesn't exist, the version is null
			XmlAttribute atb;
			atb = node.Attributes["version"];
			// A missing or empty version attribute leaves the version null, so this code base is
			// only found by HitTest(null).
			string sVer = (null == atb ? string.Empty : atb.Value);
			Version ver = null;
			if(null != sVer && sVer.Length > 0)
			{
				try
				{
					ver = new Version(sVer);
				}
				catch(Exception e)
				{
					Trace.WriteLine(e.ToString());
					// The parse error is written to the trace and replaced by a message that names
					// the node.
					throw new Exception(string.Format("There're invalid version ({0}) in the following XmlNode:\r\n{1}",
						sVer, node.OuterXml));
				}
			}
			// get attribute "href", must exist
			atb = node.Attributes["href"];
			if (null == atb )
				throw new Exception(string.Format("Missing attribute ({0}) in the following XmlNode:\r\n{1}", 
					"href", node.OuterXml));
			string href = atb.Value;

			// craete an instance of CodeBase
			return new CodeBase(ver, href);
		}
		/// <summary>
		/// To check if the given version matched this instance
		/// </summary>
		/// <param name="version">version to match</param>
		/// <returns>if matched return true otherwise false</returns>
		public bool HitTest(Version version)
		{
			if(null == version)
				return (null == _version);

			return version.Equals(_version);
		}
	}
}

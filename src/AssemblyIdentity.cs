using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace SmartAssembly
{
	/// <summary>
	/// Identifies an assembly
	/// </summary>
	[Serializable]
	public partial class AssemblyIdentity
	{
		/// <summary>
		/// Canonical representation of the neutral culture.
		/// </summary>
		private const string NeutralCulture = "neutral";

		/// <summary>
		/// The XML node name in the SmartAssembly.config
		/// </summary>
		public const string XmlNodeName = "assemblyIdentity";

		private string _name;
		private string _pubKey;
		private CultureInfo _culture;
		/// <summary>
		/// Per-identity value; Deserialize sets it from the attribute or from
		/// G_NotCheckRemoteWhileMatched.
		/// </summary>
		private bool _notChkRem = true; // true => means .Net doesn't check remote assembly, that's the default .Net behavior , false => check remote
		/// <summary>
		/// Shared default for every identity read without a notCheckRemoteWhileMatched attribute.
		/// </summary>
		internal static bool G_NotCheckRemoteWhileMatched = true; // true => means .Net doesn't check remote assembly, that's the default .Net behavior

		/// <summary>
		/// Create an instance of AssemblyIdentity
		/// </summary>
		public AssemblyIdentity() : base()
		{
			InnerConstructor(string.Empty, string.Empty, string.Empty);
		}
		/// <summary>
		/// Create an instance of AssemblyIdentity
		/// </summary>
		/// <param name="name"></param>
		/// <param name="pubKey"></param>
		/// <param name="culture"></param>
		public AssemblyIdentity(string name, string pubKey, string culture)
		{
			InnerConstructor(name, pubKey, culture);
		}
		/// <summary>
		/// Create an instance of AssemblyIdentity
		/// </summary>
		/// <param name="an">AssemblyName</param>
		public AssemblyIdentity(AssemblyName an)
		{
			InnerConstructor(an.Name, 
				InnerHelper.Bytes2String(an.GetPublicKeyToken()),
				an.CultureInfo);
		}
		/// <summary>
		/// Create an instance of AssemblyIdentity
		/// </summary>
		/// <param name="name"></param>
		/// <param name="pubKeyToken"></param>
		/// <param name="cultureInfo"></param>
		public AssemblyIdentity(string name, byte[] pubKeyToken, CultureInfo cultureInfo)
		{
			InnerConstructor(name, InnerHelper.Bytes2String(pubKeyToken), 
				cultureInfo);
		}
		private void InnerConstructor(string name, string pubKey, string culture)
		{
			// Null and "neutral" both become the invariant culture, so "neutral" and an omitted
			// culture compare equal.
			if(null == culture || NeutralCulture  == culture)
				culture = string.Empty;
			// Throws CultureNotFoundException for a culture name the platform does not know.
			InnerConstructor(name, pubKey, new CultureInfo(culture));
		}
		private void InnerConstructor(string name, string pubKey, CultureInfo cultureInfo)
		{
			_name = name;
			// Tokens are stored in lower case so that comparisons ignore case, e.g. "B77A5C56" and
			// "b77a5c56" match. The setter below stores its value unchanged, so a token set there
			// keeps its case.
			_pubKey = null == pubKey ? string.Empty : pubKey.ToLower();
			_culture = cultureInfo;
		}
		/// <summary>
		/// Get or Set the assembly simple name
		/// </summary>
		/// <value>The assembly simple name</value>
		public string Name
		{
			get { return _name; }
			set { _name = value; }
		}
		/// <summary>
		/// Get or Set the public key
		/// </summary>
		/// <value>The assembly public key token</value>
		public string PublicKeyToken
		{
			get { return _pubKey; }
			set { _pubKey = value; }
		}
		/// <summary>
		/// Get or Set the culture
		/// </summary>
		/// <value>The assembly culture</value>
		public CultureInfo Culture
		{
			get { return _culture; }
			set { _culture = value; }
		}
		/// <summary>
		/// Get or Set the attribute "notCheckRemoteWhileMatched"
		/// </summary>
		/// <value>true => means .Net doesn't check remote assembly(default .Net behavior), 
		/// false => check remote. Default value is TRUE(not check remote)</value>
		public bool NotCheckRemoteWhileMatched
		{
			get{return _notChkRem;}
			set{_notChkRem = value;}
		}

		/// <summary>
		/// Determines whether the specified Object is equal to the current Object.
		/// </summary>
		/// <param name="obj">The Object to compare with the current Object</param>
		/// <returns>true if the specified Object is equal to the current Object; otherwise, false</returns>
		public override bool Equals(object obj)
		{
			if(null == obj) return false;
			AssemblyIdentity o = obj as AssemblyIdentity;
			// The cast to object makes this a reference check and keeps the overloaded == from
			// calling back into Equals.
			if(null == (object)o) return false;
			bool rtnValue = (this.Name == o.Name);
			if(rtnValue)
				rtnValue = (this.Culture.Equals(o.Culture));
			if(rtnValue)
				rtnValue = (this.PublicKeyToken == o.PublicKeyToken);
			if(rtnValue)
				rtnValue = (this.NotCheckRemoteWhileMatched == o.NotCheckRemoteWhileMatched);
			return rtnValue;
		}
		/// <summary>
		/// Determines whether the specified AssemblyIdentity is equal to the current Object.
		/// </summary>
		/// <param name="ai">The AssemblyIdentity to compare with the current Object</param>
		/// <returns>true if the specified AssemblyIdentity is equal to the current Object; otherwise, false</returns>
		public bool SmartEquals(AssemblyIdentity ai)
		{
			// Unlike Equals, this treats this instance as a pattern: an empty token or a neutral
			// culture here matches any value on the other side. NotCheckRemoteWhileMatched is not
			// compared. It is not symmetric.
			if(null == ai) return false;
			bool rtnValue = (this.Name == ai.Name);
			if(rtnValue)
			{
				rtnValue = this.Culture.Equals(ai.Culture);
				if(!rtnValue)
					rtnValue = (this.Culture.Name.Length == 0);
			}
			if(rtnValue)
			{
				rtnValue = (this.PublicKeyToken == ai.PublicKeyToken);
				if(!rtnValue)
					rtnValue = (this.PublicKeyToken.Length == 0);
			}

			return rtnValue;
		}

		/// <summary>
		/// Serves as a hash function for a particular type.
		/// </summary>
		/// <returns>A hash code for the current Object.</returns>
		public override int GetHashCode()
		{
			// NotCheckRemoteWhileMatched is left out, which keeps this consistent with Equals
			// because equal objects still hash alike.
			return this.Name.GetHashCode() ^ 
				this.Culture.GetHashCode() ^ 
				this.PublicKeyToken.GetHashCode();
		}
		/// <summary>
		/// Returns the fully qualified type name of this instance.
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return string.Format("{0}, Culture={1}, PublicKeyToken={2}",
				this.Name, this.Culture.Name, this.PublicKeyToken);
		}

		/// <summary>
		/// Determines if the two object are equal
		/// </summary>
		/// <param name="ai1"></param>
		/// <param name="ai2"></param>
		/// <returns></returns>
		public static bool operator == (AssemblyIdentity ai1, AssemblyIdentity ai2)
		{
			// Casts to object so the null checks do not call this operator again.
			if(null == (object)ai1) return (null == (object)ai2);
			return ai1.Equals(ai2);
		}
		/// <summary>
		/// Determines if the two object are not equal
		/// </summary>
		/// <param name="ai1"></param>
		/// <param name="ai2"></param>
		/// <returns></returns>
		public static bool operator != (AssemblyIdentity ai1, AssemblyIdentity ai2)
		{
			if(null == (object)ai1) return !(null == (object)ai2);
			return !ai1.Equals(ai2);
		}

		/// <summary>
		/// Instantiate an AssemblyIdentity object from an System.Xml.XmlNode
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public static AssemblyIdentity Deserialize(XmlNode node)
		{
			if(null == node) return null;
			if (node.Name != XmlNodeName)
				throw new Exception("It's not an assemblyIdentity node!");

			// get attribute "name", and the attribute "name" must exist
			XmlAttribute atb;
			atb = node.Attributes["name"];
			if (null == atb )
				throw new Exception(string.Format("Missing attribute ({0}) in the following XmlNode:\r\n{1}", 
					"name", node));
			string name = atb.Value;

			// get attribute "publicKeyToken", if it doesn't exist, use empty string
			atb = node.Attributes["publicKeyToken"];
			string pubKeyToken = (null == atb ? string.Empty : atb.Value);

			// get attribute "culture", if it doesn't exist, use neutral
			atb = node.Attributes["culture"];
			string culture = (null == atb ? string.Empty : atb.Value);

			// craete an instance of AssemblyIdentity
			AssemblyIdentity ai = new AssemblyIdentity(name, pubKeyToken, culture);

			// get attribute "notCheckRemoteWhileMatched", if it doesn't exist, default value is TRUE
			atb = node.Attributes["notCheckRemoteWhileMatched"];
			// bool.Parse accepts only "true" or "false" (case-insensitive, surrounding spaces
			// allowed); any other value throws FormatException.
			ai.NotCheckRemoteWhileMatched = (null==atb ? 
				G_NotCheckRemoteWhileMatched : 
				bool.Parse(atb.Value));

			return ai;
		}
	}
}

/*
 * Parses one bindingRedirect element's oldVersion and newVersion attributes into a redirect, and
 * answers whether a requested version falls in its old-version set. An oldVersion value uses one
 * of three notations: a single version, a comma-separated collection, or an interval with bracket
 * or parenthesis bounds. CheckVersionValue fills the shared bound-kind fields and the _oldVers
 * list, and IsOldVersionMatched later reads them. The other constructors build single-version
 * redirects directly from a Version and an optional AssemblyIdentity. Equality and hashing compare
 * by value: the version bounds, the target, the name and the token.
 */
using System;
using System.Xml;
using System.Globalization;
namespace SmartAssembly
{
	/// <summary>
	/// The class specifying the assembly's redirection.
	/// </summary>
	public partial class BindingRedirect
	{		
		/// <summary>
		/// Initializes a new instance of the BindingRedirect class with its specified xml node.
		/// </summary>
		/// <param name="xndbi">The AssemblyBinding element (xmlns="urn:schemas-microsoft-com:asm.v1") related XmlNode.</param>
		/// <param name="checkIdentity">Check the value of the "name" and "publicKeyToken" attributes, which will change the object's assemID field.</param>
		public BindingRedirect(XmlNode xndbi, bool checkIdentity)
		{
			if(null == xndbi)
				throw new Exception(InnerHelper.StringTable.InvalidNode);
			XmlAttributeCollection xac = xndbi.Attributes;
			// With checkIdentity, both publicKeyToken and name must be present, or
			// CheckXmlAttribute throws an ArgumentException naming the missing attribute and the
			// element's XML. Without it, _name and _pubKeyToken stay null.
			if(checkIdentity)
			{
				string str = "publicKeyToken";
				CheckXmlAttribute(xndbi, ref xac, ref str);
				this._pubKeyToken = str;
				str = "name";
				CheckXmlAttribute(xndbi, ref xac, ref str);
				this._name = str;
			}
			InnerConstructor();
			string str_old_ver = "oldVersion";
			// For the Range and Collection notations, CheckVersionValue replaces _oldVers itself,
			// so only the Single case needs the parsed version appended here. A missing oldVersion
			// attribute leaves the type None and returns null.
			Version oldVersion = CheckVersionValue(out this._oldVerType, ref xac, ref str_old_ver);
			if(VersionType.Single == this._oldVerType)
				this._oldVers.Add(oldVersion);
			string str_new_ver = "newVersion";
			// newVersion is parsed by the same routine, so a missing attribute gives a null
			// _newVer with NewVersionType None.
			this._newVer = CheckVersionValue(out this._newVerType, ref xac, ref str_new_ver);
			// A target identity exists only when the element carries a name attribute. It is built
			// from _name and _pubKeyToken, which hold values only when checkIdentity was true.
			if(null != xac.GetNamedItem("name"))
				this._newAI = new AssemblyIdentity(this._name, this._pubKeyToken, null);
		}
		
		/// <summary>
		/// Builds a redirect that maps one version onto itself. A non-null ai supplies the name,
		/// the token and the target identity, so such a redirect changes only the identity.
		/// </summary>
		public BindingRedirect(Version ver, AssemblyIdentity ai)
		{
			this._oldVerType = VersionType.Single;
			this._oldVers = new System.Collections.ArrayList(new Version[]{ver});
			this._newVerType = VersionType.Single;
			this._newVer = ver;
			if(null != ai)
			{
				this._name = ai.Name;
				this._pubKeyToken = ai.PublicKeyToken;
				this._newAI = ai;
			}
		}
		
		/// <summary>
		/// Like the constructor above, but with separate old and new versions; with ai null the
		/// redirect changes only the version.
		/// </summary>
		public BindingRedirect(Version oldVer, Version newVer, AssemblyIdentity ai)
		{
			this._oldVerType = VersionType.Single;
			this._oldVers = new System.Collections.ArrayList(new Version[]{oldVer});
			this._newVerType = VersionType.Single;
			this._newVer = newVer;
			if(null != ai)
			{
				this._name = ai.Name;
				this._pubKeyToken = ai.PublicKeyToken;
				this._newAI = ai;
			}
		}
		
		/// <summary>
		/// Compare if two instance are equalled.
		/// </summary>
		/// <param name="obj">The BindingRedirect instance to be compared.</param>
		/// <returns>true: equalled; otherwise: not equalled.</returns>
		public override bool Equals(object obj)
		{
			if(!(obj is BindingRedirect))
				return false;
			
			BindingRedirect other = obj as BindingRedirect;
			// Bounds are compared with Version's value operators, so redirects built from equal
			// version strings compare equal.
			if((this.OldVersionBeginning != other.OldVersionBeginning) || (this.OldVersionEnding != other.OldVersionEnding))
				return false;
			if((this._newVer != other._newVer) || (this._newAI != other._newAI))
				return false;
			
			// Null and empty names or tokens count as the same value.
			string name = (null == _name) ? string.Empty : _name;
			string token = (null == _pubKeyToken) ? string.Empty : _pubKeyToken;
			string otherName = (null == other._name) ? string.Empty : other._name;
			string otherToken = (null == other._pubKeyToken) ? string.Empty : other._pubKeyToken;
			return ( (name == otherName) && (token == otherToken) );
		}
		
		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>A 32-bit signed integer hash code.</returns>
		public override int GetHashCode()
		{
			// Hashes the lower-cased redirect string, so case differences in that text give the
			// same hash.
			return this.ToString().ToLower().GetHashCode();
		}
		
		public override string ToString()
		{
			return this.GetRedirectString();
		}
		
		/// <summary>
		/// Returns false for null. Every case first needs ver at or above OldVersionBeginning, and
		/// a comparison result of Int32.MaxValue also counts as no match.
		/// </summary>
		public bool IsOldVersionMatched(Version ver)
		{
			if(null == ver)
				return false;
			int result = ver.CompareTo(this.OldVersionBeginning);
			if((result < 0) || (result == Int32.MaxValue))
				return false;
			
			switch( this._oldVerType )
			{
				// Single notation matches only the exact starting version.
				case VersionType.Single:
					if(0 == result)
						return true;
					break;
				// Example for "[1.0, 2.0)": 1.0 and 1.5 match, 2.0 fails the exclusive upper bound
				// and 2.1 lies above it. With a '(' start, 1.0 itself also fails.
				case VersionType.Range:
					if((VersionRange.Exclusive == this._oldBound1Type) && (0 == result))
						break;
					result = ver.CompareTo(this.OldVersionEnding);
					if((result > 0) || (result == Int32.MaxValue))
						break;
						
					if((VersionRange.Exclusive == this._oldBound2Type) && (0 == result))
						break;
					
					return true;
				// Versions above OldVersionEnding never match, and the ending itself matches
				// because the Collection parse sets the upper bound Inclusive.
				case VersionType.Collection:
					result = ver.CompareTo(this.OldVersionEnding);
					if((result > 0) || (result == Int32.MaxValue))
						break;
					if((0 == result) && (VersionRange.Inclusive == this._oldBound2Type))
						return true;
					
					int cmp_ex_bound = 0;
					// The parser sorts _oldVers ascending, so the scan stops at the first item
					// beyond the ending. Example for "1.0,1.2,1.1": 1.1 equals the second sorted
					// item and matches, while 1.05 equals none and returns false.
					foreach(Version item in this._oldVers)
					{
						result = ver.CompareTo(item);
						
						if(0 != result)
						{
							cmp_ex_bound = this.OldVersionEnding.CompareTo(item);
							
							// This break leaves the foreach, then the switch, and the method
							// returns false.
							if((-1 == cmp_ex_bound) || (Int32.MaxValue == cmp_ex_bound))
								break;
							if((0 == cmp_ex_bound) && (VersionRange.Exclusive == this._oldBound2Type))
								break;
							continue;
						}
						
						return true;
					}
					break;
				default:
					return false;
			}
			return false;
		}
		
		/// <summary>
		/// The name of the assembly.
		/// </summary Example: HelloWorld</remarks>
		public string Name
		{
			get { return this._name; }
		}
		
		/// <summary>
		/// The PublicKeyToken of the assembly.
		/// </summary Example: "f16b8f98415eaf8e"; only 16 hexadecimal digits.</remarks>
		public string PublicKeyToken
		{
			get { return this._pubKeyToken; }
		}
		
		public AssemblyIdentity CurrentIdentity
		{
		    get { return new AssemblyIdentity(_name, _pubKeyToken, null); }
		}
		
		/// <summary>
		/// This property is valid only if the OldVersionType field equals VersionType.Range.
		/// </summary>
		public Version OldVersionBeginning
		{
			get { return this.LowerOldVersion; }
		}
		
		/// <summary>
		/// This property is valid only if the OldVersionType field equals VersionType.Range.
		/// </summary>
		public Version OldVersionEnding
		{
			get { return this.UpperOldVersion; }
		}
		
		/// <summary>
		/// The type of the new version.
		/// It may be VersionType.Single or VersionType.None.
		/// </summary>
		public VersionType NewVersionType
		{
			get { return this._newVerType; }
		}
		
		/// <summary>
		/// attribute goes in as the attribute name and comes back holding its value; a missing
		/// attribute throws ArgumentException.
		/// </summary>
		private void CheckXmlAttribute(XmlNode ownerNode, ref XmlAttributeCollection xac, ref string attribute)
		{
			XmlAttribute xa = xac.GetNamedItem(attribute) as XmlAttribute;
			if(null == xa)
				throw new ArgumentException(String.Format(InnerHelper.StringTable.XN_MissAttribute, attribute, ownerNode.OuterXml));
			attribute = xa.Value;
		}
		
		/// <summary>
		/// Returns the first version in the attribute and reports its notation in vt, writing
		/// _oldVers and both bound kinds for Range and Collection. The Range check comes first:
		/// splitting on '[' and '(' yields two parts only when exactly one opening bracket is
		/// present.
		/// </summary>
		private Version CheckVersionValue(out VersionType vt, ref XmlAttributeCollection xac, ref string verString)
		{
			vt = VersionType.None;
			XmlAttribute xa = xac.GetNamedItem(verString) as XmlAttribute;
			if(null == xa)
				return null;
			verString = xa.Value;
			if(null == verString)
				throw new ArgumentNullException("verString");
			Version firstVersion;
			char[] sep_bnd1 = new char[3]{VersionRange.List_Separator
				, VersionRange.Right_Inclusive
				, VersionRange.Right_Exclusive};
			char[] sep_bnd2 = new char[2]{VersionRange.Left_Inclusive, VersionRange.Left_Exclusive};
			//configuration allows : sep to be whitespace after the delimiter
			string[] verArray = verString.Split(sep_bnd2);
			if(2 == verArray.Length)
			{ // parse "Range"
				verArray = verArray[1].Split(sep_bnd1);
				if(3 != verArray.Length)
					throw new ArgumentException(String.Format(InnerHelper.StringTable.XN_InvalidVersion, verString, xa.OwnerElement.OuterXml));
				
				firstVersion = new Version(verArray[0].Trim());
				vt = VersionType.Range;
				this._oldBound1Type = VersionRange.Exclusive;
				
				// The opening bracket must be the first character; text before it, as in
				// "x[1.0,2.0]", throws.
				if(VersionRange.Left_Inclusive == verString[0]){
					this._oldBound1Type = VersionRange.Inclusive;
				}
				else if(VersionRange.Left_Exclusive != verString[0]){
					throw new ArgumentException(String.Format(InnerHelper.StringTable.XN_InvalidVersion, verString, xa.OwnerElement.OuterXml));
				}
				
				this._oldVers = new System.Collections.ArrayList(new Version[]{firstVersion, new Version(verArray[1].Trim())});
				// The last character decides the upper bound, so trailing spaces after ']' or ')'
				// throw.
				char b2 = verString[verString.Length - 1];
				this._oldBound2Type = VersionRange.Exclusive;
				if(VersionRange.Right_Inclusive == b2){
					this._oldBound2Type = VersionRange.Inclusive;
				}
				else if(VersionRange.Right_Exclusive != b2){
					throw new ArgumentException(String.Format(InnerHelper.StringTable.XN_InvalidVersion, verString, xa.OwnerElement.OuterXml));
				}
				return firstVersion;
			}
			
			// A ']' or ')' without an opening bracket, as in "1.0]", also splits into several
			// parts here. The comma split then yields one part, and the value throws as invalid.
			verArray = verString.Split(sep_bnd1);
			if(verArray.Length > 1)
			{ // parse "Collection"
				verArray = verString.Split(VersionRange.List_Separator);
				if(verArray.Length < 2)
					throw new ArgumentException(String.Format(InnerHelper.StringTable.XN_InvalidVersion, verString, xa.OwnerElement.OuterXml));
					
				firstVersion = new Version(verArray[0].Trim());
				vt = VersionType.Collection;
				this._oldBound1Type = VersionRange.Exclusive;
				this._oldVers = new System.Collections.ArrayList();

				for(int i = 0; i < verArray.Length; i++)
				{ // check version strings
					this._oldVers.Add(new Version(verArray[i].Trim()));
				}
				// Sorting gives IsOldVersionMatched an ascending list. The returned firstVersion
				// is still the first one written, which may not be the lowest.
				this._oldVers.Sort();
				this._oldBound2Type = VersionRange.Inclusive;
			}
			else
			{ // parse "Single"
				// Anything else must be a plain version string; Version's constructor throws on a
				// bad format.
				firstVersion = new Version(verString.Trim());
				vt = VersionType.Single;
			}
			return firstVersion;
		}
		
		private string _name = null;
		private string _pubKeyToken = null;
		
		/// <summary>
		/// Both bound kinds default to Inclusive and are overwritten by the Range and Collection
		/// parses. Only the Range match reads the lower one.
		/// </summary>
		private VersionRange _oldBound1Type = VersionRange.Inclusive;
		private VersionRange _oldBound2Type = VersionRange.Inclusive;
		
		private VersionType _newVerType = VersionType.None;
	}
}

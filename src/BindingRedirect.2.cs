using System;
using System.Xml;
using System.Globalization;
namespace SmartAssembly
{
	/// <summary>
	/// The class specifying the assembly's redirection.
	/// </summary>
	[Serializable]
	public sealed class BindingRedirect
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
			if(checkIdentity)
			{
				string str = "publicKeyToken";
				CheckXmlAttribute(xndbi, ref xac, ref str);
				this._pubKeyToken = str;
				str = "name";
				CheckXmlAttribute(xndbi, ref xac, ref str);
				this._name = str;
			}
			string str_old_ver = "oldVersion";
			this._oldVersion = CheckVersionValue(out this._oldVerType, ref xac, ref str_old_ver);
			string str_new_ver = "newVersion";
			this._newVersion = CheckVersionValue(out this._newVerType, ref xac, ref str_new_ver);
			if(null != xac.GetNamedItem("name"))
				this._newId = new AssemblyIdentity(this._name, this._pubKeyToken, "hex");
		}
		
		public BindingRedirect(Version ver, AssemblyIdentity ai)
		{
			this._oldVerType = VersionType.Single;
			this._oldVersion = ver;
			this._newVerType = VersionType.Single;
			this._newVersion = ver;
			if(null != ai)
			{
				this._name = ai.Name;
				this._pubKeyToken = ai.PublicKeyToken;
				this._newId = ai;
			}
		}
		
		public BindingRedirect(Version oldVer, Version newVer, AssemblyIdentity ai)
		{
			this._oldVerType = VersionType.Single;
			this._oldVersion = oldVer;
			this._newVerType = VersionType.Single;
			this._newVersion = newVer;
			if(null != ai)
			{
				this._name = ai.Name;
				this._pubKeyToken = ai.PublicKeyToken;
				this._newId = ai;
			}
		}
		
		public string GetRedirectString()
		{
			string old = null;
			if((null != this._oldVersion) || (VersionType.Collection == this._oldVerType) || (VersionType.Range == this._oldVerType))
				old = GetVersionRangeString(this._oldVersion, this._oldVerType);
			string newV = null;
			if(null != this._newVersion)
				newV = this._newVersion.ToString();
			return String.Format(CultureInfo.InvariantCulture, InnerHelper.StringTable.TmRedirectString, this._name, this._pubKeyToken, old, newV);
		}
		
		/// <summary>
		/// Compare if two instance are equalled.
		/// </summary>
		/// <param name="obj">The BindingRedirect instance to be compared.</param>
		/// <returns>true: equalled; otherwise: not equalled.</returns>
		public override bool Equals(object obj)
		{
			if(null == obj)
				return false;
			
			BindingRedirect obj2 = obj as BindingRedirect;
			if((this.OldVersionBeginning != obj2.OldVersionBeginning) || (this.OldVersionEnding != obj2.OldVersionEnding))
				return false;
			
			string my = (null == _name) ? string.Empty : _name;
			string my2 = (null == _pubKeyToken) ? string.Empty : _pubKeyToken;
			string ot = (null == obj2._name) ? string.Empty : obj2._name;
			string ot2 = (null == obj2._pubKeyToken) ? string.Empty : obj2._pubKeyToken;
			return ( (my == ot) && (my2 == ot2) );
		}
		
		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>A 32-bit signed integer hash code.</returns>
		public override int GetHashCode()
		{
			return this.ToString().ToLower().GetHashCode();
		}
		
		public override string ToString()
		{
			return this.GetRedirectString();
		}
		
		public bool IsOldVersionMatched(Version ver)
		{
			if(null == ver)
				return false;
			int result = ver.CompareTo(this._oldVersion);
			if((result < 0) || (result == Int32.MaxValue))
				return false;
			
			switch( this._oldVerType )
			{
				case VersionType.Single:
					if(0 == result)
						return true;
					break;
				case VersionType.Range:
					result = ver.CompareTo(this._oldExVersion);
					if((result > 0) || (result == Int32.MaxValue))
						break;
						
					if((VersionRange.Exclusive == this._oldBound2Type) && (0 == result))
						break;
					
					return true;
				case VersionType.Collection:
					result = ver.CompareTo(this._oldExVersion);
					if((result > 0) || (result == Int32.MaxValue))
						break;
					if((0 == result) && (VersionRange.Inclusive == this._oldBound2Type))
						return true;
					
					int cmp_ex_bound = 0;
					foreach(Version item in this._oldVersions)
					{
						result = ver.CompareTo(item);
						
						if(0 != result)
						{
							cmp_ex_bound = this._oldExVersion.CompareTo(item);
							
							if((-1 == cmp_ex_bound) || (Int32.MaxValue == cmp_ex_bound))
								break;
							if((0 == cmp_ex_bound) && (VersionRange.Exclusive == this._oldBound2Type))
								break;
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
		
		public AssemblyIdentity NewIdentity
		{
			get { return this._newId; }
		}
		
		/// <summary>
		/// The type of the old version.
		/// It may be VersionType.Single, VersionType.Collection or VersionType.Range.
		/// </summary>
		public VersionType OldVersionType
		{
			get { return this._oldVerType; }
		}
		
		/// <summary>
		/// This field is valid only if the OldVersionType field equals VersionType.Single.
		/// </summary>
		public Version OldVersion
		{
			get { return this._oldVersion; }
		}
		
		/// <summary>
		/// This property is valid only if the OldVersionType field equals VersionType.Range.
		/// </summary>
		public Version OldVersionBeginning
		{
			get { return this._oldVersion; }
		}
		
		/// <summary>
		/// This property is valid only if the OldVersionType field equals VersionType.Range.
		/// </summary>
		public Version OldVersionEnding
		{
			get { return this._oldExVersion; }
		}
		
		/// <summary>
		/// This property is valid only if the OldVersionType field equals VersionType.Collection.
		/// </summary>
		public Version[] OldVersions
		{
			get
			{
				return this._oldVersions.ToArray(typeof(Version)) as Version[];
			}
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
		/// This field is valid only if the NewVersionType field equals VersionType.Single.
		/// </summary>
		public Version NewVersion
		{
			get { return this._newVersion; }
		}
		
		private void CheckXmlAttribute(XmlNode ownerNode, ref XmlAttributeCollection xac, ref string asmString2)
		{
			XmlAttribute xa = xac.GetNamedItem(asmString2) as XmlAttribute;
			if(null == xa)
				throw new ArgumentException(String.Format(InnerHelper.StringTable.XN_MissAttribute, asmString2, ownerNode.OuterXml));
			asmString2 = xa.Value;
		}
		
		private Version CheckVersionValue(out VersionType vt, ref XmlAttributeCollection xac, ref string verString)
		{
			vt = VersionType.None;
			XmlAttribute xa = xac.GetNamedItem(verString) as XmlAttribute;
			if(null == xa)
				return null;
			verString = xa.Value;
			if(null == verString)
				throw new ArgumentNullException("verString");
			Version newVersion;
			VersionType newVerType;
			char[] sep_bnd1 = new char[3]{','//, List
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
				
				newVersion = new Version(verArray[0].Trim());
				vt = VersionType.Range;
				this._oldBound1Type = VersionRange.Exclusive;
				
				if(VersionRange.Left_Inclusive == verString[0]){
					this._oldBound1Type = VersionRange.Inclusive;
				}
				else if(-1 != verString[0]){
					throw new ArgumentException(String.Format(InnerHelper.StringTable.XN_InvalidVersion, verString, xa.OwnerElement.OuterXml));
				}
				
				this._oldExVersion = new Version(verArray[1].Trim());
				char b2 = verArray[2].Trim()[0];
				this._oldBound2Type = VersionRange.Exclusive;
				if(VersionRange.Right_Inclusive == b2){
					this._oldBound2Type = VersionRange.Inclusive;
				}
				else if(VersionRange.Right_Exclusive != b2){
					throw new ArgumentException(String.Format(InnerHelper.StringTable.XN_InvalidVersion, verString, xa.OwnerElement.OuterXml));
				}
				return newVersion;
			}
			
			verArray = verString.Split(sep_bnd1);
			if(verArray.Length > 1)
			{ // parse "Collection"
				verArray = verString.Split(VersionRange.List_Separator);
				if(verArray.Length < 2)
					throw new ArgumentException(String.Format(InnerHelper.StringTable.XN_InvalidVersion, verString, xa.OwnerElement.OuterXml));
					
				newVersion = new Version(verArray[0].Trim());
				vt = VersionType.Collection;
				this._oldBound1Type = VersionRange.Exclusive;
				this._oldVersions = new System.Collections.ArrayList();

				for(int i = 1; i < verArray.Length; i++)
				{ // check version strings
					this._oldVersions.Add(new Version(verArray[i].Trim()));
				}
				this._oldVersions.Sort();
				this._oldBound2Type = VersionRange.Inclusive;
				this._oldExVersion = (Version)(this._oldVersions[this._oldVersions.Count-1]);
			}
			else
			{ // parse "Single"
				newVersion = new Version(verString.Trim());
				vt = VersionType.Single;
			}
			return newVersion;
		}
		
		private string GetVersionRangeString(Version startVer, VersionType vt)
		{
			if(null == startVer)
			{
				switch(vt)
				{
					case VersionType.None: return null;
					case VersionType.Range: throw new ArgumentNullException("startVer", InnerHelper.StringTable.InvalidArgument);
					case VersionType.Collection: throw new ArgumentNullException("startVer", InnerHelper.StringTable.InvalidArgument);
					case VersionType.Single: throw new ArgumentNullException("startVer", InnerHelper.StringTable.InvalidArgument);
					default: throw new ArgumentException("vt", InnerHelper.StringTable.InvalidArgument);
				}
			}
			switch(vt)
			{
				case VersionType.Single:
					return startVer.ToString();
				case VersionType.Collection:
				{
					System.Text.StringBuilder sb = new System.Text.StringBuilder();
					sb.Append(startVer.ToString());
					int itemIndex = 1;
					while(true)
					{
						sb.Append(VersionRange.List_Separator);
						sb.Append(' ');
						sb.Append(this._oldVersions[itemIndex].ToString());
						if(itemIndex == (this._oldVersions.Count - 1))
							break;
						itemIndex++;
					}
					sb.Append(VersionRange.List_Separator);
					sb.Append(' ');
					sb.Append(this._oldExVersion.ToString());
					if(VersionRange.Inclusive == this._oldBound2Type)
					{
						sb.Append(' ');
						sb.Append(VersionRange.Right_Inclusive);
					}
					return sb.ToString();
				}
				case VersionType.Range:
				{
					return String.Format(CultureInfo.InvariantCulture, InnerHelper.StringTable.TmVersionRangeString, 
						((VersionRange.Inclusive == this._oldBound1Type) ? VersionRange.Left_Inclusive : VersionRange.Left_Exclusive), 
						startVer, this._oldExVersion, 
						((VersionRange.Inclusive == this._oldBound2Type) ? VersionRange.Right_Inclusive : VersionRange.Right_Exclusive));
				}
				default:
					throw new ArgumentException("vt", InnerHelper.StringTable.InvalidArgument);
			}
		}
		
		private string _name = null;
		private string _pubKeyToken = null;
		
		private VersionType _oldVerType = VersionType.None;
		private VersionRange _oldBound1Type = VersionRange.Exclusive;
		private VersionRange _oldBound2Type = VersionRange.Inclusive;
		private Version _oldVersion = null;
		private Version _oldExVersion = null;
		private System.Collections.ArrayList _oldVersions = null;
		
		private VersionType _newVerType = VersionType.None;
		private Version _newVersion = null;
		
		private AssemblyIdentity _newId = null;
	}
}

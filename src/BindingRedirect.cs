using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;

namespace SmartAssembly
{
	/// <summary>
	/// This type is a way to indicate that an assembly reference is to be satisfied by a different
	/// assembly version or reference different assembly. Binding redirects instruct the Microsoft .NET
	/// Framework to satisfy an assembly reference with either a different version of the same assembly or
	/// a different assembly.
	/// </summary>
	[Serializable]
	public partial class BindingRedirect
	{
		/// <summary>
		/// The XML node name in the SmartAssembly.config
		/// </summary>
		public const string XmlNodeName = "bindingRedirect";

		private ArrayList _oldVers;
		private readonly VersionType _oldVerType;
		private Version _newVer = null;
		private AssemblyIdentity _newAI = null;

		/// <summary>
		/// Get or set new version of assembly
		/// </summary>
		/// <value>The new version of assembly</value>
		public Version NewVersion
		{
			get{return _newVer;}
			set
			{
				// NewVersion and NewIdentity exclude each other: setting one to a non-null value
				// clears the other.
				_newVer = value;
				if(null != _newVer)
					_newAI = null;
			}
		}
		/// <summary>
		/// Get or set the new AssemblyIdentity(maybe refer a difference assembly)
		/// </summary>
		/// <value>The new version of assembly</value>
		public AssemblyIdentity NewIdentity
		{
			get{return _newAI;}
			set
			{
				_newAI = value;
				if(null != _newAI)
					_newVer = null;
			}
		}
		/// <summary>
		/// Get the type of oldVersion
		/// </summary>
		/// <value>VersionType</value>
		public VersionType OldVersionType
		{
			get{return _oldVerType;}
		}
		/// <summary>
		/// Get the single version of assembly(could be null)
		/// </summary>
		/// <value>The new version of assembly</value>
		public Version OldVersion
		{
			get
			{
				// For a Range or Collection this returns null; use LowerOldVersion,
				// UpperOldVersion or OldVersions.
				if(VersionType.Single != _oldVerType)
					return null;
				if(_oldVers.Count <= 0)
					return null;
				return _oldVers[0] as Version;
			}
		}
		/// <summary>
		/// Get the lower bound of oldVersion(could be null)
		/// </summary>
		/// <value>The lower bound of oldVersion</value>
		public Version LowerOldVersion
		{
			get
			{
				Version v0 = null;
				switch(_oldVerType)
				{
					case VersionType.Single:
						if(_oldVers.Count == 1)
							v0 = _oldVers[0] as Version;
						break;
					case VersionType.Collection:
						// Scans the whole list because a Collection keeps the order in which the
						// versions were written, not sorted order.
						foreach(Version v in _oldVers)
							if(null == v0 || v < v0)
								v0 = v;
						break;
					case VersionType.Range:
						// A Range always holds exactly two entries: the lower bound first, then
						// the upper.
						if(_oldVers.Count == 2)
							v0 = _oldVers[0] as Version;
						break;
				}
				return v0;
			}
		}
		/// <summary>
		/// Get the upper bound of oldVersion(could be null)
		/// </summary>
		/// <value>The upper bound of oldVersion</value>
		public Version UpperOldVersion
		{
			get
			{
				Version v0 = null;
				switch(_oldVerType)
				{
					case VersionType.Single:
						if(_oldVers.Count == 1)
							v0 = _oldVers[0] as Version;
						break;
					case VersionType.Collection:
						foreach(Version v in _oldVers)
							if(null == v0 || v > v0)
								v0 = v;
						break;
					case VersionType.Range:
						if(_oldVers.Count == 2)
							v0 = _oldVers[1] as Version;
						break;
				}
				return v0;
			}
		}
		/// <summary>
		/// Get the versions of assembly(could be null)
		/// </summary>
		/// <value>The versions of assembly</value>
		public Version[] OldVersions
		{
			get
			{
				if(VersionType.Collection != _oldVerType)
					return null;
				return _oldVers.ToArray(typeof(Version)) as Version[];
			}
		}

		/// <summary>
		/// Create an instance of BindingRedirect type
		/// </summary>
		public BindingRedirect()
		{
			_oldVerType = VersionType.None;
			InnerConstructor();
		}
		/// <summary>
		/// Create an instance of BindingRedirect type
		/// </summary>
		/// <param name="type">VersionType</param>
		public BindingRedirect(VersionType type)
		{
			_oldVerType = type;
			InnerConstructor();
		}
		private void InnerConstructor()
		{
			_oldVers = new ArrayList();
		}

		/// <summary>
		/// Instantiate an BindingRedirect object from an System.Xml.XmlNode
		/// </summary>
		/// <param name="node"></param>
		/// <returns></returns>
		public static BindingRedirect Deserialize(XmlNode node)
		{
			if(null == node) return null;
			if (node.Name != XmlNodeName)
				throw new Exception("It's not a bindingRedirect node!");

			// get attribute "oldVersion", must exist
			XmlAttribute atb;
			atb = node.Attributes["oldVersion"];
			if (null == atb )
				throw new Exception(string.Format("Missing attribute ({0}) in the following XmlNode:\r\n{1}", 
					"oldVersion", node.OuterXml));
			string oldVer = atb.Value;

			// get attribute "newVersion", must exist
			atb = node.Attributes["newVersion"];
			if (null == atb )
				throw new Exception(string.Format("Missing attribute ({0}) in the following XmlNode:\r\n{1}", 
					"newVersion", node.OuterXml));
			string newVer = atb.Value;

			// translate oldVersion into vers
			BindingRedirect brt = null;
			if(null != oldVer && oldVer.Length > 0)
			{
				try
				{
					char[] seps = new char[]{';', ','};
					if(oldVer.IndexOfAny(seps) > 0) // Collection
					{
						#region Collection
						brt = new BindingRedirect(VersionType.Collection);
						// Empty parts, e.g. from "1.0;;2.0" or a trailing ';', cannot be parsed as
						// versions and make the whole node invalid.
						string[] vers = oldVer.Split(seps);
						foreach(String v in vers)
						{
							Version v0 = new Version(v.Trim());
							brt._oldVers.Add(v0);
						}
						#endregion
					}
					else if(oldVer.IndexOf('-') > 0) // Range
					{
						#region Range
						brt = new BindingRedirect(VersionType.Range);
						string[] vers = oldVer.Split('-');
						if(vers.Length != 2)
							throw new Exception(string.Format("There're invalid version ({0}) in the following XmlNode:\r\n{1}",
								oldVer, node.OuterXml));
						Version v1 = new Version(vers[0].Trim());
						Version v2 = new Version(vers[1].Trim());
						// Equal bounds are allowed and give a range that holds one version.
						if(v1 > v2)
							throw new Exception(string.Format("There're invalid version ({0}) in the following XmlNode:\r\n{1}", 
								oldVer, node.OuterXml));
						brt._oldVers.Add(v1);
						brt._oldVers.Add(v2);
						#endregion
					}
					else if(oldVer.IndexOf('*') >= 0) // #.#.#.*
					{
						#region #.#.#.*
						string[] vers = oldVer.Split('.');
						Version v1 = null;
						Version v2 = null;
						int max = UInt16.MaxValue;
						switch(vers.Length)
						{
							case 1: // lowerBound = 0.0.0.0, upperBound = max.max.max.max
								// The '*' must be the last part: "1.*.3" and "1.2*" are both
								// rejected.
								if(vers[0] != "*")
									throw new Exception(string.Format("There're invalid version ({0}) in the following XmlNode:\r\n{1}", 
										oldVer, node.OuterXml));
								v1 = new Version(0, 0, 0, 0);
								v2 = new Version(max, max, max, max);
								break;
							case 2:// lowerBound = #.0.0.0, upperBound = #.max.max.max
								if(vers[1] != "*")
									throw new Exception(string.Format("There're invalid version ({0}) in the following XmlNode:\r\n{1}", 
										oldVer, node.OuterXml));
								int i2 = int.Parse(vers[0]);
								v1 = new Version(i2, 0, 0, 0);
								v2 = new Version(i2, max, max, max);
								break;
							case 3:// lowerBound = #.#.0.0, upperBound = #.#.max.max
								if(vers[2] != "*")
									throw new Exception(string.Format("There're invalid version ({0}) in the following XmlNode:\r\n{1}", 
										oldVer, node.OuterXml));
								int i31 = int.Parse(vers[0]);
								int i32 = int.Parse(vers[1]);
								v1 = new Version(i31, i32, 0, 0);
								v2 = new Version(i31, i32, max, max);
								break;
							case 4:// lowerBound = #.#.#.0, upperBound = #.#.#.max
								if(vers[3] != "*")
									throw new Exception(string.Format("There're invalid version ({0}) in the following XmlNode:\r\n{1}", 
										oldVer, node.OuterXml));
								int i41 = int.Parse(vers[0]);
								int i42 = int.Parse(vers[1]);
								int i43 = int.Parse(vers[2]);
								v1 = new Version(i41, i42, i43, 0);
								v2 = new Version(i41, i42, i43, max);
								break;
							default:
								throw new Exception(string.Format("There're invalid version ({0}) in the following XmlNode:\r\n{1}", 
									oldVer, node.OuterXml));
						}

						brt = new BindingRedirect(VersionType.Range);
						brt._oldVers.Add(v1);
						brt._oldVers.Add(v2);
						#endregion
					}
					else // normal, single
					{
						brt = new BindingRedirect(VersionType.Single);
						if(null != oldVer && oldVer.Length > 0)
						{
							Version v0 = new Version(oldVer);
							brt._oldVers.Add(v0);
						}
					}
				}
				catch(Exception e)
				{
					Trace.WriteLine(e.ToString());
					throw new Exception(string.Format("There're invalid version ({0}) in the following XmlNode:\r\n{1}", 
						oldVer, node.OuterXml));
				}
			}
			else
				brt = new BindingRedirect();

			// translate newVersion into NewVersion or NewIdentity
			if(null != newVer && newVer.Length > 0)
			{
				bool isAssemInfo = false;
				try
				{
					// A value that parses as a version is a plain version redirect; anything else
					// is handed to InnerHelper.GainAssemblyInfo as an assembly description. The
					// fields are set directly, so the rule that NewVersion and NewIdentity exclude
					// each other is not applied here.
					brt._newVer = new Version(newVer);
				}
				catch
				{
					isAssemInfo = true;
				}

				if(isAssemInfo)
				{
					try
					{
						InnerHelper.GainAssemblyInfo(newVer,
							ref brt._newAI, ref brt._newVer);
					}
					catch(Exception e)
					{
						Trace.WriteLine(e.ToString());
						throw new Exception(string.Format("There're invalid version ({0}) in the following XmlNode:\r\n{1}", 
							newVer, node.OuterXml));
					}
				}
			}

			return brt;
		}

		/// <summary>
		/// To check if the given version matched this instance
		/// </summary>
		/// <param name="version">version to match</param>
		/// <returns>if matched return true otherwise false</returns>
		public bool HitTest(Version version)
		{
			bool hitted = false;
			switch(_oldVerType)
			{
				case VersionType.Single:
					if(_oldVers.Count == 1)
						hitted = (version == _oldVers[0] as Version);
					break;
				case VersionType.Collection:
					// Contains uses Version.Equals, so matching here is exact, with the same
					// component rules as above.
					hitted = _oldVers.Contains(version);
					break;
				case VersionType.Range:
					if(_oldVers.Count == 2)
						hitted = (version >= (_oldVers[0] as Version) && 
							version <= (_oldVers[1] as Version));
					break;
			}
			return hitted;
		}
		/// <summary>
		/// Get the version string with which should update in app.config
		/// </summary>
		/// <returns>version string</returns>
		public string GetRedirectString()
		{
			string ver = string.Empty;
			if(null != _newAI)
				ver = _newAI.ToString() + ", Version=";
			if(null != _newVer)
				ver += _newVer.ToString();
			return ver;
		}
	}
}

using System;
using System.Collections;

namespace SmartAssembly
{
	/// <summary>
	/// Declare a dependent .net assembly
	/// </summary>
	public partial class DependentAssembly
	{
		/// <summary>
		/// The XML node name in the SmartAssembly.config
		/// </summary>
		public const string XmlNodeName = "dependentAssembly";

		private AssemblyIdentity _identity = null;
		private ArrayList _codeBases = null;
		private ArrayList _redirects = null;

		/// <summary>
		/// The assemblyIdentity
		/// </summary>
		/// <value>AssemblyIdentity</value>
		public AssemblyIdentity AssemblyIdentity
		{
			get { return _identity; }
			set { _identity = value; }
		}
		/// <summary>
		/// The CodeBase Array
		/// </summary>
		/// <value>CodeBase[]</value>
		public CodeBase[] CodeBases
		{
			// Returns a new array on each call, so changes to it never reach this entry; add code
			// bases through AddCodeBase.
			get { return _codeBases.ToArray(typeof(CodeBase)) as CodeBase[]; }
		}
		/// <summary>
		/// The BindingRedirect Array
		/// </summary>
		/// <value>BindingRedirect[]</value>
		public BindingRedirect[] BindingRedirects
		{
			// Returns a new array on each call; add redirects through AddBindingRedirect.
			get { return _redirects.ToArray(typeof(BindingRedirect)) as BindingRedirect[]; }
		}

		/// <summary>
		/// default ctor
		/// </summary>
		public DependentAssembly()
		{
			InnerConstructor();
		}
		/// <summary>
		/// Create an instance with the given name, pubKey and culture.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="pubKey"></param>
		/// <param name="culture"></param>
		public DependentAssembly(string name, string pubKey, string culture)
		{
			_identity = new AssemblyIdentity(name, pubKey, culture);
			InnerConstructor();
		}
		/// <summary>
		/// Create an instance with the given AssemblyIdentity
		/// </summary>
		/// <param name="identity"></param>
		public DependentAssembly(AssemblyIdentity identity)
		{
			_identity = identity;
			InnerConstructor();
		}
		/// <summary>
		/// Every constructor must call this, or AddCodeBase, AddBindingRedirect and the lookups
		/// fail on null lists.
		/// </summary>
		private void InnerConstructor()
		{
			_codeBases = new ArrayList();
			_redirects = new ArrayList();
		}
		/// <summary>
		/// Add a code base of the dependent assembly
		/// </summary>
		/// <param name="codeBase"></param>
		public void AddCodeBase(CodeBase codeBase)
		{
			_codeBases.Add(codeBase);
		}
		/// <summary>
		/// Add a binding redirect of the dependent assembly
		/// </summary>
		/// <param name="redirect"></param>
		public void AddBindingRedirect(BindingRedirect redirect)
		{
			_redirects.Add(redirect);
		}
		/// <summary>
		/// Get the best matched BindingRedirect according to the given version
		/// </summary>
		/// <param name="version">version the probing assembly with</param>
		/// <returns></returns>
		public BindingRedirect GetBindingRedirect(Version version)
		{
			// Redirects are tested in the order they were added, and the first match wins even if
			// a later one is narrower.
			foreach(BindingRedirect br in _redirects)
				if(br.IsOldVersionMatched(version))
					return br;
			return null;
		}
		/// <summary>
		/// Get the newest version in the code bases
		/// </summary>
		/// <returns></returns>
		public Version GetNewestVersion()
		{
			Version ver0 = null;
			Version iVer;
			foreach(CodeBase cb in _codeBases)
			{
				iVer = cb.Version;
				// The first code base is taken even when its version is null. A later non-null
				// version replaces it only if it compares greater, so a null first entry can stay
				// the result when every later version is null.
				if(null == ver0 || (null != iVer && iVer > ver0))
					ver0 = iVer;
			}
			return ver0;
		}
		/// <summary>
		/// according to the given version, get the exact code base of the assembly
		/// </summary>
		/// <param name="version"></param>
		/// <returns></returns>
		public string GetExactAssemblyUri(Version version)
		{
			foreach(CodeBase cb in _codeBases)
				if(cb.HitTest(version))
					return cb.URI;
			// An empty string, not null, means no code base has exactly this version.
			return string.Empty;
		}
		/// <summary>
		/// get the newest assembly URI
		/// </summary>
		/// <returns></returns>
		public string GetNewestAssemblyUri()
		{
			// A null newest version (no code bases, or only versionless ones as described above)
			// matches a code base without a version.
			Version ver0 = GetNewestVersion();
			return GetExactAssemblyUri(ver0);
		}
	}
}

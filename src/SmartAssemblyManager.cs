/*
 * Resolves assemblies the runtime cannot find. It consults the configured dependent assemblies,
 * follows binding redirects, downloads the matched code base into a local cache and loads it.
 * Assigning CurrentDomain hooks AssemblyResolve, and OnResolve turns the requested name into event
 * args via GenerateSmartAssemblyEventArgs. OnLoadAssembly then checks the local copy and downloads
 * through DownloadHelper or from a zip, and OnLoadLocalAssembly loads the file. Each step first
 * offers a custom event whose handler can set Handled to take over, and results are pooled in two
 * hashtables. Cache directories and the load method should be set before CurrentDomain, which
 * applies the shadow-copy settings once, at assignment.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Windows.Forms;
using System.Collections;
using System.Security.Policy;
using System.Text.RegularExpressions;
namespace SmartAssembly
{
	public delegate XmlNode DownloadConfigDelegate(ref XmlNode node, ref bool handled);
	public delegate void DownloadProgressEventHandler(object sender, DownloadProgressEventArgs e);
	public delegate void SmartAssemblyEventHandler(object sender, SmartAssemblyEventArgs e);
	public delegate void SmartAssemblyCancelEventHandler(object sender, SmartAssemblyCancelEventArgs e);
	public delegate Assembly LoadAssemblyEventHandler(object sender, SmartAssemblyEventArgs e);
	public delegate bool ShouldBeIgnoredDelegate(AssemblyIdentity ai);

	/// <summary>
	/// Notation of a redirect's version attribute: None when it is absent, otherwise a single
	/// version, a comma list or a bracketed interval.
	/// </summary>
	public enum VersionType
	{
		None = 0, Single = 1, Collection = 2, Range = 3
	}
	
	/// <summary>
	/// The kind of a bound in a binding redirect's version range, and the characters of its notation.
	/// </summary>
	public sealed class VersionRange
	{
		private VersionRange(){}
		/// <summary>
		/// The constructor is private, so these two bound kinds are the only instances and are
		/// compared by reference.
		/// </summary>
		public static readonly VersionRange Inclusive = new VersionRange();
		public static readonly VersionRange Exclusive = new VersionRange();
		public const char Left_Inclusive = '[';
		public const char Left_Exclusive = '(';
		public const char Right_Inclusive = ']';
		public const char Right_Exclusive = ')';
		public const char List_Separator = ',';
	}
	
	public enum ProxyMode
	{
		None = 0, System = 1, Custom = 2
	}
	
	/// <summary>
	/// Layout of the local cache; InnerGainLocalFilePath shows the path each choice produces.
	/// </summary>
	public enum CacheDirectoryType
	{
		KeepNewestOnly = 0,
		KeepAllVersions = 1,
		KeepAllByHashCode = 2
	}
	
	/// <summary>
	/// How OnLoadLocalAssembly reads the cached file. ShadowCopy also makes the CurrentDomain
	/// setter configure shadow copying.
	/// </summary>
	public enum AssemblyLoadMethod
	{
		Directly = 0,
		ViaMemoryStream = 1,
		ShadowCopy = 2
	}
	public delegate void ExtractFileInZipDelegate(string zipFile, string entryName, string filePath);	

	public class SmartAssemblyManager
	{
		public event LoadAssemblyEventHandler CustomLoadAssembly;
		public event LoadAssemblyEventHandler CustomLoadLocalAssembly;

		public event SmartAssemblyEventHandler CustomDownloadFile;
		public event SmartAssemblyEventHandler CustomDownloadCompleted;
		public event DownloadProgressEventHandler CustomDownloading;
		
		public event SmartAssemblyCancelEventHandler BeforeDownload;
		public event SmartAssemblyEventHandler AfterDownload;

		public Uri BaseUri
		{
			get { return this._baseUri; }
			set { this._baseUri = value; }
		}

		public string DefaultZipFile
		{
			get { return this._defZip; }
			set { this._defZip = value; }
		}

		public DependentAssembly[] Assemblies
		{
			get
			{
				// Returns a new array, so changing it does not alter the manager's list.
				return this._assemblies.ToArray(typeof(DependentAssembly)) as DependentAssembly[];
			}
		}
		
		public string CacheDirectory
		{
			get { return this._cacheDir; }
		}
		
		public CacheDirectoryType CacheDirectoryType
		{
			get { return this._cacheDirType; }
			set { this._cacheDirType = value; }
		}

		public string ZipBaseDirectory
		{
			get 
			{ 
				// Without an explicit zip directory, zips go under a ZipFiles folder of the cache
				// directory. CacheDirectory ends in a backslash when set through
				// SetCacheDirectory.
				if((null == _zipBaseDir) || (_zipBaseDir.Length <= 0)) 
					return this.CacheDirectory + "ZipFiles\\"; 
				
				return _zipBaseDir; 
			}
		}

		public string ShadowCopyDirectoriess
		{
			get { return this._shadowCopyDirs; }
			set { this._shadowCopyDirs = value; }
		}

		public string ShadowCopyCacheDirectory
		{
			get { return this._shadowCopyCacheDir; }
		}
		
		public AssemblyLoadMethod AssemblyLoadMethod
		{
			get { return this._asmLoadMethod; }
			set { this._asmLoadMethod = value; }
		}
		
		/// <summary>
		/// Public fields. The first replaces the default .resources rule in OnShouldBeIgnored. The
		/// second must be set whenever a code base points into a zip, or OnDownloadFile throws
		/// after downloading the zip.
		/// </summary>
		public ShouldBeIgnoredDelegate ShouldBeIgnoredCallback;
		public ExtractFileInZipDelegate ExtractFileInZipCallback;

		public bool NotCheckRemoteWhileMatched
		{
			get { return _notChkRem; }
			set { _notChkRem = value; }
		}

		public bool TryLatestVersionWhileNotMatch
		{
			get { return _tryLatestVer; }
			set { _tryLatestVer = value; }
		}
		
		public bool SmartMatch
		{
			get { return _smartMatch; }
			set { _smartMatch = value; }
		}

		public bool LoadSymbols
		{
			get { return _loadSymbols; }
			set { _loadSymbols = value; }
		}

		public bool IdentifiedByName
		{
			get { return _idByName; }
			set { _idByName = value; }
		}

		public bool WorkOffline
		{
			get { return _offline; }
			set { _offline = value; }
		}
		
		public string SymbolFileExtName
		{
			get { return _symFileExt; }
			set { _symFileExt = value; }
		}

		public static SmartAssemblyManager CurrentManager
		{
			get { return _curManager; }
			set { _curManager = value; }
		}

		public AppDomain CurrentDomain
		{
			get { return this._appDomain; }
			set
			{
				// The handler moves from the previous domain to the new one, so OnResolve runs for
				// one domain at a time.
				if(null != this._appDomain)
					this._appDomain.AssemblyResolve -= new ResolveEventHandler(this.OnResolve);
				this._appDomain = value;
				this._appDomain.AssemblyResolve += new ResolveEventHandler(this.OnResolve);
				
				// Shadow copying uses the load method and directories as they are at this moment.
				// The cache directory is always a shadow-copy path, and extra directories are
				// appended after a ';'.
				if(AssemblyLoadMethod.ShadowCopy == this._asmLoadMethod)
				{
					this._appDomain.SetShadowCopyFiles();
					if((null != this._shadowCopyCacheDir) && (this._shadowCopyCacheDir.Length > 0))
						this._appDomain.SetCachePath(this._shadowCopyCacheDir);
					string dirs = this._cacheDir;
					if((null != this._shadowCopyDirs) && (this._shadowCopyDirs.Length > 0))
						dirs = dirs + ";" + this._shadowCopyDirs;
					this._appDomain.SetShadowCopyPath(dirs);
				}
			}
		}
		
		/// <summary>
		/// These properties pass through to the DownloadHelper created in the constructor, so they
		/// can be set right after construction.
		/// </summary>
		public int DownloadBufferSize
		{
			get { return this._dh.DownloadBufferSize; }
			set { this._dh.DownloadBufferSize = value; }
		}
		
		public bool DownloadNewerOnly
		{
			get { return this._dh.DownloadNewerOnly; }
			set { this._dh.DownloadNewerOnly = value; }
		}

		public string HttpRequestAgentName
		{
			get { return this._dh.UserAgent; }
			set { this._dh.UserAgent = value; }
		}

		public int HttpRequestTimeout
		{
			get { return this._dh.Timeout; }
			set { this._dh.Timeout = value; }
		}

		public int LestStepsToShowProgress
		{
			get { return this._dh.LestStepsToShowProgress; }
			set { this._dh.LestStepsToShowProgress = value; }
		}

		public ProxyMode ProxyMode 
		{ 
			get { return this._dh.ProxyMode; } 
			set { this._dh.ProxyMode = value; } 
		}

		public SmartAssemblyManager()
		{
			// The helper's events are relayed through the dh_ handlers to this manager's public
			// events.
			_dh = new DownloadHelper();
			_dh.Downloading += new DownloadProgressEventHandler(dh_Downloading);
			_dh.DownloadCompleted += new SmartAssemblyEventHandler(dh_DownloadCompleted);
			_dh.BeforeDownload += new SmartAssemblyCancelEventHandler(dh_BeforeDownload);
			_dh.AfterDownload += new SmartAssemblyEventHandler(dh_AfterDownload);
		}

		public void AddDependentAssembly(DependentAssembly da)
		{
			if(null == da)
				throw new ArgumentNullException("da");
			this._assemblies.Add(da);
		}
		
		public void SetZipBaseDirectory(string path)
		{
			try
			{
				// InnerSetCacheDir expands %name% variables, adds a trailing backslash and creates
				// the directory. A null path, or one that expands to nothing, stores an empty
				// string.
				this.InnerSetCacheDir(path, ref this._zipBaseDir);
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		
		public void SetCacheDirectory(string path)
		{
			try
			{
				this.InnerSetCacheDir(path, ref this._cacheDir);
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}
		
		public void SetShadowCopyCacheDir(string path)
		{
			try
			{
				this.InnerSetCacheDir(path, ref this._shadowCopyCacheDir);
			}
			catch(Exception ex)
			{
				throw ex;
			}
		}

		#region interface impletation
		public DependentAssembly GetDependentAssembly(AssemblyIdentity identity)
		{
			if(null == identity)
				return null;
			DependentAssembly smartMatch = null;
			// An exact identity match returns at once. With SmartMatch on, the first SmartEquals
			// candidate is kept and used only when no entry in the whole list matches exactly.
			foreach(DependentAssembly da in this._assemblies)
			{
				if (da.AssemblyIdentity == identity)
				    return da;
				if (false == this._smartMatch)
				    continue;
				if (null == smartMatch && da.AssemblyIdentity.SmartEquals(identity))
				    smartMatch = da;
			}
			if (smartMatch != null)
			{
				InnerHelper.TraceLine("Use smart match result: " + smartMatch.AssemblyIdentity);
				return smartMatch;
			}
			else
				return null;
		}
		#endregion

		public virtual void SelfCheck()
		{
			try
			{
				this.SelfCheckBindingRedirect();
			}
			catch(Exception e)
			{
				throw e;
			}
		}
		
		protected void SelfCheckBindingRedirect()
		{
			try
			{
				// Each redirect starts its own chain list, so a target reached from two different
				// redirects does not count as a loop.
				foreach(DependentAssembly da in this.Assemblies)
				{
					if(null == da.BindingRedirects)
						continue;
					foreach(BindingRedirect br in da.BindingRedirects)
					{
						ArrayList parent = ArrayList.Synchronized(new ArrayList());
						this.SC_BindingRedirect(parent, br);
					}
				}
			}
			catch(Exception e)
			{
				throw e;
			}
		}

		private void SC_BindingRedirect(ArrayList parent, BindingRedirect br)
		{
			if(null == br)
				return;
			if(null == br.NewIdentity)
				return;
				
			// ArrayList.Contains uses Equals, which BindingRedirect compares by value, so meeting
			// an equal redirect again in the same chain throws.
			if(parent.Contains(br))
				throw new Exception(InnerHelper.StringTable.BindRediRecursed);
			parent.Add(br);
			// The chain ends when a redirect is missing, has no new identity, or targets an
			// assembly that is not configured. Otherwise the target's redirect for the new version
			// is checked next.
			DependentAssembly da = this.GetDependentAssembly(br.NewIdentity);
			if(null == da)
				return;
			this.SC_BindingRedirect(parent, da.GetBindingRedirect(br.NewVersion));
		}
		#region functions of AppDomain
		
		protected virtual Assembly OnResolve(object sender, ResolveEventArgs args)
		{
			string aN = args.Name;
			System.Diagnostics.Trace.WriteLine("\n");
			InnerHelper.TraceLine("OnResolve: " + aN);
			string key = (true == this._idByName) ? aN.Split(',')[0] : aN;
			if(this._processedAsms.ContainsKey(key))
			{
				InnerHelper.TraceLoadLogic("Return the pooled one: " + key);
				return this._processedAsms[key] as Assembly;
			}
			
			Cursor old = Cursor.Current;
			Cursor.Current = Cursors.WaitCursor;
			Assembly a = null;
			try
			{
				SmartAssemblyEventArgs sa = this.GenerateSmartAssemblyEventArgs(aN);
				if(null != sa)
					a = this.OnLoadAssembly(sa);
				if(null != a)
					InnerHelper.TraceLoadLogic("Successfully to load: " + a.ToString());
				else
					InnerHelper.TraceLoadLogic("Failed to load, let Runtime handle it: " + aN);
			}
			catch(Exception e)
			{
				InnerHelper.TraceLine(e.ToString());
				throw new Exception("Failed to load assembly (" + aN + ")!", e);
			}
			finally
			{
				// The result is pooled even when it is null or loading threw, so a later request
				// with the same key returns that null without retrying.
				this._processedAsms[key] = a;
				Cursor.Current = old;
			}
			
			return a;
		}

		protected virtual Assembly OnLoadAssembly(SmartAssemblyEventArgs sa)
		{
			// A second pool, keyed by the resolved identity and version, so different requested
			// names that resolve to the same target share one load.
			string key2 = String.Format("{0}, Version={1}", sa.AssemblyIdentity, sa.Version);
			InnerHelper.TraceLine("OnLoadAssembly: " + key2);
			if(this._loadedAsms.ContainsKey(key2))
			{
				InnerHelper.TraceLoadLogic("Return the pooled one: " + key2);
				return this._loadedAsms[key2] as Assembly;
			}
			
			Assembly a = null;
			try
			{
				// Offline mode skips the custom loader and any download, and loads whatever the
				// cache file holds.
				if(true == this._offline)
				{
					InnerHelper.TraceLoadLogic("Offline mode, try to load the local assembly directly!");
				}
				else
				{
					if(null != CustomLoadAssembly)
					{
						InnerHelper.TraceLoadLogic("CustomLoadAssembly...");
						// A handler that sets Handled supplies the result, which the finally block
						// still pools; otherwise its return value is discarded.
						a = this.CustomLoadAssembly(this, sa);
						if(sa.Handled)
							return a;
						a = null;
						sa.Handled = true;
					}
				
					// A download happens only when the cached file does not already match and the
					// args carry a URI. In the other two cases the local file is loaded as is.
					if(this.IsLocalFileMatched(sa))
					{
						InnerHelper.TraceLoadLogic("Local assembly matched well try to use it then!");
					}
					else if((null == sa.URI) || (sa.URI.Length <= 0))
					{
						InnerHelper.TraceLoadLogic("No matched codeBase for the assembly, try to use the local one!");
					}
					else
					{
						this.OnDownloadFile(sa);

						// Symbol download failures are only traced and never stop the assembly
						// load.
						if(true == this._loadSymbols)
						{
							try
							{
								SmartAssemblyEventArgs sa_sym = this.GenerateSymbolsEventArgs(sa);
								this.OnDownloadFile(sa_sym);
							}
							catch(Exception e)
							{
								InnerHelper.TraceLine("Download symbols file failed:\n" + e.ToString());
							}
						}
					}
				}
					
				a = this.OnLoadLocalAssembly(sa);
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				this._loadedAsms[key2] = a;
			}		
			
			return a;
		}
		
		protected virtual void OnDownloadFile(SmartAssemblyEventArgs sa)
		{
			InnerHelper.TraceLine(String.Format("OnDownloadFile: {0} -> {1}", sa.URI, sa.LocalFilePath));
			if(null != this.CustomDownloadFile)
			{
				InnerHelper.TraceLine("CustomDownloadFile...");
				try
				{
					this.CustomDownloadFile(this, sa);
					
					if(sa.Handled)
						return;
					sa.Handled = true;
				}
				catch(Exception e)
				{
					InnerHelper.TraceLine("Custom download failed:\r\n" + e.ToString());
					throw e;
				}
			}
			
			SmartAssemblyEventArgs msa = this.InnerParseZipUri(sa);
			if(null != msa)
			{
				this._dh.DownloadFile(msa);
				if(null != ExtractFileInZipCallback)
					ExtractFileInZipCallback(msa.LocalFilePath, msa.Context as string, sa.LocalFilePath);
				else
					throw new Exception("Had not implemented ExtractFileInZip callback!");
			}
			else
				this._dh.DownloadFile(sa);
		}

		protected virtual Assembly OnLoadLocalAssembly(SmartAssemblyEventArgs sa)
		{
			InnerHelper.TraceLine("OnLoadLocalAssembly: " + sa.LocalFilePath);
			if(null != CustomLoadLocalAssembly)
			{
				InnerHelper.TraceLine("CustomLoadLocalAssembly...");
				Assembly a = this.CustomLoadLocalAssembly(this, sa);
				if(sa.Handled)
					return a;
				sa.Handled = true;
			}
			
			// A missing cache file returns null, so the runtime goes on with its own probing.
			FileInfo fi = new FileInfo(sa.LocalFilePath);
			Assembly ret = null;
			if(fi.Exists)
			{
				switch(this._asmLoadMethod)
				{
					// Loads the assembly from a byte copy of the file.
					case AssemblyLoadMethod.ViaMemoryStream:
						FileStream fs = fi.OpenRead();
						int length = (int)fs.Length;
						byte[] ba = new byte[length];
						fs.Read(ba, 0, length);
						fs.Close();
						ret= Assembly.Load(ba);
						break;
					// Both methods use LoadFrom; shadow copying comes from the AppDomain settings
					// applied in CurrentDomain.
					case AssemblyLoadMethod.Directly:
					case AssemblyLoadMethod.ShadowCopy:
						ret = Assembly.LoadFrom(fi.FullName);
						break;
					default:
			            throw new Exception("Invalid AssemblyLoadMethod!");
				}
			}
			
			return ret;
		}

		protected virtual bool OnShouldBeIgnored(AssemblyIdentity ai)
		{
			if(null != ShouldBeIgnoredCallback)
					return ShouldBeIgnoredCallback(ai);
					
			// for sure AssemblyIdentity is not null
			string ext = ".resources";
			string astr = ai.Name;
			if(astr.Length < ext.Length)
				return false;
			return ext.Equals(astr.Substring(astr.Length - ext.Length).ToLower());
		}
		#endregion

		#region events for download
		/// <summary>
		/// Each relay sets Handled to true only when a subscriber exists, telling DownloadHelper
		/// whether someone took the event.
		/// </summary>
		private void dh_DownloadCompleted(object sender, SmartAssemblyEventArgs e)
		{
			if(null != this.CustomDownloadCompleted)
			{
				e.Handled = true;
				this.CustomDownloadCompleted(this, e);
			}
			else
				e.Handled = false;
		}

		private void dh_BeforeDownload(object sender, SmartAssemblyCancelEventArgs e)
		{
			if(null != this.BeforeDownload)
			{
				e.Handled = true;
				this.BeforeDownload(this, e);
			}
			else
				e.Handled = false;
		}
		
		private void dh_Downloading(object sender, DownloadProgressEventArgs e)
		{
			if(null != this.CustomDownloading)
			{
				e.Handled = true;
				this.CustomDownloading(this, e);
			}
			else
				e.Handled = false;
		}
		
		private void dh_AfterDownload(object sender, SmartAssemblyEventArgs e)
		{
			if(null != this.AfterDownload)
			{
				e.Handled = true;
				this.AfterDownload(this, e);
			}
			else
				e.Handled = false;
		}

		#endregion

		#region functions for OnDownloadFile
		
		private void InnerSetCacheDir(string path, ref string cacheDir)
		{
			if((null == path) || (0 == GetPathWithEnvVar(path).Length))
				cacheDir = string.Empty;
			else
			{
				cacheDir = GetPathWithEnvVar(path);				
				
				// Ensures a trailing backslash so that callers can append file and folder names
				// directly.
				if ( cacheDir[cacheDir.Length-1] != '\\' )
					cacheDir = cacheDir + '\\';
					
				if ( !Directory.Exists(cacheDir) )
					Directory.CreateDirectory(cacheDir);
			}
		}
		
		private string InnerGainLocalFilePath(AssemblyIdentity ai, Version ver)
		{
			string cacheDir = this.CacheDirectory;
			switch(_cacheDirType)
			{
				case CacheDirectoryType.KeepNewestOnly:
					break;
				case CacheDirectoryType.KeepAllVersions:
					cacheDir = cacheDir + ai.Name + '\\' + InnerHelper.Hashcode2String(ai.GetHashCode()) + '\\';
					if(null != ver)
						cacheDir = cacheDir + ver.ToString() + '\\';
					break;
				case CacheDirectoryType.KeepAllByHashCode:
					cacheDir = cacheDir + InnerHelper.Hashcode2String(ai.GetHashCode()) + '\\';
					if(null != ver)
						cacheDir = cacheDir + InnerHelper.Hashcode2String(ver.GetHashCode()) + '\\';
					break;
				default:
					throw new Exception(InnerHelper.StringTable.InvalidCacheType);
			}
			cacheDir = cacheDir + ai.Name + ".dll";
			return cacheDir;
		}

		private SmartAssemblyEventArgs InnerParseZipUri(SmartAssemblyEventArgs sa)
		{
			string uriStr = sa.URI;
			// The last '?' is the split point, so an entry name cannot contain one. With no '?',
			// the URI is an ordinary file.
			int ind = uriStr.LastIndexOf(ZipDelimiter);
			if(ind < 0)
				return null;
			SmartAssemblyEventArgs msa = new SmartAssemblyEventArgs(uriStr.Substring(ind + 1), sa.AssemblyIdentity, sa.Version);
			msa.URI = (uriStr.Substring(0, ind));
			msa.LocalFilePath = this.InnerGainLocalZipFilePath(msa.URI);
			return msa;
		}

		private string InnerGainLocalZipFilePath(string uriStr)
		{
			int index = 0;
			string str = string.Empty;
			bool notfind = true;
			if(null != BaseUri)
			{ // tryto work out the local zip file path by defaultURI
				string buri = BaseUri.AbsoluteUri;
				index = uriStr.IndexOf(buri);
				if(0 == index)
				{
					index = buri.Length;
					if(buri[buri.Length - 1] != '/')
						index ++;
					str = uriStr.Substring(index);
					notfind = false;
				}
			}

			if(notfind)
			{
				index = uriStr.IndexOf(Uri.SchemeDelimiter);
				if(index < 0)
					index = uriStr.IndexOf('/');
				else
					index = uriStr.IndexOf('/', index + Uri.SchemeDelimiter.Length);
				if(index < 0)
					str = uriStr;
				else
				{
					index = index + 1 ; // skip the first '/'
					str = uriStr.Substring(index);
				}
			}
			
			
			// work out this.ZipBaseDirectory
			return ZipBaseDirectory + str.Replace('/', '\\');
		}
		#endregion
	
		#region function for ResolveEventHandler
		
		private static string GetPathWithEnvVar(string path)
		{
			// Replaces each %name% token. AppBaseDir, ComAppData and AppData map to the domain
			// base directory and to the common and per-user application data folders. Any other
			// name maps to the environment variable, and an unset variable becomes an empty
			// string.
			Regex rex = new Regex(@"%\w*%");
			MatchCollection mc = rex.Matches(path);
			Hashtable ht = new Hashtable();
			for(int i=0; i<mc.Count; i++)
			{
				string pat = mc[i].Value;
				string varName = pat.Substring(1, pat.Length - 2);
				string val = "";
				switch(varName)
				{
					case ConfigPatternAppBaseDir:
						val = AppDomain.CurrentDomain.BaseDirectory;
						break;
					case ConfigPatternComAppData:
						val = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
						break;
					case ConfigPatternAppData:
						val = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
						break;
					default:
						val = Environment.GetEnvironmentVariable(varName);
						break;
				}
				if(null == val)
					val = "";
				ht.Add(pat, val);
			}
			
			foreach(string pat in ht.Keys)
				path = path.Replace(pat, ht[pat].ToString());
			// Doubled backslashes are collapsed, but a leading double backslash is kept, so
			// \\server\share survives while C:\Cache\\Foo becomes C:\Cache\Foo.
			return (path.StartsWith("\\\\") ? "\\" : "") + path.Replace("\\\\", "\\");
		}

		private SmartAssemblyEventArgs GenerateSmartAssemblyEventArgs(string asmString)
		{
			AssemblyIdentity ai = null;
			Version ver = null;
			// GainAssemblyInfo fills the identity and version from the display name; a null
			// identity makes the result null.
			InnerHelper.GainAssemblyInfo(asmString, ref ai, ref ver);
			return GenerateSmartAssemblyEventArgs(asmString, ai, ver);
		}

		private SmartAssemblyEventArgs GenerateSmartAssemblyEventArgs(object context, AssemblyIdentity ai, Version ver)
		{
			if(null == ai)
				return null;
			
			SmartAssemblyEventArgs sa = null;
			AssemblyIdentity aid_sa = null;
			Version ver_sa = null;
			string exactUri = string.Empty;
			DependentAssembly da = this.GetDependentAssembly(ai);
			if(da == null)
			{
				InnerHelper.TraceLine("Not find in the config file: " + ai.ToString());
				// An unconfigured assembly is tried only with SmartMatch on and a BaseUri set, and
				// only when OnShouldBeIgnored does not reject it. It gets a name-only identity, a
				// null version and a URI of its name plus .dll, placed inside DefaultZipFile when
				// one is set.
				if((false == this._smartMatch) || (null == BaseUri))
					return null;
				
				if(OnShouldBeIgnored(ai))
					return null;
				
				aid_sa = new AssemblyIdentity(ai.Name, string.Empty, string.Empty);
				exactUri = aid_sa.Name + ".dll";
				if((null != DefaultZipFile) && (DefaultZipFile.Length > 0))
					exactUri = DefaultZipFile + ZipDelimiter + exactUri;
				InnerHelper.TraceLoadLogic("Try baseHref with: " + exactUri);
			}
			else
			{
				aid_sa = da.AssemblyIdentity;
				ver_sa = ver;
				BindingRedirect br = da.GetBindingRedirect(ver_sa);
				if(null != br) 
				{
					string brString = br.GetRedirectString();
					InnerHelper.TraceLoadLogic("Redirect to " + brString);
					// A redirect to another identity restarts resolution for that identity and
					// version, recursively for chains, and the target must be configured or this
					// throws. SelfCheck is what reports cycles in such chains.
					if(null != br.NewIdentity)
					{
						sa = this.GenerateSmartAssemblyEventArgs(context, br.NewIdentity, br.NewVersion);
						if(null == sa)
							throw new Exception("Not find the redirected assembly in the config file!" + brString);
						return sa;
					}
					else
						ver_sa = br.NewVersion;
				}
				
                exactUri = da.GetExactAssemblyUri(ver_sa);
                // With no code base for the version, TryLatestVersionWhileNotMatch falls back to
                // the newest configured version.
                if((null == exactUri) || (exactUri.Length == 0))
                    if(this._tryLatestVer)
                    {
                        ver_sa = da.GetNewestVersion();
                        InnerHelper.TraceLoadLogic("Try the latest version: " + ver_sa);
                        exactUri = da.GetExactAssemblyUri(ver_sa);
                    }
				
				if((null == exactUri) || (exactUri.Length == 0))
				{
					InnerHelper.TraceLoadLogic(String.Format("Not find the matched version ({0}) in the config!", ver_sa));
					return null;
				}
			}
			
			sa = new SmartAssemblyEventArgs(context, aid_sa, ver_sa);
			sa.LocalFilePath = this.InnerGainLocalFilePath(aid_sa, ver_sa);
			
			// Relative URIs are resolved against BaseUri; a whole URI is used as is.
			if((null != BaseUri) && (!InnerHelper.IsValidWholeUri(exactUri)))
				exactUri = new Uri(BaseUri, exactUri, true).AbsoluteUri;
			sa.URI = exactUri;
			return sa;
		}
		
		private SmartAssemblyEventArgs GenerateSymbolsEventArgs(SmartAssemblyEventArgs sa)
		{
			SmartAssemblyEventArgs sea = new SmartAssemblyEventArgs(sa.Context, sa.AssemblyIdentity, sa.Version);
			sea.URI = this.GetSymbolsFileUri(sa.URI);
			sea.LocalFilePath = this.GetSymbolsFileUri(sa.LocalFilePath);
			return sea;
		}

		private string GetSymbolsFileUri(string fileName)
		{
			return InnerHelper.ChangeFileExt(fileName, _symFileExt);
		}
		
		private bool IsLocalFileMatched(SmartAssemblyEventArgs sa)
		{
			string localFile = sa.LocalFilePath;
			InnerHelper.TraceLine("Checking the local assembly's existence: " + localFile);
			FileInfo fi = new FileInfo(localFile);
			if(fi.Exists)
			{
				try
				{
					AssemblyName an = AssemblyName.GetAssemblyName(localFile);
					InnerHelper.TraceLine("Local assembly info: " + an.ToString());
					
					// A match needs the identity's own NotCheckRemoteWhileMatched flag, the same
					// version and an equal identity. A null requested version, as in the
					// unconfigured path, never matches.
					if
					( 
						sa.AssemblyIdentity.NotCheckRemoteWhileMatched && 
						an.Version.Equals(sa.Version) && 
						new AssemblyIdentity(an).Equals(sa.AssemblyIdentity)
					)
					{
						InnerHelper.TraceLoadLogic("The local assembly matched well, use it then!");
						return true;
					}
				}
				catch(Exception e)
				{
					// A file whose assembly name cannot be read counts as no match.
					InnerHelper.TraceLine("Failed to get the local assembly info:\n" + e.ToString());
				}
			}
			else
				InnerHelper.TraceLine("Local assembly does not exist!");
			return false;
		}

		#endregion
		
		ArrayList _assemblies = new ArrayList();
		/// <summary>
		/// Pool keyed by the requested name, or its simple name, and filled by OnResolve.
		/// </summary>
		Hashtable _processedAsms = Hashtable.Synchronized(new Hashtable());
		/// <summary>
		/// Pool keyed by identity and version, and filled by OnLoadAssembly.
		/// </summary>
		Hashtable _loadedAsms = Hashtable.Synchronized(new Hashtable());

		Uri _baseUri = null;
		string _defZip = null;
		string _cacheDir = null;
		string _zipBaseDir = null;
		string _shadowCopyCacheDir = null;
		string _shadowCopyDirs = null;
		CacheDirectoryType _cacheDirType = CacheDirectoryType.KeepNewestOnly;
		AssemblyLoadMethod _asmLoadMethod = AssemblyLoadMethod.Directly;
		bool _notChkRem = SmartAssemblyManager.DefaultNotCheckRemoteWhileMatched;
		bool _tryLatestVer = SmartAssemblyManager.DefaultTryLatestVersionWhileNotMatch;
		bool _smartMatch = SmartAssemblyManager.DefaultSmartMatch;
		bool _loadSymbols = SmartAssemblyManager.DefaultLoadSymbols;
		bool _idByName = SmartAssemblyManager.DefaultIdentifiedByName;
		bool _offline = SmartAssemblyManager.DefaultWorkOffline;
		string _symFileExt = SmartAssemblyManager.DefaultSymbolFileExtName;
		AppDomain _appDomain = null;

		public const bool DefaultNotCheckRemoteWhileMatched = true;
		public const bool DefaultDownloadNewerOnly = false;
		public const bool DefaultTryLatestVersionWhileNotMatch = true;
		public const bool DefaultSmartMatch = true;
		public const bool DefaultLoadSymbols = false;
		public const bool DefaultIdentifiedByName = false;
		public const bool DefaultWorkOffline = false;

		public const CacheDirectoryType DefaultCacheDirectoryType = CacheDirectoryType.KeepNewestOnly;
		public const AssemblyLoadMethod DefaultAssemblyLoadMethod = AssemblyLoadMethod.Directly;

		public const int DefaultDownloadBufferSize = 4096;
		public const int DefaultHttpRequestTimeout = -1;
		public const ProxyMode DefaultProxyMode = ProxyMode.None;
		public const int DefaultLestStepsToShowProgress = 10;
		public const string DefaultSymbolFileExtName = "pdb";
		public const string ConfigPatternAppBaseDir = "AppBaseDir";
		public const string ConfigPatternComAppData = "ComAppData";
		public const string ConfigPatternAppData = "AppData";
		/// <summary>
		/// Separates a zip file URI from the name of the entry inside it.
		/// </summary>
		public const char ZipDelimiter = '?';

		private DownloadHelper _dh = null;

		private static SmartAssemblyManager _curManager = null;

	}
}

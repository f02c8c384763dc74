/*
 * Turns a smartAssemblyConfiguration XML section into a SmartAssemblyManager, optionally first
 * fetching the real section from a remote or local copy named by a smartConfig element. The
 * handler Create and both static Create overloads all lead into InnerCreate. InnerCreate walks the
 * child elements in order and passes each to a Gain method, which writes settings onto the shared
 * _sam instance. dependentAssembly elements must come last, and cacheDirectory is required.
 * InnerHelper supplies the string parsing and trace helpers used along the way.
 */
namespace SmartAssembly
{
	using System;
	using System.IO;
	using System.Xml;
	using System.Reflection;
	using System.Security.Cryptography;
	using System.Configuration;
	using System.Runtime.CompilerServices;
	using System.Diagnostics;

	internal sealed partial class InnerHelper
	{
		/// <summary>
		/// The private constructor means the class is only used through its static members.
		/// </summary>
		private InnerHelper()
        {
        }

		const string TracePrefix   = "[SmartAssembly]>> ";
		const string TracePrefixLoadLogic   = "[SmartAssembly:LoadLogic]>> ";

		// int.ToString("x");
		public static string Hashcode2String(int n)
		{
			// Gives lowercase hex without padding: 255 gives "ff", and a negative value gives its
			// two's-complement form, so -1 gives "ffffffff".
			return n.ToString("x");
		}

		/// <summary>
		/// Splits on '=': "Version=1.0" gives name "Version" and value "1.0", and a bare "Culture"
		/// gives an empty value. Only the value is trimmed, and a second '=' throws.
		/// </summary>
		public static void GainNameValue(string pair, ref string name, ref string value)
		{
			string[] temps = pair.Split('=');

			if(temps.Length > 2)
				throw new Exception("Invalid name-value pair: " + pair);

			name = temps[0];
			value = temps.Length==2 ? temps[1].Trim() : string.Empty;
		}

		public static void GainAssemblyInfo(string asmString, ref AssemblyIdentity ai, ref Version ver)
		{
			string[] temps = asmString.Split(',');
			string pKey = string.Empty;
			string culture = string.Empty;
			string verString = string.Empty;
			int count = temps.Length;
			string name = temps[0];

			try
			{
				// Reused on every pass, because GainNameValue always overwrites both.
				string t=null;
				string v=null;
				for(int i=1; i<count; i++)
				{
					string pair = temps[i].Trim();
					InnerHelper.GainNameValue(pair, ref t, ref v);

					if(t.Equals("Version"))
						verString = v;
					else if(t.Equals("Culture"))
						culture = v;
					else if(t.Equals("PublicKeyToken"))
						pKey = v;
					else
						throw new Exception("Unknown token: " + t);
				}

				ai = new AssemblyIdentity(name, pKey, culture);
				ver = string.Empty==verString ? null : new Version(verString);
			}
			catch(Exception e)
			{
				string exception = "Invalid assembly string: " + asmString;
				InnerHelper.TraceLine(exception);
				throw new Exception(exception, e);
			}
		}

		/// <summary>
		/// Writes each byte as two lowercase hex digits, so {0x0a, 0xff} gives "0aff". A null array
		/// gives an empty string.
		/// </summary>
		public static string Bytes2String(byte[] pk)
		{
			string sRet = "";
			if(pk != null)
			{
				for(int i=0; i<pk.Length; i++)
					sRet += string.Format("{0:x2}", pk[i]);
			}

			return sRet;
		}

		internal static string ChangeFileExt(string fileName, string ext)
		{
			// get file path and name without extension
			string sRet = fileName;
			int pos = sRet.LastIndexOf('.');
			// The post-increment tests the old position but keeps the dot. "app.dll" with "pdb"
			// has pos 3, which becomes 4, giving "app." plus "pdb" = "app.pdb". With no dot, pos
			// -1 fails the test and ext is appended directly, so "app" gives "apppdb".
			if((pos++) >= 0)
				sRet = sRet.Substring(0, pos) ;

			// combin new file name
			sRet += ext;
			return sRet;
		}
		public static bool IsValidWholeUri(string uriString)
		{
			int pos = uriString.IndexOf(Uri.SchemeDelimiter);
			if(pos <= 0)
				return false;

			return Uri.CheckSchemeName(uriString.Substring(0, pos));
		}

		internal static void TraceLine(string text)
		{
			Trace.WriteLine(TracePrefix + text);
		}
		internal static void TraceLoadLogic(string text)
		{
			Trace.WriteLine(TracePrefixLoadLogic + text);
		}
	}

    public class SmartAssemblyConfig : System.Configuration.IConfigurationSectionHandler
	{
		public const string SectionName = "smartAssemblyConfiguration";

		const string NN_SmartConfig			 = "smartConfig";
		const string NN_DependentAsm		 = "dependentAssembly";
		const string NN_CacheDir			 = "cacheDirectory";
		const string NN_NetSetting			 = "netSetting";
		const string NN_LoadLogic			 = "loadLogic";

		/// <summary>
		/// Shared by InnerCreate and every Gain method, which write into it, so InnerCreate must
		/// set it before dispatching.
		/// </summary>
		SmartAssemblyManager _sam = null;

		public SmartAssemblyConfig()
        {
        }

		/// <summary>
		/// Static, so one callback serves every instance. It can supply the section itself or veto
		/// the built-in download.
		/// </summary>
		public static DownloadConfigDelegate DownloadConfigCallback;

		#region IConfigurationSectionHandler members
        public object Create(object parent, object configContext, XmlNode section)	
		{
            if (section == null)
				return null;

			try
			{
				// The fetched root must itself be named smartAssemblyConfiguration. If it is not,
				// or the download yields null, InnerCreate returns null and the throw below fires.
				XmlNode config = section.SelectSingleNode(NN_SmartConfig);
				if(config != null)
				{
					XmlNode downConfig = DownloadConfig(config);
					_sam = this.InnerCreate(downConfig);
				}
				else
					_sam = this.InnerCreate(section);

				if(_sam == null)
					throw new Exception("Invalid Configuration file");

				// Only this handler path sets CurrentDomain and CurrentManager. The static Create
				// overloads return a manager without registering it.
				_sam.CurrentDomain = AppDomain.CurrentDomain;
				SmartAssemblyManager.CurrentManager = _sam;

				return _sam;
			}
			catch(Exception e)
			{
				throw e;
			}
		}
		#endregion

		public static SmartAssemblyManager Create(string fileName)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				// With XmlResolver set to null, external DTDs and entities are not fetched. The
				// document's root element must be the section itself.
				doc.Load(fileName);

				return SmartAssemblyConfig.Create(doc.DocumentElement);
			}
			catch(Exception e)
			{
				throw e;
			}
		}

		public static SmartAssemblyManager Create(XmlNode section)
		{
			// A fresh instance per call keeps _sam from carrying over between calls.
			return new SmartAssemblyConfig().InnerCreate(section);
		}

		SmartAssemblyManager InnerCreate(XmlNode section)
		{
			// A wrong root name returns null rather than throwing; callers turn that into an
			// error.
			if(section == null || section.Name != SectionName)
				return null;

			if(_sam == null)
				_sam = new SmartAssemblyManager();

			// Bit 1 means cacheDirectory has not been seen yet. A section holding only loadLogic
			// leaves flag at 1 and throws "Missing Node:cacheDirectory, ".
			int flag = 1;
			XmlNode node = null;

            try
            {
				bool metDependentAssembly = false;
				// Comments and text nodes are skipped. Once a dependentAssembly is seen, any other
				// element throws, though repeated dependentAssembly elements are allowed.
				foreach (XmlNode nodeTemp in section.ChildNodes)
                {
					if(nodeTemp.NodeType != XmlNodeType.Element)
                        continue;

					if(nodeTemp.Name == NN_DependentAsm)
						metDependentAssembly = true;
					else if(metDependentAssembly)
						throw new ConfigurationException(string.Format("XmlNode ({0}) must be the last node!", NN_DependentAsm), nodeTemp);

					// Remembers the element being processed so a non-configuration exception can
					// be reported against it.
					node = nodeTemp;
					switch(nodeTemp.Name)
                    {
                        case NN_DependentAsm:
                            GainDependentAssembly(nodeTemp);
                            break;
                        case NN_CacheDir:
                            GainCacheDirectory(nodeTemp);
                            flag &= ~1;
                            break;
                        case NN_NetSetting:
                            GainNetSetting(nodeTemp);
                            break;
                        case NN_LoadLogic:
                            GainLoadLogic(nodeTemp);
                            break;
                        default:
							throw new ConfigurationException("Invalid XmlNode", nodeTemp);
                    }
                }

				if(flag != 0)
				{
					string mn = string.Empty;
					if((flag & 1) != 0)
						mn += "cacheDirectory, ";

					throw new ConfigurationException("Missing Node:" + mn);
				}

				// Cleared before SelfCheck so that its failures are reported as file-level, not
				// blamed on the last element.
				node = null;
				_sam.SelfCheck();
				return _sam;
            }
			catch(Exception e)
			{
				ConfigurationException ce;

				// Existing ConfigurationExceptions pass through unchanged; anything else is
				// wrapped, then traced and thrown.
				if(e is ConfigurationException)
					ce = e as ConfigurationException;
				else if(node == null)
					ce = new ConfigurationException("Invalid Configuration file", e);
				else
					ce = new ConfigurationException("Invalid XmlNode", e, node);

				Trace.WriteLine(ce.ToString());
				throw ce;
			}
		}

		static XmlNode DownloadConfig(XmlNode node)
		{
			// If the callback leaves mayDownload true, its result is used as is, even null.
			// Otherwise node may have been replaced through ref, and a null node gives null.
			if(DownloadConfigCallback != null)
			{
				bool mayDownload = true;
				XmlNode section = DownloadConfigCallback(ref node, ref mayDownload);
				if(mayDownload)
					return section;
			}

			if(node == null)
				return null;
			
			XmlAttribute attr = node.Attributes["href"];
			if(attr == null || attr.Value.Length == 0)
				throw new ConfigurationException("Invalid XmlNode", node);

			string uri = attr.Value;

			attr = node.Attributes["filePath"];
			string filePath = attr==null ? string.Empty : attr.Value;

			attr = node.Attributes["tryLocal"];
			// Defaults to true; a non-boolean value throws FormatException.
			bool tryLocal = attr==null || bool.Parse(attr.Value);

			DownloadHelper helper = new DownloadHelper();
			helper.DownloadNewerOnly = false;
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			// Without filePath the config is downloaded as a string and parsed, never saved. An
			// empty response or a WebException gives null.
			if(filePath==null || filePath.Length<=0)
			{
				// load config from website directly, no save.
				try
				{
					string xml  = helper.Download(uri);
					if(xml.Length <= 0)
						return null;	//config file missing

					doc.LoadXml(xml);
				}
				catch(System.Net.WebException e)
				{
					InnerHelper.TraceLine(e.ToString());
					return null;
				}
			}
			else
			{
				// save config to file
				SmartAssemblyEventArgs args = new SmartAssemblyEventArgs(null, null, null);
				args.URI = uri;
				args.LocalFilePath = filePath;

				try
				{
					// With filePath the config is saved to disk. After a WebException, tryLocal
					// true falls back to loading whatever copy already exists there, and any load
					// failure returns null.
					helper.DownloadFile(args);
				}
				catch(System.Net.WebException e)
				{
					InnerHelper.TraceLine(e.ToString());
					if(!tryLocal)
						return null;
				}

				try
				{
					doc.Load(args.LocalFilePath);
				}
				catch(Exception e)
				{
					InnerHelper.TraceLine(e.ToString());
					return null;
				}
			}

			node = doc.DocumentElement;
			return node;
		}


		void GainLoadLogic(XmlNode node)
		{
			XmlAttribute attr = null;

			attr = node.Attributes["notCheckRemoteWhileMatched"];
			// For every boolean here, a missing or empty attribute gives the default. That default
			// is true for notCheckRemoteWhileMatched, tryLatestVersionWhileNotMatch and
			// smartMatch, and false for the rest. A non-boolean value throws, and InnerCreate
			// wraps it with this node.
			_sam.NotCheckRemoteWhileMatched = attr==null || attr.Value.Length==0 || bool.Parse(attr.Value);
			// Also copied into a static field, so the last configuration parsed sets it for the
			// whole process.
			AssemblyIdentity.G_NotCheckRemoteWhileMatched = _sam.NotCheckRemoteWhileMatched;

			attr = node.Attributes["downloadNewerOnly"];
			_sam.DownloadNewerOnly = attr!=null && attr.Value.Length>0 && bool.Parse(attr.Value);

			attr = node.Attributes["tryLatestVersionWhileNotMatch"];
			_sam.TryLatestVersionWhileNotMatch = attr==null || attr.Value.Length==0 || bool.Parse(attr.Value);

			attr = node.Attributes["smartMatch"];
			_sam.SmartMatch = attr==null || attr.Value.Length==0 || bool.Parse(attr.Value);

			attr = node.Attributes["loadSymbols"];
			_sam.LoadSymbols = attr!=null && attr.Value.Length>0 && bool.Parse(attr.Value);

			attr = node.Attributes["identifiedByName"];
            _sam.IdentifiedByName = attr != null && attr.Value.Length > 0 && bool.Parse(attr.Value);

			attr = node.Attributes["workOffline"];
			_sam.WorkOffline = attr!=null && attr.Value.Length>0 && bool.Parse(attr.Value);

			attr = node.Attributes["symbolsFileExtName"];
			_sam.SymbolFileExtName = (attr==null || attr.Value.Length==0) ? "pdb" : attr.Value;

			attr = node.Attributes["loadMethod"];
            _sam.AssemblyLoadMethod = (AssemblyLoadMethod)this.InnerConvertEnumFromXmlAttr(attr, typeof(AssemblyLoadMethod), AssemblyLoadMethod.Directly);

            attr = node.Attributes["baseHref"];
			// Unlike the other attributes, a present but empty baseHref is not treated as missing.
			_sam.BaseUri = (attr==null ) ? null : new Uri(attr.Value, true);

			attr = node.Attributes["defaultZipFile"];
			_sam.DefaultZipFile = (attr==null ) ? null : attr.Value;
		}

		void GainNetSetting(XmlNode node)
		{
			XmlAttribute attr = null;

			attr = node.Attributes["bufferSize"];
			// Numbers go through int.Parse, and missing or empty values fall back to the manager's
			// defaults. A present agentName is kept even when empty.
			_sam.DownloadBufferSize = (attr==null || attr.Value.Length==0) ? SmartAssemblyManager.DefaultDownloadBufferSize : int.Parse(attr.Value);
			attr = node.Attributes["agentName"];
			_sam.HttpRequestAgentName = (attr==null) ? string.Empty : attr.Value;
			attr = node.Attributes["timeout"];
			_sam.HttpRequestTimeout = (attr==null || attr.Value.Length==0) ? SmartAssemblyManager.DefaultHttpRequestTimeout : int.Parse(attr.Value);
			
			attr = node.Attributes["lestStepsToShowProgress"];
            _sam.LestStepsToShowProgress = (attr == null || attr.Value.Length == 0) ? SmartAssemblyManager.DefaultLestStepsToShowProgress : int.Parse(attr.Value);
            
			attr = node.Attributes["proxyMode"];
            // Enum.Parse is case-sensitive and also accepts numeric strings.
            _sam.ProxyMode = (attr == null || attr.Value.Length == 0) ? ProxyMode.None : (ProxyMode)Enum.Parse(typeof(ProxyMode), attr.Value);
        }

		void GainCacheDirectory(XmlNode node)
        {
            // path is required. The other attributes are applied only when present, and type
            // defaults to KeepNewestOnly.
            XmlAttribute attr = node.Attributes["path"];
			if(attr== null || attr.Value.Length==0)
				throw new ConfigurationException("Invalid XmlNode", node);

            _sam.SetCacheDirectory(attr.Value);

            attr = node.Attributes["packageFilePath"];
			if(attr != null)
				_sam.SetZipBaseDirectory(attr.Value);

			attr = node.Attributes["type"];
            _sam.CacheDirectoryType = (CacheDirectoryType)this.InnerConvertEnumFromXmlAttr(attr, typeof(CacheDirectoryType), CacheDirectoryType.KeepNewestOnly);

            attr = node.Attributes["shadowCopyCachePath"];
            if (attr != null)
                _sam.SetShadowCopyCacheDir(attr.Value);

            attr = node.Attributes["shadowCopyExtraDirs"];
            _sam.ShadowCopyDirectoriess = (attr == null) ? null : attr.Value;
		}

        void GainDependentAssembly(XmlNode section)
		{
			DependentAssembly dependency = new DependentAssembly();

			// Unrecognised children, comments included, are skipped. codeBase and bindingRedirect
			// entries are added in document order, and a later assemblyIdentity overwrites an
			// earlier one.
			foreach(XmlNode nodeTemp in section.ChildNodes)
			{
				switch(nodeTemp.Name)
                {
                    case "assemblyIdentity":
                        dependency.AssemblyIdentity = AssemblyIdentity.Deserialize(nodeTemp);
                        break;
                    case "codeBase":
                        CodeBase cb = CodeBase.Deserialize(nodeTemp);
                        dependency.AddCodeBase(cb);
                        break;
                    case "bindingRedirect":
                        BindingRedirect br = BindingRedirect.Deserialize(nodeTemp);
                        dependency.AddBindingRedirect(br);
                        break;
                    default:
                        continue;
				}
			}

            _sam.AddDependentAssembly(dependency);

		}
		#region helper function

		/// <summary>
		/// Returns the boxed default for a missing or empty attribute. Otherwise Enum.Parse runs
		/// case-sensitively and throws ArgumentException for unknown names.
		/// </summary>
		object InnerConvertEnumFromXmlAttr(XmlAttribute attr, Type type, object defVal)
		{
			if(attr == null || attr.Value.Length <= 0)
				return defVal;

			return Enum.Parse(type, attr.Value);
		}

		#endregion helper function

	}
}

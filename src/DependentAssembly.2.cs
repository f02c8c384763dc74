using System;
using System.Xml;
using System.Collections;
namespace SmartAssembly
{
	[Serializable]
	public sealed class DependentAssembly
	{
		public DependentAssembly(AssemblyIdentity id, XmlNode xndepa)
		{
			if(null == id)
				throw new ArgumentNullException("id", InnerHelper.StringTable.InvalidArgument);
			if((null == xndepa) || (!xndepa.Name.Equals("dependentAssembly", StringComparison.InvariantCultureIgnoreCase)))
				throw new ArgumentException("xndepa", InnerHelper.StringTable.InvalidNode);
				
			this._assemID = id;
			XmlNodeList xnl = xndepa.ChildNodes;
			foreach(XmlNode node in xnl)
			{
				if(String.Compare("codeBase", node.Name, true) != 0)
					this.SetBindingRedirects(node);
				else
					this.SetXmlCodeBase(node);
			}
		}
		
		public DependentAssembly(AssemblyIdentity ai, Version ver)
        {
            this._assemID = ai;
            SetXmlCodeBase(ver, null);
        }
        
        public DependentAssembly(AssemblyIdentity ai, Version ver, string uri)
        {
            this._assemID = ai;
            SetXmlCodeBase(ver, uri);
        }
        
        private void SetXmlCodeBase(Version ver, string uri)
        {
            if (ver == null)
                throw new ArgumentNullException("ver");
            if (uri == null)
                _xmlCodeBase.Add(new VersionCodeBase(ver, uri));
            else
            {
                int count = this._xmlCodeBase.Count;
                int idx;
                for (idx = 0; idx < count; idx++)
                {
                    VersionCodeBase vc = (VersionCodeBase)this._xmlCodeBase[idx];
                    if (ver.Equals(vc.Verion))
                        return;
                    if (ver.CompareTo(vc.Verion) < 0)
                        break;
                }
                _xmlCodeBase.Insert(idx, new VersionCodeBase(ver, uri));
            }
        }

        public BindingRedirect GetBindingRedirect(Version ver)
        {
            if(null != ver)
              foreach(BindingRedirect br in this._bindingRedirs)
              {
                  if( br.IsOldVersionMatched(ver) )
                      return br;
              }
            return null;
        }
        
		public string GetExactAssemblyUri(Version ver)
		{
			if((null == ver) || (0 == this._xmlCodeBase.Count))
				return null;
			
			int count = this._xmlCodeBase.Count;
			int idx;
			for (idx= 0; idx < count; idx ++)
			{
			    VersionCodeBase vc = (VersionCodeBase)this._xmlCodeBase[idx];
			    if (ver.Equals(vc.Verion))
			        return vc.CodeBase;
			    if (ver.CompareTo( vc.Verion) < 0)
			        break;
			}
			return null;
		}
		
		public Version GetNewestVersion()
		{
		    if (0 == this._xmlCodeBase.Count)
				return null;
			else
				return (this._xmlCodeBase[this._xmlCodeBase.Count - 1] as VersionCodeBase).Verion;
		}
	
		public AssemblyIdentity AssemblyIdentity
		{
		    get { return this._assemID; }
		}
		
		public BindingRedirect[] BindingRedirects
		{
			get
			{
				return this._bindingRedirs.ToArray(typeof(BindingRedirect)) as BindingRedirect[];
			}
		}

		#region private functions
		
		private void SetXmlCodeBase(XmlNode xndci)
		{
			XmlAttributeCollection xac = xndci.Attributes;
			if(null == xac)
				throw new ArgumentException(String.Format(InnerHelper.StringTable.XN_MissAttribute, "{version, href}", xndci.OuterXml));
			XmlAttribute xa = xac.GetNamedItem("version") as XmlAttribute;
			if(null == xa)
				throw new ArgumentException(String.Format(InnerHelper.StringTable.XN_MissAttribute, "version", xndci.OuterXml));
			Version version = new Version(xa.Value);
			
			xa = xac.GetNamedItem("href") as XmlAttribute;
			if(null == xa)
				throw new ArgumentException(String.Format(InnerHelper.StringTable.XN_MissAttribute, "href", xndci.OuterXml));
			// For version, the values is an array of four 16-bit integers in the form of <major>.<minor>.<build>.<revision>.
			this.SetXmlCodeBase(version, xa.Value);
		}
		
		private void SetBindingRedirects(XmlNode xndi)
		{
			if("bindingRedirect" != xndi.Name)
				throw new ArgumentException("xndi", InnerHelper.StringTable.InvalidNode);
			if(null == xndi)
				return;
			this._bindingRedirs.Add(new BindingRedirect(xndi, false));
		}

		#endregion

		AssemblyIdentity _assemID = null;
		VersionCodeBaseCollection _xmlCodeBase = new VersionCodeBaseCollection();
		ArrayList _bindingRedirs = new ArrayList();
	}	
}

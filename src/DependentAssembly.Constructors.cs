/*
 * Builds a DependentAssembly in one of two ways: from a dependentAssembly configuration element,
 * whose codeBase and bindingRedirect children become code bases and redirects, or directly from an
 * identity and a version with an optional URI. Code bases with a URI are kept sorted ascending by
 * version with no duplicates, while those without one are simply appended.
 */
using System;
using System.Xml;
using System.Collections;
namespace SmartAssembly
{
	[Serializable]
	public partial class DependentAssembly
	{
		public DependentAssembly(AssemblyIdentity id, XmlNode xndepa)
		{
			if(null == id)
				throw new ArgumentNullException("id", InnerHelper.StringTable.InvalidArgument);
			if((null == xndepa) || (!xndepa.Name.Equals("dependentAssembly", StringComparison.InvariantCultureIgnoreCase)))
				throw new ArgumentException(InnerHelper.StringTable.InvalidNode, "xndepa");
				
			this._identity = id;
			InnerConstructor();
			foreach(XmlNode node in xndepa.ChildNodes)
			{
				// Non-element children and the identity element are skipped, and codeBase is
				// matched case-insensitively. Every other element goes to SetBindingRedirects,
				// which throws unless its name is exactly bindingRedirect.
				if((XmlNodeType.Element != node.NodeType) || (AssemblyIdentity.XmlNodeName == node.Name))
					continue;
				if(String.Compare("codeBase", node.Name, true) != 0)
					this.SetBindingRedirects(node);
				else
					this.SetXmlCodeBase(node);
			}
		}
		
		public DependentAssembly(AssemblyIdentity ai, Version ver)
        {
            this._identity = ai;
            InnerConstructor();
            SetXmlCodeBase(ver, null);
        }
        
        public DependentAssembly(AssemblyIdentity ai, Version ver, string uri)
        {
            this._identity = ai;
            InnerConstructor();
            SetXmlCodeBase(ver, uri);
        }
        
        private void SetXmlCodeBase(Version ver, string uri)
        {
            if (ver == null)
                throw new ArgumentNullException("ver");
            // Without a URI the entry is appended as is, bypassing the ordering and duplicate
            // check.
            if (uri == null)
                _codeBases.Add(new CodeBase(ver, uri));
            else
            {
                int count = this._codeBases.Count;
                int idx;
                // Inserts before the first entry with a higher version, and an equal version keeps
                // the existing entry. Example: with 1.0 and 2.0 present, 1.5 goes to index 1 and a
                // second 2.0 is dropped.
                for (idx = 0; idx < count; idx++)
                {
                    CodeBase cb = (CodeBase)this._codeBases[idx];
                    if (ver.Equals(cb.Version))
                        return;
                    if (ver.CompareTo(cb.Version) < 0)
                        break;
                }
                _codeBases.Insert(idx, new CodeBase(ver, uri));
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
			// version and href are both required. A version string that Version cannot parse
			// throws before href is checked.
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
				throw new ArgumentException(InnerHelper.StringTable.InvalidNode, "xndi");
			if(null == xndi)
				return;
			// Redirects inside a dependentAssembly carry no name or token of their own, so
			// identity checking is off.
			this._redirects.Add(new BindingRedirect(xndi, false));
		}

		#endregion

	}	
}

using System;
using System.Globalization;
using System.Reflection;
namespace SmartAssembly
{
	/// <summary>
	/// The AssemblyIdentity class is used by ICheckManager and ILoadManager interface.
	/// It's the Identity Cards of an assembly.
	/// </summary> 
	[Serializable]
	public sealed class AssemblyIdentity
	{
		/// <summary>
		/// Initializes a new instance of the AssemblyIdentity.
		/// </summary>
		/// <param name="name">Name of the assembly.</param>
		/// <param name="publicKeyToken">String that specifying the public key token of the assembly as an array of eight bytes expressed in hexadecimal form (0-9, a-f, A-F) without 0x.</param>
		/// <param name="pubKeyTokenEncoding">String that specifying the encoding of the public key token.</param>
		public AssemblyIdentity(string name, string publicKeyToken, string pubKeyTokenEncoding)
		{
			this._name = name;
			this._pubKeyToken = publicKeyToken;
			this._pubKeyTokenEncoding = pubKeyTokenEncoding;
		}
		
		/// <summary>
		/// Initializes a new instance of the AssemblyIdentity, initialize it with an AssemblyName class.
		/// </summary>
		/// <param name="an">An AssemblyName class.</param>
		public AssemblyIdentity(AssemblyName an)
		{
			this._name = an.Name;
			string result = string.Empty;
			if((null != an.GetPublicKey()) && (an.GetPublicKey().Length > 0))
				result = InnerHelper.PublicKey2String(ref an);
			this._pubKeyToken = result;
			this._pubKeyTokenEncoding =  "hex";
		}
		
		/// <summary>
		/// Compare two AssemblyIdentity instance.
		/// </summary>
		/// <param name="obj">An AssemblyIdentity instance.</param>
		/// <returns>True: equalled. False: not equalled.</returns>
		public override bool Equals(object obj)
		{
			if(null == obj)
				return false;
			AssemblyIdentity ai = obj as AssemblyIdentity;
			if(null == ai)
				return false;
			int my_result = String.Compare(_name, ai._name, true);
			int other_result = String.Compare(_pubKeyToken, ai._pubKeyToken, true);
			
			if((0 == my_result) && (0 == other_result))
                return true;
			if (my_result == 0 && other_result != 0 && (_pubKeyToken == null || _pubKeyToken.Length == 0 || ai._pubKeyToken == null || ai._pubKeyToken.Length == 0))
			    return true;
		    
			return false;
		}
		
		public bool SmartEquals(AssemblyIdentity ai)
		{
		    if (ai == null)
		        return false;
			int my_result = String.Compare(_name, ai._name, true);
			int other_result = String.Compare(_pubKeyToken, ai._pubKeyToken, true);
			
			if((0 == my_result) && (0 == other_result))
                return true;

			if ((0 == my_result) && (0 != other_result) && ((_pubKeyToken == null) || (_pubKeyToken.Length == 0)))
                return true;

            return false;
		}

		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>A 32-bit signed integer hash code.</returns>
		public override int GetHashCode()
		{
			return this.ToString().ToLower().GetHashCode();
		}
		
		/// <summary>
		/// Converts the instance of this class to its equivalent for display.
		/// For example, the returned string in managed mode is "HelloWorld, PublicKeyToken=f16b8f98415eaf8e, Encoding=hex".
		/// </summary>
		/// <returns>A String containing the fields of the AssemblyIdentity class.</returns>
		public override string ToString()
		{
			return String.Format
				(CultureInfo.InvariantCulture,
				InnerHelper.StringTable.TmAssemblyIdentityString,
				_name, _pubKeyToken, _pubKeyTokenEncoding);
		}
		
		/// <summary>
		/// The Name of the assembly's identity
		/// </summary>
		public string Name
		{
			get { return this._name; }
		}
		
		/// <summary>
		/// The PublicKeyToken of the assembly's identity
		/// </summary>
		public string PublicKeyToken
		{
			get { return this._pubKeyToken; }
		}
		
		/// <summary>
		/// The PublicKeyTokenEncoding of the assembly's identity
		/// </summary>
		public string PublicKeyTokenEncoding
		{
			get { return this._pubKeyTokenEncoding; }
		}
		
		public bool NotCheckRemoteWhileMatched
		{
			get { return _notChkRem; }
			set { _notChkRem = value; }
		}
		
		private string _name = null;
		private string _pubKeyToken = null;
		private string _pubKeyTokenEncoding = "hex";
		private bool _notChkRem = SmartAssemblyManager.DefaultNotCheckRemoteWhileMatched;
	}
}

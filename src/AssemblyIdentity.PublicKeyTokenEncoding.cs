using System;
using System.Globalization;
using System.Reflection;
namespace SmartAssembly
{
	/// <summary>
	/// The AssemblyIdentity class is used by ICheckManager and ILoadManager interface.
	/// It's the Identity Cards of an assembly.
	/// </summary> 
	public partial class AssemblyIdentity
	{
		/// <summary>
		/// The PublicKeyTokenEncoding of the assembly's identity
		/// </summary>
		public string PublicKeyTokenEncoding
		{
			get { return this._pubKeyTokenEncoding; }
		}
		
		private string _pubKeyTokenEncoding = "hex";
	}
}

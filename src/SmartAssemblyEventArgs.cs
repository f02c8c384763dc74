/*
 * Defines the argument objects passed to download event handlers. Each one carries a context
 * object and a Handled flag that starts true. The cancel and progress variants take a
 * SmartAssemblyEventArgs as their context and add a Cancel flag that the raising code reads back
 * after handlers run.
 */
using System;

namespace SmartAssembly
{
	public abstract class SmartAssemblyBaseEventArgs :EventArgs
	{
		private readonly object _context;

		/// <summary>
		/// Starts true, so a handler that leaves it alone counts as having handled the event.
		/// </summary>
		private bool _handled=true;

		protected SmartAssemblyBaseEventArgs(object context)
		{
			this._context = context;

		}

		public object Context 
		{
			get {return _context;}
		}

		public bool Handled
		{
			get {return _handled;}
			set {_handled = value;}
		}
	}

	public class SmartAssemblyEventArgs: SmartAssemblyBaseEventArgs
	{
		private readonly AssemblyIdentity _ai;
		private readonly Version _version;
		private string _localFilePath;
		private string _uri;

		public SmartAssemblyEventArgs(
			object context, 
			AssemblyIdentity identity,
			Version version)
			: base(context)
		{
			_ai = identity;
			_version= version;
		}

		public AssemblyIdentity AssemblyIdentity 
		{
			get {return _ai;}
		}

		public Version Version
		{
			get {return _version;}
		}

		public string LocalFilePath
		{
			get {return _localFilePath;}
			set {_localFilePath = value;}
		}

		public string URI
		{
			get {return _uri;}
			set {_uri = value;}
		}
	}

	public class SmartAssemblyCancelEventArgs : SmartAssemblyBaseEventArgs
	{
		protected bool Handled;
		private bool _cancel = false;

		public SmartAssemblyCancelEventArgs(SmartAssemblyEventArgs sa):base(sa)
		{
		}

		/// <summary>
		/// The constructor takes a SmartAssemblyEventArgs, so this cast returns that object, or
		/// null if null was passed.
		/// </summary>
		public new SmartAssemblyEventArgs Context 
		{
			get {return base.Context as SmartAssemblyEventArgs;}
		}

		public bool Cancel 
		{
			get {return _cancel;}
			set {_cancel = value;}
		}
	}

	public class DownloadProgressEventArgs: SmartAssemblyBaseEventArgs
	{
		private readonly int _current;
		private readonly int _upperBound;		
		private string _msg = null;
		private bool _cancel = false;

		/// <summary>
		/// current and upperBound are byte counts; the progress form uses upperBound as the bar's
		/// maximum and skips the bar when it is -1.
		/// </summary>
		public DownloadProgressEventArgs(SmartAssemblyEventArgs sa, int current, int upperBound):base(sa)
		{
			_msg =string.Empty;
			_current=current;
			_upperBound= upperBound;				
		}

		public new SmartAssemblyEventArgs Context 
		{
			get {return base.Context as SmartAssemblyEventArgs;}
		}

		public bool Cancel 
		{
			get {return _cancel;}
			set {_cancel = value;}
		}

		public string Message
		{
			get {return _msg;}
			set {_msg = value;}
		}

		public int Current 
		{
			get {return _current;}
		}

		public int UpperBound
		{
			get {return _upperBound;}
		}
	}
}

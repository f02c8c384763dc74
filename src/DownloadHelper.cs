using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

namespace SmartAssembly
{
	internal class DownloadHelper
	{
		private string _userAgent = null;
		public string UserAgent { 
			get {return _userAgent;}
			set {_userAgent=value;}
		}

		private System.Collections.ArrayList _filesNotFound = System.Collections.ArrayList.Synchronized(new ArrayList());
		private System.Collections.ArrayList _serversNotWorked = System.Collections.ArrayList.Synchronized(new ArrayList());
		private System.Collections.ArrayList _downloadedUris = System.Collections.ArrayList.Synchronized(new ArrayList());

		private string _downloadKey = null;

		private System.IO.FileInfo _partFileInfo = null;
		private string _partialFileExt =".par";
		public readonly byte[] PartialFileHeader = new byte[]{(byte)'P',(byte)'F'};

		private int _timeout = SmartAssemblyManager.DefaultHttpRequestTimeout;
		/// <summary>
		/// In milliseconds. -1 for infinite wait..
		/// </summary>
		public int Timeout 
		{
			get {return _timeout;}
			set {_timeout = value;}
		}


		private int _lestStepsToShowProgress = SmartAssemblyManager.DefaultLestStepsToShowProgress;
		public int LestStepsToShowProgress {
			get {return _lestStepsToShowProgress;}
			set {_lestStepsToShowProgress=value;}
		}


		private ProxyMode _proxyMode = ProxyMode.None;
		public ProxyMode ProxyMode
		{
			get {return _proxyMode;}
			set {_proxyMode = value;}
		}

		private bool _downNewerOnly = false;
		public bool DownloadNewerOnly
		{
			get {return _downNewerOnly;}
			set {_downNewerOnly = value; }
		}


		private int _bufSize = SmartAssemblyManager.DefaultDownloadBufferSize;
		/// <summary>
		/// In bytes
		/// </summary>
		public int DownloadBufferSize
		{
			get {return _bufSize;}
			set 
			{
				if(_bufSize == value)return;
				if(value <= 0) throw new Exception( string.Format("Invalid argument ({0})",value) );
			
				_bufSize =  value;
				_buffer= new byte[_bufSize];
			}
		}

		private PartialFileHeadInfo _partHeadInfo = new PartialFileHeadInfo();
		private DownloadProgressForm _progressForm =new DownloadProgressForm();

		private SmartAssemblyEventArgs _sa = null;
		private event DownloadProgressEventHandler _downloading;
		/// <summary>
		/// Raised while downloading. A handler that leaves "Handled" set replaces
		/// the built-in progress form with its own progress view; setting "Cancel"
		/// stops the download.
		/// </summary>
		public event DownloadProgressEventHandler Downloading 
		{
			add {_downloading =  (DownloadProgressEventHandler)Delegate.Combine(_downloading,value); } 
			remove {_downloading = (DownloadProgressEventHandler)Delegate.Remove(_downloading,value); } 
		}

		private event SmartAssemblyEventHandler _downloadCompleted;
		public event SmartAssemblyEventHandler DownloadCompleted 
		{
			add{_downloadCompleted =  (SmartAssemblyEventHandler)Delegate.Combine(_downloadCompleted,value); } 
			remove{_downloadCompleted =  (SmartAssemblyEventHandler)Delegate.Remove(_downloadCompleted,value); } 
		}

		private event SmartAssemblyCancelEventHandler _beforeDownload;
		public event SmartAssemblyCancelEventHandler BeforeDownload
		{
			add{_beforeDownload =  (SmartAssemblyCancelEventHandler)Delegate.Combine(_beforeDownload,value);}
			remove{_beforeDownload = (SmartAssemblyCancelEventHandler)Delegate.Remove(_beforeDownload,value);}
		}

		private event SmartAssemblyEventHandler _afterDownload;
		public event SmartAssemblyEventHandler AfterDownload
		{
			add{_afterDownload =  (SmartAssemblyEventHandler)Delegate.Combine(_afterDownload,value);}
			remove{_afterDownload =  (SmartAssemblyEventHandler)Delegate.Remove(_afterDownload,value);}
		}

		private byte[] _buffer = null;

		public void DownloadFile(SmartAssemblyEventArgs sa)
		{
			lock(this)
			{
				_downloadKey = sa.URI+" -> "+sa.LocalFilePath;
				InnerHelper.TraceLine("Trying to download: "+_downloadKey);
			
				_sa = sa;

				if( _downloadedUris.Contains(_downloadKey) )
				{
					InnerHelper.TraceLine("The file had been downloaded before!");
					return;
				}
				Uri uri = new Uri(sa.URI);
			
				string uriScheme = uri.Scheme;
				if(uriScheme == Uri.UriSchemeHttp || uriScheme == Uri.UriSchemeHttps)
					InnerDownloadViaHttp(uri,sa.LocalFilePath);
				else	
					throw new Exception("Unknown URI type - "+sa.URI);
			}
		}

		public string Download(string uriString)
		{
			HttpWebRequest req = null;
			HttpWebResponse wResp = null;
			Stream upStream = null;

			string result = String.Empty;

			try
			{
				lock(this)
				{
					Uri uri = new Uri(uriString);

					req = InnerCreateRequest(uri);					
					wResp = InnerGetResponse(req);
				
					upStream = wResp.GetResponseStream();
					if(_buffer == null) _buffer = new byte[_bufSize];
					System.Text.Decoder decoder = System.Text.Encoding.Default.GetDecoder();
					while(true)
					{
						int nRead = upStream.Read(_buffer,0,_bufSize);
						if(nRead == 0) break;
						char[] chars = new char[System.Text.Encoding.Default.GetMaxCharCount(nRead)];
						result = result + new string(chars, 0, decoder.GetChars(_buffer,0,nRead,chars,0));
					}
					return result;
				}
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				if(upStream != null)
					upStream.Close();
				if(wResp != null)
					wResp.Close();
				if(req != null)
					req.Abort();
			}
		}

		protected HttpWebRequest InnerCreateRequest(Uri uri)
		{
			bool isUriError =  _filesNotFound.Contains(uri.AbsoluteUri);
			if(!isUriError)
				isUriError =  _serversNotWorked.Contains(uri.Host);
			if(isUriError)
				throw new Exception("The uri did not work before, see previous trace for detail!");

			HttpWebRequest req = WebRequest.Create(uri) as HttpWebRequest;
			req.KeepAlive = true;
			if(_userAgent!=null && _userAgent.Length > 0)req.UserAgent = _userAgent;
			if(this._timeout> 0)req.Timeout = this.Timeout;
			
			if(  ProxyMode.System != this.ProxyMode )
				req.Proxy= GlobalProxySelection.GetEmptyWebProxy();
			return req;
		}

		protected HttpWebResponse InnerGetResponse(HttpWebRequest req)
		{
			try
			{
				HttpWebResponse resp = req.GetResponse() as HttpWebResponse;
				return resp;
			}catch( WebException e)
			{
				if(e.Response != null)
				{
					// An error to a Range request is about the range: the full download asks again.
					if(null == req.Headers[HttpRequestHeader.Range])
						_filesNotFound.Add(req.RequestUri.AbsoluteUri);
					e.Response.Close();
				}
				else
					_serversNotWorked.Add(req.RequestUri.Host);

				throw e;
			}
		}

		protected void InnerDownloadViaHttp(Uri uri, string fileName)
		{
			_partFileInfo = new FileInfo(fileName+this._partialFileExt);
			
			// resume from part
			if(_partFileInfo.Exists)
			{
				int offSet = 0;
				InnerHelper.TraceLine("Partial file exists, trying to load it...");
				FileStream fsPart = InnerReadPartialFile( ref offSet );
				if(fsPart != null && offSet > 0)
				{
					HttpWebRequest req = null;
					HttpWebResponse wResp =null;
					try
					{
						req = InnerCreateRequest(uri);
						req.AddRange(offSet);

						wResp = InnerGetResponse(req);

						if( wResp.LastModified == _partHeadInfo.Time && ( wResp.ContentLength+offSet == _partHeadInfo.Length) )
						{
							InnerReallyDownload(wResp,fsPart,fileName);
							return;
						}
					}
					catch(Exception e)
					{	
						InnerHelper.TraceLine(e.ToString());
					}
					finally
					{
						if(wResp != null)
							wResp.Close();
						if(req != null)
							req.Abort();

						fsPart.Close();
					}
				}
			}
			else
			{
				if(!Directory.Exists(_partFileInfo.DirectoryName)) Directory.CreateDirectory(_partFileInfo.DirectoryName);
			}

			InnerDownloadViaHttpRestart(uri,fileName);
		}

		protected void InnerDownloadViaHttpRestart(Uri uri, string fileName)
		{
			HttpWebRequest req = null;
			HttpWebResponse wResp =null;
			FileStream fsPart = null;

			try
			{
				req = InnerCreateRequest(uri);
				wResp = InnerGetResponse(req);

				_partHeadInfo.Length= (uint) wResp.ContentLength;
				_partHeadInfo.Time = wResp.LastModified;

				if( !NeedDownload(fileName,_partHeadInfo) )
					return;

				fsPart = InnerCreatePartialFile(_partHeadInfo);

				InnerReallyDownload(wResp, fsPart,fileName);

			}catch(System.Exception e)
			{
				throw e;
			}
			finally
			{
				if(wResp != null)
					wResp.Close();
				if(req != null)
					req.Abort();

				if(fsPart != null)
					fsPart.Close();
			}
		}

		protected FileStream InnerCreatePartialFile(PartialFileHeadInfo phi)
		{
			FileStream fsPart = _partFileInfo.Open(FileMode.Create,FileAccess.ReadWrite,FileShare.Read);
			foreach(byte h in PartialFileHeader)
				fsPart.WriteByte(h);

			MemoryStream ms = new MemoryStream((int)PartialFileHeadInfo.Size);

			BinaryWriter bw = new BinaryWriter(ms);
			bw.Write(phi.Length);
			bw.Write(phi.Time.ToBinary());
			bw.Flush();

			int len = (int)PartialFileHeadInfo.Size - (int)ms.Length - PartialFileHeader.Length;
			if(len<0) throw new System.Exception("The PartialFileHeadInfo.Size is too small!");

			byte[] wt = new byte[len];
			ms.Write(wt,0,len);

			ms.WriteTo(fsPart);

			return fsPart;
		}

		protected FileStream InnerReadPartialFile(ref int offset)
		{
			System.Diagnostics.Debug.Assert(_partFileInfo.Exists);
			
			bool open = true;
			FileStream fsPart = null;

			try
			{
				fsPart = _partFileInfo.Open(FileMode.Open,FileAccess.ReadWrite,FileShare.Read);

				offset = (int)fsPart.Length - (int)PartialFileHeadInfo.Size ;
				if(offset <= 0) return null;
				
				// read head
				byte[] hbuf = new byte[PartialFileHeadInfo.Size];
				int nRead = fsPart.Read(hbuf,0,(int)PartialFileHeadInfo.Size );					
				if(nRead != PartialFileHeadInfo.Size) return null;

				for(int i=0;i<this.PartialFileHeader.Length ;i++)
					if(hbuf[i] != this.PartialFileHeader[i]) return null;

				MemoryStream ms = new MemoryStream(hbuf,this.PartialFileHeader.Length,hbuf.Length-this.PartialFileHeader.Length);
				try
				{
					BinaryReader br = new BinaryReader(ms);
					PartialFileHeadInfo phi = new PartialFileHeadInfo();
					phi.Length = br.ReadUInt32();
					phi.Time = DateTime.FromBinary(br.ReadInt64());
					_partHeadInfo = phi;
				}
				catch 
				{
					return null;
				}

				fsPart.Seek(0,SeekOrigin.End);
				open = false;
			}
			catch(Exception e)
			{
				InnerHelper.TraceLine(e.ToString());
			}
			finally
			{
				if(open && fsPart != null){fsPart.Close(); fsPart = null;}
			}

			return fsPart;
		}

		private bool NeedDownload(string fileName,PartialFileHeadInfo phi )
		{
			DateTime dt = phi.Time;
			int length = (int)phi.Length;

			FileInfo fileInfo = new FileInfo( fileName );
			bool localOK = fileInfo.Exists;
			
			// Time
			if(localOK)localOK = _downNewerOnly? (fileInfo.LastWriteTime >= dt): fileInfo.LastWriteTime.Equals(dt); 
			
			if(localOK)localOK = fileInfo.Length == length;

			if(localOK)
			{
				InnerLocalFileOK();				
				InnerHelper.TraceLoadLogic( "The local file is newest, not need to download!");
			}

			return !localOK;
		}

		private void InnerReallyDownload(WebResponse wResp, FileStream stream, string localFile)
		{
			Stream upStream = null;

			int len = (int) wResp.ContentLength;
			int finalLength = (int) _partHeadInfo.Length ;

			int offset = finalLength - len;
			int current = offset;
#if DEBUG
			System.Diagnostics.Debug.Assert( current >= 0);
#endif
			bool needShow = ( len > _bufSize * _lestStepsToShowProgress);

			try
			{
				// before download event
				SmartAssemblyCancelEventArgs be = new SmartAssemblyCancelEventArgs(_sa);
				OnBeforeDownload( be ,needShow);
				if(be.Cancel)
					return;

				InnerHelper.TraceLine( String.Format("Download started at(bytes): {0:##,#}",offset) );

				upStream = wResp.GetResponseStream();
				if(_buffer == null) _buffer = new byte[_bufSize];
				while(true)
				{
					int nRead = upStream.Read(_buffer,0,_bufSize);
					if(nRead == 0) break;

					stream.Write(_buffer,0,nRead);
					current+=nRead;
					if(needShow)
					{
						DownloadProgressEventArgs de = new DownloadProgressEventArgs(_sa,current,finalLength);
						OnDownloading(de);

						if(de.Cancel)
						{
							InnerHelper.TraceLine( "Downloading has been cancelled!" );
							return;
						}
					}
				}

#if DEBUG
				System.Diagnostics.Debug.Assert(finalLength== stream.Length - PartialFileHeadInfo.Size);
#endif
				InnerHelper.TraceLine(string.Format("Download completed, bytes downloaded: {0:##,#}/{1:##,#}",len-offset,len));

				InnerSaveToLocalFile(localFile,stream);

				stream.Close(); stream=null;
				System.Diagnostics.Debug.Assert(_partFileInfo != null);
				_partFileInfo.Delete();

				// All done, and save to local file
				InnerLocalFileOK();

				// download completed.
				OnDownloadCompleted(_sa);
				
			}catch(Exception e)
			{
				throw e;
			}
			finally
			{
				if(upStream != null) upStream.Close();
				OnAfterDownload(_sa,needShow);			
			}
		}

		private void InnerSaveToLocalFile(string localFile, FileStream fsPart)
		{
			FileStream fsLocal=null;

			try
			{
				fsLocal =new FileStream(localFile,FileMode.Create,FileAccess.Write,FileShare.Read);
				fsPart.Seek(PartialFileHeadInfo.Size,SeekOrigin.Begin);
				if(_buffer == null) _buffer = new byte[_bufSize];
				while(true)
				{
					int nRead = fsPart.Read(_buffer,0,_bufSize);
					if(nRead == 0) break;
					fsLocal.Write(_buffer,0,nRead);
				}
				fsLocal.Flush();
				fsLocal.Close();

				System.IO.File.SetLastWriteTime(localFile,_partHeadInfo.Time);
			}catch(Exception e)
			{
				if(fsLocal != null) fsLocal.Close();
				throw e;
			}
		}

		private void InnerLocalFileOK()
		{
			_downloadedUris.Add(_downloadKey);
		}
	
		protected void OnBeforeDownload(SmartAssemblyCancelEventArgs e,bool show)
		{
			if(this._beforeDownload!=null)
			{
				e.Handled= true;
				this._beforeDownload(this,e);
				if(e.Handled || e.Cancel )
					return;
			}
			
			if(show) this._progressForm.ShowForm(e.Context);
		}

		protected void OnAfterDownload(SmartAssemblyEventArgs e,bool show)
		{
			if(this._afterDownload!=null)
			{
				e.Handled = true;
				this._afterDownload(this,e);
				if(e.Handled)
					return;

				e.Handled = true;
			}

			if(show) this._progressForm.HideForm();
		}

		protected void OnDownloadCompleted(SmartAssemblyEventArgs e)
		{
			if(this._downloadCompleted!=null)
			{
				e.Handled= true;
				this._downloadCompleted(this,e);
			}
			else
				e.Handled = true;
		}

		protected void OnDownloading(DownloadProgressEventArgs e)
		{
			if(this._downloading!=null)
			{
				e.Handled = true;
				this._downloading(this,e);
				if(e.Handled)
					return;

				e.Handled = true;
			}

			this._progressForm.SetProgress(e);		
		}
	}

	[Serializable]
	internal class PartialFileHeadInfo : ISerializable
	{
		public const uint Size = 512;
		public uint Length=0;
		public DateTime Time = DateTime.MinValue;

		public PartialFileHeadInfo(){}

		public PartialFileHeadInfo(SerializationInfo info, StreamingContext context)
		{
			this.Length  =(uint) info.GetValue("Length",typeof(uint));
			this.Time  =(DateTime) info.GetValue("Time",typeof(DateTime));
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue( "Length", this.Length);
			info.AddValue("Time",this.Time);
		}
	}
}

// Stand-in for the remote file server, which can't be had here. It hosts Service.asmx (Service.cs)
// with the framework's System.Web on an HttpListener, and serves the files of a local folder:
//   mono stubs/FileServer/bin/FileServer.exe ROOT HOST PORT
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace FileServer
{
	/// <summary>
	/// Lives in the ASP.NET application domain of the folder above bin/, where Service.asmx is.
	/// </summary>
	public class Host : MarshalByRefObject
	{
		static void Main(string[] args)
		{
			string sSite = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Host).Assembly.Location));
			Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", sSite);
			host.Start(args[0], "http://" + args[1] + ":" + args[2] + "/");
			Console.WriteLine("The file server on " + args[1] + ":" + args[2] + " serves " + args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		public void Start(string sRoot, string sPrefix)
		{
			Service.Root = Path.GetFullPath(sRoot);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(sPrefix);
			listener.Start();
			listener.BeginGetContext(OnRequest, listener);
		}

		private void OnRequest(IAsyncResult ar)
		{
			HttpListener listener = (HttpListener)ar.AsyncState;
			listener.BeginGetContext(OnRequest, listener);
			HttpRuntime.ProcessRequest(new Request(listener.EndGetContext(ar)));
		}

		public override object InitializeLifetimeService()
		{
			return null;
		}
	}

	/// <summary>
	/// One HTTP request for ASP.NET. The last part of the path names the page, so the service answers
	/// at any address that ends in Service.asmx.
	/// </summary>
	class Request : SimpleWorkerRequest
	{
		private readonly HttpListenerContext m_Context;
		private readonly byte[] m_abBody;

		public Request(HttpListenerContext context)
			: base(Path.GetFileName(context.Request.Url.AbsolutePath), context.Request.Url.Query.TrimStart('?'), null)
		{
			m_Context = context;
			MemoryStream ms = new MemoryStream();
			context.Request.InputStream.CopyTo(ms);
			m_abBody = ms.ToArray();
		}

		public override string GetHttpVerbName() { return m_Context.Request.HttpMethod; }
		public override string GetKnownRequestHeader(int index) { return m_Context.Request.Headers[GetKnownRequestHeaderName(index)]; }
		public override string GetUnknownRequestHeader(string name) { return m_Context.Request.Headers[name]; }
		public override byte[] GetPreloadedEntityBody() { return m_abBody; }
		public override bool IsEntireEntityBodyIsPreloaded() { return true; }
		public override void SendStatus(int statusCode, string statusDescription) { m_Context.Response.StatusCode = statusCode; }
		public override void SendUnknownResponseHeader(string name, string value) { }
		public override void SendResponseFromMemory(byte[] data, int length) { m_Context.Response.OutputStream.Write(data, 0, length); }
		public override void EndOfRequest() { m_Context.Response.Close(); }

		public override void SendKnownResponseHeader(int index, string value)
		{
			if (index == HeaderContentType)
				m_Context.Response.ContentType = value;
		}
	}
}

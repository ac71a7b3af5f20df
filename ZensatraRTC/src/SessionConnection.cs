/*
 * Bridges a native WebRTC session to managed transports: an ordered stream channel and an
 * unordered datagram channel. Outgoing bytes never go into the wrapped memory streams; both stream
 * classes hand them to the send callbacks held by the owning WebRTCSessionConnection. Incoming
 * ordered data is read back from a shared MemoryStream with a private read cursor, and incoming
 * unordered data enters through the static OnUnordered. The connection's constructor must run
 * before either static stream field is used, and each new connection replaces both.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using Zensatra.MessageQueue;
using UnityEngine;

namespace Zensatra.RTC
{
	public delegate void SendCallBack(byte[] data, int length);

	public class WebRTCUdpStream : CustomUdpTransport
	{
		WebRTCSessionConnection connection;
		public MemoryStream inputStream { get; set; }
		public ReceiveCallback receiveUnorderedCallback { get; set; }

		~WebRTCUdpStream()
		{
			Dispose(false);
		}
		public void Dispose(bool disposing)
		{
		}
		public WebRTCUdpStream(WebRTCSessionConnection connection, MemoryStream inputStream) 
		{
			this.connection = connection;
			this.inputStream = inputStream;
		}
		/// <summary>
		/// Outgoing datagrams skip inputStream and go straight to the connection's unordered send
		/// callback.
		/// </summary>
		public void Send(Byte[] buffer, int totalLength)
		{
			connection.sendUnordederdCallback(buffer, totalLength);
		} 
	}
	public class WebRTCTcpStream : Stream 
	{
		WebRTCSessionConnection connection;
		/// <summary>
		/// Read cursor kept apart from innerTcp.Position, so data that other code appends to
		/// innerTcp does not move where the next Read starts.
		/// </summary>
		long readPosition = 0;
		bool isDisposed;

		public MemoryStream innerTcp;

		public WebRTCTcpStream(WebRTCSessionConnection connection, MemoryStream inputSream) 
		{

			this.connection = connection;
			innerTcp = inputSream;
		}
		~WebRTCTcpStream()
		{
			Debug.Log("### Deleting TCP WebRTC stream");
			Dispose(false);
		}
		protected override void Dispose(bool disposing) 
		{
			isDisposed = true;
			Debug.Log("### Disposing TCP WebRTC stream");
			base.Dispose(disposing);
		}
		public override void SetLength(long length) 
		{
			innerTcp.SetLength(length);
		}
		public override bool CanRead 
		{
			get { return innerTcp.CanRead; }
		}
		public override bool CanSeek 
		{
			get { return innerTcp.CanSeek; }
		}
		public override bool CanWrite 
		{
			get { return innerTcp.CanWrite; }
		}
		public override void Flush() {
			innerTcp.Flush();
		}
		public override long Length 
		{
			get { return innerTcp.Length; }
		}
		public override long Position {
			get { return innerTcp.Position; }
			set { innerTcp.Seek(value, SeekOrigin.Begin); }
		}
		/// <summary>
		/// Restores the saved cursor, reads, then saves the new cursor. For example, with 10 bytes
		/// in innerTcp and readPosition 4, a Read for 8 returns 6 and leaves readPosition at 10.
		/// The lock makes this sequence atomic only against other code that locks the same stream.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count) 
		{
			// Once Cleanup has disposed the stream, every Read fails instead of reading further.
			if (isDisposed)
			{
				throw new IOException("Unexpected EOF.");
			}
			lock(innerTcp) 
			{
				innerTcp.Position = readPosition;
				int r = innerTcp.Read(buffer, offset, count);
				readPosition = innerTcp.Position;
				return r;
			}
		}
		public override long Seek(long offset, SeekOrigin origin) 
		{
			return innerTcp.Seek(offset, origin);
		}
		public override void Write(byte[] buffer, int offset, int count) 
		{
			// The callback reads from the start of its array, so a slice at a nonzero offset is
			// copied to a new array first.
			byte[] data = buffer;
			// With offset 0 the original array is passed unchanged, so it may be longer than count
			// and the callback must respect the length argument.
			if (offset != 0)
			{
				data = new byte[count];
				Array.Copy(buffer, offset, data, 0, count);
			}
			connection.sendOrdederdCallback(data, count);
		}
	} 

	public class WebRTCSessionConnection
	{
		public SendCallBack sendOrdederdCallback;
		public SendCallBack sendUnordederdCallback;
		public static WebRTCUdpStream customUdpStream;
		public static WebRTCTcpStream customTcpStream;
		[DllImport("gluewebrtc", CallingConvention = CallingConvention.StdCall)]
        private static extern int initialize(string channelName, string accessKey, string secretKey, string awsRegion, string caCertPath, string logFilePath);

		[DllImport("gluewebrtc")]
		public static extern int cleanup();

		[DllImport("gluewebrtc")]
		public static extern int sendTcpMessage(byte[] message, uint length);

		[DllImport("gluewebrtc")]
		public static extern int sendUdpMessage(byte[] message, uint length);

		/// <summary>
		/// Assigns the static stream fields, so OnUnordered and any user of customTcpStream see
		/// only the most recent connection.
		/// </summary>
		public WebRTCSessionConnection(string channelName, string applicationResourcePath, SendCallBack controlCallback, SendCallBack orderedCallback, SendCallBack unorderedCallback, MemoryStream orderedInputStream, MemoryStream unorderedInputStream) 
		{
			sendOrdederdCallback = orderedCallback;
			sendUnordederdCallback = unorderedCallback;

			customTcpStream = new WebRTCTcpStream(this, orderedInputStream);
			customUdpStream = new WebRTCUdpStream(this, unorderedInputStream);			
        }

		/// <summary>
		/// Requires a connection to have been constructed and receiveUnorderedCallback to be set;
		/// each received datagram is passed on as is.
		/// </summary>
		public static void OnUnordered(byte[] data, int length) 
		{
			customUdpStream.receiveUnorderedCallback(data, length);
		}
		/// <summary>
		/// Disposing the ordered stream makes later reads from it throw IOException; the unordered
		/// stream is left untouched.
		/// </summary>
		public void Cleanup() 
		{
			UnityEngine.Debug.Log("### WebRTC Session connection cleanup!");
			customTcpStream.Dispose();
		}
	}
}

/*
 * Receives UDP broadcast messages through a single-slot hand-off. Listen binds the socket. The
 * first Receive call starts a background thread that fills bytes_received and remoteEP from the
 * socket. Each Receive takes and clears that slot, parses it as a PB_BcastMsg and, on the first
 * message, records the sender's IP in DynonController and configures it.
 */
using System;
using System.Net.Sockets;
using System.Net;
using Solrator;
using System.Threading;
using lorriRo.Application;

namespace lorriRo.Adsb.Dynon
{
	public class SkyViewWiFi_UDPClient
	{
		private UdpClient udpClient;
		private byte[] bytes_received;
		private IPEndPoint remoteEP;
		private bool receiving;
		private object receivingLocker = new object();
		private Thread thread;
		/// <summary>
		/// Deadline after which the receive thread may replace a datagram nobody has taken. It is
		/// set 1200 ms after each receive.
		/// </summary>
		private Time TIMEOUT;

		public void Listen(int port)
		{
			udpClient = new UdpClient(port, AddressFamily.InterNetwork);
			udpClient.EnableBroadcast = true;
		}
		public void Close()
		{
			if (udpClient != null)
			{
				udpClient.Close();
				udpClient = null;
				System.Threading.Thread.Sleep(20);
				if (thread != null)
				{
					thread.Abort();
				}
			}
		}
		/// <summary>
		/// Returns null when not listening, when nothing has arrived yet, or on any error. Callers
		/// poll it repeatedly.
		/// </summary>
		public PB_BcastMsg Receive(ref IPEndPoint remoteEP, out byte[] bytes_in)
		{
			PB_BcastMsg returnValue = null;
			try
			{
				if (udpClient == null)
				{
					bytes_in = null;
					return null;
				}
				if (thread == null)
				{
					thread = new Thread(_Receive);
					ThreadHandler.AddShutdownThread(thread, _ShutDown);
					thread.Name = "UDP receive thread";
					thread.Priority = ThreadPriority.AboveNormal;

					thread.Start();
				}
				receiving = true;
				// A single 10 ms wait, not a loop, so an empty slot afterwards just yields null.
				if (bytes_received == null)
				{
					Thread.Sleep(10);
				}
				receiving = false;

				bytes_in = bytes_received;
				// Emptying the slot lets the receive thread block for the next datagram.
				bytes_received = null;

				if (bytes_in == null)
				{
					return null;
				}

				returnValue = PB_BcastMsg.Parser.ParseFrom(bytes_in);
				// The sender the receive thread recorded (the parameter of the same name hid it).
				remoteEP = this.remoteEP;

				if (DynonController.DynonIpAddress == null)
				{
					// Keeps the part before the colon, turning "host:port" into just the host.
					DynonController.DynonIpAddress = (this.remoteEP.ToString().Split(':'))[0];
					DynonController.ConfigureDynon();
				}
				
			}
			catch (Exception e)
			{
				Log.Error("Thread", e);
				bytes_in = null;
				return null;
			}
			return returnValue;
		}

		/// <summary>
		/// Registered as the shutdown callback, so closing the socket ends the receive thread's
		/// blocking Receive with an exception.
		/// </summary>
		private void _ShutDown()
		{
		  udpClient.Close();
		}
		public void _Receive()
		{
			try
			{
				while (udpClient != null)
				{
					byte[] bytes = bytes_received;
					// Receives again only when the slot is empty or the last datagram has gone
					// unclaimed past TIMEOUT.
					if (bytes == null || Time.ApplicationTime > TIMEOUT)
					{
						bytes = udpClient.Receive(ref remoteEP);
						bytes_received = bytes;
						TIMEOUT = Time.ApplicationTime + Time.FromMilliseconds(1200);
					}
					// Stops the loop from spinning while a datagram waits to be taken.
					System.Threading.Thread.Sleep(1);
				}
			}
			catch (Exception ex)
			{
				// Any exception, including the one from a closed socket, ends the thread after
				// logging.
				Log.Error("verify .NET Compact framework supportsd thread.abort for >50ms", new object[] { bytes_received, TIMEOUT, ex });
			}
		}
	}
}

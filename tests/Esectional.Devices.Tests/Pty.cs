using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Esectional.Devices.Tests
{
	/// <summary>
	/// A pseudo-terminal: the code opens Name as its serial port, the test plays the device on
	/// the other side. The test keeps the device side open in raw mode so bytes pass unchanged.
	/// </summary>
	sealed class Pty : IDisposable
	{
		[DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
		[DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
		[DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
		[DllImport("libc")] static extern IntPtr ptsname(int fd);
		[DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
		[DllImport("libc")] static extern int close(int fd);
		[DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
		[DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
		[DllImport("libc")] static extern int poll(int[] fds, uint nfds, int timeout);
		[DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
		[DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
		[DllImport("libc")] static extern void cfmakeraw(byte[] termios);
		[DllImport("libc")] static extern int fcntl(int fd, int cmd, int arg);

		const int O_RDWR = 2, O_NOCTTY = 0x100, O_NONBLOCK = 0x800, F_SETFL = 4;
		readonly int master, slave;
		public readonly string Name;

		public Pty()
		{
			master = posix_openpt(O_RDWR | O_NOCTTY);
			grantpt(master);
			unlockpt(master);
			Name = Marshal.PtrToStringAnsi(ptsname(master));
			slave = open(Name, O_RDWR | O_NOCTTY);
			// A device whose bytes nobody reads drops them instead of blocking the test.
			fcntl(master, F_SETFL, O_RDWR | O_NONBLOCK);
			foreach (int fd in new[] { master, slave })
			{
				var t = new byte[128];
				tcgetattr(fd, t);
				cfmakeraw(t);
				tcsetattr(fd, 0, t);
			}
		}

		public void Send(byte[] bytes)
		{
			write(master, bytes, (IntPtr)bytes.Length);
		}

		/// <summary>Reads what the code wrote until the text holds `until` or the time is up.</summary>
		public string ReadUntil(string until, int milliseconds)
		{
			var text = new StringBuilder();
			var buffer = new byte[4096];
			var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
			while (!text.ToString().Contains(until) && DateTime.UtcNow < end)
			{
				var fds = new[] { master, 1 };
				if (poll(fds, 1, 100) > 0)
				{
					long n = (long)read(master, buffer, (IntPtr)buffer.Length);
					if (n > 0)
						text.Append(Encoding.ASCII.GetString(buffer, 0, (int)n));
				}
			}
			return text.ToString();
		}

		public void Dispose()
		{
			close(slave);
			close(master);
		}
	}
}

using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Core
{
	/// <summary>
	/// Encapsulates a sound and provides the ability to play it.
	/// </summary>
	public class Sound
	{
		private byte[] m_soundBytes;
		private string m_fileName;
		
		/// <summary>
		/// Calling the PlaySound DLL method results in a Crash (EVRALIX events are echoed...) on some PPC devices
		/// so we will encapsulate its' use here.  You may get some logging to indicate an error, but here will be no crash
		/// </summary>
		[DllImport("CoreDll.DLL", EntryPoint="PlaySound", SetLastError=true)]
		private extern static int WCE_PlaySound(string szSound, IntPtr hMod, int flags); 
		
		[DllImport("CoreDll.DLL", EntryPoint="PlaySound", SetLastError=true)]
		private extern static int WCE_PlaySoundBytes(byte[] szSound, IntPtr hMod, int flags); 

		private bool _isSafeToPlaySound = true;

		private int _durationMsec;
		public int DurationMsec { get { return _durationMsec; } }

		private int _lastPlayTime;
		public bool IsPlaying
		{
			// True while less than DurationMsec has passed since the last Play.
			get { return TimeElapsedMsec >= 0; }
		}

		public int TimeElapsedMsec
		{
			get
			{
				// TickCount wraps around, so a negative difference is treated as not playing
				// instead of a huge elapsed time.
				int elapsed = System.Environment.TickCount - _lastPlayTime;
				if (elapsed >= _durationMsec || elapsed < 0)
					return -1;
				return elapsed;
			}
		}

		/// <summary>
		/// Sound constructor.
		/// </summary>
		/// <param name="fileName">The full file name of the sound to play.</param>
		public Sound(string fileName, int msecDuration)
		{
			_durationMsec = msecDuration;
			// The last play time is set one duration in the past so a new sound does not report
			// itself as playing.
			_lastPlayTime = System.Environment.TickCount - msecDuration;

			try
			{
				// A missing file turns off playback for good rather than failing on each Play.
				if(fileName == null || !File.Exists(fileName))
				{
					_isSafeToPlaySound = false;
				}
				else
				{
					m_fileName = fileName;
				}
			}
			catch(Exception)  // Continue if we get a bad file name, etc.
			{
				_isSafeToPlaySound = false;
			}
		}
		
		/// <summary>
		/// Stops playing the sound.
		/// </summary>
		public void Stop()
		{
			// Force stop in case of infinite loop in playback
			try
			{	
				if (_isSafeToPlaySound)
				{
					// A null sound to PlaySound stops any sound currently playing.
					WCE_PlaySoundBytes(null,  IntPtr.Zero, 0);
				}
			}
			catch (Exception ex)
			{
				lorriRo.Log.Error("Exception on Sound.Stop(): {0}", ex);
			}
		}
        
		/// <summary>
		/// Plays the sound file.
		/// </summary>
		public void Play()
		{
			try
			{
				if (_isSafeToPlaySound)
				{
					// Only the file name is ever set here, so the byte-array path is used only
					// when no file name is set.
					if (m_fileName != null)
					{
						// SND_ASYNC returns at once so a click never blocks the UI thread.
						WCE_PlaySound(m_fileName, IntPtr.Zero, (int)Flags.SND_FILENAME | (int)Flags.SND_ASYNC);  // This works better on some platforms
					}
					else
					{
						WCE_PlaySoundBytes(m_soundBytes, IntPtr.Zero, (int)Flags.SND_MEMORY | (int)Flags.SND_ASYNC);  
					}
					_lastPlayTime = System.Environment.TickCount;
				}
			}
			catch (Exception) 
			{
				// Any failure, such as the native library not being found, turns off later Play
				// and Stop calls so they cannot fail again.
				_isSafeToPlaySound = false;
			}
		}

		private enum Flags : int
		{
			SND_SYNC = 0x0000,
			SND_ASYNC = 0x0001,
			SND_NODEFAULT = 0x0002,
			SND_MEMORY = 0x0004,
			SND_LOOP = 0x0008,
			SND_NOSTOP = 0x0010,
			SND_NOWAIT = 0x00002000,
			SND_ALIAS = 0x00010000,
			SND_ALIAS_ID = 0x00110000,
			SND_FILENAME = 0x00020000,
			SND_RESOURCE = 0x00040004,
		}
	}
}

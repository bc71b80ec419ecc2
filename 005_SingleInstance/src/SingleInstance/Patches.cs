using System;
using System.Reflection;
using System.IO;
using System.Collections.Generic;

namespace SingleInstance
{
	// Any update activities for the latest release go here
	public class Patches
	{
		/// <summary>
		/// Order matters: the updater swap runs first so the replaced executable is in place before
		/// later steps.
		/// </summary>
		public static void Execute( )
		{
			CheckForNewUpdateApp();
			DeleteOsUpgradeFiles();
			FinishUpgraderInstall();
		}
		private static void FinishUpgraderInstall()
		{
			string s = "";
			try
			{
				List<string> newFiles = new List<string>();
				newFiles.Add( Path.Combine( Constants.AppDir, "Updater_NEW.exe" )  );
				foreach( string file in newFiles)
				{
					s = file;
					if( File.Exists( s ) )
					{
						// Removes the old file first because File.Move fails when the target
						// exists; a failure is shown to the user with the file involved.
						string old = s.Replace( "_NEW", "");
						if( File.Exists( old ) )
							File.Delete( old );
						File.Move( s, old  );
					}

				}
			}
			catch (Exception e)
			{
				MyMessageBox.ShowDialog( null, "Unable to apply changes to the Update app, file=" + s + "\r\nError:" + e.Message, "Error", MyMessageBoxButtons.OK, PopupLocation.Center );
			}
		}
		private static bool TryRename( string oldFilename, string newFilename)
		{
			try
			{
				// Never overwrites: returns false when the target exists, the source is missing,
				// or the move throws.
				if( File.Exists( oldFilename ) && ! File.Exists( newFilename ) )
				{
					File.Move( oldFilename, newFilename );
					return true;
				}
			} catch (Exception)
			{
			}
			return false;
		}
		public static void CheckForToolhelpDLL()
		{
			try
			{
				String pathname = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
				int slashIndex = pathname.LastIndexOf("\\");
				if( slashIndex > 0 )
					pathname = pathname.Substring(0, slashIndex + 1 );
				// On OS major version 5 the ce5 library is renamed into place only when no
				// toolhelp.dll is in either location; on any other version the local copy is
				// deleted.
				if (System.Environment.OSVersion.Version.Major == 5)
				{
					bool tryNew = true;
					tryNew &= !File.Exists( @"\windows\toolhelp.dll" );
					tryNew &= !File.Exists( pathname + "toolhelp.dll" );
					if( tryNew && File.Exists( pathname + "toolhelpce5.dll" ) )
						File.Move( pathname + "toolhelpce5.dll", pathname + "toolhelp.dll" );
				}
				else
				{
					if( File.Exists( pathname + "toolhelp.dll" ) )
						File.Delete( pathname + "toolhelp.dll" );
				}
			} catch (Exception ) // Expected if file can't be copied
			{
			}
		}
		private static void CheckForNewUpdateApp()
		{
			try
			{
				String exePath = System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase;
				// CodeBase is the assembly path as a URI including the file name, so this path is
				// combined onto that value rather than onto a folder.
				string newFile = Path.Combine( exePath, "Updater_NEW.exe" );
				if( File.Exists( newFile ) )
				{
					string old = newFile.Replace( "_NEW", "" );
					if( File.Exists( old ) )
						File.Delete( old );
					File.Move( newFile, old  );
				}
			} catch (Exception ) // Expected if file can't be copied
			{
			}
		}
		private static void DeleteOsUpgradeFiles()
		{
			//** This really isn't an upgrade thing, but it is a good place to run batches of database/file upgrade activities
			//   like deleting files that may have been upgraded by the OS installation
			try
			{
				// Each listed name is deleted from the root of the sdmmcdisk volume if present;
				// the first failure stops the remaining deletions.
				string[] files = {"bootLogo.bin","NANDData.fai","nk.rom","tcBoot.rom","logo.bmp","nk.bin","specialfile.exe" };

				foreach( string file in files)
				{
					string filename = "\\sdmmcdisk\\" + file;
					if( File.Exists( filename ))
						File.Delete( filename );
				}
			} catch (Exception ) // Expected if file can't be copied
			{
			}
		}
	}
}

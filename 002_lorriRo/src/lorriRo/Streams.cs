/*
 * Holds a static progress callback behind a private event whose add and remove accessors update
 * the field without locks, and forwards text and byte file I/O to System.IO.File.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Brush = System.Windows.Media.Brush;
using Color = System.Drawing.Color;
using Matrix3D = System.Windows.Media.Media3D.Matrix3D;
using SystemThread = System.Threading.Thread;
using System.Xml.Serialization;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;


namespace lorriRo
{
	public static partial class Utilities
	{
		public partial class Streams {
			public static byte[] Buffer;
			private static ProgressHandler progressCallback;
			private static Action<object, long> progressAction;
			/// <summary>
			/// Each accessor builds the combined or reduced delegate from a snapshot and stores it
			/// with CompareExchange only if the field still holds that snapshot, retrying when
			/// another thread changed it in between, so concurrent subscriptions are not lost.
			/// </summary>
			private static event ProgressHandler Progress
			{
				add
				{
					ProgressHandler current = progressCallback;
					ProgressHandler previous;
					do
					{
						previous = current;
						current = Interlocked.CompareExchange(ref progressCallback, (ProgressHandler)Delegate.Combine(previous, value), previous);
					}
					while (current != previous);
				}
				remove
				{
					ProgressHandler current = progressCallback;
					ProgressHandler previous;
					do
					{
						previous = current;
						current = Interlocked.CompareExchange(ref progressCallback, (ProgressHandler)Delegate.Remove(previous, value), previous);
					}
					while (current != previous);
				}
			}

			#region Write/Read Text
			public static void WriteAllBytes(string filepath, byte[] data)
			{
				System.IO.File.WriteAllBytes(filepath, data);
			}
			public static void WriteAllText(string filepath, string allText)
			{
				System.IO.File.WriteAllText(filepath, allText);
			}
			public static string[] ReadAllLines(string filepath)
			{
				return System.IO.File.ReadAllLines(filepath);
			}
			public static string ReadAllText(string filepath)
			{
				return System.IO.File.ReadAllText(filepath);
			}
			/// <summary>
			/// Joins the lines with "\r\n" and writes them in one call, with no line break after
			/// the last line, so ["a","b"] is written as "a\r\nb".
			/// </summary>
			public static void WriteAllLines(string filepath, string[] lines)
			{
				string allText = "";
				for(int i = 0; i < lines.Length; i++)
				{
					string line = lines[i];
					if(allText != "")
						allText += "\r\n";
					allText += line;
				}
				WriteAllText(filepath, allText);
			}
			#endregion
		}
	}
}

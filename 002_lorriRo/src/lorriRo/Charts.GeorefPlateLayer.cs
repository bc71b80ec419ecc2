/*
 * Loads chart plate images in a separate loader process and receives them through named memory
 * mappings backed by the paging file. It also holds map-layer helpers for menu actions, base-image
 * access and plate scaling. RequestOOPImage builds a command line carrying a per-call request id.
 * RunLoaderProcess starts the loader and polls a metadata mapping until the id and filename it
 * reports match the request. It then checks the reported dimensions and copies the pixel bytes
 * from a second mapping into newly allocated memory. SharedMemory stores each mapping as a 4-byte
 * length prefix followed by the payload, so readers read the prefix first and then that many
 * bytes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace lorriRo
{
	public partial class Charts
	{
		public partial class GeorefPlateLayer : Map.VectorLayer, IHasOpacity
		{
			public class WinConst
			{
				/// <summary>
				/// Passing this as the file handle to CreateFileMapping backs the mapping with the
				/// system paging file instead of a disk file.
				/// </summary>
				public static uint INVALID_HANDLE_VALUE = 0xffffffff;

				/// <summary>
				/// Page protection flags for CreateFileMapping and view access flags for
				/// MapViewOfFile.
				/// </summary>
				public const int
					PAGE_READWRITE = 0x04,
					PAGE_READONLY = 0x02,
					FILE_MAP_READ = 0x0004,
					FILE_MAP_WRITE = 0x02;
			}

			public class WinLibrary
			{
				// Win32 API calls
				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "CopyMemory")]
				public static extern void MemoryCopy(IntPtr destPointer, IntPtr srcPointer, uint bytesToCopy);
				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
				public static extern IntPtr CreateFile(String lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);
				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
				public static extern IntPtr CreateFileMapping(uint hFile, NTKernel.SecurityAttributes lpAttributes, uint flProtect, uint dwMaximumSizeHigh, uint dwMaximumSizeLow, string lpName);
				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
				public static extern IntPtr OpenFileMapping(uint dwDesiredAccess, bool bInheritHandle, string lpName);
				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
				public static extern IntPtr MapViewOfFile(IntPtr hFileMappingObject, uint dwDesiredAccess, uint dwFileOffsetHigh, uint dwFileOffsetLow, uint dwNumberOfBytesToMap);
				[return: MarshalAs(UnmanagedType.VariantBool)]
				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
				public static extern bool UnmapViewOfFile(IntPtr lpBaseAddress);
				[DllImport("Kernel32.dll")]
				public static extern bool CloseHandle(IntPtr handle);

				[DllImport("advapi32.dll", SetLastError = true)]
				public static extern bool InitializeSecurityDescriptor(ref SECURITY_DESCRIPTOR sd, uint dwRevision);

				[DllImport("advapi32.dll", SetLastError = true)]
				public static extern bool SetSecurityDescriptorDacl(ref SECURITY_DESCRIPTOR sd, bool daclPresent, IntPtr dacl, bool daclDefaulted);

				public struct SECURITY_DESCRIPTOR
				{
					public byte revision;
					public byte size;
					public short control;
					public IntPtr owner;
					public IntPtr group;
					public IntPtr sacl;
					public IntPtr dacl;
				}
			} //Win 32 library class

			public partial class SharedMemory
			{
				/// <summary>
				/// Layout written: the length as a 4-byte Int32 at offset 0, then the raw bytes.
				/// maxBytes sizes the whole mapping, while the view covers only length + 4 bytes; a
				/// 1000-byte payload maps a 1004-byte view. maxBytes must therefore be at least
				/// length + 4.
				/// </summary>
				public static void WriteSharedData(IntPtr sourceLocation, int length, string name, int maxBytes)
				{
					// dwMaximumSizeHigh field is high-order DWORD
					// dwMaximumSizeLow field is low-order DWORD
					// we are not using an existing win file. we'll have to
					// supply a max file size

					// get the number of bytes to write
					// this is to avoid having the consuming app read past the end
					// of the metadata -- we write length + size of metadata (4 bytes)
					var lLength = (uint)(length + sizeof(Int32));

					// create a view that maps to the entire file
					IntPtr pView = WinLibrary.MapViewOfFile(WinLibrary.CreateFileMapping(WinConst.INVALID_HANDLE_VALUE, null, WinConst.PAGE_READWRITE, 0, (uint)maxBytes, name), WinConst.FILE_MAP_WRITE, 0, 0, lLength);

					// convert the int to a byte arry
					byte[] dataLen = BitConverter.GetBytes(length);

					// copy the length we are prepending
					Marshal.Copy(dataLen, 0, pView, 4);

					// copy memory to the mmf
					WinLibrary.MemoryCopy(pView + 4, sourceLocation, (uint)length);
				}

				/// <summary>
				/// Encoding.ASCII turns any non-ASCII character into '?', so only 7-bit text
				/// survives the round trip.
				/// </summary>
				public static void WriteSharedData(string data, string name, int maxBytes)
				{
					WriteSharedData(System.Text.Encoding.ASCII.GetBytes(data), name, maxBytes);
				}

				public static void ReadSharedData(string mapName, IntPtr targetLocation, int length)
				{
					// When a mapping with this name already exists, CreateFileMapping opens it and
					// ignores the size argument. Otherwise it creates a new zero-filled 4-byte
					// mapping.
					IntPtr hMap = WinLibrary.CreateFileMapping(WinConst.INVALID_HANDLE_VALUE, null, WinConst.PAGE_READWRITE, 0, 4, mapName);
					if (hMap != IntPtr.Zero)
					{
						// Maps the prefix plus the payload from offset 0, then copies from just
						// past the 4-byte prefix.
						IntPtr ptrName = WinLibrary.MapViewOfFile(hMap, WinConst.FILE_MAP_READ, 0, 0, (uint)(4 + length));
						if (ptrName != IntPtr.Zero)
						{
							WinLibrary.MemoryCopy(targetLocation, ptrName + 4, (uint)length);
							WinLibrary.UnmapViewOfFile(ptrName);
						}

						WinLibrary.CloseHandle(hMap);
					}
				}

				/// <summary>
				/// Returns 0 when the mapping cannot be opened or viewed. It also returns 0 when
				/// the name did not exist, because CreateFileMapping then makes a fresh zero-filled
				/// mapping whose prefix reads as 0.
				/// </summary>
				public static int GetSharedDataLength(string mapName)
				{
					byte[] buffer = null;
					var result = 0;

					var tryOpenMapping = WinLibrary.CreateFileMapping(WinConst.INVALID_HANDLE_VALUE, null, WinConst.PAGE_READONLY, 0, 4, mapName);
					if (tryOpenMapping != IntPtr.Zero)
					{
						var bufferLocation = WinLibrary.MapViewOfFile(tryOpenMapping, WinConst.FILE_MAP_READ, 0, 0, 4);
						if (bufferLocation != IntPtr.Zero)
						{
							buffer = new byte[4];
							Marshal.Copy(bufferLocation, buffer, 0, 4);
							result = BitConverter.ToInt32(buffer, 0);
							WinLibrary.UnmapViewOfFile(bufferLocation);
						}

						WinLibrary.CloseHandle(tryOpenMapping);
					}

					return result;
				}

				/// <summary>
				/// The array is pinned so its address stays fixed during the native copy. The
				/// handle is freed in finally even if the write throws.
				/// </summary>
				public static void WriteSharedData(byte[] data, string name, int maxBytes)
				{
					GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
					try
					{
						WriteSharedData(pinned.AddrOfPinnedObject(), data.Length, name, maxBytes);
					}
					finally
					{
						pinned.Free();
					}
				}

				// The payload as written by WriteSharedData: as many bytes as its length prefix
				// says (none when the mapping is missing).
				public static void ReadSharedData(string mapName, out byte[] data)
				{
					int length = GetSharedDataLength(mapName);
					data = new byte[length];
					// An empty result skips the second mapping access and pinning entirely.
					if (length == 0)
						return;
					GCHandle pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
					try
					{
						ReadSharedData(mapName, pinned.AddrOfPinnedObject(), length);
					}
					finally
					{
						pinned.Free();
					}
				}

				public static void ReadSharedData(string mapName, out string data)
				{
					byte[] charArray;
					ReadSharedData(mapName, out charArray);
					// Decodes the payload as ASCII, the same encoding the string overload of
					// WriteSharedData uses.
					data = System.Text.Encoding.ASCII.GetString(charArray, 0, charArray.Count());
				}
			} //MMF

			/// <summary>
			/// A second set of kernel32 imports, several bound under renamed entry points, with
			/// some handles typed as uint rather than IntPtr.
			/// </summary>
			public class NTKernel
			{
				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
				internal static extern uint GetLastError();

				[return: MarshalAs(UnmanagedType.VariantBool)]
				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CloseHandle")]
				internal static extern bool CloseHandle2(uint hObject);

				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
				internal static extern uint CreateSemaphore(SecurityAttributes lpSemaphoreAttributes, int lInitialCount,
				                                            int lMaximumCount, string lpName);

				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
				internal static extern uint WaitForSingleObject(uint hObject, uint dwMilliseconds);

				[return: MarshalAs(UnmanagedType.VariantBool)]
				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
				internal static extern bool ReleaseSemaphore(uint hObject, int lReleaseCount,
				                                             out int lpPreviousCount);

				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateFileMapping")]
				internal static extern IntPtr CreateFileMapping2(uint hFile, SecurityAttributes lpAttributes,
				                                                uint flProtect, uint dwMaximumSizeHigh,
				                                                uint dwMaximumSizeLow, string lpName);

				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "OpenFileMapping")]
				internal static extern IntPtr OpenFileMapping2(uint dwDesiredAccess, bool bInheritHandle, string lpName);

				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "MapViewOfFile")]
				internal static extern IntPtr MapViewOfFile2(IntPtr hFileMappingObject, uint dwDesiredAccess,
				                                            uint dwFileOffsetHigh, uint dwFileOffsetLow,
				                                            uint dwNumberOfBytesToMap);

				[return: MarshalAs(UnmanagedType.VariantBool)]
				[DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "UnmapViewOfFile")]
				internal static extern bool UnmapViewOfFile2(IntPtr lpBaseAddress);


				// generic structures
				[StructLayout(LayoutKind.Sequential)]
				public class SecurityAttributes
				{
					private uint Length = 12;
					//DWORD
					private object securityDescriptor;
					//void
					[MarshalAs(UnmanagedType.VariantBool)] private bool inheritHandle = true;
					//BOOL

					public SecurityAttributes(object securityDescriptor)
					{
						this.securityDescriptor = securityDescriptor;
					}
				}
			} // NT Kernel

			public class OutOfProcessLoader
			{
				public struct ImageMetaData
				{
					public string ID;
					public string Name;
					public int Pitch;
					public int Width;
					public int Height;
					public int BitsPerPixel;

					/// <summary>
					/// Splits on each character of the looked-up separator string. Only exactly six
					/// fields are accepted, in the order ID, Name, Pitch, Width, Height,
					/// BitsPerPixel. Any other count leaves the struct unchanged, and a non-numeric
					/// numeric field makes int.Parse throw.
					/// </summary>
					public void FromString(string s)
					{
						string[] split = s.Split(StringLookup.Lookup(53466).ToCharArray());
						if (split.Length == 6)
						{
							ID = split[0];
							Name = split[1];
							Pitch = int.Parse(split[2]);
							Width = int.Parse(split[3]);
							Height = int.Parse(split[4]);
							BitsPerPixel = int.Parse(split[5]);
						}
					}
				}
				/// <summary>
				/// Returns null when no searchable index can be built from the condo file's
				/// directory and name. Otherwise the named entry is decoded from the in-memory
				/// stream the index returns.
				/// </summary>
				public static Bitmap LoadFromCondoFile(string condoFilename, string filename)
				{
					FileInfo fi = new FileInfo(condoFilename);
					CondoFile.SearchableIndex index = CondoFile.SearchableIndex.Create(fi.DirectoryName, fi.Name);
					if (index == null)
					{
						return null;
					}

					byte[] data;
					// The bitmap reads from the stream for its whole life, so the stream stays open.
					MemoryStream ms = index.GetFile(filename, out data);
					{
						return new Bitmap(ms);
					}
				}

				/// <summary>
				/// Each request takes the current value as its id and then increments it, so ids
				/// run 0, 1, 2 within one process run. RunLoaderProcess accepts a reply only when
				/// it carries this id.
				/// </summary>
				private static int requestCount = 0;

				public static Bitmaps.Bitbank RequestOOPImage(string imageLoaderApp, string baseCondoFilename, string filename, string mmfName, bool nightMode, bool invertColors, int borderWidth, System.Drawing.Color borderColor)
				{
					string mmfAppDataName = (requestCount.ToString());
					requestCount++;
					string q = "\"";
					// Argument order: the looked-up prefix, then the quoted request id, quoted mmf
					// name, the quoted base condo filename (omitted when empty), and the quoted
					// filename. These are followed unquoted by nightMode and invertColors as
					// True/False, the border width, and the border colour as an unsigned ARGB
					// decimal. Opaque black, for example, gives 4278190080.
					string args = StringLookup.Lookup(53323) + q + mmfAppDataName + q + " " + q + mmfName + q + (baseCondoFilename != "" ? " " + q + baseCondoFilename + q : "") + " " + q + filename + q + " " + nightMode.ToString() + " " + invertColors.ToString() + " " + borderWidth.ToString() + " " + ((uint)borderColor.ToArgb()).ToString();
	
	
					return RunLoaderProcess(imageLoaderApp, args, filename, mmfAppDataName, mmfName);
				}

				private static Bitmaps.Bitbank RunLoaderProcess(string loaderApp, string arguments, string filename, string requestId, string mmfName)
				{
					// create new process
					Process p = Process.Start(new ProcessStartInfo { FileName = loaderApp, Arguments = arguments, UseShellExecute = false, CreateNoWindow = true });

					// t0 is the start tick and t1 the elapsed milliseconds checked by the polling
					// loop.
					int t0 = Environment.TickCount, t1 = 0;
					bool valid = false;
					string dataString;
					ImageMetaData metadata = new ImageMetaData();
					// The metadata mapping's name is mmfName plus a looked-up suffix. The pixel
					// mapping read later uses a different suffix.
					string bufferName = mmfName + StringLookup.Lookup(53490);

					// attempt to read the image loader data
					// wait for a response from the child process
					while (t1 < 5000 && !valid)
					{
						Thread.Sleep(100);

						// try to read shared data from the child process
						SharedMemory.ReadSharedData(bufferName, out dataString);

						if (dataString.Length > 0)
						{
							metadata.FromString(dataString);
							valid = (metadata.ID == requestId) && (metadata.Name == filename);
						}

						t1 = Environment.TickCount - t0;
					}

					// Reached only when the time ran out without a matching reply.
					if (!valid)
						throw new Exception("Response time from image loader app exceeded 5 seconds!");

					// create the image
					Bitmaps.Bitbank result = new Bitmaps.Bitbank();
					int bitmapSize;

					// take the image metadata from the consumer process
					result.BitsPerPixel = metadata.BitsPerPixel;
					result.Height = metadata.Height;
					result.Width = metadata.Width;
					result.Pitch = metadata.Pitch;

					// Rejects non-positive sizes and a pitch too small for one row. For width 100
					// at 24 bits per pixel, requiredPitch is (2400 + 7) / 8 = 300 bytes. The long
					// arithmetic keeps Height * Pitch from overflowing before it is compared with
					// int.MaxValue.
					long requiredPitch = ((long)result.Width * result.BitsPerPixel + 7) / 8;
					long totalSize = (long)result.Height * result.Pitch;
					if (result.Width <= 0 || result.Height <= 0 || result.Pitch <= 0 || result.BitsPerPixel <= 0 ||
						result.Pitch < requiredPitch || totalSize > int.MaxValue)
						throw new Exception("Image loader app returned invalid image dimensions!");

					bitmapSize = (int)totalSize;
					// The buffer is at least 2 MiB even for small images. Only bitmapSize bytes
					// are then copied from the pixel mapping, past its length prefix.
					result.pBits = Platform.MemoryManager.VirtualAllocAndLockWrap(Math.Max(bitmapSize, 2 * 1048576), "imageloaderMem");
					SharedMemory.ReadSharedData(mmfName + StringLookup.Lookup(53460), result.pBits, bitmapSize);

					// try to kill the OOP - harmless if process fails to respond
					try
					{
						// The loader is stopped only after the pixel bytes have been copied out of
						// the mapping.
						p.Kill();
					}
					catch
					{
					}

					return result;
				}
			} // OOP

			/// <summary>
			/// The layer counts as active only while the controller's active layer has a current
			/// chart.
			/// </summary>
			bool IHasOpacity.IsActive
			{
				get
				{
					return Charts.Controller.ActiveLayer != null && Charts.Controller.ActiveLayer.CurrentChart != null;
				}
			}

			/// <summary>
			/// Turns plate display off and saves that setting before closing the chart view and
			/// flagging the map as changed.
			/// </summary>
			public static void _HideApproaches(Coordinate coord, Point mouseLoc, object tag)
			{
				AppContext.AppSettings.ShowPlatesOnMap = false;
				AppContext.AppSettings.Save();
				Globals.AppSettings.CloseChartView(true);
				AppContext.Map.SetMapChanged(StringLookup.Lookup(53277));
			}

			/// <summary>
			/// After inverting, the chart options are shown again at the last stored mouse
			/// location, not at mouseLoc.
			/// </summary>
			public void _InvertColors(Coordinate coord, Point mouseLoc, Charts.FileSet currentChart)
			{
				ActiveLayer.InvertColors();
				ShowChartOptions(LastMouseLocation, currentChart.Airport, false);
			}

			/// <summary>
			/// Does nothing without an active layer and current chart. It records the chart class's
			/// plural name for the opacity form and configures the overlay, and it opens the
			/// diagram only when the current chart is a diagram.
			/// </summary>
			private void OpenDiagramChart(Coordinate loc, Point mouseLoc, object tag)
			{
				if (ActiveLayer != null && ActiveLayer.CurrentChart != null)
				{
					OpacityFormChartClass = ActiveLayer.CurrentChart.ChartClassNamePlural;
					Globals.AppSettings.ConfigureOverlayLayer(ActiveLayer);

					if (ActiveLayer.CurrentChart.IsDiagram)
					{
						_ShowDiagram(loc, mouseLoc, null);
					}
				}
			}

			/// <summary>
			/// A null chart falls back to the active layer's current chart.
			/// </summary>
			private void SelectPlateChart(Coordinate loc, Point mouseLoc, Charts.FileSet chart)
			{
				if (ActiveLayer == null || ActiveLayer.CurrentChart == null)
				{
					return;
				}
				if (chart == null)
				{
					chart = ActiveLayer.CurrentChart;
				}
				Charts.Menu.SelectPlateType(chart, chart.Airport, null, true, true, false, false);
			}

			/// <summary>
			/// The base image is locked only when it differs from the cached one. The stored
			/// Bitbank copies the scan pointer, size, stride and bit depth, and later calls with
			/// the same base image return it unchanged.
			/// </summary>
			private Bitmaps.Bitbank LockBaseImageBits(Map map)
			{
				if (baseBitmap == null || baseBitmap != map.ImageManager.BaseImage)
				{
					baseBitmap = map.ImageManager.BaseImage;
					BitmapData bd = baseBitmap.LockBits(new Rectangle(0, 0, baseBitmap.Width, baseBitmap.Height),
														 ImageLockMode.ReadWrite, Bitmaps.PixelFormat);

					overlayBitbank = new Bitmaps.Bitbank();
					overlayBitbank.pBits = bd.Scan0;
					overlayBitbank.Width = bd.Width;
					overlayBitbank.Height = bd.Height;
					overlayBitbank.Pitch = bd.Stride;
					overlayBitbank.BitsPerPixel = Bitmaps.PixelFormatBitSize;

					baseBitmap.UnlockBits(bd);
				}
				return overlayBitbank;
			}

			/// <summary>
			/// The ratio is the distance between the first two georeference points on screen
			/// divided by their distance in plate pixels. A plate distance of 200 px shown as 100
			/// px on screen gives 0.5. It is recomputed only when the map scale differs from
			/// CachedScale, and it needs at least two RefPoints.
			/// </summary>
			double ComputeScaleRatio(Map map)
			{
				int baseDataScale = CachedScale;
				if (map.MapInfo.Scale != baseDataScale)
				{

					//
					// determine the scale applied to the image
					//

					GeoRefPoint v1, v2;

					v1 = GeoRef.RefPoints[0];
					v2 = GeoRef.RefPoints[1];

					//
					// convert from the offsets to the screen coordinates
					// then compute the distance between the two points 
					// in both the ole data set as well as the screen
					// this gives us the scale factor at current zoom
					//

					int
						v1x = (int)(v1.Xoffset * PlateBitbank.Width),
						v1y = (int)(v1.Yoffset * PlateBitbank.Height);

					int
						v2x = (int)(v2.Xoffset * PlateBitbank.Width),
						v2y = (int)(v2.Yoffset * PlateBitbank.Height);

					double dbBaseScale = MathUtil.DistanceBetweenPoints(v1x, v1y, v2x, v2y);

					// The same two points are reprojected to current screen pixels, and the
					// variables that held plate pixels are reused.
					map.Projection.CoordToScreenXY_Precise(v1.Location, out v1x, out v1y);

					map.Projection.CoordToScreenXY_Precise(v2.Location, out v2x, out v2y);


					double dbScale = MathUtil.DistanceBetweenPoints(v1x, v1y, v2x, v2y);

					mapScale = dbScale / dbBaseScale;
					CachedScale = map.MapInfo.Scale;
				}
				return mapScale;
			}

			/// <summary>
			/// Wraps the projection's out-parameter call so callers get a Point directly.
			/// </summary>
			private Point ToScreenPoint(Coordinate coord, MapProjection projection)
			{
				int x, y;
				projection.CoordToScreenXY_Precise(coord, out x, out y);
				return new Point(x, y);
			}

			internal sealed partial class GeorefPlateRenderer
			{
				public Map MapView;
				public uint Opacity;
				public Charts.GeorefPlateLayer Layer;
			}
		} //GeorefPlateLayer
	}
}

using System;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace DiscoveryTool
{
	public class Utils
	{
		private static string GetLocalFqdnCache = null;

		/// <summary>
		/// Indexed by a numeric power-state code. Valid indexes are 0 to 16; any other index
		/// throws.
		/// </summary>
		public static string[] PowerStatesShort = new string[] { "S0", "S1", "S2", "S3", "S4", "S5", "S4/S5", "OFF", "S1/S3", "S1/S4", "OFF", "ON", "OFF", "#13", "#14", "#15", "N/A" };

		// Get the full DNS name of the machine or null if it's not possible
		public static string GetLocalFqdn()
		{
			// Only a dotted name is cached. The "localhost" fallback is not, so a failing lookup
			// is retried on every call.
			if (GetLocalFqdnCache != null) { return GetLocalFqdnCache; }

			IPHostEntry ipHostInfo = null;
			try { ipHostInfo = Dns.GetHostEntry(""); } catch (Exception) { }

			// The dot must follow at least one character.
			if ((ipHostInfo != null) && (ipHostInfo.HostName.IndexOf(".") > 0))
			{
				GetLocalFqdnCache = ipHostInfo.HostName;
				return GetLocalFqdnCache;
			}

			try
			{
				NetworkInterface[] networks = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
				// With no interfaces at all, null is returned instead of the fallback.
				if (networks.Length == 0) { return null; }

				foreach (NetworkInterface ni in networks)
				{
					string dnsSuffix = ni.GetIPProperties().DnsSuffix;
					if ((dnsSuffix != null) && (dnsSuffix.Length > 0))
					{
						GetLocalFqdnCache = Dns.GetHostName() + "." + dnsSuffix;
						return GetLocalFqdnCache;
					}
				}
			}
			catch (Exception) { }

			return "localhost";
		}

		// Find a byte array inside another byte array, return the start of the record or -1 if not found
		public static int FindInByteArray(byte[] Haystack, byte[] Needle)
		{
			int retVal = -1;
			int i;
			int startPos = -1;
			// Needle must be non-empty, because Needle[0] is read on the first byte.
			int NeedElement = 0;
			for (i = 0; i < Haystack.Length; i++)
			{
				if (Haystack[i] == Needle[NeedElement])
				{
					if (NeedElement == 0) { startPos = i; }
					if (NeedElement == Needle.Length - 1) { return startPos; }
					NeedElement++;
				}
				else
				{
					// After a partial match fails, scanning resumes one past its start, so
					// overlapping candidates are still found. Example: in haystack "aab" with
					// needle "ab", the second 'a' breaks the first try, the scan restarts at index
					// 1, and 1 is returned.
					if (NeedElement > 0) { i = startPos; }
					startPos = -1;
					NeedElement = 0;
				}
			}
			return retVal;
		}

		// Replace a expand a byte array
		public static byte[] ReplaceInByteArray(byte[] original, int ptr, int len, byte[] replacement)
		{
			MemoryStream r = new MemoryStream();
			// ptr and len must lie within original, and a null replacement just removes the span.
			// Example: 10 bytes with ptr 2, len 3 and a 1-byte replacement give 8 bytes.
			r.Write(original, 0, ptr);
			if (replacement != null) r.Write(replacement, 0, replacement.Length);
			r.Write(original, ptr + len, original.Length - (ptr + len));
			return r.ToArray();
		}

		// Replace a expand a byte array
		public static byte[] ReplaceAllInByteArray(byte[] original, byte[] target, byte[] replacement)
		{
			int ptr = FindInByteArray(original, target);
			int start = 0;
			// Each pass searches only past the last inserted replacement, so a replacement that
			// contains target is not matched again.
			while (ptr >= 0)
			{
				original = ReplaceInByteArray(original, start + ptr, target.Length, replacement);
				start += ptr + (replacement == null ? 0 : replacement.Length);
				ptr = FindInByteArray(ReplaceInByteArray(original, 0, start, null), target);
			}
			return original;
		}

		// Returns true if we are in 64 bit mode
		public static bool is64Bit() { return (IntPtr.Size == 8); }

		static Stack<System.IO.BinaryWriter> BinaryWriteRecycleList = new Stack<System.IO.BinaryWriter>();

		// Get a BinaryWriter object, this is a method to recycle BinaryWriter objects.
		public static System.IO.BinaryWriter GetBinaryWriter()
		{
			// New writers use UTF-8 over a MemoryStream, which RecycleBinaryWriter relies on when
			// it casts BaseStream. The pools are unbounded, and a recycled object must not be used
			// by the caller afterwards.
			lock (BinaryWriteRecycleList) { return (BinaryWriteRecycleList.Count == 0) ? new System.IO.BinaryWriter(new System.IO.MemoryStream(32000), System.Text.Encoding.UTF8) : BinaryWriteRecycleList.Pop(); }
		}

		// Recycle a BinaryWriter object
		public static void RecycleBinaryWriter(System.IO.BinaryWriter obj)
		{
			// Clear the length, but does not clear the backing buffer.
			lock (BinaryWriteRecycleList) { ((System.IO.MemoryStream)obj.BaseStream).SetLength(0); BinaryWriteRecycleList.Push(obj); }
		}

		static Stack<System.IO.MemoryStream> MemoryStreamRecycleList = new Stack<System.IO.MemoryStream>();

		// Get a MemoryStream object, this is a method to recycle MemoryStream objects.
		public static System.IO.MemoryStream GetMemoryStream()
		{
			lock (MemoryStreamRecycleList) { return (MemoryStreamRecycleList.Count == 0) ? new System.IO.MemoryStream(32000) : MemoryStreamRecycleList.Pop(); }
		}

		// Recycle a MemoryStream object
		public static void RecycleMemoryStream(System.IO.MemoryStream obj)
		{
			// Clear the length, but does not clear the backing buffer.
			lock (MemoryStreamRecycleList) { obj.SetLength(0); MemoryStreamRecycleList.Push(obj); }
		}

		static Stack<StringBuilder> StringBuilderRecycleList = new Stack<StringBuilder>();

		// Get a StringBuilder object, this is a method to recycle StringBuilder objects.
		public static StringBuilder GetStringBuilder()
		{
			lock (StringBuilderRecycleList) { return (StringBuilderRecycleList.Count == 0) ? new StringBuilder(16000) : StringBuilderRecycleList.Pop(); }
		}

		// Recycle a StringBuilder object
		public static void RecycleStringBuilder(StringBuilder obj)
		{
			lock (StringBuilderRecycleList) { obj.Length = 0; StringBuilderRecycleList.Push(obj); }
		}
	}
}

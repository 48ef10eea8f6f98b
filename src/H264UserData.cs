using System;
using System.Runtime.InteropServices;

namespace ImExTkDotNet
{
	public class H264UserData
	{
		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_extract_metadata_from_H264")]
		static extern Result extract_metadata_from_H264(
			IntPtr h264NalUnit, int h264NalUnitLength,
			IntPtr layoutDataBuffer, int layoutDataBufferLength, out int pLayoutDataLength,
			IntPtr osdDataBuffer, int osdDataBufferLength, out int pOsdDataLength);

		/// <summary>
		/// Extracts layout and OSD strings from one H.264 NAL unit. Both outputs are "" whenever
		/// the final result is not NO_ERROR.
		/// </summary>
		public static Result extract_metadata_from_H264(IntPtr h264NalUnit, int h264NalUnitLength,
			out string layoutData, out string osdData)
		{
			const int kMetadataShortCircuitByteCount = 64;

			// Try to serve metadata requests out of a short circuit buffer
			IntPtr layoutDataBuffer = Marshal.AllocHGlobal(kMetadataShortCircuitByteCount);
			IntPtr osdDataBuffer = Marshal.AllocHGlobal(kMetadataShortCircuitByteCount);

			int layoutDataLength;
			int osdDataLength;

			// Handle ERR_BUFFER_TOO_SHORT error if it occurs, and retry operation with requested buffer lengths
			var result = extract_metadata_from_H264(h264NalUnit, h264NalUnitLength,
				layoutDataBuffer, kMetadataShortCircuitByteCount, out layoutDataLength,
				osdDataBuffer, kMetadataShortCircuitByteCount, out osdDataLength);
			// On ERR_BUFFER_TOO_SHORT the out lengths hold the sizes needed. Only a buffer whose
			// needed size exceeds 64 is replaced; the other keeps its 64 bytes. For example,
			// layout 200 and OSD 10 give a 200-byte layout buffer and a 64-byte OSD buffer.
			if (result == Result.ERR_BUFFER_TOO_SHORT)
			{
				// Free previous buffers
				if (layoutDataLength > kMetadataShortCircuitByteCount)
				{
					Marshal.FreeHGlobal(layoutDataBuffer);
					layoutDataBuffer = Marshal.AllocHGlobal(layoutDataLength);
				}
				if (osdDataLength > kMetadataShortCircuitByteCount)
				{
					Marshal.FreeHGlobal(osdDataBuffer);
					osdDataBuffer = Marshal.AllocHGlobal(osdDataLength);
				}

				// Retry operation now that buffers are properly sized
				result = extract_metadata_from_H264(h264NalUnit, h264NalUnitLength,
					layoutDataBuffer, Math.Max(layoutDataLength, kMetadataShortCircuitByteCount), out layoutDataLength,
					osdDataBuffer, Math.Max(osdDataLength, kMetadataShortCircuitByteCount), out osdDataLength);
			}

			// Take strings from marshalled buffers if operation is successful
			if (result == Result.NO_ERROR)
			{
				layoutData = Marshal.PtrToStringAnsi(layoutDataBuffer, layoutDataLength);
				osdData = Marshal.PtrToStringAnsi(osdDataBuffer, osdDataLength);
			}
			else
			{
				layoutData = "";
				osdData = "";
			}

			// Both buffers are freed on every path, after the strings have been copied out of
			// them.
			Marshal.FreeHGlobal(layoutDataBuffer);
			Marshal.FreeHGlobal(osdDataBuffer);

			return result;
		}
	}
}

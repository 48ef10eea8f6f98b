/*
 * Builds H.264 SEI NAL units in memory and checks that extract_metadata_from_H264 takes the layout
 * and OSD texts from them. Sei writes each text as its own payload. Extract copies the bytes to
 * unmanaged memory for the call and frees that memory afterward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;
using static ImExTkDotNet.Result;

namespace ImExTkDotNet.Tests
{
	public class H264UserDataTests
	{
		// An SEI NAL unit with a start code: a user_data_unregistered message a text, then its trailing bits.
		static byte[] Sei(params string[] texts)
		{
			var nal = new List<byte> { 0, 0, 0, 1, 6 };
			foreach (var text in texts) {
				nal.Add(5);
				// The payload size is coded as a run of 255 bytes plus a remainder byte. For
				// example, 16 UUID bytes plus a 310-character text make 326, written as 255 then
				// 71.
				nal.AddRange(Enumerable.Repeat((byte)255, (16 + text.Length) / 255));
				nal.Add((byte)((16 + text.Length) % 255));
				nal.AddRange(Enumerable.Repeat((byte)7, 16));
				nal.AddRange(Encoding.ASCII.GetBytes(text));
			}
			nal.Add(0x80);
			return nal.ToArray();
		}

		static Result Extract(byte[] nal, out string layout, out string osd)
		{
			IntPtr unit = Marshal.AllocHGlobal(nal.Length);
			Marshal.Copy(nal, 0, unit, nal.Length);
			var result = H264UserData.extract_metadata_from_H264(unit, nal.Length, out layout, out osd);
			Marshal.FreeHGlobal(unit);
			return result;
		}

		[Fact]
		public void ExtractsLongLayoutAndOsdData()
		{
			var layout = "width=360 " + new string('x', 300);
			Assert.Equal(NO_ERROR, Extract(Sei(layout, "Lobby 12:00"), out string layoutData, out string osdData));
			Assert.Equal(layout, layoutData);
			Assert.Equal("Lobby 12:00", osdData);
		}

		[Fact]
		public void GivesNoDataOutsideSeiAndEmptyStringsOnFailure()
		{
			// The 0x65 header carries NAL type 5, a slice rather than SEI, so the call succeeds
			// and yields no text.
			Assert.Equal(NO_ERROR, Extract(new byte[] { 0, 0, 1, 0x65, 1, 2 }, out string layoutData, out string osdData));
			Assert.Equal(("", ""), (layoutData, osdData));
			// Dropping the last three bytes leaves the payload two bytes short of its declared
			// size of 24, so extraction fails and both outputs are empty.
			Assert.Equal(ERR_INVALID_ARGS, Extract(Sei("width=90").SkipLast(3).ToArray(), out layoutData, out osdData));
			Assert.Equal(("", ""), (layoutData, osdData));
		}
	}
}

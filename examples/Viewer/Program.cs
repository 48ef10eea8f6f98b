// A viewer's part, from its window's device context to a rendered view of a 2:1 panorama:
// dotnet run --project examples/Viewer -- panorama.ppm view.ppm [pan tilt zoom], angles in degrees.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ImExTkDotNet;
using static ImExTkDotNet.VideoStream.CUBEFACE;
using static ImExTkDotNet.ViewGenerator;

// The window's device context (GetDC's answer on Windows) and an OpenGL context for it.
var hdc = new IntPtr(1);
var gl = Wgl.createOpenGlContext(hdc);
Wgl.wglMakeCurrent(hdc, gl);

// The layout and OSD text in an SEI NAL unit, as a camera sends them.
var nal = new List<byte> { 0, 0, 0, 1, 6 };
// The first message comes back as the layout and the second as the OSD.
foreach (var text in new[] { "width=360 height=180", "Lobby camera" }) {
	// Payload type 5 with a single size byte of 16 plus the text length, so each text must stay
	// under 239 characters. "width=360 height=180" gives a size of 36.
	nal.AddRange(new byte[] { 5, (byte)(16 + text.Length) }.Concat(Enumerable.Repeat((byte)7, 16)).Concat(Encoding.ASCII.GetBytes(text)));
}
// RBSP trailing bits that close the unit.
nal.Add(0x80);
IntPtr unit = Marshal.AllocHGlobal(nal.Count);
Marshal.Copy(nal.ToArray(), 0, unit, nal.Count);
H264UserData.extract_metadata_from_H264(unit, nal.Count, out string layout, out string osd);

// The panorama's RGB pixels, after the P6 header's four words, into a BGRA frame buffer.
var ppm = File.ReadAllBytes(args[0]);
// Splitting on whitespace into at most five parts gives "P6", width, height, maxval and the rest.
// This assumes the header fits in 50 bytes.
var header = Encoding.ASCII.GetString(ppm, 0, 50).Split((char[])null, 5, StringSplitOptions.RemoveEmptyEntries);
// Pixels are counted back from the file's end, so the header's length never matters. It takes one
// byte per sample: 360 x 180 gives 194400 bytes.
int width = int.Parse(header[1]), height = int.Parse(header[2]), start = ppm.Length - width * height * 3;
Context.gl_create_context(out int c, StreamOptimizedType.OPTIMIZED_AUTOMATIC, StreamImageFormat.IMEXTK_BGRA);
var stream = new VideoStream(c, new List<VideoStream.CUBEFACE> { kMosaic }, new List<string> { layout },
	new List<int> { width }, new List<int> { height }, 1);
// The buffer must be released before another get; a second get throws.
stream.gl_getFrameBuffer(kMosaic, out IntPtr frame, out _, out _);
for (int i = 0; i < width * height; i++) {
	// Written little-endian, 0x00RRGGBB lands in memory as B, G, R, 0.
	Marshal.WriteInt32(frame, i * 4, ppm[start + i * 3] << 16 | ppm[start + i * 3 + 1] << 8 | ppm[start + i * 3 + 2]);
}
stream.gl_releaseFrameBuffer(kMosaic, frame);

// A 640 x 360 view at the angle and zoom asked for, written as a P6 PPM.
float Arg(int i, float otherwise) => args.Length > i ? float.Parse(args[i]) : otherwise;
gl_create_view_generator(c, ViewType.IMMERSIVE, out int v);
gl_resize_view(v, 640, 360);
// Degrees to radians: 90 gives π/2.
set_view_angle(v, Arg(2, 0) * MathF.PI / 180, Arg(3, 0) * MathF.PI / 180);
set_zoom(v, Arg(4, 1));
IntPtr view = Marshal.AllocHGlobal(640 * 360 * 4);
gl_render_to_buffer(v, view, 640 * 4);
// Read little-endian, each int yields B, G, R, A. The first three, reversed, give the R, G, B
// order a PPM wants.
var rgb = Enumerable.Range(0, 640 * 360).SelectMany(i => BitConverter.GetBytes(Marshal.ReadInt32(view, i * 4)).Take(3).Reverse());
File.WriteAllBytes(args[1], Encoding.ASCII.GetBytes("P6\n640 360\n255\n").Concat(rgb).ToArray());

Context.get_data_bounds(c, out float pan, out float tilt, out float angularWidth, out float angularHeight);
get_view_angle(v, out float viewPan, out float viewTilt);
Console.WriteLine($"OSD: {osd}\nData bounds: {pan} {tilt} {angularWidth} {angularHeight}\nView: {viewPan} {viewTilt}");

// Everything is freed in reverse order of creation, and the GL context is made not current before
// it is deleted.
Marshal.FreeHGlobal(unit);
Marshal.FreeHGlobal(view);
gl_delete_view_generator(v);
stream.gl_deleteVideoStream();
Context.gl_delete_context(c);
Wgl.wglMakeCurrent(hdc, IntPtr.Zero);
Wgl.wglDeleteContext(gl);

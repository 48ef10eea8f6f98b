/*
 * Provides Win32 and OpenGL interop for creating WGL contexts on a device context.
 * PIXELFORMATDESCRIPTOR mirrors the native structure field by field, and Init fills it with a
 * double-buffered, window-drawable, OpenGL-capable 24-bit RGBA format with a 32-bit depth buffer.
 * The first createOpenGlContext overload tries a plain context and sets a pixel format only if
 * that attempt fails. The second always sets the format, creates a temporary context and makes it
 * current, initialises GLEW, and then creates a context through wglCreateContextAttribsARB that
 * shares with a given context. Failures are raised as Win32Exception using the last Win32 error
 * code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace ImExTkDotNet
{
	public class Wgl
	{
		/// <summary>
		/// The struct is passed by ref to native code, so the field order and types must match the
		/// native layout; the enums are backed by byte and uint to keep the field sizes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
		public struct PIXELFORMATDESCRIPTOR
		{
			private ushort nSize;
			private ushort nVersion;
			private PFD_FLAGS dwFlags;
			private PFD_PIXEL_TYPE iPixelType;
			private byte cColorBits;
			private byte cRedBits;
			private byte cRedShift;
			private byte cGreenBits;
			private byte cGreenShift;
			private byte cBlueBits;
			private byte cBlueShift;
			private byte cAlphaBits;
			private byte cAlphaShift;
			private byte cAccumBits;
			private byte cAccumRedBits;
			private byte cAccumGreenBits;
			private byte cAccumBlueBits;
			private byte cAccumAlphaBits;
			private byte cDepthBits;
			private byte cStencilBits;
			private byte cAuxBuffers;
			private PFD_LAYER_TYPES iLayerType;
			private byte bReserved;
			private uint dwLayerMask;
			private uint dwVisibleMask;
			private uint dwDamageMask;

			public void Init()
			{
				// GDI expects nSize to hold the marshalled size of the structure, so it is
				// computed here rather than hard-coded.
				nSize = (ushort)Marshal.SizeOf(typeof(PIXELFORMATDESCRIPTOR));
				nVersion = 1;

				dwFlags = PFD_FLAGS.PFD_DOUBLEBUFFER | PFD_FLAGS.PFD_DRAW_TO_WINDOW | PFD_FLAGS.PFD_SUPPORT_OPENGL |
						 PFD_FLAGS.PFD_SUPPORT_COMPOSITION;

				iPixelType = PFD_PIXEL_TYPE.PFD_TYPE_RGBA;
				cColorBits = 24;
				// Per-channel bit counts and shifts are zero; only the total color depth of 24 is
				// requested.
				cRedBits = cRedShift = cGreenBits = cGreenShift = cBlueBits = cBlueShift = 0;
				cAlphaBits = cAlphaShift = 0;
				cAccumBits = cAccumRedBits = cAccumGreenBits = cAccumBlueBits = cAccumAlphaBits = 0;

				cDepthBits = 32;
				cStencilBits = cAuxBuffers = 0;
				iLayerType = PFD_LAYER_TYPES.PFD_MAIN_PLANE;
				bReserved = 0;
				dwLayerMask = dwVisibleMask = dwDamageMask = 0;
			}
		}

		/// <summary>
		/// SetLastError = true lets Marshal.GetLastWin32Error read the error code after a failed
		/// call.
		/// </summary>
		[DllImport("gdi32.dll", EntryPoint = "ChoosePixelFormat", SetLastError = true)]
		public static extern int ChoosePixelFormat(IntPtr hdc, ref PIXELFORMATDESCRIPTOR pfd);

		[DllImport("gdi32.dll", EntryPoint = "SetPixelFormat", SetLastError = true)]
		public static extern bool SetPixelFormat(IntPtr hdc, int iPixelFormat, ref PIXELFORMATDESCRIPTOR pfd);

		[DllImport("gdi32.dll", EntryPoint = "SwapBuffers", SetLastError = true)]
		public static extern bool SwapBuffers(IntPtr forDC);

		[DllImport("opengl32.dll")]
		public static extern IntPtr wglCreateContext(IntPtr forDC);

		[DllImport("opengl32.dll")]
		public static extern void wglDeleteContext(IntPtr glcontext);

		[DllImport("opengl32.dll")]
		public static extern void wglMakeCurrent(IntPtr hdc, IntPtr glcontext);

		/// <summary>
		/// The returned function pointer is marshalled straight into a delegate, and a zero pointer
		/// arrives as null, which the caller tests.
		/// </summary>
		[DllImport("opengl32.dll", CharSet = CharSet.Ansi)]
		public static extern PFNWGLCREATECONTEXTATTRIBSARBPROC wglGetProcAddress(string lpText);
		public delegate IntPtr PFNWGLCREATECONTEXTATTRIBSARBPROC(IntPtr hDC, IntPtr hShareContext, IntPtr attribList);

		[DllImport("glew32.dll")]
		public static extern uint glewInit();

		public static IntPtr createOpenGlContext(IntPtr forHDC)
		{
			// A nonzero result means a usable pixel format is already set on the device context;
			// only a zero result leads to choosing and setting one. The retry's result is returned
			// as is, so callers can still receive IntPtr.Zero.
			var oldContext = wglCreateContext(forHDC);
			if (oldContext == IntPtr.Zero) {
				var pfd = new PIXELFORMATDESCRIPTOR();
				pfd.Init();
				int iFormat = ChoosePixelFormat(forHDC, ref pfd);
				if (iFormat == 0) {
					throw new Win32Exception(Marshal.GetLastWin32Error(), "ChoosePixelFormat failed");
				}
				if (!SetPixelFormat(forHDC, iFormat, ref pfd)) {
					throw new Win32Exception(Marshal.GetLastWin32Error(), "SetPixelFormat failed");
				}
				oldContext = wglCreateContext(forHDC);
			}

			return oldContext;
		}

		public static IntPtr createOpenGlContext(IntPtr forHDC, IntPtr shareWithOpenGlContext)
		{
			var pfd = new PIXELFORMATDESCRIPTOR();
			pfd.Init();
			int iFormat = ChoosePixelFormat(forHDC, ref pfd);
			if (iFormat == 0) {
				throw new Win32Exception(Marshal.GetLastWin32Error(), "ChoosePixelFormat failed");
			}
			if (!SetPixelFormat(forHDC, iFormat, ref pfd)) {
				throw new Win32Exception(Marshal.GetLastWin32Error(), "SetPixelFormat failed");
			}

			// wglGetProcAddress and GLEW initialisation work against the current context, so this
			// temporary context is made current first; it stays current on forHDC after the method
			// returns.
			var oldContext = wglCreateContext(forHDC);
			wglMakeCurrent(forHDC, oldContext);

			var glewInitResult = glewInit();
			// glewInit returns 0 on success, and any other value throws.
			if (glewInitResult != 0) {
				throw new Win32Exception(Marshal.GetLastWin32Error(), "glewInit failed: ");
			}

			var wglCreateContextAttribs = wglGetProcAddress("wglCreateContextAttribsARB");
			if (wglCreateContextAttribs == null) {
				throw new Win32Exception(Marshal.GetLastWin32Error(), "Required wgl extension not found -- this app requires newer graphics hardware");
			}

			// A zero attribute list asks for default attributes; passing shareWithOpenGlContext
			// lets the new context share objects with that context.
			var newContext = wglCreateContextAttribs(forHDC, shareWithOpenGlContext, IntPtr.Zero);
			if (newContext == IntPtr.Zero) {
				throw new Win32Exception(Marshal.GetLastWin32Error(), "Unable to create opengl context");
			}

			return newContext;
		}

		public enum PFD_PIXEL_TYPE : byte
		{
			PFD_TYPE_RGBA = 0,
			PFD_TYPE_COLORINDEX = 1
		}

		public enum PFD_LAYER_TYPES : byte
		{
			PFD_MAIN_PLANE = 0,
			PFD_OVERLAY_PLANE = 1,
			PFD_UNDERLAY_PLANE = 255
		}

		/// <summary>
		/// These values combine as bits, as Init does when it ORs four of them into dwFlags.
		/// </summary>
		[Flags()]
		public enum PFD_FLAGS : uint
		{
			PFD_DOUBLEBUFFER = 0x00000001,
			PFD_STEREO = 0x00000002,
			PFD_DRAW_TO_WINDOW = 0x00000004,
			PFD_DRAW_TO_BITMAP = 0x00000008,
			PFD_SUPPORT_GDI = 0x00000010,
			PFD_SUPPORT_OPENGL = 0x00000020,
			PFD_GENERIC_FORMAT = 0x00000040,
			PFD_NEED_PALETTE = 0x00000080,
			PFD_NEED_SYSTEM_PALETTE = 0x00000100,
			PFD_SWAP_EXCHANGE = 0x00000200,
			PFD_SWAP_COPY = 0x00000400,
			PFD_SWAP_LAYER_BUFFERS = 0x00000800,
			PFD_GENERIC_ACCELERATED = 0x00001000,
			PFD_SUPPORT_DIRECTDRAW = 0x00002000,
			PFD_DIRECT3D_ACCELERATED = 0x00004000,
			PFD_SUPPORT_COMPOSITION = 0x00008000,
			PFD_DEPTH_DONTCARE = 0x20000000,
			PFD_DOUBLEBUFFER_DONTCARE = 0x40000000,
			PFD_STEREO_DONTCARE = 0x80000000
		}
	}
}

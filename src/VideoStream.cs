/*
 * Manages one native video stream per cube face, all created under a single context. The
 * constructor creates the streams in list order and records each face and its stream id at the
 * same index of two parallel lists. Each per-face method finds the face's index and calls the
 * native function with the stream id at that index. A native failure becomes an exception carrying
 * the context's last error text. Frame buffers are taken with gl_getFrameBuffer and returned with
 * gl_releaseFrameBuffer, and gl_deleteVideoStream, also run from the finalizer, deletes each
 * stream at most once.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ImExTkDotNet
{
    public class VideoStream
    {
		private const int kInvalidId = -1;
		/// <summary>
		/// kIllegal reuses the -1 sentinel; kMosaic is 0 and the six faces follow as 1 through 6.
		/// </summary>
		public enum CUBEFACE
        {
			kIllegal = kInvalidId,
            kMosaic = 0,
            kFront,
            kBack,
            kLeft,
            kRight,
            kUp,
            kDown
        };

		/// <summary>
		/// Parallel to _faces: index i of both lists describes the same stream, and -1 here marks a
		/// stream that has been deleted.
		/// </summary>
		private List<int> _videoStreamIds;
		private List<CUBEFACE> _faces;

        [DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_create_video_stream")]
        static extern Result gl_create_video_stream(int c, out int pStream,
			string layoutDescription, uint streamWidth, uint streamHeight, uint numFrameBuffers);

        [DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_delete_video_stream")]
        static extern Result gl_delete_video_stream(int s);


		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_update_stream_layout")]
        static extern Result gl_update_stream_layout(int s,
			string layoutDescription, uint streamWidth, uint streamHeight);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_get_frame_buffer")]
		static extern Result gl_get_frame_buffer(int s,
			out IntPtr pImageBGRABufferOrY, out IntPtr pImageU, out IntPtr pImageV);

		[DllImport("ImExTk.dll", EntryPoint = "dranetia_imextk_gl_release_frame_buffer")]
		static extern Result gl_release_frame_buffer(int s, IntPtr pImageBGRABufferOrY, bool doUpdate);

		/// <summary>
		/// Always throws, so any caller line after a failed check never runs.
		/// </summary>
		void errorUtil(String intro)
        {
            String err;
            Context.get_last_error_details(_contextId, out err);
            throw new System.Exception(intro + "\n" + err);
            
        }

        /// <summary>
        /// The lists are null only if the constructor threw before creating them, and then there is
        /// nothing to delete.
        /// </summary>
        ~VideoStream()
        {
            if (_videoStreamIds != null) {
                try {
                    gl_deleteVideoStream();
                } catch (Exception) {
                    // No caller is here to receive it: thrown on the finalizer thread, it would end the process.
                }
            }
        }

		int _contextId = kInvalidId;

		/// <summary>
		/// The faces, layout descriptions, widths and heights are read at the same index i, so the
		/// widths and heights lists need at least as many entries as the layouts; each int is cast
		/// to uint.
		/// </summary>
		public VideoStream(int c, 
			List<CUBEFACE> faces, List<string> layoutDescription, List<int> streamWidths, List<int>streamHeights, uint numFrameBuffers)
        {
			if (c == kInvalidId)
                throw new System.ArgumentException("Invalid context passed to VideoStream ctor");
			if (faces.Count != layoutDescription.Count) {
				throw new System.ArgumentException("Face count does not match layout count in VideoStream ctor");
			}
			if (_contextId == kInvalidId) {
                _contextId = c;
				_videoStreamIds = new List<int>();
				_faces = new List<CUBEFACE>();
				for (int i = 0; i < layoutDescription.Count; ++i) {
					var videoStreamId = kInvalidId;
					// If face i fails, errorUtil throws, and the streams for faces 0 to i-1 stay
					// in the lists, where gl_deleteVideoStream or the finalizer can still delete
					// them.
					var result = gl_create_video_stream(c, out videoStreamId, layoutDescription[i],
						(uint)streamWidths[i], (uint)streamHeights[i], numFrameBuffers);
					if (Result.NO_ERROR != result)
						errorUtil("Failed Create Video Stream for face " + faces[i].ToString() + ": " + result.ToString());
					_faces.Add(faces[i]); // Must have Face before VideoStreamID as it's used to index both arrays.
					_videoStreamIds.Add(videoStreamId);
				}
				return;
            }
            throw new System.Exception("Cannot have multiple VideoStream instances.");
		}

		/// <summary>
		/// Setting each id to -1 after it is deleted makes a second call, or the later finalizer
		/// run, skip it; if a delete fails, the throw leaves that id and the ids after it in place.
		/// </summary>
		public void gl_deleteVideoStream()
        {
			for (int i = 0; i < _videoStreamIds.Count; ++i) {
				if (_videoStreamIds[i] != kInvalidId) {
					var result = gl_delete_video_stream(_videoStreamIds[i]);
					if (Result.NO_ERROR != result) {
						errorUtil("Failed Delete Video Stream: " + result.ToString());
					}
					_videoStreamIds[i] = kInvalidId;
				}
			}
		}

		public void gl_updateStreamLayout(CUBEFACE cubeface,
			string layoutDescription, uint streamWidth, uint streamHeight)
		{
			// FindIndex returns the first match, so if a face appears twice, only its first stream
			// can be reached.
			var faceIndex = _faces.FindIndex(x => cubeface == x);
			if (faceIndex < 0) {
				throw new System.ArgumentException("Face " + cubeface.ToString() + " not available for gl_updateStreamLayout");
			}
			var result = gl_update_stream_layout(_videoStreamIds[faceIndex],
				layoutDescription, streamWidth, streamHeight);
			if (Result.NO_ERROR != result) {
				errorUtil("Failed Update Stream Layout: " + result.ToString());
			}
		}

		public void gl_getFrameBuffer(CUBEFACE cubeface,
			out IntPtr pImageBGRABufferOrY, out IntPtr pImageU, out IntPtr pImageV)
		{
			var faceIndex = _faces.FindIndex(x => cubeface == x);
			if (faceIndex < 0) {
				throw new System.ArgumentException("Face " + cubeface.ToString() + " not available for gl_getFrameBuffer");
			}
			// After gl_deleteVideoStream has run, every face takes this path and gets zero
			// pointers instead of an exception.
			if (kInvalidId == _videoStreamIds[faceIndex]) {
				// Likely due to a failure with a previous face, it is legal to request a null pointer back.
				pImageBGRABufferOrY = IntPtr.Zero;
				pImageU = IntPtr.Zero;
				pImageV = IntPtr.Zero;
			} else { 
				var result = gl_get_frame_buffer(_videoStreamIds[faceIndex],
					out pImageBGRABufferOrY, out pImageU, out pImageV);
				if (Result.NO_ERROR != result) {
					errorUtil("Failed Get Frame Buffer: " + result.ToString());
				}
			}
		}

		public void gl_releaseFrameBuffer(CUBEFACE cubeface, IntPtr pImageBRGABufferOrY, bool doUpdate = true)
		{
			var faceIndex = _faces.FindIndex(x => cubeface == x);
			if (faceIndex < 0) {
				throw new System.ArgumentException("Face " + cubeface.ToString() + " not available for gl_releaseFrameBuffer");
			}
			// The pointer should be the first one gl_getFrameBuffer returned for the same face;
			// doUpdate defaults to true.
			var result = gl_release_frame_buffer(_videoStreamIds[faceIndex], pImageBRGABufferOrY, doUpdate);
			if (Result.NO_ERROR != result) {
				errorUtil("Failed Release Frame Buffer: " + result.ToString());
			}
		}
	}
}

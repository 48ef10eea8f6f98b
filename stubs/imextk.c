/* Plain stand-in for ImExTk.dll, the maker's native toolkit that reads a 360° camera's layout and
 * renders dewarped views of its video with OpenGL. Not the real toolkit: it exports only the
 * dranetia_imextk_* entry points that src/ declares, keeps its objects in small fixed tables,
 * and computes every answer from its input, drawing views on the CPU (see README.md). */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { NO_ERROR, ERR_INVALID_ARGS, ERR_UNKNOWN_OBJECT, ERR_MEM_ALLOC, ERR_OPEN_GL_LIMITS_EXCEEDED,
	ERR_BUFFER_TOO_SHORT, ERR_UNKNOWN, ERR_CAMERA_VERSION, ERR_OUT_OF_BOUNDS_ARGS };
enum { IMEXTK_BGRA, IMEXTK_I420 };
enum { LIMIT_NONE, LIMIT_VIEW_EDGE, LIMIT_VIEW_CENTER };

#define MAX_OBJECTS 16
#define MAX_BUFFERS 8
#define MAX_SIZE 16384
#define DEG ((float)M_PI / 180)

/* a failure: records a message that names the call and the reason */
#define FAIL(result, reason) fail(result, __func__, reason)
#define NOT_NULL(p) if (!(p)) return FAIL(ERR_INVALID_ARGS, "null pointer")
#define FIND(table, id) if (id < 0 || id >= MAX_OBJECTS || !table[id].used) \
	return FAIL(ERR_UNKNOWN_OBJECT, "unknown or deleted id")
#define NEW(table, id) for (id = 0; id < MAX_OBJECTS && table[id].used; id++) {} \
	if (id == MAX_OBJECTS) return FAIL(ERR_OPEN_GL_LIMITS_EXCEEDED, "the " #table " table is full")

typedef struct { float pan, tilt, width, height; int corridor; } layout;

static struct { int used, type, format; } contexts[MAX_OBJECTS];

static struct {
	int used, c, format, width, height, num_buffers, current;
	layout bounds;
	unsigned char *buffers[MAX_BUFFERS];
	int held[MAX_BUFFERS];
} streams[MAX_OBJECTS];

static struct {
	int used, c, type, width, height, mode, auto_zoom_in, auto_zoom_out, auto_pan_tilt;
	float pan, tilt, zoom, camera_tilt;
	unsigned char red, green, blue, *overlay;
} views[MAX_OBJECTS];

static char last_error[256];

static int fail(int result, const char *call, const char *reason)
{
	snprintf(last_error, sizeof last_error, "%s: %s", call, reason);
	return result;
}

int dranetia_imextk_get_last_error_details(int c, char *buffer, int buffer_length, int *length)
{
	NOT_NULL(buffer && length && buffer_length >= 0);
	*length = (int)strlen(last_error) < buffer_length ? (int)strlen(last_error) : buffer_length;
	memcpy(buffer, last_error, *length);
	return NO_ERROR;
}

int dranetia_imextk_gl_create_context(int *c, int type, int format)
{
	int i;
	NOT_NULL(c);
	if (type < 0 || type > 2 || format < IMEXTK_BGRA || format > IMEXTK_I420)
		return FAIL(ERR_INVALID_ARGS, "stream type or image format out of range");
	NEW(contexts, i);
	contexts[i].used = 1;
	contexts[i].type = type;
	contexts[i].format = format;
	*c = i;
	return NO_ERROR;
}

int dranetia_imextk_gl_delete_context(int c)
{
	FIND(contexts, c);
	contexts[c].used = 0;
	return NO_ERROR;
}

int dranetia_imextk_get_stream_optimized_type(int c, int *type)
{
	FIND(contexts, c);
	NOT_NULL(type);
	*type = contexts[c].type;
	return NO_ERROR;
}

/* the context's first live stream, or -1 */
static int first_stream(int c)
{
	for (int s = 0; s < MAX_OBJECTS; s++)
		if (streams[s].used && streams[s].c == c)
			return s;
	return -1;
}

int dranetia_imextk_get_data_bounds(int c, float *pan, float *tilt, float *width, float *height)
{
	FIND(contexts, c);
	NOT_NULL(pan && tilt && width && height);
	int s = first_stream(c);
	if (s < 0)
		return FAIL(ERR_UNKNOWN_OBJECT, "the context has no video stream");
	*pan = streams[s].bounds.pan;
	*tilt = streams[s].bounds.tilt;
	*width = streams[s].bounds.width;
	*height = streams[s].bounds.height;
	return NO_ERROR;
}

int dranetia_imextk_get_corridor_mode(int c, int *corridor)
{
	FIND(contexts, c);
	NOT_NULL(corridor);
	int s = first_stream(c);
	if (s < 0)
		return FAIL(ERR_UNKNOWN_OBJECT, "the context has no video stream");
	*corridor = streams[s].bounds.corridor;
	return NO_ERROR;
}

int dranetia_imextk_map_spherical_coordinates(float pan, float tilt, float origin_pan, float origin_tilt,
	float *global_pan, float *global_tilt)
{
	NOT_NULL(global_pan && global_tilt);
	float x = cosf(tilt) * sinf(pan), y = sinf(tilt), z = cosf(tilt) * cosf(pan);
	float y1 = y * cosf(origin_tilt) + z * sinf(origin_tilt), z1 = z * cosf(origin_tilt) - y * sinf(origin_tilt);
	float x2 = x * cosf(origin_pan) + z1 * sinf(origin_pan), z2 = z1 * cosf(origin_pan) - x * sinf(origin_pan);
	*global_pan = atan2f(x2, z2);
	*global_tilt = asinf(fmaxf(-1, fminf(y1, 1)));
	return NO_ERROR;
}

/* an SEI payload type or size: bytes of 0xFF, then the last one; -1 past the end */
static int sei_value(const unsigned char *p, int n, int *i)
{
	int value = 0;
	while (*i < n && p[*i] == 0xff)
		value += p[(*i)++];
	return *i < n ? value + p[(*i)++] : -1;
}

int dranetia_imextk_extract_metadata_from_H264(const unsigned char *nal, int nal_length,
	char *layout_buffer, int layout_buffer_length, int *layout_length,
	char *osd_buffer, int osd_buffer_length, int *osd_length)
{
	NOT_NULL(nal && layout_length && osd_length && nal_length > 0);
	*layout_length = *osd_length = 0;
	int start = nal_length > 3 && !nal[0] && !nal[1] ? (nal[2] == 1 ? 3 : !nal[2] && nal[3] == 1 ? 4 : 0) : 0;
	if (start >= nal_length || (nal[start] & 0x1f) != 6)
		return NO_ERROR;

	/* the SEI's payload, emulation prevention bytes taken out */
	unsigned char *rbsp = malloc(nal_length);
	int n = 0, zeros = 0, i = 0, found = 0, lengths[2] = { 0, 0 }, result = NO_ERROR;
	if (!rbsp)
		return FAIL(ERR_MEM_ALLOC, "no memory for the SEI");
	for (int k = start + 1; k < nal_length; k++) {
		if (zeros >= 2 && nal[k] == 3) {
			zeros = 0;
			continue;
		}
		zeros = nal[k] ? 0 : zeros + 1;
		rbsp[n++] = nal[k];
	}

	/* the first user_data_unregistered message is the layout data, the second the OSD data */
	const unsigned char *data[2] = { NULL, NULL };
	while (result == NO_ERROR && i < n && !(i == n - 1 && rbsp[i] == 0x80)) {
		int type = sei_value(rbsp, n, &i), size = sei_value(rbsp, n, &i);
		if (type < 0 || size < 0 || size > n - i || (type == 5 && size < 16)) {
			result = FAIL(ERR_INVALID_ARGS, "an SEI message runs past the end of the NAL unit");
		} else if (type == 5 && found < 2) {
			data[found] = rbsp + i + 16;
			lengths[found++] = size - 16;
		}
		i += size;
	}
	if (result == NO_ERROR) {
		*layout_length = lengths[0];
		*osd_length = lengths[1];
		if (lengths[0] > layout_buffer_length || lengths[1] > osd_buffer_length) {
			result = FAIL(ERR_BUFFER_TOO_SHORT, "a metadata buffer is too short for its data");
		} else if ((lengths[0] && !layout_buffer) || (lengths[1] && !osd_buffer)) {
			result = FAIL(ERR_INVALID_ARGS, "null metadata buffer");
		} else {
			memcpy(layout_buffer, data[0], lengths[0]);
			memcpy(osd_buffer, data[1], lengths[1]);
		}
	}
	free(rbsp);
	return result;
}

/* a layout description: key=value words, angles in degrees; a missing key takes the full sphere */
static int parse_layout(const char *text, layout *bounds)
{
	char word[64];
	int n, words = 0;
	*bounds = (layout){ 0, 0, 360, 180, 0 };
	while (text && sscanf(text, " %63s%n", word, &n) == 1) {
		char *value = strchr(word, '=');
		text += n;
		words++;
		if (!value)
			continue;
		*value++ = 0;
		if (!strcmp(word, "pan"))
			bounds->pan = strtof(value, NULL);
		else if (!strcmp(word, "tilt"))
			bounds->tilt = strtof(value, NULL);
		else if (!strcmp(word, "width"))
			bounds->width = strtof(value, NULL);
		else if (!strcmp(word, "height"))
			bounds->height = strtof(value, NULL);
		else if (!strcmp(word, "corridor"))
			bounds->corridor = atoi(value) != 0;
	}
	bounds->pan *= DEG;
	bounds->tilt *= DEG;
	bounds->width *= DEG;
	bounds->height *= DEG;
	return words > 0 && bounds->width > 0 && bounds->height > 0;
}

/* sets a stream's layout and size, and makes its frame buffers anew */
static int set_layout(int s, const char *call, const char *text, unsigned width, unsigned height)
{
	layout bounds;
	if (!parse_layout(text, &bounds))
		return fail(ERR_INVALID_ARGS, call, "empty layout");
	if (!width || !height || width > MAX_SIZE || height > MAX_SIZE)
		return fail(ERR_INVALID_ARGS, call, "stream size out of range");
	size_t size = streams[s].format == IMEXTK_I420
		? (size_t)width * height + 2 * (size_t)((width + 1) / 2) * ((height + 1) / 2)
		: (size_t)width * height * 4;
	for (int i = 0; i < streams[s].num_buffers; i++) {
		free(streams[s].buffers[i]);
		streams[s].held[i] = 0;
		if (!(streams[s].buffers[i] = calloc(size, 1)))
			return fail(ERR_MEM_ALLOC, call, "no memory for the frame buffers");
	}
	streams[s].bounds = bounds;
	streams[s].width = width;
	streams[s].height = height;
	streams[s].current = -1;
	return NO_ERROR;
}

int dranetia_imextk_gl_delete_video_stream(int s)
{
	FIND(streams, s);
	for (int i = 0; i < streams[s].num_buffers; i++)
		free(streams[s].buffers[i]);
	memset(&streams[s], 0, sizeof streams[s]);
	return NO_ERROR;
}

int dranetia_imextk_gl_create_video_stream(int c, int *s, const char *text,
	unsigned width, unsigned height, unsigned num_buffers)
{
	int i, result;
	FIND(contexts, c);
	NOT_NULL(s);
	if (num_buffers < 1 || num_buffers > MAX_BUFFERS)
		return FAIL(ERR_INVALID_ARGS, "frame buffer count out of range");
	NEW(streams, i);
	memset(&streams[i], 0, sizeof streams[i]);
	streams[i].used = 1;
	streams[i].c = c;
	streams[i].format = contexts[c].format;
	streams[i].num_buffers = num_buffers;
	if ((result = set_layout(i, __func__, text, width, height)) != NO_ERROR) {
		dranetia_imextk_gl_delete_video_stream(i);
		return result;
	}
	*s = i;
	return NO_ERROR;
}

int dranetia_imextk_gl_update_stream_layout(int s, const char *text, unsigned width, unsigned height)
{
	FIND(streams, s);
	return set_layout(s, __func__, text, width, height);
}

int dranetia_imextk_gl_get_frame_buffer(int s, unsigned char **y, unsigned char **u, unsigned char **v)
{
	FIND(streams, s);
	NOT_NULL(y && u && v);
	size_t luma = (size_t)streams[s].width * streams[s].height;
	size_t chroma = (size_t)((streams[s].width + 1) / 2) * ((streams[s].height + 1) / 2);
	for (int i = 0; i < streams[s].num_buffers; i++) {
		if (!streams[s].held[i]) {
			streams[s].held[i] = 1;
			*y = streams[s].buffers[i];
			*u = streams[s].format == IMEXTK_I420 ? *y + luma : NULL;
			*v = streams[s].format == IMEXTK_I420 ? *y + luma + chroma : NULL;
			return NO_ERROR;
		}
	}
	return FAIL(ERR_OPEN_GL_LIMITS_EXCEEDED, "every frame buffer is held");
}

int dranetia_imextk_gl_release_frame_buffer(int s, unsigned char *buffer, int do_update)
{
	FIND(streams, s);
	for (int i = 0; i < streams[s].num_buffers; i++) {
		if (streams[s].held[i] && streams[s].buffers[i] == buffer) {
			streams[s].held[i] = 0;
			if (do_update)
				streams[s].current = i;
			return NO_ERROR;
		}
	}
	return FAIL(ERR_INVALID_ARGS, "not a frame buffer that this stream handed out");
}

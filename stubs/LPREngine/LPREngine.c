/*
 * Stand-in for LPREngine.dll, the native licence plate recognition engine and video-server monitor.
 * Built as libLPREngine.so beside LPRService.exe (see LPREngine.targets).
 *
 * There is no video server here: Connect_ reports a disconnection with an error code that ResolveErrorCode_
 * explains, and no plate is ever recognised by the engine itself. The licence stays in force: GetLicenseInfo_
 * always answers "no licence" (Type 0); SetLicenseCode_, SetActivationCode_ and RequestTrial_ change nothing.
 * Real work where callers rely on the result: NormalizePlate_ (with the groups given to SetSimChars_),
 * GetSystemId_, GetVersionInfo_, ResolveErrorCode_, Yuv2Rgb_.
 * TestFire_ is called only by tests: it fires a monitor's callbacks with the JSON the test gives, as the real engine
 * would, so that the pipeline behind the licence gate can be tested.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*int_cb)(void *monitor, uint32_t value);
typedef void (*json_cb)(void *monitor, const char *buf, uint64_t size);
typedef void (*search_cb)(void *monitor, void *response, double from, double to, const char *buf, uint64_t size);
typedef void (*plate_cb)(void *engine, const char *buf, uint64_t size);
typedef void (*pointer_cb)(void *monitor, void *value);
typedef void (*log_cb)(int dest, const char *buf, uint64_t size);

#define ERR_NO_VIDEO_SERVER 0x2714u

typedef struct monitor {
	char *config;
	plate_cb trigger, end;
	json_cb channels, connected;
	int_cb disconnected;
	search_cb search;
	pointer_cb tags;
	uint32_t frame_w, frame_h;
} monitor;

typedef struct response {
	char *pushed;     /* lines "target_id<TAB>json\n" */
	size_t len;
	int finished;
	uint32_t code;
} response;

static uint32_t sim_map_from[256], sim_map_to[256];
static int sim_count;
static log_cb logger;

static void put(const char *src, size_t n, char *dst, uint64_t *len)
{
	if (n + 1 > *len) n = *len ? *len - 1 : 0;
	if (*len) { memcpy(dst, src, n); dst[n] = 0; }
	*len = n;
}

static void put_str(const char *s, char *dst, uint64_t *len) { put(s, strlen(s), dst, len); }

static char *dup_n(const char *s, uint64_t n)
{
	char *d = malloc(n + 1);
	memcpy(d, s, n);
	d[n] = 0;
	return d;
}

/* UTF-8 decoding and encoding of one code point */
static uint32_t utf8_next(const unsigned char **p, const unsigned char *end)
{
	const unsigned char *s = *p;
	uint32_t c = *s++;
	int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
	if (extra) c &= 0x3F >> extra;
	while (extra-- && s < end) c = (c << 6) | (*s++ & 0x3F);
	*p = s;
	return c;
}

static size_t utf8_put(uint32_t c, char *o)
{
	if (c < 0x80) { o[0] = c; return 1; }
	if (c < 0x800) { o[0] = 0xC0 | c >> 6; o[1] = 0x80 | (c & 0x3F); return 2; }
	if (c < 0x10000) { o[0] = 0xE0 | c >> 12; o[1] = 0x80 | ((c >> 6) & 0x3F); o[2] = 0x80 | (c & 0x3F); return 3; }
	o[0] = 0xF0 | c >> 18; o[1] = 0x80 | ((c >> 12) & 0x3F); o[2] = 0x80 | ((c >> 6) & 0x3F); o[3] = 0x80 | (c & 0x3F);
	return 4;
}

static uint32_t upper(uint32_t c)
{
	if (c >= 'a' && c <= 'z') return c - 32;
	if (c >= 0x430 && c <= 0x44F) return c - 32; /* Cyrillic */
	return c;
}

static uint32_t json_uint(const char *json, const char *key, uint32_t dflt)
{
	char pat[64];
	snprintf(pat, sizeof pat, "\"%s\":", key);
	const char *p = json ? strstr(json, pat) : NULL;
	return p ? (uint32_t)strtoul(p + strlen(pat), NULL, 10) : dflt;
}

void *CreateMonitor_(const char *json, uint64_t len)
{
	monitor *m = calloc(1, sizeof *m);
	m->config = dup_n(json, len);
	m->frame_w = 64;
	m->frame_h = 48;
	return m;
}

void *DestroyMonitor_(monitor *m)
{
	if (m) { free(m->config); free(m); }
	return NULL;
}

void *Connect_(monitor *m)
{
	if (m && m->disconnected) m->disconnected(m, ERR_NO_VIDEO_SERVER);
	return m;
}

void *SetTriggerPlateCallback_(monitor *m, plate_cb f) { m->trigger = f; return m; }
void *SetEndPlateCallback_(monitor *m, plate_cb f) { m->end = f; return m; }
void *SetChannelsCallback_(monitor *m, json_cb f) { m->channels = f; return m; }
void *SetConnectedCallback_(monitor *m, json_cb f) { m->connected = f; return m; }
void *SetDisconnectedCallback_(monitor *m, int_cb f) { m->disconnected = f; return m; }
void *SetSearchCallback_(monitor *m, search_cb f) { m->search = f; return m; }
void *SetTagsCallback_(monitor *m, pointer_cb f) { m->tags = f; return m; }
void SetLogCallback_(log_cb f) { logger = f; }

void *CreateLiveToken_(monitor *m, uint32_t channel, const char *token, uint64_t len) { return m; }

void *DecodeTestSample_(monitor *m, uint32_t channel, char *buf, uint64_t *len, uint64_t *w, uint64_t *h)
{
	*w = m->frame_w;
	*h = m->frame_h;
	*len = 0;
	return m;
}

void UpdateConfiguration_(monitor *m, const char *json, uint64_t len)
{
	free(m->config);
	m->config = dup_n(json, len);
}

void AddTag_(void *crit, void *tag) {}
void UpdateSearchCriteria_(monitor *m) {}

void GetHostForChannelId_(monitor *m, uint32_t channel, char *buf, uint64_t *len)
{
	const char *p = m->config ? strstr(m->config, "\"Host\":\"") : NULL;
	if (!p) { put_str("", buf, len); return; }
	p += 8;
	const char *e = strchr(p, '"');
	put(p, e ? (size_t)(e - p) : strlen(p), buf, len);
}

/* The frame of the last plate fired on the engine: a grey I420 picture of the plate's FrameWidth x FrameHeight. */
uint64_t GetFrame_(monitor *m, uint64_t index, unsigned char *buf, uint64_t *len)
{
	uint64_t y = (uint64_t)m->frame_w * m->frame_h, n = y * 3 / 2;
	if (n > *len) { *len = 0; return 0; }
	for (uint64_t i = 0; i < y; i++) buf[i] = (unsigned char)(16 + (i % m->frame_w) * 200 / m->frame_w);
	memset(buf + y, 128, n - y);
	*len = n;
	return n;
}

uint64_t TriggerExternalEvent_(monitor *m, const char *json, uint64_t len) { return 0; }

void PushSearchResult_(response *r, uint32_t target, const char *json, uint64_t len)
{
	char head[16];
	int h = snprintf(head, sizeof head, "%u\t", target);
	r->pushed = realloc(r->pushed, r->len + h + len + 2);
	memcpy(r->pushed + r->len, head, h);
	memcpy(r->pushed + r->len + h, json, len);
	r->len += h + len;
	r->pushed[r->len++] = '\n';
	r->pushed[r->len] = 0;
}

void FinishSearch_(response *r, uint32_t code)
{
	r->code = code;
	__atomic_store_n(&r->finished, 1, __ATOMIC_SEQ_CST);
}

void SetSimChars_(const char *buf, uint64_t len)
{
	const unsigned char *p = (const unsigned char *)buf, *end = p + len;
	uint32_t first = 0;
	int start = 1;
	sim_count = 0;
	while (p < end && sim_count < 256) {
		uint32_t c = utf8_next(&p, end);
		if (c == ';') { start = 1; continue; }
		if (start) { first = c; start = 0; continue; }
		sim_map_from[sim_count] = c;
		sim_map_to[sim_count++] = first;
	}
}

/* Similar characters become the first of their group, letters upper case; spaces and dashes are dropped. */
void NormalizePlate_(const char *src, uint64_t len, char *dst, uint64_t *dst_len)
{
	const unsigned char *p = (const unsigned char *)src, *end = p + len;
	char *out = malloc(len * 4 + 1);
	size_t n = 0;
	while (p < end) {
		uint32_t c = utf8_next(&p, end);
		if (c == ' ' || c == '-' || c == '\t') continue;
		for (int i = 0; i < sim_count; i++)
			if (sim_map_from[i] == c) { c = sim_map_to[i]; break; }
		n += utf8_put(upper(c), out + n);
	}
	put(out, n, dst, dst_len);
	free(out);
}

void GetLicenseInfo_(char *dst, uint64_t *len)
{
	put_str("{\"Text\":\"\",\"Time\":0.0,\"Type\":0,\"RequestTrial\":false}", dst, len);
}

void SetLicenseCode_(const char *buf, uint64_t len) {}
void SetActivationCode_(const char *buf, uint64_t len) {}
void RequestTrial_(void) {}

void GetVersionInfo_(char *dst, uint64_t *len) { put_str("LPREngine stand-in 1.0.0", dst, len); }

/* The system id: a hash of this machine's id and the key, in groups of four hex digits. */
void GetSystemId_(const char *key, uint64_t key_len, char *dst, uint64_t *len)
{
	char host[256] = "";
	FILE *f = fopen("/etc/machine-id", "r");
	if (!f || !fgets(host, sizeof host, f)) gethostname(host, sizeof host);
	if (f) fclose(f);
	uint64_t h = 1469598103934665603ull;
	for (const char *p = host; *p && *p != '\n'; p++) h = (h ^ (unsigned char)*p) * 1099511628211ull;
	for (uint64_t i = 0; i < key_len; i++) h = (h ^ (unsigned char)key[i]) * 1099511628211ull;
	char id[32];
	snprintf(id, sizeof id, "%04X-%04X-%04X-%04X", (unsigned)(h >> 48), (unsigned)(h >> 32) & 0xFFFF,
		(unsigned)(h >> 16) & 0xFFFF, (unsigned)h & 0xFFFF);
	put_str(id, dst, len);
}

void ResolveErrorCode_(uint32_t code, char *buf, uint64_t *len)
{
	char text[128];
	if (code == 0) snprintf(text, sizeof text, "No error");
	else if (code == ERR_NO_VIDEO_SERVER) snprintf(text, sizeof text, "Video server not reachable (error %u)", code);
	else snprintf(text, sizeof text, "Engine error %u", code);
	put_str(text, buf, len);
}

static unsigned char clamp(int v) { return v < 0 ? 0 : v > 255 ? 255 : v; }

void Yuv2Rgb_(const unsigned char *yuv, unsigned char *rgb, uint64_t w, uint64_t h)
{
	const unsigned char *u = yuv + w * h, *v = u + (w / 2) * (h / 2);
	for (uint64_t y = 0; y < h; y++)
		for (uint64_t x = 0; x < w; x++) {
			int Y = yuv[y * w + x] - 16, U = u[(y / 2) * (w / 2) + x / 2] - 128, V = v[(y / 2) * (w / 2) + x / 2] - 128;
			unsigned char *o = rgb + (y * w + x) * 3;
			o[0] = clamp((298 * Y + 409 * V + 128) >> 8);
			o[1] = clamp((298 * Y - 100 * U - 208 * V + 128) >> 8);
			o[2] = clamp((298 * Y + 516 * U + 128) >> 8);
		}
}

void Test_(const char *buf, uint64_t len)
{
	if (logger) logger(0, buf, len);
}

/*
 * Test only. kind: 0 plate trigger, 1 plate end, 2 channels status, 3 connected, 4 disconnected (json = error code),
 * 5 search (json = search config; from/to given), 6 tags. For a search, waits until FinishSearch_ is called (10 s at
 * most) and returns the pushed results ("target<TAB>json" lines) in out; returns the finish code, or -1 if none came.
 */
int64_t TestFire_(monitor *m, int kind, const char *json, uint64_t len, double from, double to, char *out, uint64_t *out_len)
{
	char *text = dup_n(json ? json : "", json ? len : 0);
	int64_t re = 0;
	switch (kind) {
	case 0: case 1:
		m->frame_w = json_uint(text, "FrameWidth", m->frame_w) & ~1u;
		m->frame_h = json_uint(text, "FrameHeight", m->frame_h) & ~1u;
		if (kind == 0 && m->trigger) m->trigger(m, text, len);
		if (kind == 1 && m->end) m->end(m, text, len);
		break;
	case 2: if (m->channels) m->channels(m, text, len); break;
	case 3: if (m->connected) m->connected(m, text, len); break;
	case 4: if (m->disconnected) m->disconnected(m, (uint32_t)strtoul(text, NULL, 10)); break;
	case 5: {
		response r = {0};
		if (m->search) m->search(m, &r, from, to, text, len);
		for (int i = 0; i < 1000 && !__atomic_load_n(&r.finished, __ATOMIC_SEQ_CST); i++) usleep(10000);
		re = r.finished ? (int64_t)r.code : -1;
		put(r.pushed ? r.pushed : "", r.len, out, out_len);
		free(r.pushed);
		break;
	}
	case 6: if (m->tags) m->tags(m, text); break;
	}
	free(text);
	return re;
}

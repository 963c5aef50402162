/* A stand-in for Windows Media Foundation on Linux, over FFmpeg (libavformat, libavcodec, libswscale, libswresample).
 * Built as libmfplat.so and copied to libmfreadwrite.so and libole32.so, so that LethalTV's MF.cs and NativeStream.cs
 * run unchanged. It has only what those two call, each COM method at its Windows vtable slot (other slots answer
 * E_NOTIMPL): the source resolver, which reads the caller's IMFByteStream with BeginRead/EndRead as Windows' own
 * sources do; the media source; the source reader, giving RGB32 video (B,G,R,X bytes, rows top-down) and interleaved
 * float audio at the source's rate and channels; samples, buffers, attributes and async results. */
#include <libavformat/avformat.h>
#include <libavcodec/avcodec.h>
#include <libswscale/swscale.h>
#include <libswresample/swresample.h>
#include <pthread.h>

typedef int32_t HRESULT;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define H(x) ((HRESULT)(x))
#define S_OK 0
#define E_NOTIMPL H(0x80004001)
#define E_NOINTERFACE H(0x80004002)
#define E_POINTER H(0x80004003)
#define E_FAIL H(0x80004005)
#define E_OUTOFMEMORY H(0x8007000E)
#define E_INVALIDARG H(0x80070057)
#define MF_E_INVALIDREQUEST H(0xC00D36B2)
#define MF_E_INVALIDSTREAMNUMBER H(0xC00D36B3)
#define MF_E_INVALIDMEDIATYPE H(0xC00D36B4)
#define MF_E_INVALIDTYPE H(0xC00D36BD)
#define MF_E_UNSUPPORTED_BYTESTREAM_TYPE H(0xC00D36C4)
#define MF_E_UNSUPPORTED_TIME_FORMAT H(0xC00D36C5)
#define MF_E_INVALID_STREAM_DATA H(0xC00D36CB)
#define MF_E_ATTRIBUTENOTFOUND H(0xC00D36E6)
#define MF_E_SHUTDOWN H(0xC00D3E85)
#define MF_E_TOPO_CODEC_NOT_FOUND H(0xC00D5212)
#define ALL_STREAMS 0xFFFFFFFEu
#define FIRST_VIDEO 0xFFFFFFFCu
#define FIRST_AUDIO 0xFFFFFFFDu
#define FLAG_ERROR 0x1u
#define FLAG_EOS 0x2u
#define FLAG_TYPE_CHANGED 0x20u

#define MT(x) { x, 0, 0x10, { 0x80, 0, 0, 0xaa, 0, 0x38, 0x9b, 0x71 } }
static const GUID IID_IUnknown = { 0, 0, 0, { 0xc0, 0, 0, 0, 0, 0, 0, 0x46 } },
    IID_IMFMediaSource = { 0x279a808d, 0xaec7, 0x40c8, { 0x9c, 0x6b, 0xa6, 0xb4, 0x92, 0xc7, 0x8a, 0x66 } },
    MT_MAJOR_TYPE = { 0x48eba18e, 0xf8c9, 0x4687, { 0xbf, 0x11, 0x0a, 0x74, 0xc9, 0xf9, 0x6a, 0x8f } },
    MT_SUBTYPE = { 0xf7e34c9a, 0x42e8, 0x4714, { 0xb7, 0x4b, 0xcb, 0x29, 0xd7, 0x2c, 0x35, 0xe5 } },
    MT_FRAME_SIZE = { 0x1652c33d, 0xd6b2, 0x4012, { 0xb8, 0x34, 0x72, 0x03, 0x08, 0x49, 0xa3, 0x7d } },
    MT_DEFAULT_STRIDE = { 0x644b4e48, 0x1e02, 0x4516, { 0xb0, 0xeb, 0xc0, 0x1c, 0xa9, 0xd4, 0x9a, 0xc6 } },
    MT_PIXEL_ASPECT_RATIO = { 0xc6376a1e, 0x8d0a, 0x4027, { 0xbe, 0x45, 0x6d, 0x9a, 0x0a, 0xd3, 0x9b, 0xb6 } },
    MT_AUDIO_NUM_CHANNELS = { 0x37e48bf5, 0x645e, 0x4c5b, { 0x89, 0xde, 0xad, 0xa9, 0xe2, 0x9b, 0x69, 0x6a } },
    MT_AUDIO_SAMPLES_PER_SECOND = { 0x5faeeae7, 0x0290, 0x4c31, { 0x9e, 0x8a, 0xc5, 0x34, 0xf6, 0x8d, 0x9d, 0xba } },
    MT_AUDIO_BITS_PER_SAMPLE = { 0xf2deb57f, 0x40fa, 0x4764, { 0xaa, 0x33, 0xed, 0x4f, 0x2d, 0x1f, 0xf6, 0x69 } },
    READER_ENABLE_VIDEO_PROCESSING = { 0xfb394f3d, 0xccf1, 0x42ee, { 0xbb, 0xb3, 0xf9, 0xb8, 0x45, 0xd5, 0x68, 0x1d } },
    MediaType_Video = MT(0x73646976), MediaType_Audio = MT(0x73647561), VideoFormat_RGB32 = MT(22), AudioFormat_Float = MT(3),
    GUID_NULL;
#define EQ(x, y) (!memcmp((x), (y), sizeof(GUID)))

/* Calls slot `i` of a COM object's vtable, whoever made the object. */
#define VT(o) (*(void ***)(o))
#define CALL(o, i, T, ...) ((T)VT(o)[i])((void *)(o), __VA_ARGS__)
#define CALL0(o, i, T) ((T)VT(o)[i])((void *)(o))
typedef uint32_t (*RefFn)(void *);
typedef HRESULT (*U64OutFn)(void *, uint64_t *);
typedef HRESULT (*U64Fn)(void *, uint64_t);
typedef HRESULT (*BeginFn)(void *, uint8_t *, uint32_t, void *, void *);
typedef HRESULT (*EndFn)(void *, void *, uint32_t *);
typedef HRESULT (*InvokeFn)(void *, void *);
typedef HRESULT (*GetGuidFn)(void *, const GUID *, GUID *);
typedef HRESULT (*GetU32Fn)(void *, const GUID *, uint32_t *);
#define ADDREF(o) CALL0(o, 1, RefFn)
#define RELEASE(o) ((o) ? CALL0(o, 2, RefFn) : 0)

/* Every object here: vtable, reference count, the interface asked of it besides IUnknown, and what frees its parts. */
typedef struct Obj { void **vt; int refs; const GUID *iid; void (*done)(struct Obj *); } Obj;

static HRESULT notimpl(void) { return E_NOTIMPL; }
static uint32_t addref(Obj *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }
static uint32_t release(Obj *o)
{
    int n = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (n == 0) { if (o->done) o->done(o); free(o); }
    return n;
}
static HRESULT qi(Obj *o, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    *out = NULL;
    if (!EQ(iid, &IID_IUnknown) && !(o->iid && EQ(iid, o->iid))) return E_NOINTERFACE;
    addref(o);
    *out = o;
    return S_OK;
}
static void *make(size_t size, void **vt, const GUID *iid, void (*done)(Obj *))
{
    Obj *o = calloc(1, size);
    if (o) *o = (Obj){ vt, 1, iid, done };
    return o;
}

/* IMFAttributes: a small typed store (UINT32, UINT64, GUID), also under media types. */
enum { T_U32 = 1, T_U64, T_GUID };
typedef struct { GUID key; int type; uint64_t v; GUID g; } Item;
typedef struct { Obj o; int n; Item items[24]; } Attrs;

static HRESULT find(Attrs *a, const GUID *key, int type, Item **it)
{
    for (int i = 0; i < a->n; i++)
        if (EQ(&a->items[i].key, key)) { *it = &a->items[i]; return a->items[i].type == type ? S_OK : MF_E_INVALIDTYPE; }
    return MF_E_ATTRIBUTENOTFOUND;
}
static HRESULT put(Attrs *a, const GUID *key, int type, uint64_t v, const GUID *g)
{
    Item *it;
    if (find(a, key, type, &it) == MF_E_ATTRIBUTENOTFOUND)
    {
        if (a->n == 24) return E_OUTOFMEMORY;
        it = &a->items[a->n++];
        it->key = *key;
    }
    it->type = type;
    it->v = v;
    if (g) it->g = *g;
    return S_OK;
}
static HRESULT get_u32(Attrs *a, const GUID *k, uint32_t *v) { Item *i; HRESULT hr = find(a, k, T_U32, &i); if (hr >= 0) *v = (uint32_t)i->v; return hr; }
static HRESULT get_u64(Attrs *a, const GUID *k, uint64_t *v) { Item *i; HRESULT hr = find(a, k, T_U64, &i); if (hr >= 0) *v = i->v; return hr; }
static HRESULT get_guid(Attrs *a, const GUID *k, GUID *v) { Item *i; HRESULT hr = find(a, k, T_GUID, &i); if (hr >= 0) *v = i->g; return hr; }
static HRESULT set_u32(Attrs *a, const GUID *k, uint32_t v) { return put(a, k, T_U32, v, NULL); }
static HRESULT set_u64(Attrs *a, const GUID *k, uint64_t v) { return put(a, k, T_U64, v, NULL); }
static HRESULT set_guid(Attrs *a, const GUID *k, const GUID *v) { return put(a, k, T_GUID, 0, v); }

#define UNKNOWN [0] = qi, [1] = addref, [2] = release
#define ATTRIBUTES UNKNOWN, [7] = get_u32, [8] = get_u64, [10] = get_guid, [21] = set_u32, [22] = set_u64, [24] = set_guid
static void *vt_attrs[33] = { ATTRIBUTES }, *vt_type[38] = { ATTRIBUTES };

/* IMFMediaBuffer and IMFSample: one contiguous buffer per sample. */
typedef struct { Obj o; uint8_t *data; uint32_t len, max; } Buffer;
typedef struct { Obj o; Buffer *buf; } Sample;

static HRESULT buf_lock(Buffer *b, uint8_t **data, uint32_t *max, uint32_t *cur)
{
    if (max) *max = b->max;
    if (cur) *cur = b->len;
    return data ? (*data = b->data, S_OK) : E_POINTER;
}
static HRESULT buf_unlock(Buffer *b) { return S_OK; }
static HRESULT contiguous(Sample *s, Buffer **out) { addref(&s->buf->o); *out = s->buf; return S_OK; }
static void buf_done(Obj *o) { av_free(((Buffer *)o)->data); }
static void sample_done(Obj *o) { release(&((Sample *)o)->buf->o); }
static void *vt_buffer[8] = { UNKNOWN, [3] = buf_lock, [4] = buf_unlock }, *vt_sample[47] = { UNKNOWN, [41] = contiguous };

static Buffer *new_buffer(uint32_t size)
{
    Buffer *b = make(sizeof(Buffer), vt_buffer, NULL, buf_done);
    if (b && !(b->data = av_malloc(size ? size : 1))) { release(&b->o); return NULL; }
    if (b) b->max = size;
    return b;
}

/* IMFAsyncResult, and MFInvokeCallback, which calls the callback's Invoke on the caller's thread. */
typedef struct { Obj o; Obj *obj, *callback, *state; HRESULT status; } Result;
static HRESULT res_status(Result *r) { return r->status; }
static HRESULT res_set_status(Result *r, HRESULT hr) { r->status = hr; return S_OK; }
static void res_done(Obj *o) { Result *r = (Result *)o; RELEASE(r->obj); RELEASE(r->callback); RELEASE(r->state); }
static void *vt_result[8] = { UNKNOWN, [4] = res_status, [5] = res_set_status };

HRESULT MFCreateAsyncResult(Obj *obj, Obj *callback, Obj *state, Result **out)
{
    if (!out) return E_POINTER;
    if (!(*out = make(sizeof(Result), vt_result, NULL, res_done))) return E_OUTOFMEMORY;
    Obj *held[] = { (*out)->obj = obj, (*out)->callback = callback, (*out)->state = state };
    for (int i = 0; i < 3; i++) if (held[i]) ADDREF(held[i]);
    return S_OK;
}
HRESULT MFInvokeCallback(Result *r) { return r && r->callback ? CALL(r->callback, 4, InvokeFn, r) : E_INVALIDARG; }

/* The stand-in's own IMFAsyncCallback: Invoke hands the finished read's result to the thread waiting in io_read. */
typedef struct { Obj o; pthread_mutex_t m; pthread_cond_t c; Obj *result; } Callback;
static HRESULT cb_invoke(Callback *cb, Obj *result)
{
    pthread_mutex_lock(&cb->m);
    ADDREF(result);
    cb->result = result;
    pthread_cond_signal(&cb->c);
    pthread_mutex_unlock(&cb->m);
    return S_OK;
}
static void cb_done(Obj *o) { pthread_mutex_destroy(&((Callback *)o)->m); pthread_cond_destroy(&((Callback *)o)->c); }
static void *vt_callback[5] = { UNKNOWN, [4] = cb_invoke }; /* GetParameters: E_NOTIMPL means the defaults */

/* IMFMediaSource: a demuxer reading the caller's byte stream. */
typedef struct { Obj o; Obj *stream; Callback *cb; AVFormatContext *fmt; int shut; } Source;

static int io_read(void *opaque, uint8_t *buf, int size)
{
    Source *s = opaque;
    Obj *r;
    uint32_t n = 0;
    if (CALL(s->stream, 10, BeginFn, buf, (uint32_t)size, s->cb, NULL) < 0) return AVERROR(EIO);
    pthread_mutex_lock(&s->cb->m);
    while (!s->cb->result) pthread_cond_wait(&s->cb->c, &s->cb->m);
    r = s->cb->result;
    s->cb->result = NULL;
    pthread_mutex_unlock(&s->cb->m);
    HRESULT hr = CALL(s->stream, 11, EndFn, r, &n);
    RELEASE(r);
    return hr < 0 ? AVERROR(EIO) : n ? (int)n : AVERROR_EOF;
}
static int64_t io_seek(void *opaque, int64_t offset, int whence)
{
    Source *s = opaque;
    uint64_t v;
    whence &= ~AVSEEK_FORCE;
    if (whence == AVSEEK_SIZE) return CALL(s->stream, 4, U64OutFn, &v) < 0 ? -1 : (int64_t)v;
    if (whence != SEEK_SET && CALL(s->stream, whence == SEEK_END ? 4 : 6, U64OutFn, &v) < 0) return -1;
    if (whence != SEEK_SET) offset += v; /* GetLength or GetCurrentPosition */
    return offset < 0 || CALL(s->stream, 7, U64Fn, offset) < 0 ? -1 : offset;
}
static HRESULT src_shutdown(Source *s)
{
    if (s->shut) return MF_E_SHUTDOWN;
    s->shut = 1;
    if (s->fmt)
    {
        AVIOContext *pb = s->fmt->pb;
        avformat_close_input(&s->fmt);
        if (pb) av_freep(&pb->buffer);
        avio_context_free(&pb);
    }
    RELEASE(s->stream);
    s->stream = NULL;
    return S_OK;
}
static void src_done(Obj *o) { src_shutdown((Source *)o); release(&((Source *)o)->cb->o); }
static void *vt_source[13] = { UNKNOWN, [12] = src_shutdown };

/* IMFSourceResolver::CreateObjectFromByteStream: the URL only hints the format, the content decides. */
static HRESULT resolve(Obj *self, Obj *stream, const uint16_t *url, uint32_t flags, void *props, uint32_t *type, Obj **out)
{
    char name[256] = "";
    AVIOContext *pb;
    uint8_t *io;
    if (!stream || !out) return E_POINTER;
    *out = NULL;
    if (!(flags & 1)) return E_INVALIDARG; /* MF_RESOLUTION_MEDIASOURCE */
    for (int i = 0; url && url[i] && i < 255; i++) name[i] = url[i] < 128 ? (char)url[i] : '_';
    Source *s = make(sizeof(Source), vt_source, &IID_IMFMediaSource, src_done);
    if (!s || !(s->cb = make(sizeof(Callback), vt_callback, NULL, cb_done))) { free(s); return E_OUTOFMEMORY; }
    pthread_mutex_init(&s->cb->m, NULL);
    pthread_cond_init(&s->cb->c, NULL);
    ADDREF(stream);
    s->stream = stream;
    if (!(s->fmt = avformat_alloc_context()) || !(io = av_malloc(65536))
        || !(pb = avio_alloc_context(io, 65536, 0, s, io_read, NULL, io_seek)))
    {
        release(&s->o);
        return E_OUTOFMEMORY;
    }
    s->fmt->pb = pb;
    if (avformat_open_input(&s->fmt, name, NULL, NULL) < 0)
    {
        av_freep(&pb->buffer);
        avio_context_free(&pb);
        release(&s->o);
        return MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
    }
    if (avformat_find_stream_info(s->fmt, NULL) < 0) { release(&s->o); return MF_E_UNSUPPORTED_BYTESTREAM_TYPE; }
    if (type) *type = 0; /* MF_OBJECT_MEDIASOURCE */
    *out = &s->o;
    return S_OK;
}
static void *vt_resolver[10] = { UNKNOWN, [4] = resolve };

/* IMFSourceReader over the first video and the first audio stream. Packets read for the selected stream that was
 * not asked for wait in its queue, since callers alternate between the two. */
typedef struct Packet { AVPacket *p; struct Packet *next; } Packet;
typedef struct
{
    int index, selected, draining, errors, w, h, channels, rate, in_fmt, in_rate, colors;
    AVCodecContext *dec;
    Packet *head, *tail;
    AVRational sar;
    AVChannelLayout out_layout, in_layout;
    struct SwsContext *sws;
    SwrContext *swr;
    int64_t next; /* when the next sample is due (100 ns), for frames without a time */
} Stream;
typedef struct { Obj o; Source *src; Stream s[2]; int processing, eof; AVPacket *pkt; AVFrame *frame; } Reader;

static Stream *stream_of(Reader *r, uint32_t i)
{
    for (int k = 0; k < 2; k++)
        if (r->s[k].index >= 0 && (i == (k ? FIRST_AUDIO : FIRST_VIDEO) || i == (uint32_t)r->s[k].index)) return &r->s[k];
    return NULL;
}
static void clear(Stream *s)
{
    while (s->head)
    {
        Packet *q = s->head;
        s->head = q->next;
        av_packet_free(&q->p);
        free(q);
    }
    s->tail = NULL;
    s->draining = s->errors = 0;
}
static void reader_done(Obj *o)
{
    Reader *r = (Reader *)o;
    for (int k = 0; k < 2; k++)
    {
        Stream *s = &r->s[k];
        clear(s);
        avcodec_free_context(&s->dec);
        sws_freeContext(s->sws);
        swr_free(&s->swr);
        av_channel_layout_uninit(&s->in_layout);
        av_channel_layout_uninit(&s->out_layout);
    }
    av_packet_free(&r->pkt);
    av_frame_free(&r->frame);
    src_shutdown(r->src); /* as Windows does, unless told MF_SOURCE_READER_DISCONNECT_MEDIASOURCE_ON_SHUTDOWN */
    release(&r->src->o);
}

static HRESULT select_stream(Reader *r, uint32_t i, int on)
{
    Stream *s = stream_of(r, i);
    if (i != ALL_STREAMS && !s) return MF_E_INVALIDSTREAMNUMBER;
    for (int k = 0; k < 2; k++)
        if (&r->s[k] == s || (i == ALL_STREAMS && r->s[k].index >= 0))
        {
            r->s[k].selected = on != 0;
            if (!on) clear(&r->s[k]);
        }
    return S_OK;
}

static HRESULT current_type(Reader *r, uint32_t i, Attrs **out)
{
    Stream *s = stream_of(r, i);
    int video = s == &r->s[0];
    if (!out) return E_POINTER;
    if (!s) return MF_E_INVALIDSTREAMNUMBER;
    if (!(*out = make(sizeof(Attrs), vt_type, NULL, NULL))) return E_OUTOFMEMORY;
    set_guid(*out, &MT_MAJOR_TYPE, video ? &MediaType_Video : &MediaType_Audio);
    if (s->dec) set_guid(*out, &MT_SUBTYPE, video ? &VideoFormat_RGB32 : &AudioFormat_Float);
    if (video)
    {
        set_u64(*out, &MT_FRAME_SIZE, (uint64_t)s->w << 32 | (uint32_t)s->h);
        set_u32(*out, &MT_DEFAULT_STRIDE, (uint32_t)s->w * 4);
        set_u64(*out, &MT_PIXEL_ASPECT_RATIO, s->sar.num > 0 && s->sar.den > 0 ? (uint64_t)s->sar.num << 32 | (uint32_t)s->sar.den : 1ull << 32 | 1);
    }
    else
    {
        set_u32(*out, &MT_AUDIO_NUM_CHANNELS, s->channels);
        set_u32(*out, &MT_AUDIO_SAMPLES_PER_SECOND, s->rate);
        set_u32(*out, &MT_AUDIO_BITS_PER_SAMPLE, 32);
    }
    return S_OK;
}

/* Only decoded output is offered: RGB32 for video (which needs video processing enabled, as on Windows), float audio. */
static HRESULT set_type(Reader *r, uint32_t i, uint32_t *reserved, Obj *type)
{
    Stream *s = stream_of(r, i);
    GUID major, sub;
    int video = s == &r->s[0];
    if (!s) return MF_E_INVALIDSTREAMNUMBER;
    if (!type) return E_POINTER;
    if (r->src->shut) return MF_E_SHUTDOWN;
    if (CALL(type, 10, GetGuidFn, &MT_MAJOR_TYPE, &major) < 0 || CALL(type, 10, GetGuidFn, &MT_SUBTYPE, &sub) < 0
        || !EQ(&major, video ? &MediaType_Video : &MediaType_Audio) || !EQ(&sub, video ? &VideoFormat_RGB32 : &AudioFormat_Float)
        || (video && !r->processing))
        return MF_E_INVALIDMEDIATYPE;
    if (s->dec) return S_OK;
    AVStream *st = r->src->fmt->streams[s->index];
    const AVCodec *codec = avcodec_find_decoder(st->codecpar->codec_id);
    if (!codec || !(s->dec = avcodec_alloc_context3(codec)) || avcodec_parameters_to_context(s->dec, st->codecpar) < 0
        || (s->dec->pkt_timebase = st->time_base, s->dec->thread_count = 0, avcodec_open2(s->dec, codec, NULL) < 0))
    {
        avcodec_free_context(&s->dec);
        return MF_E_TOPO_CODEC_NOT_FOUND;
    }
    return S_OK;
}

static int64_t start_of(Reader *r) { return r->src->fmt->start_time == AV_NOPTS_VALUE ? 0 : r->src->fmt->start_time * 10; }

/* IMFSourceReader::SetCurrentPosition: GUID_NULL and a VT_I8 in 100 ns; lands on the key frame at or before it. */
static HRESULT set_position(Reader *r, const GUID *format, const uint8_t *var)
{
    int64_t t;
    if (!format || !EQ(format, &GUID_NULL)) return MF_E_UNSUPPORTED_TIME_FORMAT;
    if (!var || *(const uint16_t *)var != 20) return E_INVALIDARG;
    if (r->src->shut) return MF_E_SHUTDOWN;
    memcpy(&t, var + 8, 8);
    int64_t at = (t + start_of(r)) / 10;
    r->src->fmt->pb->error = 0;
    /* Past the end, or nowhere to go: nothing more to read. */
    r->eof = (r->src->fmt->duration > 0 && t >= r->src->fmt->duration * 10) || avformat_seek_file(r->src->fmt, -1, INT64_MIN, at, at, 0) < 0;
    for (int k = 0; k < 2; k++)
    {
        clear(&r->s[k]);
        r->s[k].next = t;
        if (r->s[k].dec) avcodec_flush_buffers(r->s[k].dec);
    }
    return S_OK;
}

/* Converts the decoded frame into a sample; none when it holds nothing. */
static HRESULT deliver(Reader *r, Stream *s, uint32_t *flags, int64_t *time, Obj **out)
{
    AVFrame *f = r->frame;
    AVStream *st = r->src->fmt->streams[s->index];
    Buffer *b;
    int64_t t = f->best_effort_timestamp;
    t = t == AV_NOPTS_VALUE ? s->next : av_rescale_q(t, st->time_base, (AVRational){ 1, 10000000 }) - start_of(r);
    if (s == &r->s[0])
    {
        if (f->width != s->w || f->height != s->h) { s->w = f->width; s->h = f->height; *flags |= FLAG_TYPE_CHANGED; }
        if (f->format != s->in_fmt || (*flags & FLAG_TYPE_CHANGED)) s->colors = -1; /* a new scaler starts from defaults */
        if (!(s->sws = sws_getCachedContext(s->sws, s->w, s->h, s->in_fmt = f->format, s->w, s->h, AV_PIX_FMT_BGR0, SWS_BILINEAR, NULL, NULL, NULL)))
            return E_FAIL;
        /* The source's matrix and range, or BT.709 for unmarked HD; full-range RGB out. */
        int cs = f->colorspace != AVCOL_SPC_UNSPECIFIED ? f->colorspace : s->h >= 720 ? AVCOL_SPC_BT709 : AVCOL_SPC_BT470BG;
        int full = f->color_range == AVCOL_RANGE_JPEG;
        if (s->colors != cs * 2 + full)
            sws_setColorspaceDetails(s->sws, sws_getCoefficients(cs), full, sws_getCoefficients(SWS_CS_DEFAULT), 1, 0, 1 << 16, 1 << 16);
        s->colors = cs * 2 + full;
        int pitch = s->w * 4;
        if (!(b = new_buffer(pitch * s->h))) return E_OUTOFMEMORY;
        sws_scale(s->sws, (const uint8_t *const *)f->data, f->linesize, 0, s->h, &b->data, &pitch);
        b->len = b->max;
        s->next = t;
    }
    else
    {
        AVChannelLayout in = { 0 };
        if (!s->swr || f->format != s->in_fmt || f->sample_rate != s->in_rate || av_channel_layout_compare(&f->ch_layout, &s->in_layout))
        {
            swr_free(&s->swr);
            av_channel_layout_uninit(&s->in_layout);
            av_channel_layout_copy(&s->in_layout, &f->ch_layout);
            if (f->ch_layout.order == AV_CHANNEL_ORDER_UNSPEC) av_channel_layout_default(&in, f->ch_layout.nb_channels);
            else av_channel_layout_copy(&in, &f->ch_layout);
            int e = swr_alloc_set_opts2(&s->swr, &s->out_layout, AV_SAMPLE_FMT_FLT, s->rate, &in, f->format, f->sample_rate, 0, NULL);
            av_channel_layout_uninit(&in);
            if (e < 0 || swr_init(s->swr) < 0) { swr_free(&s->swr); return E_FAIL; }
            s->in_fmt = f->format;
            s->in_rate = f->sample_rate;
        }
        int max = swr_get_out_samples(s->swr, f->nb_samples), frame = s->channels * 4;
        if (max <= 0) return S_OK;
        if (!(b = new_buffer(max * frame))) return E_OUTOFMEMORY;
        int n = swr_convert(s->swr, &b->data, max, (const uint8_t **)f->extended_data, f->nb_samples);
        if (n <= 0) { release(&b->o); return n < 0 ? E_FAIL : S_OK; }
        b->len = n * frame;
        s->next = t + (int64_t)n * 10000000 / s->rate;
    }
    Sample *smp = make(sizeof(Sample), vt_sample, NULL, sample_done);
    if (!smp) { release(&b->o); return E_OUTOFMEMORY; }
    smp->buf = b;
    *time = t;
    *out = &smp->o;
    return S_OK;
}

/* IMFSourceReader::ReadSample, synchronous: decodes until the asked stream has a sample or ends. */
static HRESULT read_sample(Reader *r, uint32_t i, uint32_t control, uint32_t *actual, uint32_t *flags, int64_t *time, Obj **out)
{
    Stream *s = stream_of(r, i);
    uint32_t fl = 0;
    int64_t t = 0;
    Obj *smp = NULL;
    HRESULT hr = S_OK;
    if (actual) *actual = s ? (uint32_t)s->index : i;
    if (!s) hr = MF_E_INVALIDSTREAMNUMBER;
    else if (!s->selected || !s->dec) hr = MF_E_INVALIDREQUEST;
    else if (r->src->shut) hr = MF_E_SHUTDOWN;
    while (hr >= 0 && !smp)
    {
        int e = avcodec_receive_frame(s->dec, r->frame);
        if (e == 0)
        {
            hr = deliver(r, s, &fl, &t, &smp);
            av_frame_unref(r->frame);
            continue;
        }
        if (e == AVERROR_EOF) { fl |= FLAG_EOS; break; }
        if (e != AVERROR(EAGAIN))
        {
            if (++s->errors > 4) hr = MF_E_INVALID_STREAM_DATA;
            continue;
        }
        Packet *q = s->head;
        AVPacket *p = NULL;
        if (q)
        {
            s->head = q->next;
            if (!s->head) s->tail = NULL;
            p = q->p;
            free(q);
        }
        else if (!r->eof)
        {
            e = av_read_frame(r->src->fmt, r->pkt);
            AVIOContext *pb = r->src->fmt->pb;
            if (e == AVERROR_EOF && pb && pb->error < 0) e = pb->error; /* a failed read is not the end */
            if (e == AVERROR_EOF) r->eof = 1;
            else if (e < 0) { hr = E_FAIL; break; }
            else
            {
                Stream *o = &r->s[r->pkt->stream_index == r->s[1].index];
                if (r->pkt->stream_index != o->index || !o->selected || !o->dec) av_packet_unref(r->pkt);
                else if (o == s) p = r->pkt;
                else
                {
                    Packet *n = calloc(1, sizeof(Packet));
                    if (!n || !(n->p = av_packet_alloc())) { free(n); hr = E_OUTOFMEMORY; break; }
                    av_packet_move_ref(n->p, r->pkt);
                    if (o->tail) o->tail->next = n; else o->head = n;
                    o->tail = n;
                }
                if (!p) continue;
            }
        }
        if (p)
        {
            e = avcodec_send_packet(s->dec, p);
            if (p == r->pkt) av_packet_unref(p); else av_packet_free(&p);
            /* Damaged data fails the stream, as Windows' decoders do, once it is more than a glitch. */
            if (e < 0 && ++s->errors > 4) hr = MF_E_INVALID_STREAM_DATA;
            else if (e >= 0) s->errors = 0;
        }
        else if (!s->draining)
        {
            avcodec_send_packet(s->dec, NULL);
            s->draining = 1;
        }
        else { fl |= FLAG_EOS; break; }
    }
    if (hr < 0) fl |= FLAG_ERROR;
    if (flags) *flags = fl;
    if (time) *time = t;
    if (out) *out = smp;
    else if (smp) release(smp);
    return hr;
}
static void *vt_reader[13] = { UNKNOWN, [4] = select_stream, [6] = current_type, [7] = set_type, [8] = set_position, [9] = read_sample };

HRESULT MFCreateSourceReaderFromMediaSource(Source *src, Obj *attrs, Reader **out)
{
    uint32_t on = 0;
    if (!out) return E_POINTER;
    *out = NULL;
    if (!src) return E_POINTER; /* a source from this stand-in (whose other copy made it: vtables differ, layout not) */
    if (src->shut) return MF_E_SHUTDOWN;
    Reader *r = make(sizeof(Reader), vt_reader, NULL, reader_done);
    if (!r) return E_OUTOFMEMORY;
    addref(&src->o);
    r->src = src;
    r->pkt = av_packet_alloc();
    r->frame = av_frame_alloc();
    r->processing = attrs && CALL(attrs, 7, GetU32Fn, &READER_ENABLE_VIDEO_PROCESSING, &on) >= 0 && on;
    r->s[0].index = r->s[1].index = -1;
    for (unsigned k = 0; k < src->fmt->nb_streams; k++)
    {
        AVStream *st = src->fmt->streams[k];
        AVCodecParameters *c = st->codecpar;
        Stream *s = &r->s[c->codec_type == AVMEDIA_TYPE_AUDIO];
        if (s->index >= 0 || (c->codec_type != AVMEDIA_TYPE_VIDEO && c->codec_type != AVMEDIA_TYPE_AUDIO)
            || (st->disposition & AV_DISPOSITION_ATTACHED_PIC))
            continue;
        if (c->codec_type == AVMEDIA_TYPE_AUDIO && (c->ch_layout.nb_channels <= 0 || c->sample_rate <= 0)) continue;
        s->index = k;
        s->selected = 1;
        s->in_fmt = s->colors = -1;
        s->w = c->width;
        s->h = c->height;
        s->sar = av_guess_sample_aspect_ratio(src->fmt, st, NULL);
        s->channels = c->ch_layout.nb_channels;
        s->rate = c->sample_rate;
        if (c->ch_layout.order == AV_CHANNEL_ORDER_UNSPEC) av_channel_layout_default(&s->out_layout, s->channels);
        else av_channel_layout_copy(&s->out_layout, &c->ch_layout);
    }
    if (!r->pkt || !r->frame) { release(&r->o); return E_OUTOFMEMORY; }
    *out = r;
    return S_OK;
}

static HRESULT create(void **out, size_t size, void **vt) { return !out ? E_POINTER : (*out = make(size, vt, NULL, NULL)) ? S_OK : E_OUTOFMEMORY; }
HRESULT MFCreateSourceResolver(void **out) { return create(out, sizeof(Obj), vt_resolver); }
HRESULT MFCreateAttributes(void **out, uint32_t size) { return create(out, sizeof(Attrs), vt_attrs); }
HRESULT MFCreateMediaType(void **out) { return create(out, sizeof(Attrs), vt_type); }

/* Unused slots answer E_NOTIMPL; FFmpeg speaks only of fatal trouble. */
static void __attribute__((constructor)) init(void)
{
    void **tables[] = { vt_attrs, vt_type, vt_buffer, vt_sample, vt_result, vt_callback, vt_source, vt_resolver, vt_reader };
    int sizes[] = { 33, 38, 8, 47, 8, 5, 13, 10, 13 };
    for (int t = 0; t < 9; t++)
        for (int i = 0; i < sizes[t]; i++)
            if (!tables[t][i]) tables[t][i] = (void *)notimpl;
    av_log_set_level(AV_LOG_FATAL);
}

HRESULT MFStartup(uint32_t version, uint32_t flags) { return S_OK; }
HRESULT MFShutdown(void) { return S_OK; }
HRESULT CoInitializeEx(void *reserved, uint32_t model) { return S_OK; }
void CoUninitialize(void) {}

/* Stand-in for Windows Media Foundation and COM (mfplat.dll, ole32.dll and the H.264 encoder and
 * decoder MFTs), so Belnevo.Common.Win's tests and example run on Linux under Mono. It is NOT a codec:
 * its "H.264" carries each NV12 frame uncompressed in Annex-B NAL units. It holds only what
 * MfRuntime and MfH264Codec call; vtable slots follow the Windows SDK headers (mfobjects.h,
 * mftransform.h, strmif.h) and every other slot answers E_NOTIMPL. mfstub.targets builds it into
 * libmfplat.so, with libole32.so a symbolic link to the same file. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
#define EXPORT __attribute__((visibility("default")))

#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_FAIL ((HRESULT)0x80004005)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define MF_E_BUFFERTOOSMALL ((HRESULT)0xC00D36B1)
#define MF_E_INVALIDSTREAMNUMBER ((HRESULT)0xC00D36B3)
#define MF_E_INVALIDMEDIATYPE ((HRESULT)0xC00D36B4)
#define MF_E_NOTACCEPTING ((HRESULT)0xC00D36B5)
#define MF_E_NO_MORE_TYPES ((HRESULT)0xC00D36B9)
#define MF_E_INVALIDTYPE ((HRESULT)0xC00D36BD)
#define MF_E_ATTRIBUTENOTFOUND ((HRESULT)0xC00D36E6)
#define MF_E_NO_EVENTS_AVAILABLE ((HRESULT)0xC00D3E80)
#define MF_E_TRANSFORM_TYPE_NOT_SET ((HRESULT)0xC00D6D60)
#define MF_E_TRANSFORM_NEED_MORE_INPUT ((HRESULT)0xC00D6D72)
#define MF_E_TRANSFORM_ASYNC_LOCKED ((HRESULT)0xC00D6D77)

enum { IUNK, IATTR, IMTYPE, ISAMPLE, IBUF, IEVENT, IACT, IMFT, ICODEC, IEVGEN, CLS_ENC, CLS_DEC, CAT_VENC,
       VIDEO, H264, NV12, MAJOR, SUBTYPE, FSIZE, STRIDE, PROFILE, ASYNC, UNLOCK, CLEAN, FORCEKEY, GOP, NGUID };
static const char *gtext[NGUID] = {
    "00000000-0000-0000-c000-000000000046", "2cd2d921-c447-44a7-a13c-4adabfc247e3",
    "44ae0fa8-ea31-4109-8d2e-4cae4997c555", "c40a00f2-b93a-4d80-ae8c-5a1c634f58e4",
    "045fa593-8799-42b8-bc8d-8968c6453507", "df598932-f10c-4e39-bba2-c308f101daa3",
    "7fee9e9a-4a89-47a6-899c-b6a53a70fb67", "bf94c121-5b05-4e6f-8000-ba598961414d",
    "901db4c7-31ce-41a2-85dc-8fa0bf41b8da", "2cd0bd52-bcd5-4b89-b62c-eadc0c031e7d",
    "6ca50344-051a-4ded-9779-a43305165e35", "62ce7e72-4c71-4d20-b15d-452831a87d9d",
    "f79eac7d-e545-4387-bdee-d647d7bde42a", "73646976-0000-0010-8000-00aa00389b71",
    "34363248-0000-0010-8000-00aa00389b71", "3231564e-0000-0010-8000-00aa00389b71",
    "48eba18e-f8c9-4687-bf11-0a74c9f96a8f", "f7e34c9a-42e8-4714-b74b-cb29d72c35e5",
    "1652c33d-d6b2-4012-b834-72030849a37d", "644b4e48-1e02-4516-b0eb-c01ca9d49ac6",
    "ad76a80b-2d5c-4e0b-b375-64e520137036", "f81a699a-649a-497d-8c73-29f8fed6ad7a",
    "e5666d6b-3422-4eb6-a421-da7db1f8e207", "9cdf01d8-a0f0-43ba-b077-eaa06cbd728a",
    "398c1b98-8353-475a-9ef2-8f265d260345", "95f31b26-95a4-41aa-9303-246a7fc6eef1" };
static GUID gid[NGUID];
static int same(const GUID *a, int id) { return a && !memcmp(a, &gid[id], sizeof(GUID)); }

/* One struct for every object but the MFT: attribute store (media types, MFT attributes, samples,
 * events, activates), sample, memory buffer, event. */
enum { K_ATTR, K_SAMPLE, K_BUF, K_EVENT, K_ACT };
enum { T_U32 = 1, T_U64, T_GUID };
typedef struct { GUID key; int type; union { uint32_t u32; uint64_t u64; GUID g; } v; } Item;
typedef struct Obj {
    void **vt; int refs, kind;
    Item *items; int n;
    struct Obj *bufs[8]; int nbuf; int64_t time, dur;
    uint8_t *data; uint32_t max, cur;
    uint32_t met;
} Obj;

static void *vt_attr[38], *vt_sample[47], *vt_event[37], *vt_act[37], *vt_buf[8], *vt_mft[26], *vt_iface[10];
static HRESULT notimpl(void) { return E_NOTIMPL; }

static Obj *obj_new(int kind) {
    static void **vts[] = { vt_attr, vt_sample, vt_buf, vt_event, vt_act };
    Obj *o = calloc(1, sizeof(Obj));
    o->vt = vts[kind]; o->kind = kind; o->refs = 1;
    return o;
}
static uint32_t o_addref(Obj *o) { return __atomic_add_fetch(&o->refs, 1, __ATOMIC_SEQ_CST); }
static uint32_t o_release(Obj *o) {
    int r = __atomic_sub_fetch(&o->refs, 1, __ATOMIC_SEQ_CST);
    if (r) return r;
    for (int i = 0; i < o->nbuf; i++) o_release(o->bufs[i]);
    free(o->items); free(o->data); free(o);
    return 0;
}
static HRESULT o_qi(Obj *o, const GUID *riid, void **ppv) {
    static const int own[] = { IMTYPE, ISAMPLE, IBUF, IEVENT, IACT };
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (!same(riid, IUNK) && !same(riid, own[o->kind]) && (o->kind == K_BUF || !same(riid, IATTR)))
        return E_NOINTERFACE;
    o_addref(o); *ppv = o;
    return 0;
}

/* IMFAttributes */
static Item *find(Obj *o, const GUID *k) {
    for (int i = 0; i < o->n; i++) if (!memcmp(&o->items[i].key, k, sizeof(GUID))) return &o->items[i];
    return NULL;
}
static HRESULT get(Obj *o, const GUID *k, int type, void *out, size_t size) {
    Item *it = find(o, k);
    if (!it) return MF_E_ATTRIBUTENOTFOUND;
    if (it->type != type) return MF_E_INVALIDTYPE;
    if (out) memcpy(out, &it->v, size);
    return 0;
}
static HRESULT set(Obj *o, const GUID *k, int type, const void *v, size_t size) {
    Item *it = find(o, k);
    if (!it) {
        Item *grown = realloc(o->items, (o->n + 1) * sizeof(Item));
        if (!grown) return E_FAIL;
        o->items = grown; it = &o->items[o->n++]; it->key = *k;
    }
    it->type = type; memset(&it->v, 0, sizeof it->v); memcpy(&it->v, v, size);
    return 0;
}
static HRESULT a_get_u32(Obj *o, const GUID *k, uint32_t *v) { return get(o, k, T_U32, v, 4); }
static HRESULT a_get_u64(Obj *o, const GUID *k, uint64_t *v) { return get(o, k, T_U64, v, 8); }
static HRESULT a_get_guid(Obj *o, const GUID *k, GUID *v) { return get(o, k, T_GUID, v, 16); }
static HRESULT a_set_u32(Obj *o, const GUID *k, uint32_t v) { return set(o, k, T_U32, &v, 4); }
static HRESULT a_set_u64(Obj *o, const GUID *k, uint64_t v) { return set(o, k, T_U64, &v, 8); }
static HRESULT a_set_guid(Obj *o, const GUID *k, const GUID *v) { return set(o, k, T_GUID, v, 16); }
static uint32_t u32_or(Obj *o, int key, uint32_t dflt) { uint32_t v; return a_get_u32(o, &gid[key], &v) < 0 ? dflt : v; }

/* IMFMediaBuffer */
static HRESULT b_lock(Obj *b, uint8_t **pp, uint32_t *pmax, uint32_t *pcur) {
    if (!pp) return E_POINTER;
    *pp = b->data;
    if (pmax) *pmax = b->max;
    if (pcur) *pcur = b->cur;
    return 0;
}
static HRESULT b_unlock(Obj *b) { (void)b; return 0; }
static HRESULT b_getlen(Obj *b, uint32_t *p) { *p = b->cur; return 0; }
static HRESULT b_setlen(Obj *b, uint32_t v) { if (v > b->max) return E_INVALIDARG; b->cur = v; return 0; }
static HRESULT b_getmax(Obj *b, uint32_t *p) { *p = b->max; return 0; }
static Obj *buf_new(uint32_t max) {
    Obj *b = obj_new(K_BUF);
    b->data = malloc(max ? max : 1); b->max = max;
    return b;
}

/* IMFSample */
static HRESULT s_settime(Obj *s, int64_t t) { s->time = t; return 0; }
static HRESULT s_setdur(Obj *s, int64_t d) { s->dur = d; return 0; }
static HRESULT s_addbuf(Obj *s, Obj *b) {
    if (!b) return E_POINTER;
    if (s->nbuf == 8) return E_FAIL;
    o_addref(b); s->bufs[s->nbuf++] = b;
    return 0;
}
/* One buffer is handed out as it is; several are joined into one that replaces them. */
static HRESULT s_contig(Obj *s, Obj **pp) {
    if (!pp) return E_POINTER;
    if (!s->nbuf) return E_FAIL;
    if (s->nbuf > 1) {
        uint32_t total = 0, at = 0;
        for (int i = 0; i < s->nbuf; i++) total += s->bufs[i]->cur;
        Obj *j = buf_new(total);
        for (int i = 0; i < s->nbuf; i++) {
            memcpy(j->data + at, s->bufs[i]->data, s->bufs[i]->cur); at += s->bufs[i]->cur;
            o_release(s->bufs[i]);
        }
        j->cur = total; s->bufs[0] = j; s->nbuf = 1;
    }
    o_addref(s->bufs[0]); *pp = s->bufs[0];
    return 0;
}

/* IMFMediaEvent */
static HRESULT e_gettype(Obj *e, uint32_t *met) { *met = e->met; return 0; }

/* The MFTs: software encoder (synchronous), "hardware" encoder (asynchronous) and decoder. ICodecAPI
 * and IMFMediaEventGenerator are small interface structs inside the MFT that point back at it. */
enum { M_SW, M_HW, M_DEC };
typedef struct Mft Mft;
typedef struct { void **vt; Mft *m; } Iface;
struct Mft {
    void **vt; Iface codec, evgen;
    int refs, kind;
    Obj *attrs;
    uint32_t w, h, profile, stride, sliceh;     /* frame size; decoder output layout */
    int out_set, in_set;
    uint8_t *pending; uint32_t plen; int pkey;  /* the access unit or frame waiting for ProcessOutput */
    int frames, since_key, force_key;           /* encoder */
    int sps_ok, key_seen;                       /* decoder */
    uint32_t events[8]; int ev_head, ev_count, need;
};
typedef struct { uint32_t id; Obj *sample; uint32_t status; void *events; } OutBuf;
typedef struct { uint32_t flags, size, align; } OutInfo;

static uint32_t m_addref(Mft *m) { return __atomic_add_fetch(&m->refs, 1, __ATOMIC_SEQ_CST); }
static uint32_t m_release(Mft *m) {
    int r = __atomic_sub_fetch(&m->refs, 1, __ATOMIC_SEQ_CST);
    if (r) return r;
    o_release(m->attrs); free(m->pending); free(m);
    return 0;
}
static HRESULT m_qi(Mft *m, const GUID *riid, void **ppv) {
    if (!ppv) return E_POINTER;
    *ppv = same(riid, IUNK) || same(riid, IMFT) ? (void *)m : same(riid, ICODEC) ? (void *)&m->codec
         : same(riid, IEVGEN) && m->kind == M_HW ? (void *)&m->evgen : NULL;
    if (!*ppv) return E_NOINTERFACE;
    m_addref(m);
    return 0;
}
static HRESULT i_qi(Iface *i, const GUID *riid, void **ppv) { return m_qi(i->m, riid, ppv); }
static uint32_t i_addref(Iface *i) { return m_addref(i->m); }
static uint32_t i_release(Iface *i) { return m_release(i->m); }

static Mft *mft_new(int kind) {
    Mft *m = calloc(1, sizeof(Mft));
    m->vt = vt_mft; m->codec.vt = vt_iface; m->evgen.vt = vt_iface; m->codec.m = m->evgen.m = m;
    m->refs = 1; m->kind = kind; m->attrs = obj_new(K_ATTR);
    if (kind == M_HW) a_set_u32(m->attrs, &gid[ASYNC], 1);
    return m;
}
static void queue_event(Mft *m, uint32_t met) {
    if (m->ev_count == 8) return;
    m->events[(m->ev_head + m->ev_count++) % 8] = met;
    if (met == 601 /* METransformNeedInput */) m->need++;
}
/* An asynchronous MFT refuses calls until its client sets MF_TRANSFORM_ASYNC_UNLOCK. */
#define CHECK_LOCK(m) if ((m)->kind == M_HW && !u32_or((m)->attrs, UNLOCK, 0)) return MF_E_TRANSFORM_ASYNC_LOCKED
static uint32_t nv12_size(Mft *m) { return m->w * m->h + m->w * ((m->h + 1) / 2); }
static uint32_t max_au(Mft *m) { return nv12_size(m) * 3 / 2 + 32; }  /* escapes, SPS, start codes */

static HRESULT t_outinfo(Mft *m, uint32_t id, OutInfo *info) {
    CHECK_LOCK(m);
    if (id) return MF_E_INVALIDSTREAMNUMBER;
    info->flags = m->kind == M_HW ? 0x100 /* MFT_OUTPUT_STREAM_PROVIDES_SAMPLES */ : 0;
    info->size = m->kind == M_DEC ? m->stride * m->sliceh * 3 / 2 : m->in_set ? max_au(m) : 0;
    info->align = 0;
    return 0;
}
static HRESULT t_attrs(Mft *m, Obj **pp) { o_addref(m->attrs); *pp = m->attrs; return 0; }

/* Decoder output: NV12 padded to a stride and a height that are multiples of 16. */
static HRESULT t_outavail(Mft *m, uint32_t id, uint32_t index, Obj **pp) {
    CHECK_LOCK(m);
    if (id) return MF_E_INVALIDSTREAMNUMBER;
    if (m->kind != M_DEC) return E_NOTIMPL;
    if (!m->in_set) return MF_E_TRANSFORM_TYPE_NOT_SET;
    if (index) return MF_E_NO_MORE_TYPES;
    Obj *t = obj_new(K_ATTR);
    a_set_guid(t, &gid[MAJOR], &gid[VIDEO]);
    a_set_guid(t, &gid[SUBTYPE], &gid[NV12]);
    a_set_u64(t, &gid[FSIZE], (uint64_t)m->stride << 32 | m->sliceh);
    a_set_u32(t, &gid[STRIDE], m->stride);
    *pp = t;
    return 0;
}

/* Reads a video type's subtype and frame size; 0 when it is not a video type of that subtype. */
static int video_type(Obj *t, int subtype, uint32_t *w, uint32_t *h) {
    GUID g; uint64_t size;
    if (!t || a_get_guid(t, &gid[MAJOR], &g) < 0 || !same(&g, VIDEO)) return 0;
    if (a_get_guid(t, &gid[SUBTYPE], &g) < 0 || !same(&g, subtype)) return 0;
    if (a_get_u64(t, &gid[FSIZE], &size) < 0 || !(uint32_t)size || !(size >> 32)) return 0;
    *w = size >> 32; *h = (uint32_t)size;
    return 1;
}
static HRESULT t_setin(Mft *m, uint32_t id, Obj *t, uint32_t flags) {
    uint32_t w, h;
    CHECK_LOCK(m);
    if (id) return MF_E_INVALIDSTREAMNUMBER;
    if (m->kind == M_DEC) {
        if (!video_type(t, H264, &w, &h)) return MF_E_INVALIDMEDIATYPE;
    } else if (!m->out_set || !video_type(t, NV12, &w, &h) || w != m->w || h != m->h) {
        return MF_E_INVALIDMEDIATYPE;
    }
    if (flags & 1 /* MFT_SET_TYPE_TEST_ONLY */) return 0;
    m->w = w; m->h = h; m->in_set = 1;
    m->stride = (w + 15) & ~15u; m->sliceh = (h + 15) & ~15u;
    return 0;
}
static HRESULT t_setout(Mft *m, uint32_t id, Obj *t, uint32_t flags) {
    uint32_t w, h;
    CHECK_LOCK(m);
    if (id) return MF_E_INVALIDSTREAMNUMBER;
    if (m->kind == M_DEC) {
        if (!m->in_set) return MF_E_TRANSFORM_TYPE_NOT_SET;
        if (!video_type(t, NV12, &w, &h) || w != m->stride || h != m->sliceh) return MF_E_INVALIDMEDIATYPE;
    } else if (!video_type(t, H264, &w, &h)) {
        return MF_E_INVALIDMEDIATYPE;
    }
    if (flags & 1) return 0;
    if (m->kind != M_DEC) { m->w = w; m->h = h; m->in_set = 0; m->profile = u32_or(t, PROFILE, 77); }
    m->out_set = 1;
    return 0;
}
static HRESULT t_message(Mft *m, uint32_t msg, uintptr_t param) {
    (void)param;
    CHECK_LOCK(m);
    if (msg == 0 /* FLUSH */) { free(m->pending); m->pending = NULL; }
    if (msg == 0x10000003 /* NOTIFY_START_OF_STREAM */ && m->kind == M_HW) queue_event(m, 601);
    return 0;
}

/* Annex-B NAL unit: 4-byte start code, header byte, payload with emulation-prevention bytes (a 03
 * after two zeros wherever the next byte is 00..03), and the 0x80 stop bit that ends an RBSP. */
static uint32_t put_nal(uint8_t *dst, uint8_t header, const uint8_t *p, uint32_t n) {
    uint32_t k = 0; int zeros = 0;
    dst[k++] = 0; dst[k++] = 0; dst[k++] = 0; dst[k++] = 1; dst[k++] = header;
    for (uint32_t i = 0; i < n; i++) {
        if (zeros >= 2 && p[i] <= 3) { dst[k++] = 3; zeros = 0; }
        dst[k++] = p[i];
        zeros = p[i] ? 0 : zeros + 1;
    }
    dst[k++] = 0x80;
    return k;
}
static uint32_t unescape(const uint8_t *p, uint32_t n, uint8_t *out) {
    uint32_t k = 0; int zeros = 0;
    for (uint32_t i = 0; i < n; i++) {
        if (zeros >= 2 && p[i] == 3) { zeros = 0; continue; }
        out[k++] = p[i];
        zeros = p[i] ? 0 : zeros + 1;
    }
    return k && out[k - 1] == 0x80 ? k - 1 : k;
}

/* Encoder: one access unit per frame; a key frame (the first, every GOP-size frames, the next one
 * after a forced key frame) is an SPS (profile, level, width, height) and an IDR slice. */
static void encode(Mft *m, const uint8_t *frame) {
    uint32_t gop = u32_or(m->attrs, GOP, 0), k = 0;
    int key = !m->frames || m->force_key || (gop && (uint32_t)m->since_key >= gop);
    uint8_t *au = malloc(max_au(m));
    if (key) {
        uint8_t sps[] = { (uint8_t)m->profile, 0, 40, m->w >> 8, (uint8_t)m->w, m->h >> 8, (uint8_t)m->h };
        k = put_nal(au, 0x67, sps, sizeof sps);
    }
    k += put_nal(au + k, key ? 0x65 : 0x41, frame, nv12_size(m));
    m->frames++; m->force_key = 0; m->since_key = key ? 1 : m->since_key + 1;
    m->pending = au; m->plen = k; m->pkey = key;
}

/* Decoder: splits the Annex-B stream at its start codes; nothing is output before the first IDR,
 * and only frames of the input type's size are decoded. */
static void decode_nal(Mft *m, const uint8_t *p, uint32_t n) {
    int type = p[0] & 0x1f;
    uint8_t *rbsp = malloc(n);
    uint32_t k = unescape(p + 1, n - 1, rbsp);
    if (type == 7 && k >= 7)
        m->sps_ok = (uint32_t)(rbsp[3] << 8 | rbsp[4]) == m->w && (uint32_t)(rbsp[5] << 8 | rbsp[6]) == m->h;
    if ((type == 5 && m->sps_ok) || (type == 1 && m->key_seen)) {
        if (k == nv12_size(m)) {
            m->key_seen |= type == 5;
            free(m->pending); m->pending = rbsp; m->plen = k; m->pkey = type == 5;
            return;
        }
    }
    free(rbsp);
}
static uint32_t next_start(const uint8_t *p, uint32_t n, uint32_t i) {
    for (; i + 3 <= n; i++) if (!p[i] && !p[i + 1] && p[i + 2] == 1) return i;
    return n;
}
static void decode(Mft *m, const uint8_t *p, uint32_t n) {
    for (uint32_t s = next_start(p, n, 0); s < n;) {
        uint32_t b = s + 3, e = next_start(p, n, b), t = e;
        while (t > b && !p[t - 1]) t--;
        if (t > b) decode_nal(m, p + b, t - b);
        s = e;
    }
}

static HRESULT t_input(Mft *m, uint32_t id, Obj *sample, uint32_t flags) {
    (void)flags;
    CHECK_LOCK(m);
    if (id) return MF_E_INVALIDSTREAMNUMBER;
    if (!sample) return E_POINTER;
    if (!m->in_set || !m->out_set) return MF_E_TRANSFORM_TYPE_NOT_SET;
    if (m->pending || (m->kind == M_HW && !m->need)) return MF_E_NOTACCEPTING;
    Obj *b; HRESULT hr = s_contig(sample, &b);
    if (hr < 0) return hr;
    if (m->kind == M_DEC) {
        decode(m, b->data, b->cur);
    } else if (b->cur < nv12_size(m)) {
        hr = MF_E_BUFFERTOOSMALL;
    } else {
        encode(m, b->data);
        if (m->kind == M_HW) { m->need--; queue_event(m, 602 /* HaveOutput */); queue_event(m, 601); }
    }
    o_release(b);
    return hr;
}
static HRESULT t_output(Mft *m, uint32_t flags, uint32_t count, OutBuf *out, uint32_t *status) {
    (void)flags;
    CHECK_LOCK(m);
    if (count != 1 || !out || !status) return E_INVALIDARG;
    out->status = 0; out->events = NULL; *status = 0;
    if (!m->out_set) return MF_E_TRANSFORM_TYPE_NOT_SET;
    if (!m->pending) return MF_E_TRANSFORM_NEED_MORE_INPUT;
    uint32_t len = m->kind == M_DEC ? m->stride * m->sliceh * 3 / 2 : m->plen;
    if (m->kind == M_HW) {
        out->sample = obj_new(K_SAMPLE);
        Obj *nb = buf_new(len); s_addbuf(out->sample, nb); o_release(nb);
    } else if (!out->sample) {
        return E_INVALIDARG;
    }
    Obj *b;
    if (s_contig(out->sample, &b) < 0) return E_INVALIDARG;
    if (b->max < len) { o_release(b); return MF_E_BUFFERTOOSMALL; }
    if (m->kind == M_DEC) {
        memset(b->data, 0, len);
        for (uint32_t y = 0; y < m->h; y++) memcpy(b->data + y * m->stride, m->pending + y * m->w, m->w);
        for (uint32_t y = 0; y < (m->h + 1) / 2; y++)
            memcpy(b->data + (m->sliceh + y) * m->stride, m->pending + (m->h + y) * m->w, m->w);
    } else {
        memcpy(b->data, m->pending, len);
    }
    b->cur = len; o_release(b);
    a_set_u32(out->sample, &gid[CLEAN], m->pkey);
    free(m->pending); m->pending = NULL;
    return 0;
}

/* ICodecAPI::SetValue: values go to the MFT's attributes (MF_LOW_LATENCY is the same GUID as
 * CODECAPI_AVLowLatencyMode); a force-key-frame request marks the next input. */
typedef struct { uint16_t vt, r1, r2, r3; union { int16_t b; uint32_t u; } v; uint64_t pad; } VARIANT;
static HRESULT c_setvalue(Iface *i, const GUID *api, const VARIANT *v) {
    if (!api || !v) return E_POINTER;
    uint32_t value = v->vt == 11 /* VT_BOOL */ ? v->v.b != 0 : v->v.u;
    if (v->vt != 11 && v->vt != 19 /* VT_UI4 */ && v->vt != 3 /* VT_I4 */) return E_INVALIDARG;
    if (same(api, FORCEKEY)) { i->m->force_key |= value != 0; return 0; }
    return a_set_u32(i->m->attrs, api, value);
}
/* IMFMediaEventGenerator::GetEvent: events are queued only by this MFT's own methods, so an empty
 * queue answers MF_E_NO_EVENTS_AVAILABLE with or without MF_EVENT_FLAG_NO_WAIT. */
static HRESULT g_getevent(Iface *i, uint32_t flags, Obj **pp) {
    Mft *m = i->m;
    (void)flags;
    if (!pp) return E_POINTER;
    if (!m->ev_count) return MF_E_NO_EVENTS_AVAILABLE;
    Obj *e = obj_new(K_EVENT);
    e->met = m->events[m->ev_head]; m->ev_head = (m->ev_head + 1) % 8; m->ev_count--;
    *pp = e;
    return 0;
}

/* IMFActivate::ActivateObject: a new asynchronous "hardware" encoder. */
static HRESULT a_activate(Obj *a, const GUID *riid, void **ppv) {
    (void)a;
    Mft *m = mft_new(M_HW);
    HRESULT hr = m_qi(m, riid, ppv);
    m_release(m);
    return hr;
}

static void attr_slots(void **vt, int n) {
    for (int i = 0; i < n; i++) vt[i] = (void *)notimpl;
    vt[0] = (void *)o_qi; vt[1] = (void *)o_addref; vt[2] = (void *)o_release;
    vt[7] = (void *)a_get_u32; vt[8] = (void *)a_get_u64; vt[10] = (void *)a_get_guid;
    vt[21] = (void *)a_set_u32; vt[22] = (void *)a_set_u64; vt[24] = (void *)a_set_guid;
}
__attribute__((constructor)) static void init(void) {
    for (int i = 0; i < NGUID; i++) {
        unsigned b[8];
        sscanf(gtext[i], "%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x", &gid[i].d1, &gid[i].d2, &gid[i].d3,
               &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]);
        for (int j = 0; j < 8; j++) gid[i].d4[j] = (uint8_t)b[j];
    }
    attr_slots(vt_attr, 38); attr_slots(vt_sample, 47); attr_slots(vt_event, 37); attr_slots(vt_act, 37);
    vt_sample[36] = (void *)s_settime; vt_sample[38] = (void *)s_setdur;
    vt_sample[41] = (void *)s_contig; vt_sample[42] = (void *)s_addbuf;
    vt_event[33] = (void *)e_gettype;
    vt_act[33] = (void *)a_activate;
    void *buf[] = { o_qi, o_addref, o_release, b_lock, b_unlock, b_getlen, b_setlen, b_getmax };
    memcpy(vt_buf, buf, sizeof buf);
    for (int i = 0; i < 26; i++) vt_mft[i] = (void *)notimpl;
    vt_mft[0] = (void *)m_qi; vt_mft[1] = (void *)m_addref; vt_mft[2] = (void *)m_release;
    vt_mft[7] = (void *)t_outinfo; vt_mft[8] = (void *)t_attrs; vt_mft[14] = (void *)t_outavail;
    vt_mft[15] = (void *)t_setin; vt_mft[16] = (void *)t_setout; vt_mft[23] = (void *)t_message;
    vt_mft[24] = (void *)t_input; vt_mft[25] = (void *)t_output;
    /* ICodecAPI (SetValue is slot 9) and IMFMediaEventGenerator (GetEvent is slot 3) share one
     * table: neither uses the other's slot. */
    for (int i = 0; i < 10; i++) vt_iface[i] = (void *)notimpl;
    vt_iface[0] = (void *)i_qi; vt_iface[1] = (void *)i_addref; vt_iface[2] = (void *)i_release;
    vt_iface[3] = (void *)g_getevent; vt_iface[9] = (void *)c_setvalue;
}

/* ole32.dll */
EXPORT HRESULT CoInitializeEx(void *reserved, uint32_t flags) { (void)reserved; (void)flags; return 0; }
EXPORT HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t ctx, const GUID *riid, void **ppv) {
    (void)ctx;
    if (!ppv) return E_POINTER;
    *ppv = NULL;
    if (outer) return CLASS_E_NOAGGREGATION;
    if (!same(clsid, CLS_ENC) && !same(clsid, CLS_DEC)) return REGDB_E_CLASSNOTREG;
    Mft *m = mft_new(same(clsid, CLS_ENC) ? M_SW : M_DEC);
    HRESULT hr = m_qi(m, riid, ppv);
    m_release(m);
    return hr;
}

/* mfplat.dll */
EXPORT HRESULT MFStartup(uint32_t version, uint32_t flags) { (void)version; (void)flags; return 0; }
EXPORT HRESULT MFCreateMediaType(Obj **pp) { if (!pp) return E_POINTER; *pp = obj_new(K_ATTR); return 0; }
EXPORT HRESULT MFCreateSample(Obj **pp) { if (!pp) return E_POINTER; *pp = obj_new(K_SAMPLE); return 0; }
EXPORT HRESULT MFCreateMemoryBuffer(uint32_t max, Obj **pp) { if (!pp) return E_POINTER; *pp = buf_new(max); return 0; }

typedef struct { GUID major, sub; } TypeInfo;
static int type_is(const TypeInfo *t, int sub) { return !t || (same(&t->major, VIDEO) && same(&t->sub, sub)); }
/* Hardware video encoders from NV12 to H.264: one, unless BELNEVO_MF_NO_HARDWARE is set. The array
 * comes from malloc, which Marshal.FreeCoTaskMem frees under Mono. */
EXPORT HRESULT MFTEnumEx(GUID category, uint32_t flags, const TypeInfo *in, const TypeInfo *out,
                         Obj ***ppp, uint32_t *pn) {
    if (!ppp || !pn) return E_POINTER;
    *ppp = NULL; *pn = 0;
    if (!same(&category, CAT_VENC) || !(flags & 4 /* MFT_ENUM_FLAG_HARDWARE */) || getenv("BELNEVO_MF_NO_HARDWARE")
        || !type_is(in, NV12) || !type_is(out, H264))
        return 0;
    *ppp = malloc(sizeof(Obj *));
    (*ppp)[0] = obj_new(K_ACT); *pn = 1;
    return 0;
}

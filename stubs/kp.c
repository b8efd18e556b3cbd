/* STAND-IN for the native plot engine kp.dll (a renderer, not rebuilt). It keeps the state that
 * SydeFen reads back through the KpCtx_* calls (channels, names, orders, flags, weights, widths,
 * visible set, samples with their capacity, view and data ranges, selection, orientation and
 * direction) and draws nothing. Built by SydeFen.csproj with the machine's C compiler into
 * kp.dll beside SydeFen.exe. */
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define MAXCH 512
typedef struct { int used, id, isBit, visible; char name[128]; float hw, vw;
                 int cap, count, head; double *t; float *v; } Ch;
typedef struct { Ch ch[MAXCH]; int order[MAXCH], norder, vorder[MAXCH], nvorder;
                 int orientation, direction, selected, viewSet, hold, follow;
                 double v0, v1, offset, holdNow; } Ctx;

static int g_defaultCap = 4096;

static Ch *find(Ctx *c, int id) { for (int i = 0; i < MAXCH; i++) if (c->ch[i].used && c->ch[i].id == id) return &c->ch[i]; return NULL; }
static void removeFrom(int *arr, int *n, int id) { int k = 0; for (int i = 0; i < *n; i++) if (arr[i] != id) arr[k++] = arr[i]; *n = k; }
static void setName(Ch *h, const char *s) { strncpy(h->name, s ? s : "", sizeof h->name - 1); h->name[sizeof h->name - 1] = 0; }

static Ch *create(Ctx *c, int id, const char *name) {
    Ch *h = find(c, id);
    if (!h) {
        for (int i = 0; i < MAXCH && !h; i++) if (!c->ch[i].used) h = &c->ch[i];
        if (!h) return NULL;
        memset(h, 0, sizeof *h);
        h->used = 1; h->id = id; h->hw = 1.0f; h->vw = 320.0f; h->visible = 1; h->cap = g_defaultCap;
        h->t = calloc(h->cap, sizeof(double)); h->v = calloc(h->cap, sizeof(float));
        c->order[c->norder++] = id; c->vorder[c->nvorder++] = id;
    }
    setName(h, name);
    return h;
}
static void destroy(Ctx *c, Ch *h) {
    removeFrom(c->order, &c->norder, h->id); removeFrom(c->vorder, &c->nvorder, h->id);
    free(h->t); free(h->v); memset(h, 0, sizeof *h);
}
static void add(Ch *h, double t, float v) {
    int at = (h->head + h->count) % h->cap;
    h->t[at] = t; h->v[at] = v;
    if (h->count < h->cap) h->count++; else h->head = (h->head + 1) % h->cap;
}
static int dataRange(Ctx *c, double *a, double *b) {
    int any = 0;
    for (int i = 0; i < MAXCH; i++) { Ch *h = &c->ch[i]; if (!h->used || !h->visible || !h->count) continue;
        double f = h->t[h->head], l = h->t[(h->head + h->count - 1) % h->cap];
        if (!any || f < *a) *a = f; if (!any || l > *b) *b = l; any = 1; }
    return any;
}
static void setOrder(int *arr, int *n, const int *ids, int count) { *n = 0; for (int i = 0; i < count && i < MAXCH; i++) arr[(*n)++] = ids[i]; }
static void insertAfter(int *arr, int *n, int anchor, const int *ids, int count) {
    for (int i = 0; i < count; i++) removeFrom(arr, n, ids[i]);
    int pos = 0; for (int i = 0; i < *n; i++) if (arr[i] == anchor) pos = i + 1;
    memmove(arr + pos + count, arr + pos, (*n - pos) * sizeof(int));
    for (int i = 0; i < count; i++) arr[pos + i] = ids[i];
    *n += count;
}

void *KpCtx_Create(void) { return calloc(1, sizeof(Ctx)); }
void KpCtx_Destroy(Ctx *c) { if (!c) return; for (int i = 0; i < MAXCH; i++) if (c->ch[i].used) destroy(c, &c->ch[i]); free(c); }
uint8_t KpCtx_InitializePlot(Ctx *c, void *hwnd) { return c != NULL; }
void KpCtx_ResizePlot(Ctx *c, int w, int h) {}
void KpCtx_ShutdownPlot(Ctx *c) {}
void KpCtx_RenderPlot(Ctx *c) {}
uint8_t KpCtx_SetPlotOrientation(Ctx *c, int o) { c->orientation = o; return 1; }
int KpCtx_GetPlotOrientation(Ctx *c) { return c->orientation; }
uint8_t KpCtx_SetVerticalTimeDirection(Ctx *c, int d) { c->direction = d; return 1; }
int KpCtx_GetVerticalTimeDirection(Ctx *c) { return c->direction; }
int KpCtx_CreateChannelWithId(Ctx *c, int id, const char *name) { return create(c, id, name) ? id : -1; }
uint8_t KpCtx_CreateChannelsBatch(Ctx *c, const int *ids, const char **names, const uint8_t *isBits, const float *heights, int count) {
    for (int i = 0; i < count; i++) { Ch *h = create(c, ids[i], names[i]); if (!h) return 0; h->isBit = isBits[i]; if (heights[i] > 0) h->hw = heights[i]; }
    return 1;
}
uint8_t KpCtx_RemoveChannel(Ctx *c, int id) { Ch *h = find(c, id); if (!h) return 0; destroy(c, h); return 1; }
uint8_t KpCtx_ClearAllChannels(Ctx *c) { for (int i = 0; i < MAXCH; i++) if (c->ch[i].used) destroy(c, &c->ch[i]); return 1; }
uint8_t KpCtx_RenameChannel(Ctx *c, int id, const char *name) { Ch *h = find(c, id); if (!h) return 0; setName(h, name); return 1; }
int KpCtx_GetChannelCount(Ctx *c) { return c->norder; }
uint8_t KpCtx_SetChannelOrder(Ctx *c, const int *ids, int count) { setOrder(c->order, &c->norder, ids, count); return 1; }
uint8_t KpCtx_InsertChannelsAfter(Ctx *c, int anchor, const int *ids, int count) { insertAfter(c->order, &c->norder, anchor, ids, count); return 1; }
uint8_t KpCtx_InsertVerticalChannelsAfter(Ctx *c, int anchor, const int *ids, int count) { insertAfter(c->vorder, &c->nvorder, anchor, ids, count); return 1; }
uint8_t KpCtx_InsertChannelsAtDropPoint(Ctx *c, float x, float y, const int *ids, int count) { insertAfter(c->order, &c->norder, c->norder ? c->order[c->norder - 1] : 0, ids, count); return 1; }
int KpCtx_GetChannelOrder(Ctx *c, int *out, int cap) { int n = c->norder < cap ? c->norder : cap; memcpy(out, c->order, n * sizeof(int)); return n; }
uint8_t KpCtx_SetVerticalChannelOrder(Ctx *c, const int *ids, int count) { setOrder(c->vorder, &c->nvorder, ids, count); return 1; }
int KpCtx_GetVerticalChannelOrder(Ctx *c, int *out, int cap) { int n = c->nvorder < cap ? c->nvorder : cap; memcpy(out, c->vorder, n * sizeof(int)); return n; }
uint8_t KpCtx_GetAndClearVerticalOrderChanged(Ctx *c) { return 0; }
uint8_t KpCtx_SetVerticalDragSelection(Ctx *c, const int *ids, int count) { return 1; }
uint8_t KpCtx_SetChannelHeightWeight(Ctx *c, int id, float w) { Ch *h = find(c, id); if (!h) return 0; h->hw = w; return 1; }
uint8_t KpCtx_SetChannelVerticalWidth(Ctx *c, int id, float w) { Ch *h = find(c, id); if (!h) return 0; h->vw = w; return 1; }
uint8_t KpCtx_GetChannelVerticalWidth(Ctx *c, int id, float *w) { Ch *h = find(c, id); if (!h) return 0; *w = h->vw; return 1; }
uint8_t KpCtx_GetAndClearVerticalWidthChanged(Ctx *c, int *id, float *w) { *id = 0; *w = 0; return 0; }
uint8_t KpCtx_SetOnlyChannelsVisible(Ctx *c, const int *ids, int count) {
    for (int i = 0; i < MAXCH; i++) if (c->ch[i].used) { c->ch[i].visible = 0; for (int k = 0; k < count; k++) if (ids[k] == c->ch[i].id) c->ch[i].visible = 1; }
    return 1;
}
uint8_t KpCtx_SetChannelIsBit(Ctx *c, int id, uint8_t isBit) { Ch *h = find(c, id); if (!h) return 0; h->isBit = isBit; return 1; }
uint8_t KpCtx_GetChannelInfo(Ctx *c, int id, char *name, int len, int *cap, int *count, float *hw) {
    Ch *h = find(c, id); if (!h) { *cap = *count = 0; *hw = 0; return 0; }
    if (len > 0) { strncpy(name, h->name, len - 1); name[len - 1] = 0; }
    *cap = h->cap; *count = h->count; *hw = h->hw; return 1;
}
void KpCtx_AddChannelSampleAt(Ctx *c, int id, double t, float v) { Ch *h = find(c, id); if (h) add(h, t, v); }
void KpCtx_AddChannelSamplesAt(Ctx *c, int id, const double *t, const float *v, int n) { Ch *h = find(c, id); for (int i = 0; h && i < n; i++) add(h, t[i], v[i]); }
uint8_t KpCtx_FitViewAll(Ctx *c) { double a, b; if (!dataRange(c, &a, &b)) return 0; c->v0 = a; c->v1 = b; c->viewSet = 1; return 1; }
uint8_t KpCtx_GetViewRange(Ctx *c, double *t0, double *t1) {
    if (c->viewSet) { *t0 = c->v0; *t1 = c->v1; return 1; }
    return dataRange(c, t0, t1);
}
uint8_t KpCtx_SetViewRange(Ctx *c, double t0, double t1) { if (!(t1 > t0)) return 0; c->v0 = t0; c->v1 = t1; c->viewSet = 1; return 1; }
uint8_t KpCtx_SetLiveScrollState(Ctx *c, uint8_t hold, uint8_t follow, double offset, double holdNow) { c->hold = hold; c->follow = follow; c->offset = offset; c->holdNow = holdNow; return 1; }
uint8_t KpCtx_GetVisibleDataRange(Ctx *c, double *a, double *b) { *a = *b = 0; return dataRange(c, a, b); }
uint8_t KpCtx_GetAndClearPanChanged(Ctx *c, double *t0, double *t1) { *t0 = *t1 = 0; return 0; }
int KpCtx_GetSelectedChannelId(Ctx *c) { return c->selected; }
void KpCtx_SetSelectedChannelId(Ctx *c, int id) { c->selected = id; }
void KpCtx_RequestCenterChannelInView(Ctx *c, int id) {}
void Kp_SetDefaultChannelCapacity(int cap) { if (cap > 0) g_defaultCap = cap; }
uint8_t KpCtx_ForwardImGuiMouseMessage(Ctx *c, void *hwnd, unsigned msg, void *w, void *l) { return 0; }
void KpCtx_ResetImGuiMouseState(Ctx *c) {}

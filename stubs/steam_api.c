/*
 * Stand-in for Steam and Garry's Mod's steam_api DLL, for runs and tests here. It exports the
 * SteamAPI_* functions SteamSession looks up and works on the folder that plays the Workshop
 * for the web API stand-in (GCFORGE_WORKSHOP: one folder per item id holding its .gma and
 * item.json) and on the stand-in Steam install (GCFORGE_STEAM_ROOT). Downloads replace
 * steamapps/workshop/content/4000/<id>/ with a copy of the item's .gma, uploads store the content
 * folder's .gma as an item, a piece per RunCallbacks. GCFORGE_STEAM_RUNNING=0 tells it that Steam isn't running.
 * The rich presence is kept in <steam root>/rich_presence.txt.
 *     gcc -shared -fPIC -o <GarrysMod>/bin/win64/steam_api64.dll stubs/steam_api.c
 */
#include <dirent.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define PIECE (256 * 1024)
#define ME 76561198000000001ULL
#define MAX 256

static char ugc, utils, user, friends;

static const char *env(const char *name, const char *fallback)
{
    const char *v = getenv(name);
    return v && *v ? v : fallback;
}

static void path2(char *out, const char *a, const char *b) { snprintf(out, 4096, "%s/%s", a, b); }

static void item_dir(char *out, uint64_t id) { snprintf(out, 4096, "%s/%llu", env("GCFORGE_WORKSHOP", "."), (unsigned long long)id); }

/* The first .gma in a folder, or false. */
static bool find_gma(const char *dir, char *out)
{
    DIR *d = opendir(dir);
    if (!d) return false;
    struct dirent *e;
    bool found = false;
    char best[1024] = "";
    while ((e = readdir(d))) {
        size_t n = strlen(e->d_name);
        if (n > 4 && strcmp(e->d_name + n - 4, ".gma") == 0 && (!found || strcmp(e->d_name, best) < 0)) {
            snprintf(best, sizeof best, "%s", e->d_name);
            found = true;
        }
    }
    closedir(d);
    if (found) path2(out, dir, best);
    return found;
}

static void mkdirs(const char *path)
{
    char p[4096];
    snprintf(p, sizeof p, "%s", path);
    for (char *s = p + 1; *s; s++)
        if (*s == '/') { *s = 0; mkdir(p, 0755); *s = '/'; }
    mkdir(p, 0755);
}

static bool remove_tree(const char *dir)
{
    char cmd[4200];
    snprintf(cmd, sizeof cmd, "rm -rf '%s'", dir);
    return system(cmd) == 0;
}

static long long file_size(const char *p)
{
    struct stat st;
    return stat(p, &st) == 0 ? (long long)st.st_size : -1;
}

/* ---- a copy made a piece at a time ---- */

typedef struct { FILE *in, *out; uint64_t done, total; bool busy; } Copy;

static bool copy_start(Copy *c, const char *from, const char *to)
{
    c->in = fopen(from, "rb");
    if (!c->in) return false;
    c->out = fopen(to, "wb");
    if (!c->out) { fclose(c->in); return false; }
    c->total = (uint64_t)file_size(from);
    c->done = 0;
    c->busy = true;
    return true;
}

static void copy_step(Copy *c)
{
    static char buf[PIECE];
    if (!c->busy) return;
    size_t n = fread(buf, 1, PIECE, c->in);
    if (n > 0) { fwrite(buf, 1, n, c->out); c->done += n; }
    if (n < PIECE) { fclose(c->in); fclose(c->out); c->busy = false; }
}

/* ---- API calls and their results ---- */

typedef struct { uint64_t handle; int callback, size; unsigned char data[280]; bool done; } Call;
static Call calls[MAX];
static int ncalls;

static Call *new_call(int callback, int size)
{
    Call *c = &calls[ncalls++ % MAX];
    memset(c, 0, sizeof *c);
    c->handle = 1000 + ncalls;
    c->callback = callback;
    c->size = size;
    return c;
}

static Call *find_call(uint64_t h)
{
    for (int i = 0; i < MAX; i++) if (calls[i].handle == h && h) return &calls[i];
    return NULL;
}

/* ---- items: item.json beside the .gma, one key per line ---- */

typedef struct { char title[129], description[8001]; int visibility; unsigned owner; unsigned updated; } Meta;

static void json_str(FILE *f, const char *s)
{
    fputc('"', f);
    for (; s && *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') fprintf(f, "\\%c", c);
        else if (c == '\n') fputs("\\n", f);
        else if (c < 0x20) fprintf(f, "\\u%04x", c);
        else fputc(c, f);
    }
    fputc('"', f);
}

/* A JSON string's text, from just past its opening quote, as json_str wrote it. */
static void json_text(const char *s, char *out, int max)
{
    int o = 0;
    for (; *s && *s != '"' && o < max; s++) {
        if (*s == '\\' && s[1] == 'u') { out[o++] = (char)strtol((char[]){ s[2], s[3], s[4], s[5], 0 }, NULL, 16); s += 5; }
        else if (*s == '\\' && s[1]) { s++; out[o++] = *s == 'n' ? '\n' : *s; }
        else out[o++] = *s;
    }
    out[o] = 0;
}

static bool read_meta(uint64_t id, Meta *m)
{
    char dir[4096], p[4096], line[40000];
    item_dir(dir, id);
    path2(p, dir, "item.json");
    FILE *f = fopen(p, "r");
    if (!f) return false;
    memset(m, 0, sizeof *m);
    while (fgets(line, sizeof line, f)) {
        sscanf(line, "\"owner\": %u", &m->owner);
        sscanf(line, "\"visibility\": %d", &m->visibility);
        sscanf(line, "\"updated\": %u", &m->updated);
        if (strncmp(line, "\"title\": \"", 10) == 0) json_text(line + 10, m->title, 128);
        if (strncmp(line, "\"description\": \"", 16) == 0) json_text(line + 16, m->description, 8000);
    }
    fclose(f);
    return true;
}

typedef struct {
    uint64_t id;
    char *title, *description, *content, *preview, *tags[8];
    int ntags, visibility;
    bool visibility_set;
    Copy copy;
    Call *call;
    char gma_to[4096];
} Update;
static Update updates[MAX];
static int nupdates;

static void write_meta(Update *u)
{
    Meta old;
    bool had = read_meta(u->id, &old);
    char dir[4096], p[4096];
    item_dir(dir, u->id);
    path2(p, dir, "item.json");
    FILE *f = fopen(p, "w");
    if (!f) return;
    fprintf(f, "{\n\"owner\": %u,\n", had ? old.owner : (unsigned)(ME & 0xFFFFFFFF));
    fprintf(f, "\"visibility\": %d,\n", u->visibility_set ? u->visibility : had ? old.visibility : 0);
    fprintf(f, "\"updated\": %u,\n", (unsigned)time(NULL));
    fputs("\"title\": ", f); json_str(f, u->title ? u->title : had ? old.title : ""); fputs(",\n", f);
    fputs("\"description\": ", f); json_str(f, u->description ? u->description : had ? old.description : ""); fputs(",\n", f);
    fputs("\"tags\": [", f);
    for (int i = 0; i < u->ntags; i++) { if (i) fputs(", ", f); json_str(f, u->tags[i]); }
    fputs("]\n}\n", f);
    fclose(f);
}

/* ---- downloads ---- */

typedef struct { uint64_t id; Copy copy; bool started; char folder[4096]; } Download;
static Download downloads[MAX];
static int ndownloads;

static Download *find_download(uint64_t id)
{
    for (int i = 0; i < ndownloads; i++) if (downloads[i].id == id) return &downloads[i];
    return NULL;
}

static void content_dir(char *out, uint64_t id)
{
    snprintf(out, 4096, "%s/steamapps/workshop/content/4000/%llu", env("GCFORGE_STEAM_ROOT", "."), (unsigned long long)id);
}

/* ---- the flat API ---- */

bool SteamAPI_IsSteamRunning(void) { return strcmp(env("GCFORGE_STEAM_RUNNING", "1"), "0") != 0; }

int SteamAPI_InitFlat(char *err)
{
    if (SteamAPI_IsSteamRunning()) return 0;
    snprintf(err, 1024, "Steam isn't running");
    return 3;
}

void SteamAPI_Shutdown(void) { }

void *SteamAPI_SteamUGC_v018(void) { return &ugc; }
void *SteamAPI_SteamUtils_v010(void) { return &utils; }
void *SteamAPI_SteamUser_v023(void) { return &user; }
void *SteamAPI_SteamFriends_v017(void) { return &friends; }

uint64_t SteamAPI_ISteamUser_GetSteamID(void *self) { (void)self; return ME; }

/* Every pending download and upload moves on by one piece. */
void SteamAPI_RunCallbacks(void)
{
    for (int i = 0; i < ndownloads; i++) copy_step(&downloads[i].copy);
    for (int i = 0; i < nupdates; i++) {
        Update *u = &updates[i];
        if (!u->copy.busy || !u->call || u->call->done) continue;
        copy_step(&u->copy);
        if (u->copy.busy) continue;
        /* The new .gma replaces the item's old one. */
        char dir[4096], old[4096];
        item_dir(dir, u->id);
        while (find_gma(dir, old) && strcmp(old, u->gma_to) != 0) unlink(old);
        char tmp[4096];
        snprintf(tmp, sizeof tmp, "%s.part", u->gma_to);
        rename(tmp, u->gma_to);
        if (u->preview) {
            char pic[4096];
            path2(pic, dir, "preview.jpg");
            Copy c;
            if (copy_start(&c, u->preview, pic)) while (c.busy) copy_step(&c);
        }
        write_meta(u);
        *(int32_t *)u->call->data = 1;
        *(uint64_t *)(u->call->data + 8) = u->id;
        u->call->done = true;
    }
}

bool SteamAPI_ISteamUGC_DownloadItem(void *self, uint64_t id, bool high)
{
    (void)self; (void)high;
    char dir[4096], gma[4096], to[4096];
    item_dir(dir, id);
    if (!find_gma(dir, gma)) return false;
    Download *d = find_download(id);
    if (!d) { if (ndownloads >= MAX) return false; d = &downloads[ndownloads++]; memset(d, 0, sizeof *d); d->id = id; }
    content_dir(d->folder, id);
    /* Steam replaces the item's folder: nothing of an older version stays beside the new one. */
    if (!remove_tree(d->folder)) return false;
    mkdirs(d->folder);
    const char *name = strrchr(gma, '/') + 1;
    path2(to, d->folder, name);
    d->started = copy_start(&d->copy, gma, to);
    return d->started;
}

uint32_t SteamAPI_ISteamUGC_GetItemState(void *self, uint64_t id)
{
    (void)self;
    Download *d = find_download(id);
    char folder[4096], gma[4096];
    content_dir(folder, id);
    if (d && d->copy.busy) return 1 | 16;           /* subscribed, downloading */
    return find_gma(folder, gma) ? 1 | 4 : 0;      /* subscribed, installed */
}

bool SteamAPI_ISteamUGC_GetItemDownloadInfo(void *self, uint64_t id, uint64_t *done, uint64_t *total)
{
    (void)self;
    Download *d = find_download(id);
    if (!d || !d->started) { *done = *total = 0; return false; }
    *done = d->copy.done;
    *total = d->copy.total;
    return true;
}

bool SteamAPI_ISteamUGC_GetItemInstallInfo(void *self, uint64_t id, uint64_t *size, char *folder, uint32_t folder_size, uint32_t *stamp)
{
    (void)self;
    char dir[4096], gma[4096];
    content_dir(dir, id);
    if (!find_gma(dir, gma)) return false;
    *size = (uint64_t)file_size(gma);
    *stamp = (uint32_t)time(NULL);
    snprintf(folder, folder_size, "%s", dir);
    return true;
}

uint64_t SteamAPI_ISteamUGC_CreateItem(void *self, uint32_t app, int type)
{
    (void)self; (void)type;
    Call *c = new_call(3403, 24);
    if (app != 4000) { *(int32_t *)c->data = 8; c->done = true; return c->handle; } /* invalid param */
    /* A new id: one past the biggest in the Workshop folder. */
    uint64_t id = 100000000;
    DIR *d = opendir(env("GCFORGE_WORKSHOP", "."));
    struct dirent *e;
    while (d && (e = readdir(d))) { uint64_t n = strtoull(e->d_name, NULL, 10); if (n >= id) id = n + 1; }
    if (d) closedir(d);
    char dir[4096];
    item_dir(dir, id);
    mkdirs(dir);
    Update u = { .id = id };
    write_meta(&u);
    *(int32_t *)c->data = 1;
    *(uint64_t *)(c->data + 8) = id;
    c->data[16] = 0;
    c->done = true;
    return c->handle;
}

uint64_t SteamAPI_ISteamUGC_StartItemUpdate(void *self, uint32_t app, uint64_t id)
{
    (void)self;
    char dir[4096];
    item_dir(dir, id);
    if (app != 4000 || nupdates >= MAX || file_size(dir) < 0) return ~0ULL;
    Update *u = &updates[nupdates];
    memset(u, 0, sizeof *u);
    u->id = id;
    return (uint64_t)nupdates++;
}

static Update *update(uint64_t h) { return h < (uint64_t)nupdates ? &updates[h] : NULL; }

static bool set_text(char **field, const char *text)
{
    free(*field);
    *field = strdup(text);
    return true;
}

bool SteamAPI_ISteamUGC_SetItemTitle(void *s, uint64_t h, const char *t) { (void)s; return update(h) && set_text(&update(h)->title, t); }
bool SteamAPI_ISteamUGC_SetItemDescription(void *s, uint64_t h, const char *t) { (void)s; return update(h) && set_text(&update(h)->description, t); }
bool SteamAPI_ISteamUGC_SetItemContent(void *s, uint64_t h, const char *t) { (void)s; return update(h) && file_size(t) >= 0 && set_text(&update(h)->content, t); }
bool SteamAPI_ISteamUGC_SetItemPreview(void *s, uint64_t h, const char *t) { (void)s; return update(h) && file_size(t) > 0 && set_text(&update(h)->preview, t); }

bool SteamAPI_ISteamUGC_SetItemVisibility(void *s, uint64_t h, int v)
{
    (void)s;
    Update *u = update(h);
    if (!u || v < 0 || v > 3) return false;
    u->visibility = v;
    u->visibility_set = true;
    return true;
}

typedef struct { const char **strings; int32_t count; } Strings;

bool SteamAPI_ISteamUGC_SetItemTags(void *s, uint64_t h, const Strings *tags, bool admin)
{
    (void)s; (void)admin;
    Update *u = update(h);
    if (!u || tags->count < 0 || tags->count > 8) return false;
    u->ntags = tags->count;
    for (int i = 0; i < tags->count; i++) u->tags[i] = strdup(tags->strings[i]);
    return true;
}

uint64_t SteamAPI_ISteamUGC_SubmitItemUpdate(void *s, uint64_t h, const char *note)
{
    (void)s; (void)note;
    Update *u = update(h);
    if (!u) return 0;
    u->call = new_call(3404, 16);
    char gma[4096], dir[4096], tmp[4096];
    item_dir(dir, u->id);
    if (!u->content || !find_gma(u->content, gma)) {
        *(int32_t *)u->call->data = 9; /* file not found */
        u->call->done = true;
        return u->call->handle;
    }
    path2(u->gma_to, dir, strrchr(gma, '/') + 1);
    snprintf(tmp, sizeof tmp, "%s.part", u->gma_to);
    if (!copy_start(&u->copy, gma, tmp)) { *(int32_t *)u->call->data = 2; u->call->done = true; }
    return u->call->handle;
}

int SteamAPI_ISteamUGC_GetItemUpdateProgress(void *s, uint64_t h, uint64_t *done, uint64_t *total)
{
    (void)s;
    Update *u = update(h);
    *done = *total = 0;
    if (!u || !u->copy.busy) return 0;
    *done = u->copy.done;
    *total = u->copy.total;
    return 3; /* uploading content */
}

uint64_t SteamAPI_ISteamUGC_DeleteItem(void *s, uint64_t id)
{
    (void)s;
    Call *c = new_call(3417, 16);
    char dir[4096];
    item_dir(dir, id);
    bool there = file_size(dir) >= 0 && remove_tree(dir);
    *(int32_t *)c->data = there ? 1 : 9;
    *(uint64_t *)(c->data + 8) = id;
    c->done = true;
    return c->handle;
}

typedef struct { uint64_t ids[MAX]; int n; bool used; } Query;
static Query queries[16];

uint64_t SteamAPI_ISteamUGC_CreateQueryUserUGCRequest(void *s, uint32_t account, int list, int matching, int sort, uint32_t creator, uint32_t consumer, uint32_t page)
{
    (void)s; (void)list; (void)matching; (void)sort;
    if (creator != 4000 || consumer != 4000 || page < 1) return ~0ULL;
    for (int q = 0; q < 16; q++) {
        if (queries[q].used) continue;
        Query *qu = &queries[q];
        memset(qu, 0, sizeof *qu);
        qu->used = true;
        DIR *d = opendir(env("GCFORGE_WORKSHOP", "."));
        struct dirent *e;
        Meta m;
        while (d && (e = readdir(d)) && qu->n < MAX) {
            uint64_t id = strtoull(e->d_name, NULL, 10);
            if (id && read_meta(id, &m) && m.owner == account) qu->ids[qu->n++] = id;
        }
        if (d) closedir(d);
        return (uint64_t)q;
    }
    return ~0ULL;
}

uint64_t SteamAPI_ISteamUGC_SendQueryUGCRequest(void *s, uint64_t q)
{
    (void)s;
    Call *c = new_call(3401, 280);
    *(uint64_t *)c->data = q;
    *(int32_t *)(c->data + 8) = q < 16 && queries[q].used ? 1 : 8;
    *(uint32_t *)(c->data + 12) = q < 16 ? (uint32_t)queries[q].n : 0;
    *(uint32_t *)(c->data + 16) = q < 16 ? (uint32_t)queries[q].n : 0;
    c->done = true;
    return c->handle;
}

/* Fills the parts of SteamUGCDetails_t that are read: id, result, title, updated, visibility. */
bool SteamAPI_ISteamUGC_GetQueryUGCResult(void *s, uint64_t q, uint32_t index, unsigned char *details)
{
    (void)s;
    Meta m;
    if (q >= 16 || !queries[q].used || index >= (uint32_t)queries[q].n) return false;
    uint64_t id = queries[q].ids[index];
    memset(details, 0, 8192);
    *(uint64_t *)details = id;
    *(int32_t *)(details + 8) = read_meta(id, &m) ? 1 : 9;
    memcpy(details + 24, m.title, 129);
    *(uint32_t *)(details + 8172) = m.updated;
    *(int32_t *)(details + 8180) = m.visibility;
    return true;
}

bool SteamAPI_ISteamUGC_ReleaseQueryUGCRequest(void *s, uint64_t q)
{
    (void)s;
    if (q >= 16) return false;
    queries[q].used = false;
    return true;
}

bool SteamAPI_ISteamUtils_IsAPICallCompleted(void *s, uint64_t h, bool *failed)
{
    (void)s;
    Call *c = find_call(h);
    *failed = c == NULL;
    return c && c->done;
}

/* The result is given only for the callback id and struct size the call makes. */
bool SteamAPI_ISteamUtils_GetAPICallResult(void *s, uint64_t h, void *out, int size, int callback, bool *failed)
{
    (void)s;
    Call *c = find_call(h);
    if (!c || !c->done || c->size != size || c->callback != callback) { *failed = true; return false; }
    memcpy(out, c->data, (size_t)size);
    *failed = false;
    return true;
}

static void presence(const char *key, const char *value)
{
    char p[4096], tmp[4096], line[4096];
    path2(p, env("GCFORGE_STEAM_ROOT", "."), "rich_presence.txt");
    snprintf(tmp, sizeof tmp, "%s.new", p);
    FILE *in = fopen(p, "r"), *out = fopen(tmp, "w");
    if (!out) { if (in) fclose(in); return; }
    size_t k = strlen(key);
    while (in && fgets(line, sizeof line, in))
        if (key[0] && !(strncmp(line, key, k) == 0 && line[k] == '=')) fputs(line, out);
    if (in) fclose(in);
    if (key[0]) fprintf(out, "%s=%s\n", key, value);
    fclose(out);
    rename(tmp, p);
}

bool SteamAPI_ISteamFriends_SetRichPresence(void *s, const char *key, const char *value)
{
    (void)s;
    if (!key || strlen(key) > 63) return false;
    presence(key, value ? value : "");
    return true;
}

void SteamAPI_ISteamFriends_ClearRichPresence(void *s) { (void)s; presence("", ""); }

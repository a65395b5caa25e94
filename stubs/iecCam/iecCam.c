/*
 * Stand-in for the capture engine iecCam.dll (camera and microphone capture) and for the two Kernel32.dll
 * calls that WebCam Studio makes (GetSystemDefaultLangID, OutputDebugString). It drives no device and
 * draws no preview: it offers one camera ("Stand-in Camera") and one microphone ("Stand-in Microphone",
 * absent while the environment variable IECCAM_NO_AUDIO is set), keeps the settings for real in the INI
 * file iecCam.ini in the current directory, and writes into the capture folder that iecGetFolder names:
 * a snapshot is a blank frame of the set resolution stored as BMP under the chosen image format's
 * extension (IMG_0001.bmp ...); a recording is an empty file (VID_0001.avi, SND_0001.wav ...) created
 * at the start and closed at StopCapture. Strings are UTF-16, as the program's char* buffers hold them
 * (OutputDebugString's, marshalled by Mono as CharSet.Auto, is UTF-8).
 * Left plain, as they belong to the device and to Windows' display and device messages: the four
 * configuration dialogs (ShowVideoSourceConfig, ShowAudioSourceConfig, ShowAviConfig, ShowAsfConfig) show
 * nothing, and iecDisplayChange, iecDeviceChange and NotifyWindowsProc answer "nothing changed".
 * Built by src/WebCamStudio.csproj with gcc into libiecCam.so, mapped with <dllmap> in App.config.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/stat.h>

typedef uint16_t wchar;
#define MAX_PATH 260
#define INI_FILE "iecCam.ini"

static int g_bInit;
static FILE *g_fCapture;

/* UTF-16 <-> UTF-8 for the characters of the basic plane */
static void to_utf8(const wchar *s, char *out, int size)
{
    int n = 0;
    for (; s && *s && n < size - 4; s++) {
        if (*s < 0x80) out[n++] = (char)*s;
        else if (*s < 0x800) { out[n++] = 0xC0 | (*s >> 6); out[n++] = 0x80 | (*s & 0x3F); }
        else { out[n++] = 0xE0 | (*s >> 12); out[n++] = 0x80 | ((*s >> 6) & 0x3F); out[n++] = 0x80 | (*s & 0x3F); }
    }
    out[n] = 0;
}

static void to_utf16(const char *s, wchar *out, int size)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < size - 1) {
        if (*p < 0x80) out[n++] = *p++;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { out[n++] = ((p[0] & 0x1F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (p[1] && p[2]) { out[n++] = ((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else break;
    }
    out[n] = 0;
}

/* The INI file holds "[iecCam]" and then one "Key=Value" line a setting. */
static int ini_get(const char *key, char *value, int size)
{
    char line[1024];
    size_t len = strlen(key);
    FILE *f = fopen(INI_FILE, "r");
    value[0] = 0;
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        if (strncmp(line, key, len) == 0 && line[len] == '=') {
            line[strcspn(line, "\r\n")] = 0;
            snprintf(value, size, "%s", line + len + 1);
            fclose(f);
            return 1;
        }
    }
    fclose(f);
    return 0;
}

static void ini_set(const char *key, const char *value)
{
    char line[1024], *text = NULL;
    size_t len = strlen(key), size = 0;
    FILE *out = open_memstream(&text, &size), *f = fopen(INI_FILE, "r");
    if (f) {
        while (fgets(line, sizeof line, f))
            if (!(strncmp(line, key, len) == 0 && line[len] == '=')) fputs(line, out);
        fclose(f);
    } else
        fputs("[iecCam]\n", out);
    fprintf(out, "%s=%s\n", key, value);
    fclose(out);
    if ((f = fopen(INI_FILE, "w"))) { fputs(text, f); fclose(f); }
    free(text);
}

static void get_folder(char *folder, int size)
{
    char cwd[MAX_PATH * 3];
    if (!ini_get("Folder", folder, size) || !folder[0])
        snprintf(folder, size, "%s/Capture", getcwd(cwd, sizeof cwd) ? cwd : ".");
    mkdir(folder, 0777);
}

static void get_resolution(int *w, int *h)
{
    char value[64];
    *w = 640; *h = 480;
    if (ini_get("Resolution", value, sizeof value)) sscanf(value, "%dx%d", w, h);
}

/* Opens the first free "<folder>/<prefix>_0001.<ext>"; the extension follows the setting under key. */
static FILE *open_new_file(const char *prefix, const char *key, const char *defext)
{
    char folder[MAX_PATH * 3], ext[64], path[MAX_PATH * 4];
    int i;
    get_folder(folder, sizeof folder);
    if (!ini_get(key, ext, sizeof ext) || !ext[0]) snprintf(ext, sizeof ext, "%s", defext);
    for (char *p = ext; *p; p++) if (*p >= 'A' && *p <= 'Z') *p += 'a' - 'A';
    for (i = 1; i < 100000; i++) {
        snprintf(path, sizeof path, "%s/%s_%04d.%s", folder, prefix, i, ext);
        if (access(path, F_OK) != 0) return fopen(path, "wb");
    }
    return NULL;
}

static void put32(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

void iecSetBlendFont(void *pszName, int32_t lHeight, int32_t nStyle, uint32_t nColor) {}
int32_t iecSetBlendText(void *pszText, float fAlpha) { return 1; }
int32_t iecSetBorderImage(void *pszImagePath, uint32_t nColorKey, float fAlpha) { return 1; }
void iecSetBorderImageAlpha(float fAlpha) {}

void iecSetINIValue(const wchar *pszKey, const wchar *pszValue)
{
    char key[MAX_PATH * 3], value[MAX_PATH * 3];
    to_utf8(pszKey, key, sizeof key);
    to_utf8(pszValue, value, sizeof value);
    ini_set(key, value);
}

/* pszValue: a buffer of MAX_PATH characters; a setting never saved comes back empty */
void iecGetINIValue(const wchar *pszKey, wchar *pszValue)
{
    char key[MAX_PATH * 3], value[MAX_PATH * 3];
    to_utf8(pszKey, key, sizeof key);
    ini_get(key, value, sizeof value);
    to_utf16(value, pszValue, MAX_PATH);
}

/* the "Folder" setting, or else "Capture" in the current directory; made if missing */
void iecGetFolder(wchar *pszFolder)
{
    char folder[MAX_PATH * 3];
    get_folder(folder, sizeof folder);
    to_utf16(folder, pszFolder, MAX_PATH);
}

/* the language of the system locale (LC_ALL, LC_MESSAGES or LANG) as a Windows language ID */
uint16_t GetSystemDefaultLangID(void)
{
    const char *l = getenv("LC_ALL");
    if (!l || !*l) l = getenv("LC_MESSAGES");
    if (!l || !*l) l = getenv("LANG");
    if (!l) return 1033;
    if (!strncmp(l, "ja", 2)) return 1041;
    if (!strncmp(l, "ko", 2)) return 1042;
    if (!strncmp(l, "zh_TW", 5) || !strncmp(l, "zh_HK", 5)) return 1028;
    if (!strncmp(l, "zh", 2)) return 2052;
    return 1033;
}

void OutputDebugString(const char *lpOutputString) { fprintf(stderr, "%s\n", lpOutputString); }

int32_t iecInit(void *hPreviewWnd, void *hMsgWnd) { g_bInit = 1; return 1; }

int32_t iecPreview(void) { return g_bInit; }

int32_t StopPreview(void) { return 1; }

void iecClose(void)
{
    if (g_fCapture) fclose(g_fCapture);
    g_fCapture = NULL;
    g_bInit = 0;
}

int32_t IsAudioDeviceAlive(void) { return getenv("IECCAM_NO_AUDIO") == NULL; }

/* nType 0: cameras, 1: microphones, 2: resolutions; one a line; returns how many */
int32_t iecGetList(int32_t nType, wchar *pszDevList)
{
    const char *list = nType == 0 ? "Stand-in Camera" : nType == 1 ? (IsAudioDeviceAlive() ? "Stand-in Microphone" : "")
                                                                   : "320x240\n640x480\n1280x720";
    int n = 0;
    to_utf16(list, pszDevList, MAX_PATH);
    if (*list) for (n = 1; *list; list++) n += *list == '\n';
    return n;
}

void iecGetResolution(int32_t *nWidth, int32_t *nHeight) { get_resolution(nWidth, nHeight); }

/* a blank (black) frame of the set resolution, as a 24-bit BMP */
void iecSnapshot(void)
{
    unsigned char head[54] = { 'B', 'M' }, *row;
    int w, h, stride, y;
    FILE *f;
    if (!g_bInit || !(f = open_new_file("IMG", "ImageFormat", "bmp"))) return;
    get_resolution(&w, &h);
    stride = (w * 3 + 3) & ~3;
    put32(head + 2, 54 + stride * h); put32(head + 10, 54); put32(head + 14, 40);
    put32(head + 18, w); put32(head + 22, h); head[26] = 1; head[28] = 24; put32(head + 34, stride * h);
    fwrite(head, 1, sizeof head, f);
    row = calloc(1, stride);
    for (y = 0; y < h; y++) fwrite(row, 1, stride, f);
    free(row);
    fclose(f);
}

int32_t iecStartCapVideo(int32_t bAudio)
{
    if (!g_bInit || g_fCapture) return 0;
    g_fCapture = open_new_file("VID", "VideoFormat", "avi");
    return g_fCapture != NULL;
}

int32_t iecStartCapAudio(void)
{
    if (!g_bInit || g_fCapture || !IsAudioDeviceAlive()) return 0;
    g_fCapture = open_new_file("SND", "SoundFormat", "wav");
    return g_fCapture != NULL;
}

int32_t StopCapture(void)
{
    if (!g_fCapture) return 0;
    fclose(g_fCapture);
    g_fCapture = NULL;
    return 1;
}

int32_t SetVideoWindowPosition(int32_t nX, int32_t nY, int32_t nWidth, int32_t nHeight) { return g_bInit; }
int32_t iecDisplayChange(void) { return 1; }
int32_t iecDeviceChange(uint32_t wParam, int32_t lParam) { return 0; }
void NotifyWindowsProc(void) {}
void ShowVideoSourceConfig(void *hWnd) {}
void ShowAudioSourceConfig(void *hWnd) {}
void ShowAviConfig(void *hWnd) {}
void ShowAsfConfig(void *hWnd) {}

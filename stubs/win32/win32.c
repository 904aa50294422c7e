/* 대역: Windows의 kernel32/user32/dwmapi/secur32/wintrust 중 앱이 부르는 것만 흉내 낸다 — Mono로 Linux에서
 * 돌리기 위해. 한 소스로 libkernel32.so 등 다섯 개를 만든다 (stubs/install.sh).
 * kernel32 = ConPtySession이 쓰는 의사 콘솔 호출을 forkpty 위에: 프로세스가 뜨면 앱 쪽 파이프
 * 끝(입력 쓰기, 출력 읽기)을 pty master로 바꿔 끼운다. 자식이 끝나면 읽기가 EIO → ReadFile 실패. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pty.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

/* 핸들 하나가 파이프 끝·의사 콘솔·프로세스를 모두 맡는다 */
typedef struct H { int fd; pid_t pid; struct H *peer, *in, *out; struct winsize ws; } H;
typedef struct { short X, Y; } COORD;
typedef struct { uint32_t cb; void *res, *desk, *title; uint32_t x, y, xs, ys, xc, yc, fill, flags;
                 uint16_t show, cbres2; void *res2, *hin, *hout, *herr, *attrs; } STARTUPINFOEXW;
typedef struct { H *proc; void *thread; uint32_t pid, tid; } PROCESS_INFORMATION;

static H *mk(int fd) { H *h = calloc(1, sizeof *h); h->fd = fd; return h; }

/* UTF-16 → UTF-8 */
static char *u8(const uint16_t *s) {
    if (!s) return NULL;
    size_t n = 0;
    while (s[n]) n++;
    char *o = malloc(n * 3 + 1), *p = o;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return o;
}

/* ---- kernel32 ---- */
int CreatePipe(H **r, H **w, void *sa, uint32_t size) {
    int f[2];
    if (pipe(f)) return 0;
    *r = mk(f[0]); *w = mk(f[1]);
    (*r)->peer = *w; (*w)->peer = *r;
    return 1;
}

int CreatePseudoConsole(COORD size, H *in, H *out, uint32_t flags, H **pc) {
    H *p = mk(-1);
    p->in = in->peer; p->out = out->peer;   /* 앱이 쥔 반대쪽 끝 */
    p->ws.ws_col = size.X; p->ws.ws_row = size.Y;
    *pc = p;
    return 0;
}

int ResizePseudoConsole(H *p, COORD size) {
    p->ws.ws_col = size.X; p->ws.ws_row = size.Y;
    ioctl(p->fd, TIOCSWINSZ, &p->ws);
    return 0;
}

void ClosePseudoConsole(H *p) {
    if (p->pid) kill(-p->pid, SIGHUP);   /* Windows처럼 붙은 프로세스를 끝낸다 */
    if (p->fd >= 0) close(p->fd);
    free(p);
}

int InitializeProcThreadAttributeList(void *list, uint32_t n, uint32_t flags, size_t *size) {
    if (!list) { *size = sizeof(void *); return 0; }
    return 1;
}

int UpdateProcThreadAttribute(void *list, uint32_t flags, uintptr_t attr, void *val, size_t cb, void *prev, size_t *ret) {
    *(void **)list = val;   /* PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE 하나뿐 */
    return 1;
}

void DeleteProcThreadAttributeList(void *list) {}

int CreateProcessW(uint16_t *app, uint16_t *cmd, void *pa, void *ta, int inherit, uint32_t flags, void *env,
                   uint16_t *dir, STARTUPINFOEXW *si, PROCESS_INFORMATION *pi) {
    H *p = *(H **)si->attrs;
    char *c = u8(cmd), *d = u8(dir);
    struct stat st;
    int m;
    pid_t pid = -1;
    if (d && (stat(d, &st) || !S_ISDIR(st.st_mode))) errno = ENOENT;
    else pid = forkpty(&m, NULL, NULL, &p->ws);
    if (pid == 0) {
        if (d) chdir(d);
        setenv("TERM", "xterm-256color", 1);
        signal(SIGPIPE, SIG_DFL);   /* Mono가 무시로 둔 것을 되돌린다 */
        close_range(3, ~0U, 0);
        execl("/bin/sh", "sh", "-c", c, (char *)NULL);
        _exit(127);
    }
    free(c); free(d);
    if (pid < 0) return 0;
    dup2(m, p->in->fd); dup2(m, p->out->fd);
    p->fd = m; p->pid = pid;
    pi->proc = mk(-1); pi->proc->pid = pid;
    pi->thread = NULL; pi->pid = pi->tid = pid;
    return 1;
}

int ReadFile(H *h, void *buf, uint32_t n, uint32_t *got, void *ov) {
    ssize_t r;
    while ((r = read(h->fd, buf, n)) < 0 && errno == EINTR);
    if (r < 0) return 0;
    *got = r;
    return 1;
}

int WriteFile(H *h, const void *buf, uint32_t n, uint32_t *done, void *ov) {
    for (*done = 0; *done < n;) {
        ssize_t r = write(h->fd, (const char *)buf + *done, n - *done);
        if (r < 0 && errno != EINTR) return 0;
        if (r > 0) *done += r;
    }
    return 1;
}

uint32_t WaitForSingleObject(H *h, uint32_t ms) {   /* INFINITE만 */
    int st;
    while (waitpid(h->pid, &st, 0) < 0 && errno == EINTR);
    return 0;
}

int CloseHandle(H *h) {
    if (!h) return 0;
    if (h->fd >= 0) close(h->fd);
    free(h);
    return 1;
}

/* ---- user32 · dwmapi · secur32: 여기엔 없는 기능 → 실패/0 ---- */
uint32_t GetDpiForWindow(void *w) { return 0; }
int RegisterHotKey(void *w, int id, uint32_t mods, uint32_t vk) { return 0; }
int UnregisterHotKey(void *w, int id) { return 0; }
int FlashWindowEx(void *fi) { return 0; }
int ShowWindow(void *w, int cmd) { return 0; }
int SetForegroundWindow(void *w) { return 0; }
int DwmSetWindowAttribute(void *w, int attr, void *val, int size) { return 0; }
int GetUserNameExW(int fmt, uint16_t *buf, uint32_t *size) { return 0; }

/* wintrust = WinVerifyTrust(파일)만: Authenticode 서명·파일 해시·인증서 체인 확인은 Debian의 osslsigncode verify가 한다 */
typedef struct { uint32_t cb; const uint16_t *path; void *file, *subject; } WINTRUST_FILE_INFO;
typedef struct { uint32_t cb; void *policy, *sip; uint32_t ui, revoke, choice; WINTRUST_FILE_INFO *file; } WINTRUST_DATA;
int32_t WinVerifyTrust(void *w, void *action, WINTRUST_DATA *d) {
    char *f = u8(d->file->path);
    int st = -1;
    pid_t pid = fork();
    if (pid == 0) {
        int n = open("/dev/null", O_WRONLY);
        dup2(n, 1); dup2(n, 2);
        execlp("osslsigncode", "osslsigncode", "verify", "-in", f, (char *)NULL);
        _exit(127);
    }
    if (pid > 0) waitpid(pid, &st, 0);
    free(f);
    return WIFEXITED(st) && WEXITSTATUS(st) == 0 ? 0 : (int32_t)0x800B0100;   /* TRUST_E_NOSIGNATURE */
}

/*
 * Stand-in for libraatmanager, the maker's native RAAT audio-transport manager, which can't be had here.
 * It transports no audio: it checks and keeps what RAATServer hands it, listens on a loopback TCP port
 * of its own, reports that port as discovery data, blocks in run until stop, and logs each call
 * through the RC__LogEntry callback.
 *
 * Build: cc -shared -fPIC -o stubs/raatmanager/libraatmanager.so stubs/raatmanager/raatmanager.c -lpthread
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>

typedef enum {
    RC__STATUS_SUCCESS = 0,
    RC__STATUS_UNEXPECTED_ERROR,
    RC__STATUS_OUT_OF_MEMORY,
    RC__STATUS_NOT_IMPLEMENTED,
    RC__STATUS_NOT_SUPPORTED,
    RC__STATUS_INVALID_ARGUMENT,
    RC__STATUS_CANCELED,
} RC__Status;

enum { RC__LOG_LEVEL_CRITICAL, RC__LOG_LEVEL_ERROR, RC__LOG_LEVEL_WARNING, RC__LOG_LEVEL_INFO, RC__LOG_LEVEL_TRACE, RC__LOG_LEVEL_DEBUG };

typedef struct {
    int seq;
    int level;
    int64_t time;
    const char *message;
} RC__LogEntry;

typedef void (*RC__LogEntryCallback)(RC__LogEntry *entry, void *userdata);
typedef void (*RAAT__DiscoveryDataCallback)(const char *key, const char *value);

typedef struct {
    char *appdata_dir, *unique_id, *machine_id, *machine_name, *os_version, *vendor, *model, *service_id;
    bool is_dev;
    RC__LogEntryCallback cb_log;
    void *cb_log_userdata;
    int seq;
    int listen_fd;
    int tcp_port;
    bool stopped;
    pthread_mutex_t lock;
    pthread_cond_t cond;
} RAAT__Manager;

static const char *status_names[] = {
    "RC__STATUS_SUCCESS", "RC__STATUS_UNEXPECTED_ERROR", "RC__STATUS_OUT_OF_MEMORY", "RC__STATUS_NOT_IMPLEMENTED",
    "RC__STATUS_NOT_SUPPORTED", "RC__STATUS_INVALID_ARGUMENT", "RC__STATUS_CANCELED",
};

const char *RC__status_to_string_(RC__Status status) {
    if (status < 0 || status > RC__STATUS_CANCELED) return "RC__STATUS_UNKNOWN";
    return status_names[status];
}

void RC__suppress_crash_dialogs(void) {
}

static void log_entry(RC__LogEntryCallback cb, void *userdata, int seq, int level, const char *fmt, va_list ap) {
    char message[4096];
    struct timeval tv;
    if (cb == NULL) return;
    vsnprintf(message, sizeof message, fmt, ap);
    gettimeofday(&tv, NULL);
    RC__LogEntry entry = { seq, level, (int64_t)tv.tv_sec * 1000 + tv.tv_usec / 1000, message };
    cb(&entry, userdata);
}

static void mlog(RAAT__Manager *self, int level, const char *fmt, ...) {
    va_list ap;
    pthread_mutex_lock(&self->lock);
    int seq = ++self->seq;
    pthread_mutex_unlock(&self->lock);
    va_start(ap, fmt);
    log_entry(self->cb_log, self->cb_log_userdata, seq, level, fmt, ap);
    va_end(ap);
}

static void refuse(RC__LogEntryCallback cb, void *userdata, const char *fmt, ...) {
    va_list ap;
    va_start(ap, fmt);
    log_entry(cb, userdata, 0, RC__LOG_LEVEL_ERROR, fmt, ap);
    va_end(ap);
}

static char *dup_or_empty(const char *s) {
    return strdup(s ? s : "");
}

RC__Status RAAT__manager_new(void *alloc, const char *appdata_dir, const char *unique_id, const char *machine_id,
                             const char *machine_name, const char *os_version, const char *vendor, const char *model,
                             const char *service_id, bool is_dev, RC__LogEntryCallback cb_log, void *cb_log_userdata,
                             RAAT__Manager **out) {
    const char *required[] = { appdata_dir, unique_id, machine_id, service_id };
    const char *names[] = { "appdata_dir", "unique_id", "machine_id", "service_id" };
    (void)alloc;
    if (out == NULL) return RC__STATUS_INVALID_ARGUMENT;
    *out = NULL;
    for (int i = 0; i < 4; i++) {
        if (required[i] == NULL || required[i][0] == '\0') {
            refuse(cb_log, cb_log_userdata, "[raatmanager] RAAT__manager_new: %s is missing", names[i]);
            return RC__STATUS_INVALID_ARGUMENT;
        }
    }

    int fd = socket(AF_INET, SOCK_STREAM, 0);
    struct sockaddr_in addr = { 0 };
    socklen_t addrlen = sizeof addr;
    addr.sin_family = AF_INET;
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (fd < 0 || bind(fd, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(fd, 16) != 0 ||
        getsockname(fd, (struct sockaddr *)&addr, &addrlen) != 0) {
        refuse(cb_log, cb_log_userdata, "[raatmanager] RAAT__manager_new: cannot listen on loopback");
        if (fd >= 0) close(fd);
        return RC__STATUS_UNEXPECTED_ERROR;
    }

    RAAT__Manager *self = calloc(1, sizeof *self);
    if (self == NULL) {
        close(fd);
        return RC__STATUS_OUT_OF_MEMORY;
    }
    self->appdata_dir = dup_or_empty(appdata_dir);
    self->unique_id = dup_or_empty(unique_id);
    self->machine_id = dup_or_empty(machine_id);
    self->machine_name = dup_or_empty(machine_name);
    self->os_version = dup_or_empty(os_version);
    self->vendor = dup_or_empty(vendor);
    self->model = dup_or_empty(model);
    self->service_id = dup_or_empty(service_id);
    self->is_dev = is_dev;
    self->cb_log = cb_log;
    self->cb_log_userdata = cb_log_userdata;
    self->listen_fd = fd;
    self->tcp_port = ntohs(addr.sin_port);
    pthread_mutex_init(&self->lock, NULL);
    pthread_cond_init(&self->cond, NULL);

    mlog(self, RC__LOG_LEVEL_INFO, "[raatmanager] created: unique_id=%s machine_id=%s machine_name=%s service_id=%s",
         self->unique_id, self->machine_id, self->machine_name, self->service_id);
    mlog(self, RC__LOG_LEVEL_DEBUG, "[raatmanager] appdata_dir=%s os_version=%s vendor=%s model=%s is_dev=%d",
         self->appdata_dir, self->os_version, self->vendor, self->model, self->is_dev);
    mlog(self, RC__LOG_LEVEL_TRACE, "[raatmanager] listening on 127.0.0.1:%d", self->tcp_port);
    *out = self;
    return RC__STATUS_SUCCESS;
}

RC__Status RAAT__manager_run(RAAT__Manager *self) {
    if (self == NULL) return RC__STATUS_INVALID_ARGUMENT;
    mlog(self, RC__LOG_LEVEL_INFO, "[raatmanager] run: started");
    pthread_mutex_lock(&self->lock);
    while (!self->stopped) pthread_cond_wait(&self->cond, &self->lock);
    pthread_mutex_unlock(&self->lock);
    mlog(self, RC__LOG_LEVEL_INFO, "[raatmanager] run: stopped");
    return RC__STATUS_SUCCESS;
}

RC__Status RAAT__manager_stop(RAAT__Manager *self) {
    if (self == NULL) return RC__STATUS_INVALID_ARGUMENT;
    pthread_mutex_lock(&self->lock);
    self->stopped = true;
    pthread_cond_broadcast(&self->cond);
    pthread_mutex_unlock(&self->lock);
    return RC__STATUS_SUCCESS;
}

void RAAT__manager_refresh_discovery(RAAT__Manager *self, bool network_change) {
    if (self) mlog(self, RC__LOG_LEVEL_INFO, "[raatmanager] refresh_discovery: network_change=%d", network_change);
}

void RAAT__manager_get_discovery_data(RAAT__Manager *self, RAAT__DiscoveryDataCallback cb) {
    char port[16];
    if (self == NULL || cb == NULL) return;
    snprintf(port, sizeof port, "%d", self->tcp_port);
    mlog(self, RC__LOG_LEVEL_TRACE, "[raatmanager] get_discovery_data: tcp_port=%s", port);
    cb("raat_version", "1.1.39");
    cb("protocol_version", "5");
    cb("config_version", "3");
    cb("tcp_port", port);
}

void RAAT__manager_refresh_devices(RAAT__Manager *self) {
    if (self) mlog(self, RC__LOG_LEVEL_INFO, "[raatmanager] refresh_devices");
}

void RAAT__manager_set_bits(RAAT__Manager *self, const char *json_str) {
    if (self) mlog(self, RC__LOG_LEVEL_DEBUG, "[raatmanager] set_bits: %s", json_str ? json_str : "(null)");
}

void RAAT__manager_delete(RAAT__Manager *self) {
    if (self == NULL) return;
    close(self->listen_fd);
    pthread_mutex_destroy(&self->lock);
    pthread_cond_destroy(&self->cond);
    free(self->appdata_dir);
    free(self->unique_id);
    free(self->machine_id);
    free(self->machine_name);
    free(self->os_version);
    free(self->vendor);
    free(self->model);
    free(self->service_id);
    free(self);
}

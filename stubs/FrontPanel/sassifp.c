/*
 * Stand-in for sassifp.dll, the driver of the USB SASSI front panel (not to be had here), with only the
 * functions that LaunchXSA's front panel paths call. It holds one panel: its mode (normal or boot), its
 * firmware version, the bootloader's image size, the 62-byte board header and the pin map, each as working
 * copy and as saved in flash. The panel lives in a small text state file, so that a second launch sees what
 * the first one wrote: the path is $SASSIFP_STATE, or sassifp.state in $TMPDIR (else /tmp). Its lines:
 *   mode none|normal|boot      none: no panel is found
 *   firmware <major>.<minor>
 *   bootloader 0|1             0: the panel's bootloader cannot be started
 *   imagesize <bytes>          the firmware image size the bootloader takes
 *   crc32 <hex>                of the last firmware image uploaded
 *   header, savedheader        62 bytes in hex
 *   pinmap, savedpinmap        4 bytes an entry (io type, index, port, pin) in hex
 * Built by the project's build with gcc into sassifp.dll next to LaunchXSA.exe.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define VENDOR_ID 0x957
#define NORMAL_PID 0xDD18
#define BOOT_PID 0xFC18
#define HDR_SIZE 62
#define MAX_PINS 64
#define EVENT_RESET 5
#define RESET_CAUSE_SOFT (1 << 5)

enum { MODE_NOT_FOUND, MODE_NORMAL, MODE_BOOT };
enum { SAVE_RPG_SETTINGS, SAVE_HEADER, SAVE_PINMAP, SAVE_KEYMAP };
enum { PHASE_ERASING, PHASE_UPLOADING };

typedef void (*event_callback_fn)(int ev, int value);
typedef void (*progress_callback_fn)(int phase, int percent);

typedef struct {
    int mode, major, minor, bootloader, image_size;
    unsigned int crc32;
    unsigned char header[HDR_SIZE], saved_header[HDR_SIZE];
    int pins, saved_pins;
    unsigned char pinmap[MAX_PINS][4], saved_pinmap[MAX_PINS][4];
} panel_t;

static panel_t panel;
static int connected;
static event_callback_fn event_callback;

static const char *state_path(void)
{
    static char path[4096];
    const char *env = getenv("SASSIFP_STATE");
    const char *tmp = getenv("TMPDIR");
    if (env && *env)
        return env;
    snprintf(path, sizeof path, "%s/sassifp.state", tmp && *tmp ? tmp : "/tmp");
    return path;
}

static void read_hex(const char *hex, unsigned char *out, int max, int *count)
{
    int n = 0;
    unsigned int byte;
    while (n < max && sscanf(hex + 2 * n, "%2x", &byte) == 1)
        out[n++] = (unsigned char)byte;
    if (count)
        *count = n;
}

static void write_hex(FILE *f, const char *name, const unsigned char *data, int len)
{
    fprintf(f, "%s ", name);
    for (int i = 0; i < len; i++)
        fprintf(f, "%02x", data[i]);
    fprintf(f, "\n");
}

/* Reads the panel from the state file; a missing file is a new panel at firmware 1.0. */
static void load(void)
{
    char line[1024], key[32], value[1000];
    int bytes;
    FILE *f = fopen(state_path(), "r");

    memset(&panel, 0, sizeof panel);
    panel.mode = MODE_NORMAL;
    panel.major = 1;
    panel.bootloader = 1;
    panel.image_size = 4096;
    if (!f)
        return;
    while (fgets(line, sizeof line, f)) {
        value[0] = '\0';
        if (sscanf(line, "%31s %999s", key, value) < 1)
            continue;
        if (!strcmp(key, "mode"))
            panel.mode = !strcmp(value, "boot") ? MODE_BOOT : !strcmp(value, "normal") ? MODE_NORMAL : MODE_NOT_FOUND;
        else if (!strcmp(key, "firmware"))
            sscanf(value, "%d.%d", &panel.major, &panel.minor);
        else if (!strcmp(key, "bootloader"))
            panel.bootloader = atoi(value);
        else if (!strcmp(key, "imagesize"))
            panel.image_size = atoi(value);
        else if (!strcmp(key, "crc32"))
            sscanf(value, "%x", &panel.crc32);
        else if (!strcmp(key, "header"))
            read_hex(value, panel.header, HDR_SIZE, NULL);
        else if (!strcmp(key, "savedheader"))
            read_hex(value, panel.saved_header, HDR_SIZE, NULL);
        else if (!strcmp(key, "pinmap")) {
            read_hex(value, panel.pinmap[0], MAX_PINS * 4, &bytes);
            panel.pins = bytes / 4;
        } else if (!strcmp(key, "savedpinmap")) {
            read_hex(value, panel.saved_pinmap[0], MAX_PINS * 4, &bytes);
            panel.saved_pins = bytes / 4;
        }
    }
    fclose(f);
}

static int save(void)
{
    static const char *modes[] = { "none", "normal", "boot" };
    FILE *f = fopen(state_path(), "w");
    if (!f)
        return 0;
    fprintf(f, "mode %s\nfirmware %d.%d\nbootloader %d\nimagesize %d\ncrc32 %08x\n",
            modes[panel.mode], panel.major, panel.minor, panel.bootloader, panel.image_size, panel.crc32);
    write_hex(f, "header", panel.header, HDR_SIZE);
    write_hex(f, "savedheader", panel.saved_header, HDR_SIZE);
    write_hex(f, "pinmap", panel.pinmap[0], panel.pins * 4);
    write_hex(f, "savedpinmap", panel.saved_pinmap[0], panel.saved_pins * 4);
    return fclose(f) == 0;
}

/* Loads the panel; true when it is connected in the given mode. */
static int ready(int mode)
{
    load();
    return connected && panel.mode == mode;
}

int SassiFpOpen(unsigned short vid, unsigned short pid)
{
    load();
    connected = vid == VENDOR_ID && ((pid == NORMAL_PID && panel.mode == MODE_NORMAL) ||
                                     (pid == BOOT_PID && panel.mode == MODE_BOOT));
    return connected;
}

int SassiFpClose(void)
{
    connected = 0;
    return 1;
}

void SassiFpRegisterEventCallback(event_callback_fn fn)
{
    event_callback = fn;
}

int SassiFpMode(void)
{
    load();
    return panel.mode;
}

int SassiFpGetFirmwareInformation(unsigned char *info)
{
    if (!ready(MODE_NORMAL))
        return 0;
    info[0] = (unsigned char)panel.major;
    info[1] = (unsigned char)panel.minor;
    return 1;
}

/* The panel leaves its firmware for the bootloader and drops off the bus. */
int SassiFpStartBootloader(void)
{
    if (!ready(MODE_NORMAL) || !panel.bootloader)
        return 0;
    panel.mode = MODE_BOOT;
    connected = 0;
    return save();
}

/* The bootloader starts the firmware. */
int SassiFpBootReset(void)
{
    if (!ready(MODE_BOOT))
        return 0;
    panel.mode = MODE_NORMAL;
    connected = 0;
    return save();
}

/* BootloaderInformation, packed: report version, version major, minor, image size (16 bits), crc32. */
int SassiFpBootGetFirmwareInformation(unsigned char *info)
{
    if (!ready(MODE_BOOT))
        return 0;
    info[0] = 1;
    info[1] = 1;
    info[2] = 0;
    memcpy(info + 3, &(unsigned short){ (unsigned short)panel.image_size }, 2);
    memcpy(info + 5, &panel.crc32, 4);
    return 1;
}

static unsigned int crc32_of(const unsigned char *data, int len)
{
    unsigned int crc = 0xFFFFFFFFu;
    for (int i = 0; i < len; i++) {
        crc ^= data[i];
        for (int bit = 0; bit < 8; bit++)
            crc = (crc >> 1) ^ (0xEDB88320u & -(crc & 1));
    }
    return ~crc;
}

/* Erases the flash, then uploads the image in blocks; the image's first two bytes are its version. */
int SassiFpUpdateFirmware(const unsigned char *data, int len, progress_callback_fn progress)
{
    if (!ready(MODE_BOOT) || len != panel.image_size || len < 2)
        return 0;
    for (int percent = 0; percent <= 10; percent += 5) {
        if (progress)
            progress(PHASE_ERASING, percent);
        usleep(50000);
    }
    for (int percent = 10; percent <= 100; percent += 10) {
        if (progress)
            progress(PHASE_UPLOADING, percent);
        usleep(50000);
    }
    panel.major = data[0];
    panel.minor = data[1];
    panel.crc32 = crc32_of(data, len);
    return save();
}

int SassiFpReadHeader(unsigned char *header)
{
    if (!ready(MODE_NORMAL))
        return 0;
    memcpy(header, panel.header, HDR_SIZE);
    return 1;
}

int SassiFpWriteHeader(const unsigned char *header)
{
    if (!ready(MODE_NORMAL))
        return 0;
    memcpy(panel.header, header, HDR_SIZE);
    return save();
}

/* Each entry replaces the one of the same io type and index, or is added. */
int SassiFpWritePinMap(const unsigned char (*map)[4], int len)
{
    if (!ready(MODE_NORMAL))
        return 0;
    for (int i = 0; i < len; i++) {
        int at = 0;
        while (at < panel.pins && (panel.pinmap[at][0] != map[i][0] || panel.pinmap[at][1] != map[i][1]))
            at++;
        if (at == MAX_PINS)
            return 0;
        memcpy(panel.pinmap[at], map[i], 4);
        if (at == panel.pins)
            panel.pins++;
    }
    return save();
}

int SassiFpSaveConfigSection(int section)
{
    if (!ready(MODE_NORMAL))
        return 0;
    if (section == SAVE_HEADER)
        memcpy(panel.saved_header, panel.header, HDR_SIZE);
    else if (section == SAVE_PINMAP) {
        memcpy(panel.saved_pinmap, panel.pinmap, sizeof panel.pinmap);
        panel.saved_pins = panel.pins;
    } else
        return 0;
    return save();
}

/* The panel restarts from what its flash holds and reports the reset. */
int SassiFpReset(void)
{
    if (!ready(MODE_NORMAL))
        return 0;
    memcpy(panel.header, panel.saved_header, HDR_SIZE);
    memcpy(panel.pinmap, panel.saved_pinmap, sizeof panel.pinmap);
    panel.pins = panel.saved_pins;
    if (event_callback)
        event_callback(EVENT_RESET, RESET_CAUSE_SOFT);
    connected = 0;
    return save();
}

/* Stand-in for Windows' kernel32.dll holding GetSystemFirmwareTable alone. For 'RSMB' it returns a
   RawSMBIOSData block built from Linux's SMBIOS export in $SMBIOS_TABLES, else /sys/firmware/dmi/tables. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Reads to the end, as sysfs sizes can't be trusted. */
static unsigned char *read_file(const char *dir, const char *name, uint32_t *size)
{
    char path[4096];
    unsigned char *data = NULL;
    size_t got;
    *size = 0;
    snprintf(path, sizeof path, "%s/%s", dir, name);
    FILE *file = fopen(path, "rb");
    if (!file) return NULL;
    while ((got = fread((data = realloc(data, *size + 4096)) + *size, 1, 4096, file)) > 0) *size += got;
    fclose(file);
    return data;
}

uint32_t GetSystemFirmwareTable(uint32_t provider, uint32_t table, unsigned char *buffer, uint32_t size)
{
    const char *dir = getenv("SMBIOS_TABLES");
    uint32_t length, entry_length;
    if (!dir) dir = "/sys/firmware/dmi/tables";
    unsigned char *dmi = provider == 0x52534D42 ? read_file(dir, "DMI", &length) : NULL;
    if (!dmi || !length) { free(dmi); return 0; }
    unsigned char *entry = read_file(dir, "smbios_entry_point", &entry_length);
    /* "_SM3_" holds major and minor at bytes 7 and 8, "_SM_" at 6 and 7. */
    int at = entry_length >= 9 && !memcmp(entry, "_SM3_", 5) ? 7 : entry_length >= 8 && !memcmp(entry, "_SM_", 4) ? 6 : 0;
    /* As on Windows, a null or too small buffer gets the size it needs and nothing written. */
    if (buffer && size >= length + 8) {
        unsigned char head[8] = {0, at ? entry[at] : 0, at ? entry[at + 1] : 0, 0, length, length >> 8, length >> 16, length >> 24};
        memcpy(buffer, head, 8);
        memcpy(buffer + 8, dmi, length);
    }
    free(dmi);
    free(entry);
    return length + 8;
}

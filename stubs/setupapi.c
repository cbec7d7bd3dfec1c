/* Stand-in for Windows' setupapi.dll, which does not exist outside Windows. It is not SetupAPI: it
   lists the devices named in the text file that the environment variable SETUPAPI_DEVICES points at,
   a device a line, three tab-separated fields: hardware ID, service, location information. Built
   into libsetupapi.so beside the program, where Mono finds it for "setupapi.dll". */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { uint32_t cbSize; unsigned char InterfaceClassGuid[16]; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; unsigned char ClassGuid[16]; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { uint32_t cbSize; char DevicePath[1]; } SP_DEVICE_INTERFACE_DETAIL_DATA;

typedef struct { char field[3][1024]; } Device;
typedef struct { uint32_t count; Device *devices; } DeviceSet;

void *SetupDiGetClassDevs(const void *classGuid, const char *enumerator, void *hwndParent, uint32_t flags)
{
    const char *path = getenv("SETUPAPI_DEVICES");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file)
        return (void *)-1; /* INVALID_HANDLE_VALUE */
    DeviceSet *set = calloc(1, sizeof *set);
    char line[4096];
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\r\n")] = 0;
        if (!line[0])
            continue;
        set->devices = realloc(set->devices, (set->count + 1) * sizeof *set->devices);
        Device *device = &set->devices[set->count++];
        const char *field = line;
        for (int i = 0; i < 3; i++) {
            size_t length = strcspn(field, "\t");
            snprintf(device->field[i], sizeof device->field[i], "%.*s", (int)length, field);
            field += field[length] ? length + 1 : length;
        }
    }
    fclose(file);
    return set;
}

int SetupDiEnumDeviceInterfaces(DeviceSet *set, void *deviceInfoData, const void *interfaceClassGuid, uint32_t memberIndex, SP_DEVICE_INTERFACE_DATA *interfaceData)
{
    if (memberIndex >= set->count)
        return 0;
    interfaceData->Reserved = memberIndex;
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(DeviceSet *set, SP_DEVICE_INTERFACE_DATA *interfaceData, SP_DEVICE_INTERFACE_DETAIL_DATA *detailData, uint32_t detailDataSize, uint32_t *requiredSize, SP_DEVINFO_DATA *devInfoData)
{
    /* As SetupAPI, take only the header size of this process's layout: 8 in a 64-bit process, and
       the 4-byte cbSize and one char in a 32-bit one, where the struct is packed. */
    if (detailData->cbSize != (sizeof(void *) == 8 ? 8 : 4 + sizeof(char)))
        return 0;
    devInfoData->DevInst = (uint32_t)interfaceData->Reserved;
    return 1;
}

/* Property 1 is the hardware ID (a multi-string, so it ends in two NULs), 4 the service, 13 the
   location information. */
int SetupDiGetDeviceRegistryProperty(DeviceSet *set, SP_DEVINFO_DATA *devInfoData, uint32_t property, uint32_t *regDataType, char *buffer, uint32_t bufferSize, uint32_t *requiredSize)
{
    int field = property == 1 ? 0 : property == 4 ? 1 : property == 13 ? 2 : -1;
    if (field < 0)
        return 0;
    const char *value = set->devices[devInfoData->DevInst].field[field];
    size_t length = strlen(value), size = length + (property == 1 ? 2 : 1);
    *requiredSize = size;
    if (length == 0 || size > bufferSize)
        return 0;
    memset(buffer, 0, size);
    memcpy(buffer, value, length);
    *regDataType = property == 1 ? 7 : 1; /* REG_MULTI_SZ, REG_SZ */
    return 1;
}

int SetupDiDestroyDeviceInfoList(DeviceSet *set)
{
    free(set->devices);
    free(set);
    return 1;
}

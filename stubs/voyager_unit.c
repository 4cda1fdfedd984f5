/*
 * Stand-in for the data logger unit: not the device, a plain replacement that lets HID.cs and
 * WinApi.cs run under Mono. Built as one shared library that Mono loads in place of hid.dll,
 * setupapi.dll, kernel32.dll and winmm.dll; it presents one unit (0x04D8/0xF538, 65-byte
 * reports) and answers the commands of the unit's protocol from what it was sent.
 *
 * Settings: VOYAGER_STUB_VERSION (logger firmware version byte, default 28),
 * VOYAGER_STUB_BOOTLOADER=1 (start in the bootloader), VOYAGER_STUB_BLE=0 (no Bluetooth module),
 * VOYAGER_STUB_DUMP=<folder> (where firmware.bin, language.bin, ble.bin and clock.txt are written
 * as each step ends).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define REPORT_SIZE 65
#define FIRMWARE_MAX 0x20000
#define CHIP_SIZE 4194304
#define MODULE_BASE 0x1D000000u
#define MODULE_SIZE 0x7800
#define PAGE_SIZE 256
#define WAIT_TIMEOUT 258

static const char *g_strPath = "\\\\?\\hid#vid_04d8&pid_f538#voyager_stand-in";
/* Handles that no real file or event uses */
static intptr_t g_nNextHandle = 0x7A5E0000;

static int g_bStarted;
static int g_nVersion = 28;
static int g_bBootloader;
static int g_bModuleFitted = 1;
static const char *g_strDump;

static uint8_t g_abReply[REPORT_SIZE];
static int g_nReplyLength;

static uint8_t g_abFirmware[FIRMWARE_MAX];
static uint32_t g_nFirmwareExpected;
static uint32_t g_nFirmwareReceived;
static uint32_t g_uFirmwareSum;

static char g_strClock[32] = "--------";
static uint8_t *g_abChip;
static uint32_t g_nChipEnd;

static int g_bModulePowered;
static int g_bModuleBootloader;
static uint8_t g_abModulePage[PAGE_SIZE];
static uint8_t g_abModuleFlash[MODULE_SIZE];
static uint32_t g_uModuleAddress;
static uint32_t g_uModuleSum;

static void Start(void)
{
    const char *str;
    if (g_bStarted) {
        return;
    }
    g_bStarted = 1;
    if ((str = getenv("VOYAGER_STUB_VERSION")) != NULL) {
        g_nVersion = atoi(str);
    }
    g_bBootloader = (str = getenv("VOYAGER_STUB_BOOTLOADER")) != NULL && atoi(str) == 1;
    g_bModuleFitted = (str = getenv("VOYAGER_STUB_BLE")) == NULL || atoi(str) != 0;
    g_strDump = getenv("VOYAGER_STUB_DUMP");
    g_abChip = malloc(CHIP_SIZE);
    memset(g_abChip, 0xFF, CHIP_SIZE);
    memset(g_abModuleFlash, 0xFF, MODULE_SIZE);
}

static void Dump(const char *strName, const void *pData, size_t nLength)
{
    char strFile[4096];
    FILE *f;
    if (g_strDump == NULL) {
        return;
    }
    snprintf(strFile, sizeof strFile, "%s/%s", g_strDump, strName);
    if ((f = fopen(strFile, "wb")) != NULL) {
        fwrite(pData, 1, nLength, f);
        fclose(f);
    }
}

static void Reply(const char *strWhat, const uint8_t *ab, int nLength)
{
    int i;
    memcpy(g_abReply + 4, ab, nLength);
    g_nReplyLength = nLength;
    fprintf(stderr, "unit: %s ->", strWhat);
    for (i = 0; i < nLength && i < 8; i++) {
        fprintf(stderr, " %02X", ab[i]);
    }
    fprintf(stderr, "\n");
}

static void ReplyWord(const char *strWhat, const char *strWord)
{
    uint8_t ab[5] = { 0 };
    memcpy(ab, strWord, 4);
    Reply(strWhat, ab, 5);
}

/* One command for the Bluetooth module, its reply in abAnswer; returns -1 to refuse it */
static int ModuleCommand(const uint8_t *abCommand, uint8_t *abAnswer)
{
    uint32_t uAddress = ((uint32_t)abCommand[2] << 24) | (abCommand[3] << 16) | (abCommand[4] << 8) | abCommand[5];
    int i;
    if (abCommand[1] == 1) {
        abAnswer[0] = 1;
        abAnswer[1] = g_bModuleBootloader ? 0x80 : 0x00;
        return 0;
    }
    if (abCommand[1] == 8) {
        g_bModuleBootloader = 1;
        return 0;
    }
    if (!g_bModuleBootloader) {
        return -1;
    }
    switch (abCommand[1]) {
    case 240:
        memset(g_abModuleFlash, 0xFF, MODULE_SIZE);
        memset(g_abModulePage, 0xFF, PAGE_SIZE);
        g_uModuleSum = 0;
        return 0;
    case 241:
        g_uModuleAddress = uAddress;
        return 0;
    case 242:
        if (abCommand[2] + abCommand[3] > PAGE_SIZE || abCommand[3] > 12) {
            return -1;
        }
        for (i = 0; i < abCommand[3]; i++) {
            g_abModulePage[abCommand[2] + i] = abCommand[4 + i];
            g_uModuleSum += abCommand[4 + i];
        }
        return 0;
    case 243:
        if (uAddress < MODULE_BASE || uAddress + PAGE_SIZE > MODULE_BASE + MODULE_SIZE) {
            return -1;
        }
        memcpy(g_abModuleFlash + (uAddress - MODULE_BASE), g_abModulePage, PAGE_SIZE);
        memset(g_abModulePage, 0xFF, PAGE_SIZE);
        return 0;
    case 244:
        abAnswer[2] = (uint8_t)(g_uModuleSum >> 24);
        abAnswer[3] = (uint8_t)(g_uModuleSum >> 16);
        abAnswer[4] = (uint8_t)(g_uModuleSum >> 8);
        abAnswer[5] = (uint8_t)g_uModuleSum;
        return 0;
    case 245:
        g_bModuleBootloader = 0;
        Dump("ble.bin", g_abModuleFlash, MODULE_SIZE);
        return 0;
    }
    return -1;
}

/* A frame of 32 firmware bytes, each sent as byte + 65, then their 8-bit sum as sent */
static void FirmwareFrame(const uint8_t *ab)
{
    uint8_t bSum = 0;
    int i;
    for (i = 0; i < 32; i++) {
        bSum += ab[i];
    }
    if (bSum != ab[32]) {
        ReplyWord("data frame", "SCKS");
        return;
    }
    for (i = 0; i < 32; i++) {
        g_abFirmware[g_nFirmwareReceived] = (uint8_t)(ab[i] - 65);
        g_uFirmwareSum += g_abFirmware[g_nFirmwareReceived++];
    }
    if (g_nFirmwareReceived < g_nFirmwareExpected) {
        ReplyWord("data frame", "SWDN");
        return;
    }
    g_nFirmwareExpected = 0;
    Dump("firmware.bin", g_abFirmware, g_nFirmwareReceived);
    ReplyWord("last data frame", "SACK");
}

static void Command(const uint8_t *ab)
{
    uint8_t abAnswer[21] = { 0 };
    uint8_t bSum = 0;
    uint32_t u;
    int i;

    if (g_nFirmwareExpected != 0) {
        FirmwareFrame(ab);
        return;
    }
    for (i = 0; i < 7; i++) {
        bSum += ab[i];
    }
    if (bSum != ab[7]) {
        ReplyWord("bad command sum", "SCKS");
        return;
    }
    if (ab[0] == 'A' && ab[1] == 'A') {
        abAnswer[0] = 'S';
        abAnswer[1] = 'V';
        abAnswer[2] = (uint8_t)(g_bBootloader ? 156 : g_nVersion);
        Reply("AA version", abAnswer, 5);
    }
    else if (g_bBootloader) {
        if (ab[0] == 'F' && ab[1] == 'A') {
            u = ((uint32_t)ab[2] << 16) | (ab[3] << 8) | ab[4];
            if (u == 0 || u % 32 != 0 || u > FIRMWARE_MAX) {
                ReplyWord("FA firmware length", "SINV");
                return;
            }
            g_nFirmwareExpected = u;
            g_nFirmwareReceived = 0;
            g_uFirmwareSum = 0;
            ReplyWord("FA firmware length", "SWDN");
        }
        else if (ab[0] == 'F' && ab[1] == 'B') {
            abAnswer[0] = (uint8_t)(g_uFirmwareSum >> 24);
            abAnswer[1] = (uint8_t)(g_uFirmwareSum >> 16);
            abAnswer[2] = (uint8_t)(g_uFirmwareSum >> 8);
            abAnswer[3] = (uint8_t)g_uFirmwareSum;
            Reply("FB checksum", abAnswer, 5);
        }
        else if (ab[0] == 'F' && ab[1] == 'C') {
            g_bBootloader = 0;
            ReplyWord("FC restart the logger", "SACK");
        }
        else {
            ReplyWord("unknown in bootloader", "SNAK");
        }
    }
    else if (ab[0] == 'S' && ab[1] == 'L') {
        g_bBootloader = 1;
        ReplyWord("SL restart into bootloader", "SACK");
    }
    else if (ab[0] == 'S' && ab[1] == 'B' && ab[2] == 1) {
        abAnswer[0] = 'S';
        Reply("SB ready", abAnswer, 5);
    }
    else if (ab[0] == 'S' && ab[1] == 'B' && ab[2] == 3) {
        u = ((uint32_t)ab[3] << 16) | (ab[4] << 8) | ab[5];
        if (u + ab[6] > CHIP_SIZE || ab[6] > 52) {
            ReplyWord("SB language write", "SVER");
            return;
        }
        memcpy(g_abChip + u, ab + 9, ab[6]);
        if ((u / PAGE_SIZE + 1) * PAGE_SIZE > g_nChipEnd) {
            g_nChipEnd = (u / PAGE_SIZE + 1) * PAGE_SIZE;
        }
        ReplyWord("SB language write", "SACK");
    }
    else if (ab[0] == 'S' && ab[1] == 'B' && ab[2] == 4) {
        Dump("language.bin", g_abChip, g_nChipEnd);
        ReplyWord("SB language finished", "SACK");
    }
    else if (ab[0] == 'B' && ab[1] == 'F') {
        /* BCD bytes print as their decimal digits */
        snprintf(g_strClock, sizeof g_strClock, "%02x-%02x-%02x", ab[2], ab[3], ab[4]);
        ReplyWord("BF date", "SACK");
    }
    else if (ab[0] == 'B' && ab[1] == 'G') {
        snprintf(g_strClock + 8, sizeof g_strClock - 8, " %02x:%02x:%02x\n", ab[2], ab[3], ab[4]);
        Dump("clock.txt", g_strClock, strlen(g_strClock));
        ReplyWord("BG time", "SACK");
    }
    else if (ab[0] == 'F' && ab[1] == 'A') {
        abAnswer[0] = 'S';
        abAnswer[1] = 'P';
        abAnswer[3] = g_bModuleFitted ? 0x20 : 0x00;
        Reply("FA platform version", abAnswer, 5);
    }
    else if (ab[0] == 'S' && ab[1] == 'O' && g_bModuleFitted && ab[2] <= 1) {
        g_bModulePowered = ab[2] == 0;
        ReplyWord(ab[2] == 0 ? "SO power up module" : "SO power down module", "SACK");
    }
    else if (ab[0] == 'S' && ab[1] == 'O' && g_bModuleFitted && ab[2] == 2 && g_bModulePowered &&
             ModuleCommand(ab + 8, abAnswer + 5) >= 0) {
        memcpy(abAnswer, "SACK", 4);
        Reply("SO module command", abAnswer, 21);
    }
    else {
        ReplyWord("unknown", "SNAK");
    }
}

/* hid.dll */

void HidD_GetHidGuid(uint8_t *pGuid)
{
    memset(pGuid, 0x4D, 16);
}

int HidD_GetAttributes(intptr_t hDevice, uint8_t *pAttributes)
{
    uint16_t auIds[3] = { 0x04D8, 0xF538, 0x0100 };
    memcpy(pAttributes + 4, auIds, sizeof auIds);
    return hDevice != -1;
}

int HidD_GetPreparsedData(intptr_t hDevice, void **ppData)
{
    static uint8_t bPreparsed;
    *ppData = &bPreparsed;
    return hDevice != -1;
}

int HidD_FreePreparsedData(void *pData)
{
    return 1;
}

int32_t HidP_GetCaps(void *pData, uint8_t *pCaps)
{
    int16_t nReport = REPORT_SIZE;
    memset(pCaps, 0, 64);
    memcpy(pCaps + 4, &nReport, 2);
    memcpy(pCaps + 6, &nReport, 2);
    pCaps[48] = 1; /* NumberInputValueCaps */
    return 0x00110000;
}

/* The input report's one value: 64 vendor-defined bytes, as a 72-byte HIDP_VALUE_CAPS */
int32_t HidP_GetValueCaps(int32_t nType, uint8_t *pCaps, int32_t *pnLength, void *pData)
{
    uint16_t uUsagePage = 0xFF00, auBits[2] = { 8, REPORT_SIZE - 1 }; /* BitSize, ReportCount */
    if (*pnLength < 1) {
        return (int32_t)0xC0110007; /* HIDP_STATUS_BUFFER_TOO_SMALL */
    }
    memset(pCaps, 0, 72);
    memcpy(pCaps, &uUsagePage, 2);
    memcpy(pCaps + 18, auBits, 4);
    *pnLength = 1;
    return 0x00110000;
}

int HidD_FlushQueue(intptr_t hDevice)
{
    g_nReplyLength = 0;
    return 1;
}

/* setupapi.dll */

intptr_t SetupDiGetClassDevs(uint8_t *pGuid, void *pEnumerator, void *hParent, int32_t nFlags)
{
    Start();
    return g_nNextHandle++;
}

int SetupDiEnumDeviceInterfaces(intptr_t hSet, void *pInfo, uint8_t *pGuid, int32_t nIndex, void *pData)
{
    return nIndex == 0;
}

int SetupDiGetDeviceInterfaceDetail(intptr_t hSet, void *pData, uint8_t *pDetail, int32_t nSize,
                                    int32_t *pnRequired, void *pInfo)
{
    int32_t nRequired = 4 + (int32_t)strlen(g_strPath) + 1;
    if (pnRequired != NULL) {
        *pnRequired = nRequired;
    }
    if (pDetail == NULL || nSize < nRequired) {
        return 0;
    }
    strcpy((char *)pDetail + 4, g_strPath);
    return 1;
}

int32_t SetupDiDestroyDeviceInfoList(intptr_t hSet)
{
    return 1;
}

/* kernel32.dll */

intptr_t CreateFile(const char *strName, uint32_t nAccess, int32_t nShare, void *pSecurity,
                    int32_t nDisposition, int32_t nFlags, int32_t hTemplate)
{
    Start();
    if (strName == NULL || strcmp(strName, g_strPath) != 0) {
        return -1;
    }
    return g_nNextHandle++;
}

int WriteFile(intptr_t hFile, const uint8_t *abReport, int32_t nLength, int32_t *pnWritten, void *pOverlapped)
{
    if (nLength != REPORT_SIZE) {
        return 0;
    }
    Command(abReport + 1);
    *pnWritten = nLength;
    return 1;
}

int ReadFile(intptr_t hFile, uint8_t *abReport, int32_t nLength, int32_t *pnRead, void *pOverlapped)
{
    if (g_nReplyLength == 0 || nLength < REPORT_SIZE) {
        return 0;
    }
    memset(abReport, 0, REPORT_SIZE);
    abReport[2] = (uint8_t)g_nReplyLength;
    abReport[3] = (uint8_t)g_nReplyLength;
    memcpy(abReport + 4, g_abReply + 4, g_nReplyLength);
    g_nReplyLength = 0;
    *pnRead = REPORT_SIZE;
    return 1;
}

intptr_t CreateEvent(void *pSecurity, int bManualReset, int bInitialState, const char *strName)
{
    return g_nNextHandle++;
}

int32_t WaitForSingleObject(intptr_t hEvent, int32_t nMilliseconds)
{
    usleep((useconds_t)nMilliseconds * 1000);
    return WAIT_TIMEOUT;
}

int GetOverlappedResult(intptr_t hFile, void *pOverlapped, int32_t *pnTransferred, int bWait)
{
    return 0;
}

int CloseHandle(intptr_t hObject)
{
    return 1;
}

int32_t CancelIo(intptr_t hFile)
{
    return 1;
}

int PurgeComm(intptr_t hFile, int32_t nFlags)
{
    g_nReplyLength = 0;
    return 1;
}

int ClearCommError(intptr_t hFile, uint32_t *pnErrors, uint32_t *pStat)
{
    *pnErrors = 0;
    pStat[1] = (uint32_t)g_nReplyLength;
    return 1;
}

int32_t GetLastError(void)
{
    return 0;
}

/* winmm.dll */

uint32_t timeBeginPeriod(uint32_t nMilliseconds)
{
    return 0;
}

uint32_t timeEndPeriod(uint32_t nMilliseconds)
{
    return 0;
}

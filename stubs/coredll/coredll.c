/*
 * Stand-in for the handheld's system library coredll.dll (the device's OS, not rebuilt).
 * Built with gcc into libcoredll.so beside PDTClient.exe; it exports only what the client calls.
 */
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define SM_CXSCREEN 0
#define SM_CYSCREEN 1
#define IOCTL_HAL_GET_DEVICEID 0x01010054

/* The handheld's screen is 240x320. */
int GetSystemMetrics(int nIndex)
{
    switch (nIndex) {
    case SM_CXSCREEN: return 240;
    case SM_CYSCREEN: return 320;
    }
    return 0;
}

/* Fills BatteryLifePercent, the third byte of SYSTEM_POWER_STATUS_EX2, from PDT_BATTERY;
   255 (unknown) when it is unset. Returns the length filled. */
int GetSystemPowerStatusEx2(unsigned char *pStatus, int dwLen, int fUpdate)
{
    const char *level = getenv("PDT_BATTERY");
    if (dwLen < 3) return 0;
    memset(pStatus, 0, dwLen);
    pStatus[2] = level ? (unsigned char)atoi(level) : 255;
    return dwLen;
}

/* IOCTL_HAL_GET_DEVICEID: a DEVICE_ID whose preset id is four zero bytes (no maker's preset here)
   and whose platform id is this machine's gethostid(), four bytes. */
int KernelIoControl(int dwIoControlCode, void *lpInBuf, int nInBufSize, unsigned char *lpOutBuf,
                    int nOutBufSize, int *lpBytesReturned)
{
    unsigned int id = (unsigned int)gethostid();
    int header[5] = { 28, 20, 4, 24, 4 };
    int i;
    if (dwIoControlCode != IOCTL_HAL_GET_DEVICEID || nOutBufSize < 28) return 0;
    memcpy(lpOutBuf, header, sizeof header);
    memset(lpOutBuf + 20, 0, 4);
    for (i = 0; i < 4; i++) lpOutBuf[24 + i] = (unsigned char)(id >> (24 - 8 * i));
    *lpBytesReturned = 28;
    return 1;
}

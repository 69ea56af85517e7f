/*
 * Stand-in for winscard.dll (Windows' smart-card service) and the reader devices behind it.
 * Not the real service: it exports only the four functions that Program.cs declares, and its
 * readers come from the environment variable SCARD_READERS, names separated by ';', a name
 * ending in '*' holding a card (the '*' is not part of the name), e.g.
 *     SCARD_READERS='Desk Reader 0;ePass2003 Token 1*'
 * Strings are UTF-16, as Program.cs marshals them; names are read from the variable byte by byte.
 * Build: gcc -shared -fPIC -o libwinscard.so winscard.c   (Mono loads it for "winscard.dll"
 * when its folder is on LD_LIBRARY_PATH).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define SCARD_S_SUCCESS 0
#define SCARD_E_INVALID_HANDLE ((int32_t)0x80100003)
#define SCARD_E_INSUFFICIENT_BUFFER ((int32_t)0x80100008)
#define SCARD_E_UNKNOWN_READER ((int32_t)0x80100009)
#define SCARD_E_NO_READERS_AVAILABLE ((int32_t)0x8010002E)
#define SCARD_STATE_EMPTY 0x0010
#define SCARD_STATE_PRESENT 0x0020

typedef struct
{
    const uint16_t *szReader;
    void *pvUserData;
    uint32_t dwCurrentState;
    uint32_t dwEventState;
    uint32_t cbAtr;
    uint8_t rgbAtr[36];
} READERSTATE;

static int context_open;

/* Copies the next reader of the list at *list into name (UTF-16) and moves *list past it.
   Returns the name's length, or -1 at the end of the list; *card tells whether it holds one. */
static int next_reader(const char **list, uint16_t *name, int *card)
{
    const char *p = *list;
    int len = 0;
    if (p == NULL || *p == '\0') return -1;
    for (; *p != '\0' && *p != ';'; p++)
        if (len < 1023) name[len++] = (unsigned char)*p;
    *card = len > 0 && name[len - 1] == '*';
    if (*card) len--;
    name[len] = 0;
    *list = *p == ';' ? p + 1 : p;
    return len;
}

int32_t SCardEstablishContext(uint32_t dwScope, void *pvReserved1, void *pvReserved2, intptr_t *phContext)
{
    context_open = 1;
    *phContext = (intptr_t)&context_open;
    return SCARD_S_SUCCESS;
}

int32_t SCardListReaders(intptr_t hContext, const uint16_t *mszGroups, uint16_t *mszReaders, uint32_t *pcchReaders)
{
    const char *list = getenv("SCARD_READERS");
    uint16_t name[1024];
    uint32_t needed = 1;
    int len, card;
    if (hContext != (intptr_t)&context_open || !context_open) return SCARD_E_INVALID_HANDLE;
    for (const char *p = list; (len = next_reader(&p, name, &card)) >= 0; )
        if (len > 0) needed += len + 1;
    if (needed == 1)
    {
        *pcchReaders = 0;
        return SCARD_E_NO_READERS_AVAILABLE;
    }
    if (mszReaders != NULL && *pcchReaders < needed)
    {
        *pcchReaders = needed;
        return SCARD_E_INSUFFICIENT_BUFFER;
    }
    *pcchReaders = needed;
    if (mszReaders == NULL) return SCARD_S_SUCCESS;
    for (const char *p = list; (len = next_reader(&p, name, &card)) >= 0; )
    {
        if (len == 0) continue;
        memcpy(mszReaders, name, (len + 1) * sizeof(uint16_t));
        mszReaders += len + 1;
    }
    *mszReaders = 0;
    return SCARD_S_SUCCESS;
}

int32_t SCardGetStatusChange(intptr_t hContext, uint32_t dwTimeout, READERSTATE *rgReaderStates, uint32_t cReaders)
{
    uint16_t name[1024];
    int len, card;
    if (hContext != (intptr_t)&context_open || !context_open) return SCARD_E_INVALID_HANDLE;
    for (uint32_t i = 0; i < cReaders; i++)
    {
        const char *p = getenv("SCARD_READERS");
        int found = 0;
        while (!found && (len = next_reader(&p, name, &card)) >= 0)
        {
            const uint16_t *wanted = rgReaderStates[i].szReader;
            int k = 0;
            while (k < len && wanted[k] == name[k]) k++;
            found = len > 0 && k == len && wanted[k] == 0;
        }
        if (!found) return SCARD_E_UNKNOWN_READER;
        rgReaderStates[i].dwEventState = card ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY;
        rgReaderStates[i].cbAtr = 0;
    }
    return SCARD_S_SUCCESS;
}

int32_t SCardReleaseContext(intptr_t hContext)
{
    if (hContext != (intptr_t)&context_open || !context_open) return SCARD_E_INVALID_HANDLE;
    context_open = 0;
    return SCARD_S_SUCCESS;
}

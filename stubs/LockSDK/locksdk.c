/* Stand-in for LockSDK, the encoder library of the Dekkson and Deluns locks: the four calls the
   services make, over one card held in memory. Results: 1 done, -1 no card, -2 not configured,
   -8 invalid parameter. build.sh builds it beside the program. */
#include <stdio.h>

static int configured;
static int held;
static unsigned serial;
static char room[32], checkin[32], checkout[32];

int TP_Configuration(short lockType)
{
    configured = lockType == 5;
    return configured ? 1 : -8;
}

int TP_MakeGuestCard(char *cardSnr, const char *roomNo, const char *checkinTime, const char *checkoutTime, short iflags)
{
    if (!configured)
        return -2;
    if (!roomNo[0])
        return -8;
    snprintf(room, sizeof room, "%s", roomNo);
    snprintf(checkin, sizeof checkin, "%s", checkinTime);
    snprintf(checkout, sizeof checkout, "%s", checkoutTime);
    held = 1;
    sprintf(cardSnr, "%08X", ++serial);
    return 1;
}

int TP_ReadGuestCard(char *cardSnr, char *roomNo, char *checkinTime, char *checkoutTime)
{
    if (!configured)
        return -2;
    if (!held)
        return -1;
    sprintf(cardSnr, "%08X", serial);
    sprintf(roomNo, "%s", room);
    sprintf(checkinTime, "%s", checkin);
    sprintf(checkoutTime, "%s", checkout);
    return 1;
}

int TP_CancelCard(char *cardSnr)
{
    if (!configured)
        return -2;
    if (!held)
        return -1;
    sprintf(cardSnr, "%08X", serial);
    held = 0;
    return 1;
}

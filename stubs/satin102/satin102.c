/* Stand-in for the vendor's native satin102.DLL, for this machine only: decode alone (encode is declared
   in SatinServiceHelper but never called).
   Its coding is this stand-in's own: a coded password is '[' followed by each character of the clear text
   with its code raised by one ("[tfdsfu" is "secret"). decode returns the clear text in a malloc'd string. */
#include <stdlib.h>
#include <string.h>

char *decode(const char *coded)
{
    size_t length = strlen(coded);
    char *clear = malloc(length + 1);
    size_t i = 0;
    if (coded[0] == '[')
        coded++;
    for (; coded[i] != '\0'; i++)
        clear[i] = (char)(coded[i] - 1);
    clear[i] = '\0';
    return clear;
}

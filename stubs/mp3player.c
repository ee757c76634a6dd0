/* Stand-in for the vendor's mp3 player (a Unity-built program that cannot be had here).
   It does nothing but stay running until it is killed, so that OpenMp3Player can start,
   find and kill it by its process name, which is this file's built name: mp3player. */
#include <unistd.h>

int main(void)
{
    for (;;)
        pause();
}

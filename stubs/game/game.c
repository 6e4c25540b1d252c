/* Stand-in for the game client: a native program that does nothing and keeps running until it is
   ended. Built as game.exe, it shows as a process named "game", as the real client does. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}

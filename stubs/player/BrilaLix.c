/*
 * Stand-in for the product's player and partner client BrilaLix.exe (not part of this code), a native
 * program so that the code finds and ends it by its process name. Started with an optional VM name, it
 * says so and stays up until it is killed.
 */
#include <stdio.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    printf("BrilaLix player stand-in running for %s (pid %d)\n", argc > 1 ? argv[1] : "Android", (int)getpid());
    fflush(stdout);
    for (;;)
        pause();
    return 0;
}

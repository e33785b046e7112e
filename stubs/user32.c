/* Stand-in for user32's LockWorkStation on Linux: runs the command in TRIBU_VERROU, else
   `loginctl lock-session`, and answers whether it succeeded. */
#include <stdlib.h>

int LockWorkStation(void)
{
	const char *commande = getenv("TRIBU_VERROU");
	return system(commande ? commande : "loginctl lock-session") == 0;
}

/*
 * Stand-in for jevex.dll, the console helpers that the demo imports; not the original library.
 * .NET on Linux loads it by the file name jevex.dll.
 */
#include <stdio.h>
#include <termios.h>
#include <unistd.h>

/* Unbuffered stdout keeps the prompts in order with the lines that .NET writes. */
void SetupConsole(void)
{
	setvbuf(stdout, NULL, _IONBF, 0);
}

/* Prints the prompt and waits for one key (on a pipe, one line); 0 at the end of input. */
char Getch(const char *prompt)
{
	struct termios old, raw;
	int tty = tcgetattr(0, &old) == 0, c, rest;

	printf("%s\n", prompt);
	if (tty) {
		raw = old;
		raw.c_lflag &= ~(ICANON | ECHO);
		tcsetattr(0, TCSANOW, &raw);
	}
	c = getchar();
	if (tty)
		tcsetattr(0, TCSANOW, &old);
	else
		for (rest = c; rest != EOF && rest != '\n'; rest = getchar())
			;
	return (c == EOF ? 0 : c);
}

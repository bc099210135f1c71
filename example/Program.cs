using System;

// Reads host commands from standard input, one a line, until its end, then quits the game.
var host = new Host();
string line;
while ((line = Console.ReadLine()) != null) host.Exec(line);
host.Quit();

// Stand-in for the calling program: one command a line from standard input, one reply a line (see Host.cs).
if (args.Length != 1)
{
	Console.Error.WriteLine("usage: host path/to/invoker.exe");
	return 2;
}
using var host = new Host(args[0]);
string line;
while ((line = Console.ReadLine()) != null)
{
	string command = line.Trim();
	if (command == "")
	{
		continue;
	}
	string reply = host.Send(command);
	Console.WriteLine(reply ?? "invoker ended without a reply");
	if (reply == null || command == "#QUIT")
	{
		break;
	}
}
Console.WriteLine("exit code " + host.WaitForExit());
return 0;

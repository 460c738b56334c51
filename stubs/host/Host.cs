// Stand-in for the calling program (the "VisualBasic side" of Listener's comments): not that program.
// It makes the two named pipes "NAME Write" and "NAME Read", starts `mono invoker.exe /queueName:NAME`
// with the kernel32 stand-in (stubs/kernel32) in LD_PRELOAD, and turns one command line into what
// Listener reads and what Listener writes back into one reply line (see README.md).
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Text;

public sealed class Host : IDisposable
{
	enum Result { Success = 4096, Success2 = 8192, Fail = 4095, Exception = 3839 }
	enum TypeId { INT32, UINT32, BOOL, INT16, UINT16, BYTE, SBYTE, SINGLE, DOUBLE, CHAR, INTPTR, UINTPTR, STRING, BYTEARY, DATETIME, OBJECT, ENUM, VOID, NULL, INT64, UINT64 }

	readonly Process process;
	readonly NamedPipeServerStream commandPipe;
	readonly NamedPipeServerStream replyPipe;
	readonly BinaryWriter writer;
	readonly BinaryReader reader;

	public Host(string invokerExe)
	{
		string queueName = "invoker-" + Guid.NewGuid().ToString("N").Substring(0, 8);
		commandPipe = new NamedPipeServerStream(queueName + " Write", PipeDirection.Out);
		replyPipe = new NamedPipeServerStream(queueName + " Read", PipeDirection.In);
		var start = new ProcessStartInfo("mono", new[] { Path.GetFullPath(invokerExe), "/queueName:" + queueName });
		start.Environment["LD_PRELOAD"] = Path.Combine(AppContext.BaseDirectory, "libkernel32.so");
		process = Process.Start(start);
		WaitForConnection(commandPipe);
		WaitForConnection(replyPipe);
		writer = new BinaryWriter(commandPipe, Encoding.Unicode);
		reader = new BinaryReader(replyPipe, Encoding.Unicode);
	}

	void WaitForConnection(NamedPipeServerStream pipe)
	{
		Task connected = pipe.WaitForConnectionAsync();
		while (!connected.Wait(100))
		{
			if (process.HasExited)
			{
				throw new InvalidOperationException("invoker ended before it opened the pipes, exit code " + process.ExitCode);
			}
		}
	}

	// Sends one command line; returns the reply line, or null when invoker ended without a reply.
	public string Send(string line)
	{
		List<string> fields = Split(line);
		string command = fields[0];
		int names = command switch
		{
			"#DELETE" => 1, "#CREATE" or "#GETPROP" or "#SETPROP" or "#INVOKE" => 2,
			"#INVOKES" or "#GETPROPS" or "#SETPROPS" => 3, _ => 0,
		};
		WriteString(command);
		for (int i = 1; i <= names; i++)
		{
			if (i == 1 && command is "#DELETE" or "#GETPROP" or "#SETPROP" or "#INVOKE")
			{
				writer.Write(int.Parse(fields[i]));
			}
			else
			{
				WriteString(fields[i]);
			}
		}
		if (names > 1)
		{
			List<string> values = fields.Skip(1 + names).ToList();
			string setValue = command.StartsWith("#SETPROP") ? values[values.Count - 1] : null;
			if (setValue != null)
			{
				values.RemoveAt(values.Count - 1);
			}
			writer.Write(values.Count);
			values.ForEach(WriteValue);
			if (setValue != null)
			{
				WriteValue(setValue);
			}
		}
		writer.Flush();
		try
		{
			return ReadReply(command);
		}
		catch (EndOfStreamException)
		{
			return null;
		}
	}

	string ReadReply(string command)
	{
		var code = (Result)reader.ReadInt32();
		string reply = code.ToString();
		if (code == Result.Exception)
		{
			return reply + " " + ReadString() + " " + ReadValue();
		}
		if (code == Result.Success && command == "#CREATE")
		{
			return reply + " " + reader.ReadInt32() + ReadByRefs();
		}
		if (code == Result.Success && command.StartsWith("#GETPROP"))
		{
			return reply + " " + ReadValue();
		}
		if (code == Result.Success && command.StartsWith("#INVOKE"))
		{
			return reply + " " + ReadValue() + ReadByRefs();
		}
		reply += " " + ReadString();
		return code == Result.Success2 ? reply + ReadByRefs() : reply;
	}

	string ReadByRefs()
	{
		var refs = new StringBuilder();
		for (int count = reader.ReadInt32(); count > 0; count--)
		{
			refs.Append(" &" + reader.ReadInt32() + "=" + ReadValue());
		}
		return refs.ToString();
	}

	string ReadValue()
	{
		var type = (TypeId)reader.ReadInt32();
		string value = type switch
		{
			TypeId.INT32 => reader.ReadInt32().ToString(),
			TypeId.INT64 => reader.ReadInt64().ToString(),
			TypeId.DOUBLE => reader.ReadDouble().ToString("R", CultureInfo.InvariantCulture),
			TypeId.STRING or TypeId.DATETIME => Quote(ReadString()),
			TypeId.BYTEARY => Convert.ToHexString(ReadBytes()),
			TypeId.OBJECT => reader.ReadInt32() + ":" + ReadString(),
			TypeId.NULL => null,
			_ => throw new InvalidDataException("Unexpected type " + (int)type),
		};
		return value == null ? type.ToString() : type + ":" + value;
	}

	void WriteValue(string field)
	{
		bool byRef = field.StartsWith("&");
		string[] typeAndValue = field.TrimStart('&').Split(':', 2);
		var type = Enum.Parse<TypeId>(typeAndValue[0]);
		string value = typeAndValue.Length > 1 ? typeAndValue[1] : "";
		writer.Write((int)type | (byRef ? 0x10000 : 0));
		switch (type)
		{
		case TypeId.INT64: case TypeId.UINT64:
			writer.Write(ParseInteger(value));
			break;
		case TypeId.SINGLE: case TypeId.DOUBLE:
			writer.Write(double.Parse(value, CultureInfo.InvariantCulture));
			break;
		case TypeId.BOOL:
			writer.Write(bool.Parse(value) ? 1 : 0);
			break;
		case TypeId.CHAR:
			writer.Write((int)value[0]);
			break;
		case TypeId.STRING: case TypeId.DATETIME:
			WriteString(value);
			break;
		case TypeId.BYTEARY:
			WriteBytes(Convert.FromHexString(value));
			break;
		case TypeId.ENUM:
			string[] enumAndLib = value.Split('@', 2);
			WriteString(enumAndLib[0]);
			WriteString(enumAndLib.Length > 1 ? enumAndLib[1] : "");
			break;
		case TypeId.VOID: case TypeId.NULL:
			break;
		default:
			writer.Write(unchecked((int)ParseInteger(value)));
			break;
		}
	}

	static long ParseInteger(string value)
	{
		return value.StartsWith("-") ? long.Parse(value) : unchecked((long)ulong.Parse(value));
	}

	static string Quote(string value)
	{
		return value == "" || value.Contains(' ') ? "\"" + value + "\"" : value;
	}

	// Fields are split on spaces; double quotes hold spaces, and "" is an empty field.
	static List<string> Split(string line)
	{
		var fields = new List<string>();
		var field = new StringBuilder();
		bool inField = false, quoted = false;
		foreach (char c in line)
		{
			if (c == '"')
			{
				quoted = !quoted;
				inField = true;
			}
			else if (c == ' ' && !quoted)
			{
				if (inField)
				{
					fields.Add(field.ToString());
				}
				field.Clear();
				inField = false;
			}
			else
			{
				field.Append(c);
				inField = true;
			}
		}
		if (inField)
		{
			fields.Add(field.ToString());
		}
		return fields;
	}

	void WriteString(string value)
	{
		WriteBytes(Encoding.Unicode.GetBytes(value));
	}

	void WriteBytes(byte[] bytes)
	{
		writer.Write(bytes.Length);
		writer.Write(bytes);
	}

	string ReadString()
	{
		return Encoding.Unicode.GetString(ReadBytes());
	}

	byte[] ReadBytes()
	{
		return reader.ReadBytes(reader.ReadInt32());
	}

	// Closes the pipes and waits for invoker to end; returns its exit code.
	public int WaitForExit()
	{
		commandPipe.Dispose();
		replyPipe.Dispose();
		process.WaitForExit();
		return process.ExitCode;
	}

	public void Dispose()
	{
		if (!process.HasExited)
		{
			process.Kill();
		}
		WaitForExit();
	}
}

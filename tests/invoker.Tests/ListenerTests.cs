/*
 * Runs invoker.exe end to end: each test sends text command lines through Host, which turns fields
 * such as "TYPE:value" into invoker's binary form and turns the binary answer back into a text
 * reply for exact comparison. Ids handed out by #CREATE start at 100 in each new process and go up
 * one per created object, so later commands in a test refer to objects by the order of the earlier
 * creates. Tests that need extra files beside invoker.exe work on a fresh copy of the build
 * folder, so the shared folder is left as built.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Xunit;

// Each test starts the real invoker.exe under mono, as the calling program does, through stubs/host.
public class ListenerTests
{
	/// <summary>
	/// Single throws unless exactly one InvokerDir metadata attribute is present, so a build
	/// without it fails every test when the class is first used.
	/// </summary>
	static readonly string InvokerDir = typeof(ListenerTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "InvokerDir").Value;

	/// <summary>
	/// Mscorlib has spaces, so each use wraps it in quotes at the call site, while SystemLib
	/// carries its own quotes and can stand as a whole field.
	/// </summary>
	const string Mscorlib = "mscorlib, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089";
	const string SystemLib = "\"System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089\"";

	/// <summary>
	/// A null dir starts the shared build's invoker.exe.
	/// </summary>
	static Host Start(string dir = null)
	{
		return new Host(Path.Combine(dir ?? InvokerDir, "invoker.exe"));
	}

	// A copy of invoker's build folder, for a test that puts dll.net or logging.on beside invoker.exe.
	static string CopyInvoker()
	{
		// Directory.GetFiles copies only top-level files, which is all the tests need beside
		// invoker.exe.
		string dir = Directory.CreateTempSubdirectory("invoker").FullName;
		foreach (string file in Directory.GetFiles(InvokerDir))
		{
			File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
		}
		return dir;
	}

	[Fact]
	public void StartWithoutQueueNameStops()
	{
		// Started without /queueName and without Host, so no pipes exist. Standard error is read
		// to the end before WaitForExit, so a full buffer cannot stall the child.
		var start = new ProcessStartInfo("mono", Path.Combine(InvokerDir, "invoker.exe")) { RedirectStandardError = true };
		using Process process = Process.Start(start);
		string error = process.StandardError.ReadToEnd();
		process.WaitForExit();
		Assert.NotEqual(0, process.ExitCode);
		Assert.Contains("Queue name is not specified.", error);
	}

	[Fact]
	public void VersionAndQuit()
	{
		using (Host host = Start())
		{
			Assert.Equal("Success 1.1.0.0", host.Send("#VERSION"));
			Assert.Equal("Success OK", host.Send("#QUIT"));
			Assert.Equal(0, host.WaitForExit());
		}
		using (Host host = Start())
		{
			// An unknown command gets no reply at all: Host.Send returns null once the reply pipe
			// ends, and invoker still exits with 0.
			Assert.Null(host.Send("#NOPE"));
			Assert.Equal(0, host.WaitForExit());
		}
	}

	[Fact]
	public void CreateHandsOutIdsAndFailsOnWhatIsNotThere()
	{
		using Host host = Start();
		// An empty quoted field stands for no assembly name, which these tests use for types from
		// mscorlib.
		Assert.Equal("Success 100", host.Send("#CREATE System.Text.StringBuilder \"\" STRING:abc"));
		Assert.Equal("Success 101", host.Send("#CREATE System.Collections.ArrayList \"\" INT32:4"));
		// Failed creates use up no id, which is why the next success at 400 gets 102.
		Assert.StartsWith("Fail ", host.Send("#CREATE System.Nope \"\""));
		Assert.Equal("Fail Constructor with the specified arguments is not found.", host.Send("#CREATE System.Text.StringBuilder \"\" BOOL:true"));
		Assert.Equal("Success 102", host.Send("#CREATE System.Text.StringBuilder \"\" NULL"));
		// Object 100 kept the "abc" it was built with.
		Assert.Equal("Success STRING:abc", host.Send("#INVOKE 100 ToString"));
	}

	[Fact]
	public void DeleteForgetsTheObject()
	{
		using Host host = Start();
		host.Send("#CREATE System.IO.MemoryStream \"\"");
		Assert.Equal("Success OK", host.Send("#DELETE 100"));
		// After #DELETE the id is unknown both to another #DELETE and to #INVOKE.
		Assert.Equal("Fail Object is not found.", host.Send("#DELETE 100"));
		Assert.Equal("Fail Object is not found.", host.Send("#INVOKE 100 ToArray"));
	}

	[Fact]
	public void GetAndSetProperties()
	{
		using Host host = Start();
		host.Send("#CREATE System.Collections.ArrayList \"\"");
		host.Send("#INVOKE 100 Add STRING:a");
		// Host sends the last field of #SETPROP as the value to set and the fields between the
		// name and it as index arguments, so this sets index 0 to "b".
		Assert.Equal("Success OK", host.Send("#SETPROP 100 Item INT32:0 STRING:b"));
		Assert.Equal("Success STRING:b", host.Send("#GETPROP 100 Item INT32:0"));
		Assert.Equal("Fail Specified property is not found.", host.Send("#GETPROP 100 Nope"));
		Assert.Equal("Fail Specified property is not found.", host.Send("#SETPROP 100 Nope INT32:1"));
		// NameValueCollection lives in the System assembly, so the lib field names it; it gets id
		// 101.
		host.Send("#CREATE System.Collections.Specialized.NameValueCollection " + SystemLib);
		Assert.Equal("Success OK", host.Send("#SETPROP 101 Item NULL STRING:x"));
		Assert.Equal("Success STRING:x", host.Send("#GETPROP 101 Item NULL"));
	}

	[Fact]
	public void InvokeReturnsValuesByRefsAndExceptions()
	{
		using Host host = Start();
		host.Send("#CREATE System.Collections.Generic.Dictionary`2[System.String,System.Int32] \"\"");
		// A void method answers Success2 with the text "void" instead of Success with a typed
		// value.
		Assert.Equal("Success2 void", host.Send("#INVOKE 100 Add STRING:a INT32:42"));
		// A leading & passes an argument by reference; the reply lists it as &position=value with
		// zero-based positions, so &1 is the second argument. The bool result comes back as
		// INT32:1.
		Assert.Equal("Success INT32:1 &1=INT32:42", host.Send("#INVOKE 100 TryGetValue STRING:a &INT32:0"));
		Assert.Equal("Fail Specified method is not found.", host.Send("#INVOKE 100 Nope"));
		// This exception from Add comes back as Fail with its message, while the one at 439 comes
		// back as Exception carrying the exception object, registered under the next id, 102.
		Assert.StartsWith("Fail An item with the same key has already been added.", host.Send("#INVOKE 100 Add STRING:a INT32:1"));
		host.Send("#CREATE System.Threading.Mutex \"\"");
		string reply = host.Send("#INVOKE 101 OpenExisting STRING:nope");
		Assert.StartsWith("Exception ", reply);
		Assert.EndsWith(" OBJECT:102:System.Threading.WaitHandleCannotBeOpenedException", reply);
	}

	[Fact]
	public void StaticMembers()
	{
		using Host host = Start();
		// #INVOKES names a type and lib instead of an object id.
		Assert.Equal("Success INT32:1 &1=INT32:42", host.Send("#INVOKES System.Int32 \"\" TryParse STRING:42 &INT32:0"));
		Assert.StartsWith("Fail ", host.Send("#INVOKES System.Int32 \"\" Parse STRING:x"));
		Assert.Equal("Success INT32:1", host.Send("#INVOKES System.String \"\" IsNullOrEmpty NULL"));
		host.Send("#CREATE System.Uri " + SystemLib + " STRING:http://x/");
		// The Uri passed by reference at position 2 comes back as a new object, 101, rather than
		// the 100 that was passed in.
		Assert.Equal("Success INT32:1 &2=OBJECT:101:System.Uri", host.Send("#INVOKES System.Uri " + SystemLib + " TryCreate STRING:http://y/ ENUM:System.UriKind.Absolute@" + SystemLib + " &OBJECT:100"));
		// Environment.ExitCode set inside invoker becomes its process exit code after #QUIT, which
		// WaitForExit returns at 457.
		Assert.Equal("Success OK", host.Send("#SETPROPS System.Environment \"\" ExitCode INT32:3"));
		Assert.Equal("Success INT32:3", host.Send("#GETPROPS System.Environment \"\" ExitCode"));
		Assert.Equal("Fail Specified property is not found.", host.Send("#GETPROPS System.Environment \"\" Nope"));
		host.Send("#QUIT");
		Assert.Equal(3, host.WaitForExit());
	}

	[Fact]
	public void ValuesGoBothWays()
	{
		using Host host = Start();
		host.Send("#CREATE System.Collections.ArrayList \"\"");
		// The last Add puts list 100 into itself.
		string[] values = { "DATETIME:\"2024/02/29 13:14:15\"", "INT64:-5000000000", "DOUBLE:1.5", "BOOL:true", "NULL", "OBJECT:100" };
		foreach (string value in values)
		{
			host.Send("#INVOKE 100 Add " + value);
		}
		// Read back, BOOL:true comes as INT32:1, and the list itself comes as a newly registered
		// object 101 with its type name.
		string[] expected = { "DATETIME:\"2024/02/29 13:14:15\"", "INT64:-5000000000", "DOUBLE:1.5", "INT32:1", "NULL", "OBJECT:101:System.Collections.ArrayList" };
		for (int i = 0; i < values.Length; i++)
		{
			Assert.Equal("Success " + expected[i], host.Send("#GETPROP 100 Item INT32:" + i));
		}
		// Friday is 5 in DayOfWeek. The whole ENUM field is quoted because the mscorlib name holds
		// spaces.
		Assert.Equal("Success INT32:5", host.Send("#INVOKES System.Convert \"\" ToInt32 ENUM:\"System.DayOfWeek.Friday@" + Mscorlib + "\""));
		// Unsigned results arrive as signed values of the same width: 4294967295 reads as INT32:-1
		// and the largest ulong as INT64:-1.
		Assert.Equal("Success INT32:-1", host.Send("#INVOKES System.Convert \"\" ToUInt32 STRING:4294967295"));
		Assert.Equal("Success INT64:-1", host.Send("#INVOKES System.Convert \"\" ToUInt64 STRING:18446744073709551615"));
		Assert.Equal("Success INT32:-1", host.Send("#INVOKES System.UIntPtr \"\" op_Explicit UINT32:4294967295"));
	}

	[Fact]
	public void ByteArraysOverFourKilobytesComeBackUnchanged()
	{
		// 10000 bytes from a fixed seed, so every run sends the same data, sent as hex in the
		// constructor and read back through ToArray.
		byte[] bytes = new byte[10000];
		new Random(1).NextBytes(bytes);
		string hex = Convert.ToHexString(bytes);
		using Host host = Start();
		host.Send("#CREATE System.IO.MemoryStream \"\" BYTEARY:" + hex);
		Assert.Equal("Success BYTEARY:" + hex, host.Send("#INVOKE 100 ToArray"));
	}

	[Fact]
	public void BadEnumGetsOneReply()
	{
		using Host host = Start();
		host.Send("#CREATE System.Collections.ArrayList \"\"");
		// Each command kind gets an unknown enum name. The #VERSION after each Fail shows that
		// only one reply was written, since a second reply would be read in place of the version.
		string[] commands = { "#INVOKE 100 Add", "#CREATE System.Collections.ArrayList \"\"", "#INVOKES System.Convert \"\" ToInt32" };
		foreach (string command in commands)
		{
			Assert.Equal("Fail Requested value 'Funday' was not found.", host.Send(command + " ENUM:System.DayOfWeek.Funday"));
			Assert.Equal("Success 1.1.0.0", host.Send("#VERSION"));
		}
	}

	[Fact]
	public void AssembliesLoadFromDllNetARootedPathOrAFullName()
	{
		string dir = CopyInvoker();
		Directory.CreateDirectory(Path.Combine(dir, "dll.net"));
		// The copy under another name can be found only through the dll.net folder. Both replies
		// at 513 and 514 reach the constructor lookup instead of failing to load the assembly.
		File.Copy(Path.Combine(dir, "MessageQueueing.dll"), Path.Combine(dir, "dll.net", "Copy.dll"));
		using Host host = Start(dir);
		string notFound = "Fail Constructor with the specified arguments is not found.";
		Assert.Equal(notFound, host.Send("#CREATE MessageQueueing.MessageQueue Copy.dll"));
		Assert.Equal(notFound, host.Send("#CREATE MessageQueueing.MessageQueue \"" + Path.Combine(dir, "MessageQueueing.dll") + "\""));
		Assert.Equal("Success 100", host.Send("#CREATE System.Text.StringBuilder \"" + Mscorlib + "\""));
		// A bare name without version and key is refused.
		Assert.Equal("Fail Assembly name is invalid.", host.Send("#CREATE System.Text.StringBuilder mscorlib"));
	}

	[Fact]
	public void LoggingOnWritesTheLog()
	{
		string dir = CopyInvoker();
		// An empty logging.on beside invoker.exe turns the log on. The host is disposed before the
		// UTF-16 invokerlog.txt is read, so invoker has ended and written the whole log.
		File.WriteAllText(Path.Combine(dir, "logging.on"), "");
		using (Host host = Start(dir))
		{
			host.Send("#CREATE System.Text.StringBuilder \"\"");
			host.Send("#QUIT");
			host.WaitForExit();
		}
		string log = File.ReadAllText(Path.Combine(dir, "invokerlog.txt"), Encoding.Unicode);
		Assert.Contains("#CREATE type=System.Text.StringBuilder lib=", log);
		Assert.Contains("Created id=100", log);
		Assert.Contains("#QUIT", log);
	}
}

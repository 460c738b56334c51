/*
 * Reads the queue name from a "/queueName:" argument, throws if none is given, then passes it to a
 * Listener and calls Listen.
 */
using System;
using System.Windows.Forms;

namespace invoker
{
	/// <summary>
	/// Program の概要の説明です。
	/// </summary>
	class Program
	{
		internal static int codePage = System.Text.Encoding.Default.CodePage;
		/// <summary>
		/// アプリケーションのメイン エントリ ポイントです。
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			string queueName = null;
			foreach (string s in args)
			{
				if (s.StartsWith("/queueName:"))
				{
					// Drops the 11 characters of "/queueName:", so "/queueName:jobs" gives "jobs";
					// the first match wins.
					queueName = s.Substring(11);
					break;
				}
			}
			if (queueName == null)
			{
				// The error text is Japanese only when the code page is 932.
				if (invoker.Program.codePage == 932)
				{	// Shift JIS
					throw new ArgumentException("キュー名がありません");
				}
				else
				{
					throw new ArgumentException("Queue name is not specified.");
				}
			}
			Cursor.Current = null;
			Listener listener = new Listener(queueName);
			listener.Listen();
		}

	}
}

/*
 * Tests BrandGuard's private static methods through reflection, using Call. One test runs the
 * built exe under mono with a bad signature and dismisses its dialog with xdotool. Others check
 * the key=value parsing rules of the brand file and the local HTTP server on loopback port 27119,
 * which serves embedded text resources. BrandFileTests writes the real brand file beside the test
 * binaries, and Get only works once StartLocalAutoServer has bound that port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using AutoVLBS19;
using AutoVLBS19Security;
using Xunit;

namespace AutoVLBS19.Tests
{
	// One class, so that xunit runs these one at a time: they share the brand file beside the exe.
	public class BrandFileTests
	{
		private static readonly string BrandPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoVLBS19_Brand.dat");
		/// <summary>
		/// Valid Base64 of 256 bytes, so it gets past decoding to the signature check, unlike
		/// "not*base64", which stops with FormatException.
		/// </summary>
		private static readonly string WrongSignature = Convert.ToBase64String(new byte[256]);

		/// <summary>
		/// Looks up a private static BrandGuard method by name and rethrows the inner exception, so
		/// Assert.Throws sees the method's own exception type rather than
		/// TargetInvocationException.
		/// </summary>
		internal static object Call(string name, params object[] args)
		{
			MethodInfo m = typeof(BrandGuard).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic);
			try
			{
				return m.Invoke(null, args);
			}
			catch (TargetInvocationException ex)
			{
				throw ex.InnerException;
			}
		}

		private static string Brand(string signature)
		{
			// Every key sits on its own line ending in \n, so one Replace can drop or blank a
			// single line and give exactly one defect.
			return "Domain=example.test\nLink=http://example.test/\nServerName=Test\nShowServerName=yes\nShowLink=no\nSignature=" + signature + "\n";
		}

		/// <summary>
		/// Blocks until the started process ends and returns its exit code.
		/// </summary>
		private static int Run(string file, string arguments)
		{
			using (Process p = Process.Start(file, arguments))
			{
				p.WaitForExit();
				return p.ExitCode;
			}
		}

		[Fact]
		public void StartWithWrongSignatureShowsErrorAndExits19()
		{
			File.WriteAllText(BrandPath, Brand(WrongSignature));
			using (Process program = Process.Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoVLBS19.exe")))
			{
				// timeout 60 ends xdotool's --sync wait if no window named AutoVLBS19 appears, so
				// exit code 0 means the error window was shown.
				Assert.Equal(0, Run("timeout", "60 xdotool search --sync --name AutoVLBS19"));
				// Return presses the dialog's default button, after which the program must exit
				// with code 19 within 30 seconds.
				Run("xdotool", "key Return");
				Assert.True(program.WaitForExit(30000));
				Assert.Equal(19, program.ExitCode);
			}
		}

		[Fact]
		public void InvalidBrandFilesAreRefused()
		{
			// Each step rewrites the file with one defect: no file, no ShowLink key, an empty
			// Domain, an undecodable signature, and finally a well-formed file whose signature
			// fails. The exception type shows which check refused it.
			File.Delete(BrandPath);
			Assert.Throws<FileNotFoundException>(() => Call("LoadAndVerify"));
			File.WriteAllText(BrandPath, Brand(WrongSignature).Replace("ShowLink=no\n", ""));
			Assert.Throws<InvalidDataException>(() => Call("LoadAndVerify"));
			File.WriteAllText(BrandPath, Brand(WrongSignature).Replace("Domain=example.test", "Domain="));
			Assert.Throws<InvalidDataException>(() => Call("LoadAndVerify"));
			File.WriteAllText(BrandPath, Brand("not*base64"));
			Assert.Throws<FormatException>(() => Call("LoadAndVerify"));
			File.WriteAllText(BrandPath, Brand(WrongSignature));
			Exception wrong = Assert.Throws<InvalidDataException>(() => Call("LoadAndVerify"));
			Assert.Equal("Chu ky thuong hieu sai.", wrong.Message);
		}

		[Fact]
		public void BrandFileParseRules()
		{
			string path = Path.GetTempFileName();
			// The comment and blank lines are skipped, keys and values are trimmed, and only the
			// first = splits a line. Keys match without regard to case and a later duplicate wins,
			// leaving two entries: domain is "a=b" and Link is "last".
			File.WriteAllText(path, "# Domain=hidden\n\n  Domain = a=b \nLINK=first\nlink=last\n");
			Dictionary<string, string> map = (Dictionary<string, string>)Call("ReadKeyValueFile", path);
			File.Delete(path);
			Assert.Equal(2, map.Count);
			Assert.Equal("a=b", map["domain"]);
			Assert.Equal("last", map["Link"]);
		}

		[Fact]
		public void BrandReachesMainFormAndShowWordsAreKnown()
		{
			foreach (string field in new string[] { "textDomain", "textLink", "nameServer" })
			{
				// Reading each field back by name confirms that SetStaticString wrote the MainForm
				// field it was given.
				Call("SetStaticString", typeof(MainForm), field, "brand " + field);
				Assert.Equal("brand " + field, typeof(MainForm).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null));
			}
			// Mixed-case English words and the Vietnamese co and Hien count as yes, while the
			// empty string counts as no.
			foreach (string word in new string[] { "y", "YES", "1", "True", "co", "Hien", "SHOW" }) Assert.True((bool)Call("IsYes", word));
			foreach (string word in new string[] { "no", "0", "an", "" }) Assert.False((bool)Call("IsYes", word));
		}
	}

	public class LocalAutoServerTests
	{
		private static string Get(string path)
		{
			// Reads until the server closes the connection, so the server has to close after each
			// answer or this read never ends.
			using (TcpClient client = new TcpClient("127.0.0.1", 27119))
			{
				byte[] request = Encoding.ASCII.GetBytes("GET " + path + " HTTP/1.1\r\n\r\n");
				client.GetStream().Write(request, 0, request.Length);
				using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8))
				{
					return reader.ReadToEnd();
				}
			}
		}

		private static void AssertServes(string path, string resourceName)
		{
			string text = (string)BrandFileTests.Call("LoadEmbeddedText", typeof(MainForm).Assembly, resourceName);
			string response = Get(path);
			Assert.StartsWith("HTTP/1.1 200 OK\r\n", response);
			// The body after the blank line that ends the headers must equal the embedded resource
			// text exactly.
			Assert.EndsWith("\r\n\r\n" + text, response);
		}

		[Fact]
		public void ServesEmbeddedTextsAndOutlivesDroppedClient()
		{
			// A port already held, as by a second instance, is no brand failure.
			TcpListener held = new TcpListener(IPAddress.Loopback, 27119);
			held.Start();
			// This start must not throw while the port is held, and the next start, after release,
			// binds the port that Get uses.
			BrandFileTests.Call("StartLocalAutoServer", typeof(MainForm).Assembly);
			held.Stop();
			BrandFileTests.Call("StartLocalAutoServer", typeof(MainForm).Assembly);
			AssertServes("/auto/vlbs19.txt", "AutoVLBS19.LocalAuto.vlbs19.txt");
			// Matching ignores the case of the path and drops the query string.
			AssertServes("/AUTO/vlbs19log.txt?x=1", "AutoVLBS19.LocalAuto.vlbs19log.txt");
			string missing = Get("/auto/other.txt");
			Assert.StartsWith("HTTP/1.1 404 Not Found\r\n", missing);
			Assert.EndsWith("\r\n\r\nnot found", missing);
			// A client that resets after its request: the test host swallows a thread-pool
			// crash, so its answer is handled here, where an escaping exception shows.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			// A throwaway listener on a free port yields one server-side TcpClient, which is
			// handed straight to the handler.
			listener.Start();
			TcpClient dropped = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
			TcpClient accepted = listener.AcceptTcpClient();
			listener.Stop();
			byte[] request = Encoding.ASCII.GetBytes("GET /auto/vlbs19.txt HTTP/1.1\r\n\r\n");
			dropped.GetStream().Write(request, 0, request.Length);
			// Linger enabled with a zero timeout makes Close send a reset, and the sleep lets it
			// arrive before the handler uses the socket.
			dropped.LingerState = new LingerOption(true, 0);
			dropped.Close();
			Thread.Sleep(100);
			// The test passes only if the handler returns without throwing on the reset
			// connection.
			BrandFileTests.Call("HandleLocalAutoClient", accepted);
		}
	}
}

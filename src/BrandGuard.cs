/*
 * Loads a key=value brand file from the application's base directory, checks its RSA SHA-256
 * signature against an embedded public key, and pushes the verified values into the form's static
 * string fields, window title and two labels. Apply is the public entry: it calls LoadAndVerify,
 * which relies on ReadKeyValueFile, Require and BuildCanonical, then starts a loopback HTTP
 * listener. The listener and the two embedded texts are static state shared by all calls, and the
 * lock plus null check keep at most one bound listener per process. Each accepted connection runs
 * on the thread pool with one read, a path match and a plain-text 200 or 404 reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace AutoVLBS19Security
{
	public static class BrandGuard
	{
		/// <summary>
		/// Used only to verify, so a brand file passes only if it was signed with the matching
		/// private key.
		/// </summary>
		private const string PublicKeyXml = "<RSAKeyValue><Modulus>2wwT/ZHEcu4EyiD2CSd+5agv3Y3uBRTBRj0DeptWSWfxEGVUhpvDKJeDx3kTN60BIZA3x7jcT+tdJLS1uTOi5qNAsylVT2+ggbAwrRPQppn212vs66pKx+/zMoVAo2fwfsAC52P+WYLvbGuIM+M/gTzr2FZf+s2tYP0Y3afBbCmQ3nxToDDyrT2ZUd/OEu+f3umIv+Ajd9K+IyY2AXD42jJckkdpYCW8aREu6soyJ5sRtEQJ0Rj01+KbIn83WwVqStF1yQPLEI5O5yurbzrM0OJba91sUKf3ex5NYklVu3H1VTSm+z4GzafElEJyUACGl8rEumTMmP7v5gqxk5m+QQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		private const string BrandFileName = "AutoVLBS19_Brand.dat";
		private const int LocalAutoPort = 27119;
		private const string Vlbs19ResourceName = "AutoVLBS19.LocalAuto.vlbs19.txt";
		private const string Vlbs19LogResourceName = "AutoVLBS19.LocalAuto.vlbs19log.txt";

		/// <summary>
		/// Serializes the check-and-set of localAutoListener so concurrent Apply calls cannot bind
		/// the port twice.
		/// </summary>
		private static readonly object LocalAutoLock = new object();
		private static System.Net.Sockets.TcpListener localAutoListener;
		private static string vlbs19Text;
		private static string vlbs19LogText;

		private sealed class BrandData
		{
			public string Domain;
			public string Link;
			public string ServerName;
			public string ShowServerName;
			public string ShowLink;
		}

		/// <summary>
		/// On success returns true; on any failure it shows an error and ends the process with exit
		/// code 19 instead of handing control back.
		/// </summary>
		public static bool Apply(object form, Label serverLabel, LinkLabel linkLabel)
		{
			try
			{
				BrandData brand = LoadAndVerify();
				Type t = form.GetType();
				// Each field is set only if the form type declares it as a static string; absent
				// fields are skipped without error.
				SetStaticString(t, "textDomain", brand.Domain);
				SetStaticString(t, "textLink", brand.Link);
				SetStaticString(t, "nameServer", brand.ServerName);
				Control c = form as Control;
				if (c != null) c.Text = brand.ServerName;
				// A label that should not show its value is blanked, not hidden.
				if (serverLabel != null) serverLabel.Text = IsYes(brand.ShowServerName) ? brand.ServerName : string.Empty;
				if (linkLabel != null) linkLabel.Text = IsYes(brand.ShowLink) ? brand.Link : string.Empty;
				// The embedded texts are read from the form's assembly, not from the one holding
				// this class.
				StartLocalAutoServer(t.Assembly);
				return true;
			}
			catch (Exception ex)
			{
				// Any failure in loading, verifying, setting fields or starting the listener, save
				// a port that cannot be bound, lands here. The message box is guarded so that a
				// failing dialog still reaches the exit.
				try { MessageBox.Show("File thuong hieu khong hop le hoac khong phai do chu bo cai ky." + Environment.NewLine + ex.Message, "AutoVLBS19", MessageBoxButtons.OK, MessageBoxIcon.Error); } catch { }
				Environment.Exit(19);
				return false;
			}
		}

		private static BrandData LoadAndVerify()
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, BrandFileName);
			if (!File.Exists(path)) throw new FileNotFoundException("Thieu AutoVLBS19_Brand.dat.");
			Dictionary<string, string> values = ReadKeyValueFile(path);
			BrandData b = new BrandData();
			b.Domain = Require(values, "Domain");
			b.Link = Require(values, "Link");
			b.ServerName = Require(values, "ServerName");
			b.ShowServerName = Require(values, "ShowServerName");
			b.ShowLink = Require(values, "ShowLink");
			string signatureBase64 = Require(values, "Signature");
			// The signature covers this rebuilt text, not the raw file, so comments, blank lines,
			// key case, line order and spaces around '=' may change freely, while any change to
			// the five values fails verification.
			string canonical = BuildCanonical(b);
			byte[] data = Encoding.UTF8.GetBytes(canonical);
			// Malformed base64 throws here and ends in Apply's catch like a bad signature.
			byte[] signature = Convert.FromBase64String(signatureBase64);
			using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
			{
				rsa.FromXmlString(PublicKeyXml);
				// RSACryptoServiceProvider verifies with PKCS#1 v1.5 padding over a SHA-256 hash
				// of the UTF-8 bytes.
				if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException("Chu ky thuong hieu sai.");
			}
			return b;
		}

		private static Dictionary<string, string> ReadKeyValueFile(string path)
		{
			// Keys match case-insensitively; when a key repeats, the last line wins.
			Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			string[] lines = File.ReadAllLines(path, Encoding.UTF8);
			foreach (string line in lines)
			{
				if (string.IsNullOrWhiteSpace(line)) continue;
				string t = line.TrimStart();
				if (t.StartsWith("#")) continue;
				// Splitting at the first '=' keeps later ones in the value, so "Signature=abc=="
				// yields "abc==" and base64 padding survives.
				int idx = line.IndexOf('=');
				if (idx <= 0) continue;
				string k = line.Substring(0, idx).Trim();
				string v = line.Substring(idx + 1).Trim();
				map[k] = v;
			}
			return map;
		}

		private static string Require(Dictionary<string, string> values, string key)
		{
			string v;
			// An empty value is treated the same as a missing line.
			if (!values.TryGetValue(key, out v) || v.Length == 0) throw new InvalidDataException("Thieu dong " + key + ".");
			return v;
		}

		private static string BuildCanonical(BrandData brand)
		{
			// Lines are joined by a bare "\n" with no trailing newline; the signer must produce
			// exactly these bytes.
			return "Domain=" + brand.Domain
				+ "\nLink=" + brand.Link
				+ "\nServerName=" + brand.ServerName
				+ "\nShowServerName=" + brand.ShowServerName
				+ "\nShowLink=" + brand.ShowLink;
		}

		private static bool IsYes(string value)
		{
			if (value == null) return false;
			string v = value.Trim().ToLowerInvariant();
			// Any other text, such as "no" or an empty value, counts as hidden.
			return v == "y" || v == "yes" || v == "1" || v == "true" || v == "co" || v == "hien" || v == "show";
		}

		private static void SetStaticString(Type formType, string fieldName, string value)
		{
			FieldInfo f = formType.GetField(fieldName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			// Static field, so the target object is null.
			if (f != null && f.FieldType == typeof(string)) f.SetValue(null, value);
		}

		private static void StartLocalAutoServer(Assembly contentAssembly)
		{
			lock (LocalAutoLock)
			{
				if (localAutoListener != null) return;
				// Both resources are read before binding; a missing one throws back to Apply and
				// ends the process.
				vlbs19Text = LoadEmbeddedText(contentAssembly, Vlbs19ResourceName);
				vlbs19LogText = LoadEmbeddedText(contentAssembly, Vlbs19LogResourceName);
				// Bound to loopback only, so other machines cannot connect.
				System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, LocalAutoPort);
				try { listener.Start(); }
				catch (System.Net.Sockets.SocketException) { return; }
				// The listener is stored only after Start succeeds. If the port cannot be bound, as
				// when a second instance holds it, the field stays null and the form starts anyway.
				localAutoListener = listener;
				Thread thread = new Thread(LocalAutoServerLoop);
				thread.IsBackground = true;
				thread.Start();
			}
		}

		private static string LoadEmbeddedText(Assembly assembly, string resourceName)
		{
			using (Stream stream = assembly.GetManifestResourceStream(resourceName))
			{
				if (stream == null) throw new FileNotFoundException("Thieu du lieu noi bo " + resourceName + ".");
				using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
				{
					return reader.ReadToEnd();
				}
			}
		}

		private static void LocalAutoServerLoop()
		{
			try
			{
				while (true)
				{
					// An exception from accept ends the loop through the empty catch, and no new
					// loop is started afterwards.
					System.Net.Sockets.TcpClient client = localAutoListener.AcceptTcpClient();
					ThreadPool.QueueUserWorkItem(new WaitCallback(HandleLocalAutoClient), client);
				}
			}
			catch
			{
			}
		}

		private static void HandleLocalAutoClient(object state)
		{
			System.Net.Sockets.TcpClient client = state as System.Net.Sockets.TcpClient;
			if (client == null) return;
			using (client)
			{
				System.Net.Sockets.NetworkStream stream = client.GetStream();
				byte[] buffer = new byte[4096];
				int n = 0;
				// Only this single read of up to 4096 bytes is parsed, so the request line must
				// arrive in it; a read error closes the client without a reply.
				try { n = stream.Read(buffer, 0, buffer.Length); } catch { return; }
				string request = n > 0 ? Encoding.ASCII.GetString(buffer, 0, n) : string.Empty;
				string path = GetRequestPath(request);
				string body = null;
				// Match is exact apart from case, so "/AUTO/VLBS19.TXT" is also served.
				if (string.Equals(path, "/auto/vlbs19.txt", StringComparison.OrdinalIgnoreCase)) body = vlbs19Text;
				else if (string.Equals(path, "/auto/vlbs19log.txt", StringComparison.OrdinalIgnoreCase)) body = vlbs19LogText;
				try { WriteHttpResponse(stream, body); } catch { }
			}
		}

		private static string GetRequestPath(string request)
		{
			if (string.IsNullOrEmpty(request)) return "/";
			// For "GET /auto/vlbs19.txt?x=1 HTTP/1.1\r\n...", the trim removes "\r", parts[1] is
			// "/auto/vlbs19.txt?x=1" and the query cut leaves "/auto/vlbs19.txt".
			string[] lines = request.Split(new char[] { '\n' }, 2);
			string[] parts = lines[0].Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Length < 2) return "/";
			string path = parts[1];
			int q = path.IndexOf('?');
			if (q >= 0) path = path.Substring(0, q);
			return path;
		}

		private static void WriteHttpResponse(Stream stream, string body)
		{
			// A null body means no route matched and yields a 404 with the text "not found".
			bool found = body != null;
			byte[] payload = Encoding.UTF8.GetBytes(found ? body : "not found");
			string status = found ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found";
			string headers = status + "\r\n"
				+ "Content-Type: text/plain; charset=utf-8\r\n"
				+ "Cache-Control: no-store\r\n"
				+ "Connection: close\r\n"
				+ "Content-Length: " + payload.Length.ToString() + "\r\n\r\n";
			byte[] headerBytes = Encoding.ASCII.GetBytes(headers);
			stream.Write(headerBytes, 0, headerBytes.Length);
			stream.Write(payload, 0, payload.Length);
		}
	}
}

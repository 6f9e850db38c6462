/*
 * Starts the built program as a child process and serves as the shared fixture for all test
 * classes. It copies the program into a temporary folder and writes its config, pointing every
 * path into that folder and the HTTP port at a free local port. It then resets the MySQL tables
 * and launches the process. Post blocks until the process prints its ready line, then sends form
 * bodies over HTTP. The static helpers run SQL and pull fields and table rows out of responses,
 * and Dispose kills the process and removes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

namespace CV_LORRIZA.Tests
{
	// Zbudowany CV_LORRIZA uruchomiony jak u użytkownika: kopia programu z własnym app_lorriza.config obok,
	// baza cv_system z .ci/run (stubs/cv_system/cv_opc.xml), zapytania POST przez HTTP.
	public sealed class Serwer : IDisposable
	{
		/// <summary>
		/// All SQL helpers and the seeded data use this local MySQL database.
		/// </summary>
		public const string Cs = "Server=127.0.0.1; Port=3306; Database=cv_system; Uid=lorriza; Pwd=lorriza;";
		/// <summary>
		/// This form prefix identifies a known device (employee 7's MAC); CvImg appends the query
		/// fields to it.
		/// </summary>
		public const string Urzadzenie = "API=CV_IMG&MAC=aa:bb:cc:dd:ee:01&USER=7&";
		/// <summary>
		/// The temporary folder is the root of every path in the generated config and the working
		/// directory of the child process.
		/// </summary>
		public readonly string Folder = Directory.CreateTempSubdirectory("lorriza_").FullName;
		private readonly Process proc;
		/// <summary>
		/// The output handler sets this on the ready line, and Post waits on it.
		/// </summary>
		private readonly ManualResetEventSlim gotowy = new ManualResetEventSlim();
		/// <summary>
		/// Output lines arrive on another thread, so every access is locked.
		/// </summary>
		private readonly StringBuilder wyjscie = new StringBuilder();
		private readonly HttpClient http = new HttpClient();
		private readonly string adres;

		public Serwer()
		{
			DirectoryInfo bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
			// Going up from the test output folder (bin/<configuration>/<framework>) through the
			// project and src folders reaches the repository root in six steps.
			string repo = bin.Parent.Parent.Parent.Parent.Parent.Parent.FullName;
			// The program's output folder is found by reusing the test build's configuration and
			// framework folder names.
			string program = Path.Combine(repo, "src", "CV_LORRIZA", "LORRIZA", "bin", bin.Parent.Name, bin.Name);
			string app = Path.Combine(Folder, "app");
			// The whole build output is copied so the program runs from the copy with its own
			// config next to it.
			foreach (string f in Directory.GetFiles(program, "*", SearchOption.AllDirectories))
			{
				string cel = Path.Combine(app, Path.GetRelativePath(program, f));
				Directory.CreateDirectory(Path.GetDirectoryName(cel));
				File.Copy(f, cel);
			}
			// Binding to port 0 lets the OS choose a free port; the listener is stopped right away
			// so the server can bind that port itself.
			TcpListener wolny = new TcpListener(IPAddress.Loopback, 0);
			wolny.Start();
			int port = ((IPEndPoint)wolny.LocalEndpoint).Port;
			wolny.Stop();
			adres = "http://127.0.0.1:" + port + "/";
			var ustawienia = new Dictionary<string, string>
			{
				{ "serv_cent", "SLICAN" }, { "serv_tryb", "VFP" }, { "serv_ip", "127.0.0.1" }, { "serv_port", port.ToString() },
				{ "serv_resp_path", Path.Combine(Folder, "resp") }, { "serv_trace_path", Path.Combine(Folder, "trace") },
				{ "mgz_path", Path.Combine(Folder, "dane") }, { "srv_path", Path.Combine(Folder, "srv") },
				{ "cv_system_pth", Path.Combine(repo, "stubs", "cv_system") },
			};
			string cfg = "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>";
			foreach (var u in ustawienia)
			{
				cfg += "<add key=\"" + u.Key + "\" value=\"" + u.Value + "\" />";
			}
			// The settings are written as a plain appSettings file named app_lorriza.config in the
			// copied program folder.
			File.WriteAllText(Path.Combine(app, "app_lorriza.config"), cfg + "</appSettings></configuration>");
			// CV_PRA przed pierwszym zapytaniem CV_IMG: program czyta ją wtedy na 15 minut
			Sql("TRUNCATE CV_PRA; TRUNCATE CV_ODB; TRUNCATE CV_CHATS; TRUNCATE CV_PRA_TOK; TRUNCATE SRV_POJAZDY; TRUNCATE SRV_ZLECENIA; " +
				"TRUNCATE SRV_ZLEC_DET; TRUNCATE SRV_FAKTURY; TRUNCATE SRV_OBROTY; TRUNCATE SRV_STAWKI; TRUNCATE SRV_RTC; TRUNCATE MGZ_DEPOZYTY; " +
				"INSERT INTO CV_PRA (kod, imie, nazwisko, mac_imei, smart_perm, mechanik_SRV) VALUES " +
				"(7, 'Jan', 'Kowalski', 'AA:BB:CC:DD:EE:01', 'T', 'T'), (8, 'Anna', 'Nowak', '', '', ''), (9, 'Piotr', 'Zieliński', '', '', 'T'), " +
				"(10, 'Adam', 'Mazur', '', '', 'T'), (11, 'Ewa', 'Wójcik', '', '', 'T')");
			// The dll is run through the dotnet host, with the temporary folder as its working
			// directory.
			var psi = new ProcessStartInfo("dotnet", "\"" + Path.Combine(app, "LORRIZA.dll") + "\"")
			{
				WorkingDirectory = Folder,
				RedirectStandardOutput = true,
				UseShellExecute = false,
			};
			// The child process gets a UTF-8 locale so its output and Polish text are encoded the
			// same way.
			psi.Environment["LC_ALL"] = "C.UTF-8";
			proc = Process.Start(psi);
			proc.OutputDataReceived += (s, e) =>
			{
				lock (wyjscie)
				{
					wyjscie.AppendLine(e.Data);
				}
				// Data is null when the output stream ends, so it is checked before Contains.
				if (e.Data != null && e.Data.Contains("czekam na zapytania"))
				{
					gotowy.Set();
				}
			};
			proc.BeginOutputReadLine();
			// ConnectionClose makes every request use a fresh connection.
			http.DefaultRequestHeaders.ConnectionClose = true;
		}

		// wysyłam dopiero po pierwszym "czekam na zapytania": od tej chwili serwer nasłuchuje bez przerwy
		public string Post(string body)
		{
			// If the ready line has not appeared within 30 seconds, the test fails and shows
			// everything the process has printed so far.
			if (!gotowy.Wait(TimeSpan.FromSeconds(30)))
			{
				lock (wyjscie)
				{
					Assert.Fail("serwer nie czeka na zapytania:" + Environment.NewLine + wyjscie);
				}
			}
			var tresc = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
			// Blocking on .Result keeps the helpers synchronous for the xUnit tests.
			return http.PostAsync(adres, tresc).Result.Content.ReadAsStringAsync().Result;
		}

		public string CvImg(string rodzaj, string wartosc, int pracownik = 7)
		{
			// The values are not URL-encoded; '#', '%' and spaces go into the body exactly as
			// given.
			return Post(Urzadzenie + "RODZAJ=" + rodzaj + "&WARTOSC=" + wartosc + "&PRACOWNIK=" + pracownik);
		}

		public static void Sql(string sql)
		{
			using (var conn = new MySqlConnection(Cs))
			{
				conn.Open();
				// One command can carry several statements separated by ';', as the seeding
				// strings do.
				new MySqlCommand(sql, conn).ExecuteNonQuery();
			}
		}

		public static string Scalar(string sql)
		{
			using (var conn = new MySqlConnection(Cs))
			{
				conn.Open();
				// A NULL result or an empty result set becomes an empty string through
				// Convert.ToString.
				return Convert.ToString(new MySqlCommand(sql, conn).ExecuteScalar());
			}
		}

		// treść znacznika odpowiedzi: raporty HTML stoją w niej wprost, więc to nie jest XML
		public static string Pole(string odp, string znacznik)
		{
			// The content starts after "<tag>", which is the tag length plus 2 characters, and
			// runs to the last closing tag.
			int od = odp.IndexOf("<" + znacznik + ">") + znacznik.Length + 2;
			return odp.Substring(od, odp.LastIndexOf("</" + znacznik + ">") - od);
		}

		// teksty komórek wiersza <tr> tabeli HTML, w którym stoi dany tekst
		public static string[] Wiersz(string html, string tekst)
		{
			// Matching is lazy and without Singleline, so a row must sit on one line and each row
			// is matched separately.
			foreach (Match tr in Regex.Matches(html, "<tr[^>]*>(.*?)</tr>"))
			{
				// The first row whose markup contains the text wins, so callers pass strings such
				// as ">A<" or "Yellow" to pick one row.
				if (tr.Value.Contains(tekst))
				{
					var komorki = new List<string>();
					foreach (Match td in Regex.Matches(tr.Value, "<td[^>]*>(.*?)</td>"))
					{
						// Inner tags like <font> are stripped, leaving only the cell text.
						komorki.Add(Regex.Replace(td.Groups[1].Value, "<[^>]+>", ""));
					}
					return komorki.ToArray();
				}
			}
			// null means no row contains the text.
			return null;
		}

		public void Dispose()
		{
			// Kill(true) also ends any processes the child has started, and WaitForExit lets the
			// folder delete succeed.
			proc.Kill(true);
			proc.WaitForExit();
			Directory.Delete(Folder, true);
		}
	}

	/// <summary>
	/// Binds the collection name "LORRIZA" to one shared Serwer for every class marked with it.
	/// </summary>
	[CollectionDefinition("LORRIZA")]
	public class LorrizaKolekcja : ICollectionFixture<Serwer>
	{
	}
}

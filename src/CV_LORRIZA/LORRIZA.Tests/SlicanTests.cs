/*
 * Tests for InfolineAPI caller classification. Each test writes a small dBase table of phone keys
 * into the server's data folder, then posts a Calling number. The tests compare the full XML reply
 * and check the response files the server writes under the resp folder.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CV_LORRIZA.Tests
{
	[Collection("LORRIZA")]
	public class SlicanTests
	{
		private readonly Serwer serwer;

		public SlicanTests(Serwer s)
		{
			serwer = s;
		}

		// baza MGZ.DBC z tabelą klucze (klucz C(20): numer telefonu czytany od końca, vip N(2,0))
		private void Baza_mgz(params (string klucz, int vip)[] klucze)
		{
			// This is the same folder that mgz_path points to in the generated config.
			string dane = Path.Combine(serwer.Folder, "dane");
			Directory.CreateDirectory(dane);
			// MGZ.DBC is created as an empty file next to the table.
			File.WriteAllBytes(Path.Combine(dane, "MGZ.DBC"), new byte[0]);
			var b = new MemoryStream();
			var w = new BinaryWriter(b);
			w.Write(new byte[] { 0x03, 126, 12, 1 });
			w.Write(klucze.Length);
			// The header length is 32 + 2 × 32 + 1 = 97: the fixed header, two 32-byte field
			// descriptors and the 0x0D terminator written below.
			w.Write((short)(32 + 2 * 32 + 1));
			// The record length is 1 + 20 + 2 = 23: a leading flag byte plus the KLUCZ and VIP
			// widths.
			w.Write((short)(1 + 20 + 2));
			w.Write(new byte[20]);
			foreach (var (nazwa, typ, dl) in new[] { ("KLUCZ", 'C', 20), ("VIP", 'N', 2) })
			{
				var pole = new byte[32];
				Encoding.ASCII.GetBytes(nazwa).CopyTo(pole, 0);
				pole[11] = (byte)typ;
				pole[16] = (byte)dl;
				w.Write(pole);
			}
			w.Write((byte)0x0D);
			foreach (var k in klucze)
			{
				// Each record is a space flag, the key padded to 20 and vip right-aligned in 2, so
				// −1 is written as "-1".
				w.Write(Encoding.ASCII.GetBytes(" " + k.klucz.PadRight(20) + k.vip.ToString().PadLeft(2)));
			}
			w.Write((byte)0x1A);
			File.WriteAllBytes(Path.Combine(dane, "klucze.dbf"), b.ToArray());
		}

		private string Typ(string numer)
		{
			return serwer.Post("API=InfolineAPI&Calling=" + numer);
		}

		private static string Odpowiedz(int action, string display)
		{
			return "<InfolineAPI><Action>" + action + "</Action><Display>" + display + "</Display><CLIR/><UserTag>123</UserTag></InfolineAPI>";
		}

		[Fact]
		public void Dzwoniacy_wedlug_klucza_w_bazie_VFP()
		{
			// The keys are the called numbers written backwards, e.g. "987654106" for "601456789".
			Baza_mgz(("987654106", 1), ("887654106", 0), ("787654106", -1));

			// vip 1 gives VIP with action 1, vip 0 gives NASZ, vip −1 gives "@" with action 0, and
			// a number with no key gives OBCY with action 2.
			Assert.Equal(Odpowiedz(1, "VIP"), Typ("601456789"));
			Assert.Equal(Odpowiedz(1, "NASZ"), Typ("601456788"));
			Assert.Equal(Odpowiedz(0, "@"), Typ("601456787"));
			Assert.Equal(Odpowiedz(2, "OBCY"), Typ("601456786"));
			// slican.txt holds the last classified call, while slican_log.txt keeps earlier ones.
			Assert.StartsWith("601456786 [", File.ReadAllText(Path.Combine(serwer.Folder, "resp", "slican.txt")));
			Assert.Contains(File.ReadAllLines(Path.Combine(serwer.Folder, "resp", "slican_log.txt")), l => l.StartsWith("601456787 ["));
		}

		[Fact]
		public void Numer_innej_dlugosci_to_OBCY_bez_sprawdzania()
		{
			Baza_mgz(("987654106", 1));
			Typ("601456789");

			// An 8-digit number is answered OBCY, and slican.txt still holds the previous 9-digit
			// call.
			Assert.Equal(Odpowiedz(2, "OBCY"), Typ("60145678"));
			Assert.StartsWith("601456789 [", File.ReadAllText(Path.Combine(serwer.Folder, "resp", "slican.txt")));
		}

		[Fact]
		public void Rownoczesne_polaczenia_wszystkie_odebrane()
		{
			// 200 requests, at most 4 at a time, must each get the full OBCY reply.
			Parallel.For(0, 200, new ParallelOptions { MaxDegreeOfParallelism = 4 }, i => Assert.Equal(Odpowiedz(2, "OBCY"), Typ("60145678")));
		}
	}
}

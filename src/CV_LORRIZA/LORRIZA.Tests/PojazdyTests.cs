/*
 * Vehicle and order lookup tests run against the shared running server. Each test seeds MySQL rows
 * with Serwer.Sql, sends a CV_IMG request through CvImg or Post, and reads fields from the XML
 * Answer element. Every class in the LORRIZA collection shares one Serwer, and the tables are
 * truncated only when it starts. Rows inserted here therefore stay for later tests, which is why
 * each test uses its own key numbers.
 */
using System;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace CV_LORRIZA.Tests
{
	/// <summary>
	/// xUnit runs the tests of one collection one after another and injects the single shared
	/// Serwer into each class.
	/// </summary>
	[Collection("LORRIZA")]
	public class PojazdyTests
	{
		private readonly Serwer serwer;

		public PojazdyTests(Serwer s)
		{
			serwer = s;
		}

		[Fact]
		public void Zlecenie_z_pojazdem_mechanikiem_i_aktywnym_depozytem()
		{
			// The same registration has two deposits; only the one with status 'AKT' is expected
			// to appear in the DEP_* fields below.
			Serwer.Sql("INSERT INTO SRV_POJAZDY (pozycja, marka, model, nr_nadwoz, nr_rej) VALUES (101, 'SKODA', 'OCTAVIA', 'TMBZLECENIE000101', 'KR10001'); " +
				"INSERT INTO SRV_ZLECENIA (zlecenie, pozycja, nr_rej, data, typ_zlec, licznik, paliwo, uwagi, status) VALUES (1001, 101, 'KR10001', '2026-11-20', 'S', 120500, 40, 'wymiana oleju', 'N'); " +
				"INSERT INTO MGZ_DEPOZYTY (kod_prod, status, data, nazwa, ilosc, lokal, magazyn) VALUES " +
				"('KR10001', 'OLD', '2026-04-02', 'Opony zimowe', 4, 'R1', 'DEP'), ('KR10001', 'AKT', '2026-11-03', 'Opony letnie', 4, 'R7', 'DEP')");

			XElement a = XElement.Parse(serwer.CvImg("ZLECENIE", "1001")).Element("Answer");

			Assert.Equal("101", a.Element("POZYCJA").Value);
			Assert.Equal("1001", a.Element("ZLECENIE").Value);
			Assert.Equal("120500", a.Element("LICZNIK").Value);
			Assert.Equal("2026-11-20", a.Element("DATA").Value);
			Assert.Equal("TMBZLECENIE000101", a.Element("VIN").Value);
			// NAZWISKO is the surname of employee 7, which CvImg sends as PRACOWNIK by default and
			// which the Serwer constructor seeds.
			Assert.Equal("Kowalski", a.Element("NAZWISKO").Value);
			Assert.Equal("Opony letnie", a.Element("DEP_NAZWA").Value);
			Assert.Equal("2026-11-03", a.Element("DEP_DATA").Value);
			Assert.Equal("R7", a.Element("DEP_LOK").Value);

			// ZLECENIE looks up by order number, so passing a registration number finds nothing
			// and the answer carries order 0.
			Assert.Equal("0", XElement.Parse(serwer.CvImg("ZLECENIE", "KR10001")).Element("Answer").Element("ZLECENIE").Value);
		}

		[Fact]
		public void Pojazd_po_poczatku_numeru_rejestracyjnego_i_po_VIN()
		{
			// Both vehicles start with "GD", and vehicle 102 has a closed order 1002 ('Z') and an
			// open order 1003 ('N'). The prefix lookup must pick vehicle 102 and its open order
			// 1003.
			Serwer.Sql("INSERT INTO SRV_POJAZDY (pozycja, marka, model, nr_nadwoz, nr_rej) VALUES " +
				"(102, 'OPEL', 'ASTRA', 'W0LNUMREJ00000102', 'GD12345'), (103, 'FIAT', 'PANDA', 'ZFANUMREJ00000103', 'GD99999'); " +
				"INSERT INTO SRV_ZLECENIA (zlecenie, pozycja, nr_rej, data, typ_zlec, status) VALUES (1002, 102, 'GD12345', '2026-10-01', 'S', 'Z'), (1003, 102, 'GD12345', '2026-11-01', 'G', 'N')");

			XElement a = XElement.Parse(serwer.CvImg("NUM.REJ.", "GD123")).Element("Answer");
			Assert.Equal("102", a.Element("POZYCJA").Value);
			Assert.Equal("1003", a.Element("ZLECENIE").Value);
			Assert.Equal("ASTRA", a.Element("MODEL").Value);
			Assert.Equal("0", a.Element("DEP_ID").Value);

			// A non-numeric PRACOWNIK still returns the vehicle, but no employee name is filled
			// in.
			a = XElement.Parse(serwer.Post(Serwer.Urzadzenie + "RODZAJ=NUM.REJ.&WARTOSC=GD123&PRACOWNIK=Jan")).Element("Answer");
			Assert.Equal("102", a.Element("POZYCJA").Value);
			Assert.Equal("", a.Element("NAZWISKO").Value);

			// In the "prefix#VIN" form the VIN selects vehicle 103, although the prefix "GD" also
			// matches vehicle 102. Vehicle 103 has no order, so ZLECENIE is 0.
			a = XElement.Parse(serwer.CvImg("NUM.REJ.", "GD#ZFANUMREJ00000103")).Element("Answer");
			Assert.Equal("103", a.Element("POZYCJA").Value);
			Assert.Equal("GD99999", a.Element("NR_REJ").Value);
			Assert.Equal("0", a.Element("ZLECENIE").Value);
		}

		[Fact]
		public void Obce_urzadzenie_i_pracownik_bez_uprawnien_dostaja_TEST()
		{
			// This fallback answer is the exact full body expected for every rejected request
			// below.
			string test = "<CV_IMG><Order>TEST</Order><Answer><POZYCJA>0</POZYCJA></Answer></CV_IMG>";
			// The MAC here differs from every seeded mac_imei.
			Assert.Equal(test, serwer.Post("API=CV_IMG&MAC=aa:bb:cc:dd:ee:99&USER=7&RODZAJ=NUM.REJ.&WARTOSC=GD&PRACOWNIK=7"));
			// Employee 8 is seeded with an empty MAC and an empty smart_perm.
			Assert.Equal(test, serwer.Post("API=CV_IMG&MAC=&USER=8&RODZAJ=NUM.REJ.&WARTOSC=GD&PRACOWNIK=8"));
			// RODZAJ is sent with no '=' and no value.
			Assert.Equal(test, serwer.Post(Serwer.Urzadzenie + "RODZAJ&WARTOSC=GD&PRACOWNIK=7"));
		}

		[Fact]
		public void Slad_pracy_w_folderze_serv_trace_path()
		{
			// The trace file name carries today's date; the folder comes from serv_trace_path,
			// which the Serwer config points at Folder/trace.
			string plik = Path.Combine(serwer.Folder, "trace", "trace_lorriza_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");

			// The request comes from an unknown device, yet the test still expects it in the
			// trace.
			serwer.Post("API=CV_IMG&MAC=aa:bb:cc:dd:ee:99&USER=7&RODZAJ=ZLECENIE&WARTOSC=1&PRACOWNIK=7");

			Assert.Contains("START", File.ReadAllText(plik));
			Assert.Contains("RODZAJ=ZLECENIE", File.ReadAllText(plik));
		}
	}
}

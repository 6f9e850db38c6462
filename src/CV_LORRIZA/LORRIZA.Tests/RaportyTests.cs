/*
 * Report tests for the vehicle history (HISTORIA) and the mechanic turnover (OBROT). Both reports
 * come back as HTML inside an answer tag and are read with Serwer.Pole. Serwer.Wiersz then picks
 * one table row by a text it contains. Seeded dates are computed from today so they fall within
 * the current and previous month.
 */
using System;
using Xunit;

namespace CV_LORRIZA.Tests
{
	[Collection("LORRIZA")]
	public class RaportyTests
	{
		private readonly Serwer serwer;

		public RaportyTests(Serwer s)
		{
			serwer = s;
		}

		[Fact]
		public void Historia_pojazdu_z_fakturami_uslug_i_materialow()
		{
			// rej is the same day as data with a fixed time, used for time_rej on the invoice and
			// its lines.
			string data = DateTime.Today.AddDays(-20).ToString("yyyy-MM-dd"), rej = data + " 10:15:00";
			Serwer.Sql("INSERT INTO SRV_POJAZDY (pozycja, marka, model, nr_nadwoz, nr_rej) VALUES (201, 'VW', 'GOLF', 'WVWHISTORIA000201', 'PO20001'); " +
				"INSERT INTO SRV_ZLECENIA (zlecenie, pozycja, data, licznik, status) VALUES (2001, 201, '" + data + "', 150000, 'Z'); " +
				"INSERT INTO SRV_FAKTURY (fak_id, rodzaj, faktura, rok, data, time_rej, zlecenie, pozycja) VALUES (21, 'FV', 12, 26, '" + data + "', '" + rej + "', 2001, 201); " +
				"INSERT INTO SRV_OBROTY (fak_id, data, time_rej, licz_porz, opis, indeks, ilosc, cenar, cenaz) VALUES " +
				"(21, '" + data + "', '" + rej + "', 1, 'Robocizna', 0, 2, 150, 0), (21, '" + data + "', '" + rej + "', 2, 'Filtr oleju', 123, 1, 45.5, 30)");

			string odp = serwer.CvImg("HISTORIA", "201");

			Assert.Equal("PO20001", Serwer.Pole(odp, "NR_REJ"));
			string html = Serwer.Pole(odp, "HISTORIA");
			Assert.Contains("Faktura: FV/12/26 z dnia: " + data, html);
			Assert.Contains("Wg zlecenia: 2001, z dnia: " + data + ", przebieg: 150000", html);
			// The labour line has indeks 0, so 2 × 150 = 300.00 lands in the fifth cell and the
			// material cell stays empty.
			Assert.Equal(new[] { "1", "Robocizna", "2.0", "150.00", "300.00", "", "" }, Serwer.Wiersz(html, "Robocizna"));
			// The part has indeks 123, so its value 1 × 45.50 lands in the sixth cell instead.
			Assert.Equal(new[] { "2", "Filtr oleju", "1.0", "45.50", "", "45.50", "" }, Serwer.Wiersz(html, "Filtr oleju"));
			// The totals row sums each column separately: 300.00 for labour and 45.50 for
			// materials.
			Assert.Equal(new[] { "", "RAZEM", "", "", "300.00", "45.50", "" }, Serwer.Wiersz(html, "RAZEM"));

			// HISTORIA takes a vehicle position; a registration number finds no vehicle and gives
			// POZYCJA 0.
			Assert.Equal("0", Serwer.Pole(serwer.CvImg("HISTORIA", "PO20001"), "POZYCJA"));
		}

		[Fact]
		public void Obrot_mechanika_w_miesiacu_w_toku_i_z_poprzedniego_miesiaca()
		{
			// pop is used to place the carried-over CV_PRA_TOK row in the previous month.
			DateTime dzis = DateTime.Today, pop = dzis.AddMonths(-1);
			// Rate A is 30 % and rate B is 20 %; these percentages turn amounts into the
			// mechanic's share below.
			Serwer.Sql("INSERT INTO SRV_STAWKI (kod, udzial) VALUES ('A', 30), ('B', 20); " +
				"INSERT INTO SRV_POJAZDY (pozycja, marka, model, nr_nadwoz, nr_rej) VALUES (301, 'FORD', 'FOCUS', 'WF0OBROT000000301', 'WE30001'); " +
				"INSERT INTO SRV_ZLECENIA (zlecenie, pozycja, data, typ_zlec, serwis, status) VALUES (3100, 301, '" + dzis.ToString("yyyy-MM-dd") + "', 'S', 1, 'Z'), (3101, 301, '" + dzis.ToString("yyyy-MM-dd") + "', 'G', 1, 'N'); " +
				"INSERT INTO SRV_FAKTURY (fak_id, rodzaj, faktura, rok, data, time_rej, zlecenie, pozycja, serwis) VALUES (31, 'FV', 31, 26, '" + dzis.ToString("yyyy-MM-dd") + "', NOW(), 3100, 301, 1); " +
				"INSERT INTO SRV_OBROTY (fak_id, typ_oper, opis, jedn_miary, ilosc, cenas, cenar, kod_stawki, mech_1, udzial_1) VALUES (31, 'U', 'Wymiana rozrządu', 'rbg', 2, 100, 100, 'A', 11, 100); " +
				"INSERT INTO SRV_ZLEC_DET (zlecenie, typ_oper, opis, jedn_miary, ilosc, cenas, cenar, stawka, mech_1, udzial_1, mech_2, udzial_2) VALUES (3101, 'U', 'Diagnostyka', 'rbg', 1.5, 80, 80, 'B', 9, 50, 11, 50); " +
				"INSERT INTO CV_PRA_TOK (rok, miesiac, kod, stawka, wskaznik, rbg, kwota, udzial) VALUES (" + pop.Year + ", " + pop.Month + ", 11, 'A', 30, 5, 500, 150)");

			string html = Serwer.Pole(serwer.CvImg("OBROT", "11"), "OBROT");

			Assert.Contains("Ewa Wójcik", html);
			// The invoiced line is worth 2 × 100 = 200.00, and mechanic 11 holds 100 % of it.
			Assert.Equal(new[] { "1", "Wymiana rozrządu", "2.0", "200.00", "200.00" }, Serwer.Wiersz(html, "Wymiana rozrządu"));
			// The open order line is worth 1.5 × 80 = 120.00, but mechanic 11 holds only 50 %, so
			// 1.5 and 60.00 are shown.
			Assert.Equal(new[] { "1", "Diagnostyka", "1.5", "60.00", "60.00" }, Serwer.Wiersz(html, "Diagnostyka"));
			// The report has several RAZEM and "W toku" rows, so each lookup is narrowed to the
			// part after its section heading.
			string okres = html.Substring(html.IndexOf("Razem w okresie")), poprzedni = html.Substring(html.IndexOf("Poprzedni miesiąc"));
			// Closed work in the period: 2.000 hours and 200.00, with a share of 200 × 30 % (rate
			// A) = 60.00.
			Assert.Equal(new[] { "", "RAZEM", "2.000", "200.00", "60.00" }, Serwer.Wiersz(okres, "RAZEM"));
			Assert.Equal(new[] { "", "A", "", "200.00", "60.00" }, Serwer.Wiersz(okres, ">A<"));
			// The yellow row is work in progress: 1.5 × 50 % = 0.750 hours, 60.00, and a share of
			// 60 × 20 % (rate B) = 12.00.
			Assert.Equal(new[] { "", "W toku", "0.750", "60.00", "12.00" }, Serwer.Wiersz(okres, "Yellow"));
			// The red row subtracts the in-progress work carried over from the previous month's
			// CV_PRA_TOK row.
			Assert.Equal(new[] { "", "W toku", "-5.000", "-500.00", "-150.00" }, Serwer.Wiersz(okres, "\"Red\""));
			// The grand total is 60.00 + 12.00 − 150.00 = −78.00.
			Assert.Equal(new[] { "", "RAZEM", "", "", "-78.00" }, Serwer.Wiersz(okres, "LightGreen"));
			// In the previous-month section, the same carried-over row appears with positive
			// values.
			Assert.Equal(new[] { "", "W toku", "5.000", "500.00", "150.00" }, Serwer.Wiersz(poprzedni, "Yellow"));

			// A non-numeric mechanic code gives an empty report.
			Assert.Equal("", Serwer.Pole(serwer.CvImg("OBROT", "Ewa"), "OBROT"));
		}
	}
}

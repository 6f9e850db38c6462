/*
 * Tests for the work clock (RTC_LOG) and its history (RTC_HIST). RTC_LOG takes
 * "mechanic#order#type" and toggles the mechanic's login on that order. The tests check the
 * SRV_RTC and SRV_ZLECENIA rows it leaves behind. RTC_HIST is checked as an HTML table of stored
 * clock records.
 */
using System;
using System.Xml.Linq;
using Xunit;

namespace CV_LORRIZA.Tests
{
	[Collection("LORRIZA")]
	public class RtcTests
	{
		private readonly Serwer serwer;

		public RtcTests(Serwer s)
		{
			serwer = s;
		}

		/// <summary>
		/// Sends RTC_LOG and returns only the message text in the RTC_LOG answer element.
		/// </summary>
		private string Rtc_log(string wartosc)
		{
			return XElement.Parse(serwer.CvImg("RTC_LOG", wartosc)).Element("Answer").Element("RTC_LOG").Value;
		}

		[Fact]
		public void Zegar_pracy_zlecenia_i_dnia()
		{
			// Order 5001 is open and its detail line is assigned to mechanic 999999; order 5002 is
			// closed.
			Serwer.Sql("INSERT INTO SRV_ZLECENIA (zlecenie, typ_zlec, status) VALUES (5001, 'S', 'N'), (5002, 'S', 'Z'); " +
				"INSERT INTO SRV_ZLEC_DET (zlecenie, typ_oper, opis, mech_1, udzial_1) VALUES (5001, 'U', 'Naprawa', 999999, 100)");

			Assert.Equal("5001 - ZALOGOWANO", Rtc_log("9#5001#S"));
			// A first login to an order opens two active records: one for the order and one for
			// the working day, under order 999000.
			Assert.Equal("5001,999000", Serwer.Scalar("SELECT GROUP_CONCAT(zlecenie ORDER BY zlecenie) FROM SRV_RTC WHERE mechanik=9 AND status='AKT'"));
			Assert.Equal("O", Serwer.Scalar("SELECT stat_obs FROM SRV_ZLECENIA WHERE zlecenie=5001"));
			// The test expects the detail line's mechanic to be replaced by the mechanic who
			// logged in.
			Assert.Equal("9", Serwer.Scalar("SELECT mech_1 FROM SRV_ZLEC_DET WHERE zlecenie=5001"));

			// The same request again logs out and closes the record, leaving data_stop not earlier
			// than data_start.
			Assert.Equal("5001 - WYLOGOWANO", Rtc_log("9#5001#S"));
			Assert.Equal("OLD", Serwer.Scalar("SELECT status FROM SRV_RTC WHERE mechanik=9 AND zlecenie=5001 AND data_stop>=data_start"));

			// An empty type with order 999000 ends the working day; afterwards no record of
			// mechanic 9 is active or has a stop before its start.
			Assert.Equal("999000 - WYJŚCIE Z PRACY", Rtc_log("9#999000#"));
			Assert.Equal("0", Serwer.Scalar("SELECT COUNT(*) FROM SRV_RTC WHERE mechanik=9 AND (status='AKT' OR data_stop<data_start)"));

			// A closed order is refused, and no clock record is written for it.
			Assert.Equal("ZLECENIE NIEAKTYWNE", Rtc_log("9#5002#S"));
			Assert.Equal("0", Serwer.Scalar("SELECT COUNT(*) FROM SRV_RTC WHERE zlecenie=5002"));
		}

		[Fact]
		public void Historia_zegara_z_godzinami_i_suma_na_zlecenie()
		{
			// Each date string ends with a space, so appending a time like "08:00" yields a full
			// datetime.
			string d = DateTime.Today.AddDays(-2).ToString("yyyy-MM-dd "), dzis = DateTime.Today.ToString("yyyy-MM-dd "), dawno = DateTime.Today.AddMonths(-2).ToString("yyyy-MM-dd ");
			Serwer.Sql("INSERT INTO SRV_ZLECENIA (zlecenie, typ_zlec, status) VALUES (6001, 'S', 'N'), (6002, 'G', 'N'); " +
				"INSERT INTO SRV_RTC (status, zlecenie, mechanik, data_start, data_stop, time_rej) VALUES " +
				"('OLD', 6001, 10, '" + d + "08:00', '" + d + "10:30', '" + d + "08:00'), ('OLD', 6001, 10, '" + d + "11:00', '" + d + "12:00', '" + d + "11:00'), " +
				"('OLD', 6002, 10, '" + d + "13:00', '" + d + "13:30', '" + d + "13:00'), ('OLD', 6001, 10, '" + dawno + "08:00', '" + dawno + "16:00', '" + dawno + "08:00'); " +
				"INSERT INTO SRV_RTC (status, zlecenie, mechanik, data_start, time_rej) VALUES ('AKT', 999000, 10, '" + dzis + "00:01', '" + dzis + "00:01')");

			string html = Serwer.Pole(serwer.CvImg("RTC_HIST", "10"), "RTC_HIST");

			// 08:00 to 10:30 gives 2.5 hours in the third cell.
			Assert.Equal("2.5", Serwer.Wiersz(html, d + "08:00:00")[2]);
			// The still-active day record has no stop time, so its hours cell is empty.
			Assert.Equal(new[] { "999000-:", dzis + "00:01:00", "" }, Serwer.Wiersz(html, "999000-"));
			// The total is 2.5 + 1.0 + 0.5 = 4.0; the record from two months ago is not counted.
			Assert.Equal("4.0", Serwer.Wiersz(html, "RAZEM")[2]);
			// Per order, 6001 gives 2.5 + 1.0 = 3.5, leaving out the old record.
			Assert.Equal(new[] { "6001", "3.5" }, Serwer.Wiersz(html, ">6001<"));
			Assert.Equal(new[] { "6002", "0.5" }, Serwer.Wiersz(html, ">6002<"));
			Assert.Equal(new[] { "999000", "0.0" }, Serwer.Wiersz(html, ">999000<"));
		}
	}
}

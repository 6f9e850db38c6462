/*
 * Tests for creating and updating orders (NEW_ZLEC), storing messages (SMS) and showing them
 * (KOMUNIKATOR). Requests go through CvImg. Results are checked both in the XML answer and
 * directly in SRV_ZLECENIA, SRV_POJAZDY and CV_CHATS through Serwer.Scalar.
 */
using System;
using System.Xml.Linq;
using Xunit;

namespace CV_LORRIZA.Tests
{
	[Collection("LORRIZA")]
	public class ZleceniaTests
	{
		private readonly Serwer serwer;

		public ZleceniaTests(Serwer s)
		{
			serwer = s;
		}

		[Fact]
		public void Nowe_zlecenie_z_nowym_pojazdem_i_jego_wznowienie()
		{
			// The '#'-separated value is order, type, vehicle position, registration, an empty
			// field, meter, fuel and notes; order 0 and position 0 make the server create both.
			XElement a = XElement.Parse(serwer.CvImg("NEW_ZLEC", "0#S#0#WX12345##1500#50#hałas z przodu")).Element("Answer");

			string pozycja = a.Element("POZYCJA").Value, zlecenie = a.Element("ZLECENIE").Value;
			Assert.Equal("WX12345", Serwer.Scalar("SELECT nr_rej FROM SRV_POJAZDY WHERE pozycja=" + pozycja));
			Assert.Equal("N|" + pozycja + "|S|1500|50|hałas z przodu", Serwer.Scalar("SELECT CONCAT_WS('|', status, pozycja, typ_zlec, licznik, paliwo, uwagi) FROM SRV_ZLECENIA WHERE zlecenie=" + zlecenie));
			Assert.Equal("WX12345", a.Element("NR_REJ").Value);
			Assert.Equal("1500", a.Element("LICZNIK").Value);
			Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), a.Element("DATA").Value);
			Assert.Equal("Kowalski", a.Element("NAZWISKO").Value);

			// Resending with the returned order and position updates that order instead of adding
			// one.
			a = XElement.Parse(serwer.CvImg("NEW_ZLEC", zlecenie + "#S#" + pozycja + "#WX12345##1620#75#po jeździe próbnej")).Element("Answer");

			Assert.Equal(zlecenie, a.Element("ZLECENIE").Value);
			Assert.Equal("1620|75|po jeździe próbnej", Serwer.Scalar("SELECT CONCAT_WS('|', licznik, paliwo, uwagi) FROM SRV_ZLECENIA WHERE zlecenie=" + zlecenie));
			// Only one order exists for WX12345 after the second call, which confirms the update.
			Assert.Equal("1", Serwer.Scalar("SELECT COUNT(*) FROM SRV_ZLECENIA WHERE nr_rej='WX12345'"));
			Assert.Equal("75", a.Element("PALIWO").Value);
		}

		[Fact]
		public void Wiadomosc_zapisana_a_niepelna_odrzucona()
		{
			// The fifth field is the order, and everything after it is the message text, '#'
			// included.
			Assert.Contains("<RESPONSE>WIADOMOSC PRZEKAZANO</RESPONSE>", serwer.CvImg("SMS", "KOD#7#M4A#8#1001#Auto #2 gotowe, rabat=10%, proszę o fakturę"));
			Assert.Equal("KOD|7|M4A|8|1001", Serwer.Scalar("SELECT CONCAT_WS('|', zrodlo, nadawca, grupa, adresat, zlecenie) FROM CV_CHATS WHERE tresc='Auto #2 gotowe, rabat=10%, proszę o fakturę'"));

			// A message without a numeric order field is rejected.
			Assert.Contains("<RESPONSE>BLAD TRANSMISJI</RESPONSE>", serwer.CvImg("SMS", "KOD#7#M4A#8#Bez zlecenia"));
			// A message with a non-numeric sender is rejected.
			Assert.Contains("<RESPONSE>BLAD TRANSMISJI</RESPONSE>", serwer.CvImg("SMS", "KOD#Jan#M4A#8#1001#Bez nadawcy"));
			// Neither rejected message was stored.
			Assert.Equal("0", Serwer.Scalar("SELECT COUNT(*) FROM CV_CHATS WHERE tresc LIKE 'Bez %'"));
		}

		[Fact]
		public void Komunikator_zlecenia_i_pracownika()
		{
			// stara is seven months back and is expected to be left out of the view.
			string teraz = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), stara = DateTime.Now.AddMonths(-7).ToString("yyyy-MM-dd HH:mm:ss");
			Serwer.Sql("INSERT INTO CV_CHATS (time_rej, nadawca, grupa, adresat, tresc, zrodlo, zlecenie) VALUES " +
				"('" + teraz + "', 10, 'KOD', 8, 'Auto gotowe do odbioru', 'KOD', 4001), ('" + teraz + "', 8, 'KOD', 10, 'Klient dzwonił', 'KOD', 4001), " +
				"('" + teraz + "', 9, 'KOD', 10, 'Podaj klucz dynamometryczny', 'KOD', 0), ('" + teraz + "', 8, 'KOD', 11, 'Inna sprawa', 'KOD', 0), " +
				"('" + stara + "', 10, 'KOD', 8, 'Stara wiadomość', 'KOD', 4001)");

			// The third argument makes employee 10 the viewer; its own message is in the first
			// cell and the received one in the second.
			string html = Serwer.Pole(serwer.CvImg("KOMUNIKATOR", "4001", 10), "KOMUNIKATOR");
			Assert.Contains("Auto gotowe do odbioru", Serwer.Wiersz(html, "Auto gotowe do odbioru")[0]);
			Assert.Contains("Klient dzwonił", Serwer.Wiersz(html, "Klient dzwonił")[1]);
			// The order-4001 view leaves out messages for other orders and old ones.
			Assert.DoesNotContain("Podaj klucz", html);
			Assert.DoesNotContain("Stara wiadomość", html);

			// Order 0 shows all recent messages sent to or from employee 10, whatever their order,
			// and leaves out messages between other employees.
			html = Serwer.Pole(serwer.CvImg("KOMUNIKATOR", "0", 10), "KOMUNIKATOR");
			Assert.Contains("Podaj klucz dynamometryczny", Serwer.Wiersz(html, "Podaj klucz")[0]);
			Assert.Contains("Klient dzwonił", Serwer.Wiersz(html, "Klient dzwonił")[1]);
			Assert.Contains("Adam Mazur", html);
			Assert.DoesNotContain("Inna sprawa", html);
			// That view counts 3 entries: the two about order 4001 and the one from employee 9.
			Assert.Contains("wpisów: <font color=\"red\">3</font>", html);

			serwer.CvImg("SMS", "KOD#7#KOD#8#4002#<b>Pilne</b> klocki");
			// Markup in a stored message is HTML-escaped and framed by </br> in the view.
			Assert.Contains("</br>&lt;b&gt;Pilne&lt;/b&gt; klocki</br>", Serwer.Pole(serwer.CvImg("KOMUNIKATOR", "4002"), "KOMUNIKATOR"));
		}
	}
}

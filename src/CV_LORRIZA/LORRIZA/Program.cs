/*
 * Runs a console HTTP server that reads form-encoded POST bodies and answers two request families:
 * API=InfolineAPI caller lookups, checked against a Visual FoxPro database, and API=CV_IMG
 * requests from a mobile client, served from MySQL. Main loads settings from app_lorriza.config
 * and cv_opc.xml, decrypts the database credentials, builds the connection strings and then blocks
 * in HttpListener. Requests are handled one at a time on that thread. Handlers share static state:
 * the current response, the connection string cs, the parameter row rek_par and the employee cache
 * tb_prac_cv. The HTML reports are strings built by the send_* helpers over the same connection.
 */
using System;
using System.Globalization;
using System.Net;
using System.IO;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;
using System.Data.OleDb;
using System.Security.Cryptography;

namespace CV_LORRIZA
{
	class Program
	{

        /// <summary>
        /// Version text printed at start-up. It is also prefixed to every trace line written by
        /// zap_linia and printed in the footer of the generated HTML reports.
        /// </summary>
        private static string ver = "3.40";
		private static string address = "";
		//---------------------------------------------
		private static Thread	listenThread = null;
		/// <summary>
		/// The single listener instance, created in HttpListener. Worker also starts it and reads
		/// from it.
		/// </summary>
		private static HttpListener	listener        	= null;
		/// <summary>
		/// context, request and response are overwritten by each GetContext call. req_slican and
		/// req_cv_img write to the shared response field, so each handler must finish writing
		/// before the loop accepts the next request.
		/// </summary>
		private static HttpListenerContext	context		= null;
		private static HttpListenerRequest	request		= null;
		private static HttpListenerResponse	response	= null;
		
		/// <summary>
		/// Re-entry flag for zap_linia. While it is true, a further zap_linia call returns at once
		/// and writes nothing.
		/// </summary>
		private static bool _lock = false;
		//---------------------------------------------
		private static string cv_server = "";
        private static string cv_port = "";
        private static string cv_baza = "";
		private static string cv_user = "";
		private static string cv_pass = "";
		/// <summary>
		/// Secondary credentials. Any of these left empty after decryption takes the matching main
		/// value; an empty database name takes the main name plus "_bis".
		/// </summary>
		private static string cv_server_bis = "";
		private static string cv_port_bis = "";
		private static string cv_baza_bis = "";
		private static string cv_user_bis = "";
		private static string cv_pass_bis = "";

		/// <summary>
		/// Employee rows (kod, imie, nazwisko, mac_imei, smart_perm) loaded by check_cv. req_cv_img
		/// uses them to decide whether a request is answered. The table stays empty until the first
		/// refresh succeeds.
		/// </summary>
		private static DataTable tb_prac_cv = new DataTable();
		/// <summary>
		/// Holds the c_opc table that receives cv_opc.xml.
		/// </summary>
		private static DataSet baza;
		private static DataTable tab_par;
		/// <summary>
		/// Key/value parameters pivoted into one row by get_par. It stays null when cv_opc.xml
		/// could not be read or the database could not be opened.
		/// </summary>
		private static DataRow rek_par;
		/// <summary>
		/// Time of the last refresh of rek_par and tb_prac_cv. Starting at MinValue makes the first
		/// CV_IMG request exceed the 15-minute limit, so the refresh runs at once.
		/// </summary>
		private static DateTime time_upd = DateTime.MinValue;

		/// <summary>
		/// Connection string for the main MySQL database, built in Main. Every CV_IMG query,
		/// get_par and check_cv use it.
		/// </summary>
		private static string cs = "";
		/// <summary>
		/// Connection string built from the secondary (_bis) credentials.
		/// </summary>
		private static string cs_dod = "";
		private static string serv_cent = "SLICAN";
		/// <summary>
		/// Working mode. Only the value "VFP" makes req_slican query MGZ.DBC; with any other value
		/// every caller is answered as unknown.
		/// </summary>
		private static string serv_tryb = "VFP";
		/// <summary>
		/// Folder that must contain MGZ.DBC for the caller lookup.
		/// </summary>
		private static string mgz_path = @"c:\obvavan\win_mgz\dane";
		private static string srv_path = @"c:\obvavan\win_srv\dane";
		//IP i PORT serwera
		private static string serv_ip = "192.168.0.2";
		private static string serv_port = "80";
		/// <summary>
		/// Folder for slican.txt, which holds the latest caller, and slican_log.txt, which grows
		/// with every caller. req_slican creates the folder when it is missing.
		/// </summary>
		private static string serv_resp_path = @"c:\temp_lorriza";
		/// <summary>
		/// Folder for the daily trace files written by zap_linia.
		/// </summary>
		private static string serv_trace_path = @"c:\trace_lorriza";
		/// <summary>
		/// Folder expected to contain cv_opc.xml with the encrypted database settings.
		/// </summary>
		private static string cv_system_pth = @"c:\obvavan\cv_system";
		// ------------------------------------------------

        static void Main(string[] args)
		{
			// set the culture
			var ci = (CultureInfo)CultureInfo.CurrentCulture.Clone();
			// Many SQL statements below put dates in as text through ToShortDateString() and
			// DateTime.ToString(). These patterns fix the date part to year-month-day for this
			// thread. All requests run on this thread, so the setting covers every query.
			ci.DateTimeFormat.ShortDatePattern = "yyyy-MM-dd";
			ci.DateTimeFormat.LongDatePattern = "yyyy-MM-dd HH:mm:ss";
			Thread.CurrentThread.CurrentCulture = ci;
			// --------------------------------------
			//adres lokalny naszego serwera
			string app_path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			// The settings file sits next to the executable, not in the standard .exe.config
			// location, so it is opened through a mapped configuration.
			var App_config_File = Path.Combine(app_path, "app_lorriza.config");
			var config = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = App_config_File }, ConfigurationUserLevel.None);

			// Set when any key is missing, so that the file is saved once with the defaults added.
			bool do_save = false;
			try
			{
				// When the key is absent, the indexer returns null and reading .Value throws. The
				// catch then writes the field's current default into the file, so the next start
				// finds every key.
				serv_cent = config.AppSettings.Settings["serv_cent"].Value.ToString().Trim();
			}
			catch
			{
				config.AppSettings.Settings.Add("serv_cent", serv_cent);
				do_save = true;
			}
			try
			{
				serv_tryb = config.AppSettings.Settings["serv_tryb"].Value.ToString().Trim();
			}
			catch
			{
				config.AppSettings.Settings.Add("serv_tryb", serv_tryb);
				do_save = true;
			}
			try
			{
				serv_ip = config.AppSettings.Settings["serv_ip"].Value.ToString().Trim();
			}
			catch
			{
				config.AppSettings.Settings.Add("serv_ip", serv_ip);
				do_save = true;
			}
			try
			{
				serv_port = config.AppSettings.Settings["serv_port"].Value.ToString().Trim();
			}
			catch
			{
				config.AppSettings.Settings.Add("serv_port", serv_port);
				do_save = true;
			}
			try
            {
                serv_resp_path = config.AppSettings.Settings["serv_resp_path"].Value.ToString().Trim();
            }
			catch
			{
				config.AppSettings.Settings.Add("serv_resp_path", serv_resp_path);
				do_save = true;
			}
			try
            {
                serv_trace_path = config.AppSettings.Settings["serv_trace_path"].Value.ToString().Trim();
            }
			catch
			{
				config.AppSettings.Settings.Add("serv_trace_path", serv_trace_path);
				do_save = true;
			}
			try
			{
				mgz_path = config.AppSettings.Settings["mgz_path"].Value.ToString().Trim();
			}
			catch
			{
				config.AppSettings.Settings.Add("mgz_path", mgz_path);
				do_save = true;
			}
			try
			{
				srv_path = config.AppSettings.Settings["srv_path"].Value.ToString().Trim();
			}
			catch
			{
				config.AppSettings.Settings.Add("srv_path", srv_path);
				do_save = true;
			}
			try
			{
				cv_system_pth = config.AppSettings.Settings["cv_system_pth"].Value.ToString().Trim();
			}
			catch
			{
				config.AppSettings.Settings.Add("cv_system_pth", cv_system_pth);
				do_save = true;
			}
			if (do_save)
			{
				// Saves only when at least one default was added, which leaves a complete file
				// untouched.
				config.Save();
			}
			//-------------------------------------
			//Zczytuje dane poależące do konfiguracji bazy
			baza = new DataSet("CV_SYSTEM");

			// The column set must match the elements in cv_opc.xml. ReadXml fills these columns;
			// row 0 is the only row read later.
			tab_par = baza.Tables.Add("c_opc");
			tab_par.Columns.Add("line_adr1", typeof(string));
            tab_par.Columns.Add("line_adr2", typeof(string));
            tab_par.Columns.Add("line_adr3", typeof(string));
            tab_par.Columns.Add("line_adr4", typeof(string));
            tab_par.Columns.Add("line_nip", typeof(string));
            tab_par.Columns.Add("base_adr1", typeof(string));
            tab_par.Columns.Add("base_adr2", typeof(string));
            tab_par.Columns.Add("base_adr3", typeof(string));
            tab_par.Columns.Add("base_nip", typeof(string));
            tab_par.Columns.Add("sq_name", typeof(string));
            tab_par.Columns.Add("sq_port", typeof(string));
            tab_par.Columns.Add("sq_baza", typeof(string));
            tab_par.Columns.Add("sq_user", typeof(string));
            tab_par.Columns.Add("sq_pass", typeof(string));
			tab_par.Columns.Add("sq_name_bis", typeof(string));
			tab_par.Columns.Add("sq_port_bis", typeof(string));
			tab_par.Columns.Add("sq_baza_bis", typeof(string));
			tab_par.Columns.Add("sq_user_bis", typeof(string));
			tab_par.Columns.Add("sq_pass_bis", typeof(string));
			tab_par.Columns.Add("wersja", typeof(string));
            tab_par.Columns.Add("logo", typeof(string));
            tab_par.Columns.Add("logo_tmp", typeof(string));
            tab_par.Columns.Add("logo_firma_info", typeof(string));
            tab_par.Columns.Add("line_konto_PLN", typeof(string));
            tab_par.Columns.Add("line_konto_EUR", typeof(string));
            tab_par.Columns.Add("line_konto_USD", typeof(string));
            tab_par.Columns.Add("oddzial", typeof(string));
            tab_par.Columns.Add("line_num", typeof(string));

			string file_par_init = Path.Combine(cv_system_pth, "cv_opc.xml");
			DataRow rek0 = null;
			if (File.Exists(file_par_init))
			{
				// A malformed file is ignored here. It then shows up as an empty table, and the
				// message below is printed.
				try
				{
					tab_par.ReadXml(file_par_init);
				}
				catch { }
				if (tab_par.Rows.Count == 0)
				{
					Console.WriteLine("Problem z odczytem parametrów...");
				}
				else
				{
					rek0 = tab_par.Rows[0];
				}
			}
			else 
			{
				Console.WriteLine("Brak dostępu do pliku parametrów... (" + file_par_init + ")");
			}
			// Without a row the credentials stay empty, cs stays empty and rek_par stays null.
			// Every later database step then fails to open and returns its empty defaults.
			if (rek0 != null)
			{
				//GET_SERVER_PARAM
				rek0["line_adr1"] = "";
				rek0["line_adr2"] = "";
				rek0["line_adr3"] = "";
				rek0["line_nip"] = "";
				rek0["base_adr1"] = "";
				rek0["base_adr2"] = "";
				rek0["base_adr3"] = "";
				rek0["base_nip"] = "";
				// WAŻNE !!!  TU JEST NIEZBĘDNE DO DZIAŁANIA !!!!!!
				cv_server	= Decrypt(rek0["sq_name"].ToString(), true, "CHANGE_ME");
				cv_port		= rek0["sq_port"].ToString();
				cv_baza		= Decrypt(rek0["sq_baza"].ToString(), true, "CHANGE_ME");
				cv_user		= Decrypt(rek0["sq_user"].ToString(), true, "CHANGE_ME");
				cv_pass		= Decrypt(rek0["sq_pass"].ToString(), true, "CHANGE_ME");

				cv_server_bis = Decrypt(rek0["sq_name_bis"].ToString(), true, "CHANGE_ME");
				cv_port_bis	= rek0["sq_port_bis"].ToString();
				cv_baza_bis	= Decrypt(rek0["sq_baza_bis"].ToString(), true, "CHANGE_ME");
				cv_user_bis	= Decrypt(rek0["sq_user_bis"].ToString(), true, "CHANGE_ME");
				cv_pass_bis	= Decrypt(rek0["sq_pass_bis"].ToString(), true, "CHANGE_ME");

				// Fallbacks for the secondary set. For example, if sq_baza decrypts to "main" and
				// sq_baza_bis is empty, the secondary database becomes "main_bis" on the same
				// server, port, user and password.
				if (cv_server_bis.Length == 0)
				{
					cv_server_bis = cv_server;
				}
				if (cv_baza_bis.Length == 0)
				{
					cv_baza_bis = cv_baza + "_bis";
				}
				if (cv_port_bis.Length == 0)
				{
					cv_port_bis = cv_port;
				}
				if (cv_user_bis.Length == 0)
				{
					cv_user_bis = cv_user;
				}
				if (cv_pass_bis.Length == 0)
				{
					cv_pass_bis = cv_pass;
				}
				// -----------------------
				// zgodność z nową wersją
				string db_name = cv_baza;
				string db_bis = cv_baza_bis;
				// Values are quoted with single quotes. The Port clause is added only when a port
				// is configured, so an empty port leaves the driver's default. For example, a
				// server "db", port "3307", database "x" and user "u" give Server = 'db'; Port =
				// 3307; Database = 'x'; Uid = 'u'; Pwd = '…';
				cs = "Server = '" + cv_server + "'; Database = '" + db_name + "'; Uid = '" + cv_user + "'; Pwd = '" + cv_pass + "';";
				if (cv_port.Length > 0)
				{
					cs = "Server = '" + cv_server + "'; Port = " + cv_port + "; Database = '" + db_name + "'; Uid = '" + cv_user + "'; Pwd = '" + cv_pass + "';";
				}
				cs_dod = "Server = '" + cv_server_bis + "'; Database = '" + db_bis + "'; Uid = '" + cv_user_bis + "'; Pwd = '" + cv_pass_bis + "';";
				if (cv_port_bis.Length > 0)
				{
					cs_dod = "Server = '" + cv_server_bis + "'; Port = " + cv_port_bis + "; Database = '" + db_bis + "'; Uid = '" + cv_user_bis + "'; Pwd = '" + cv_pass_bis + "';";
				}
				// get_par ignores its argument and reads the static cs, so cs must be set before
				// this call.
				rek_par = get_par(cs);
				// -----------------------
			}

			//*** ---------
			FTP_serwer f_srv = new FTP_serwer();
			// Each read sits in its own try. A null rek_par, or a row without the ftp_* key,
			// throws and leaves that FTP field at its default, while the remaining fields are
			// still tried.
			try
			{
				f_srv.serwer = rek_par["ftp_server"].ToString();
			}
			catch { }
			try
			{
				f_srv.user = rek_par["ftp_user"].ToString();
			}
			catch { }
			try
			{
				f_srv.pass = rek_par["ftp_pass"].ToString();
			}
			catch { }
			try
			{
				f_srv.folder = rek_par["ftp_folder"].ToString();
			}
			catch { }
			//-----------------------------------------
			string address = "http://" + serv_ip + ":" + serv_port + "/";
			Console.WriteLine("HTTP SERWER v." + ver + ", " + address);
			Console.WriteLine("- centrala: " + serv_cent + ", tryb pracy: " + serv_tryb);
			Console.WriteLine("- android CV_IMG v.4.xx, tryb pracy: SQL");
			Console.WriteLine("");
			Console.WriteLine("Baza Obvavan-CV_SYSTEM:");
			Console.WriteLine("- Serwer: " + cv_server);
			Console.WriteLine("- Baza: " + cv_baza);
			Console.WriteLine("- Login: " + cv_user);
			Console.WriteLine("- Hasło: ***********");
			Console.WriteLine("Serwer FTP:");
			Console.WriteLine("- Serwer: " + f_srv.serwer);
			Console.WriteLine("- Login: " + f_srv.user);
			Console.WriteLine("- Hasło: ***********");
			Console.WriteLine();
			// Marks a start in today's trace file, creating the file when it does not exist yet.
			zap_linia("START --------------------", 0);
			//*** ---------
			Uri url = new Uri(address);
            // Blocks for as long as the listener runs. ReadKey is reached only after the listener
            // fails to get prefixes or to start.
            HttpListener(new[] { address });
            
            Console.ReadKey(true);
        }
		//*********************************************
		public static void HttpListener(string[] prefixes)
		{
			// Called with one prefix from Main. An empty array is rejected before any listener is
			// created.
			if (prefixes == null || prefixes.Length == 0)
			{
				throw new ArgumentException("Potrzebny adres serwera...");
			}
			// URI prefixes are required, for example
			// "http://127.0.0.1:1234/".
			bool tmp_ok = true;
			string tmp_pf = "";
			// An invalid prefix throws here. tmp_ok then stays false, the loop is skipped and the
			// start-failure message is printed at the end.
			try
			{
				listener = new HttpListener();
				foreach (string s in prefixes)
				{
					tmp_pf = tmp_pf + s + ";  ";
					listener.Prefixes.Add(s);
				}
			}
			catch
			{
				tmp_ok = false;
			}

			// Each pass calls Start again and then serves exactly one request. A throw from Start
			// ends the loop and leads to the failure message.
			while (tmp_ok)
			{
				try
				{
					listener.Start();
				}
				catch
				{
					tmp_ok = false;
				}
				if (!tmp_ok)
				{
					break;
				}
				Console.WriteLine("---------------------------------------------------------------------");
				Console.WriteLine(DateTime.Now.ToString() + " - czekam na zapytania... " + tmp_pf);
				// Note: The GetContext method blocks while waiting for a request.
				context = listener.GetContext();
				request = context.Request;
                response = context.Response;

				// The whole body is read as text and split on '&' and '='. Values are not
				// URL-decoded, so encoded characters reach the handlers as sent.
				string sr = new StreamReader(request.InputStream).ReadToEnd();
				string log_info = "";
				string typ_req = "";
				string input_nr = "";
				string[] FORM_data = sr.Split('&');
				string mc_imei = "";
				int USER_ID = 0;
				for (int i = 0; i < FORM_data.Length; i++)
				{
					string[] tmp = FORM_data[i].Split('=');
					for (int j = 0; j < tmp.Length; j++)
					{
						// Only a pair whose key is exactly "API" sets the request type. For
						// example, "API=CV_IMG&USER=7&MAC=ab:cd" gives typ_req "CV_IMG".
						if (j == 0 && tmp.Length > 0 && tmp[0] == "API" && tmp.Length > 1)
						{
							typ_req = tmp[1];
						}
					}
					// The console log keeps the first pair and any pair that mentions IP or MAC.
					if (i == 0 || FORM_data[i].Contains("IP") || FORM_data[i].Contains("MAC"))
					{
						log_info = log_info + FORM_data[i] + Environment.NewLine;
					}
					// Substring(4) skips "MAC=" and the rest is upper-cased, e.g. "MAC=ab:cd"
					// becomes "AB:CD". The match is on Contains, so any pair holding "MAC"
					// anywhere is cut the same way.
					if (FORM_data[i].Contains("MAC") && FORM_data[i].Length > 4)
					{
						mc_imei = FORM_data[i].Substring(4).ToUpper();
					}
					// Substring(5) skips "USER=". A value that is not an integer leaves USER_ID at
					// 0, which later finds no employee.
					if (FORM_data[i].Contains("USER") && FORM_data[i].Length > 5)
					{
						try
						{
							USER_ID = Convert.ToInt32( FORM_data[i].Substring(5) );
						}
						catch { }
					}
					// The caller number sent with InfolineAPI requests.
					if (tmp[0] == "Calling" && tmp.Length > 1)
					{
						input_nr = tmp[1].Trim();
					}
				}
				Console.WriteLine();
				Console.WriteLine(DateTime.Now.ToString() + " - zapytanie typu: " + typ_req + (input_nr.Length > 0 ? " [" + input_nr + "]" : ""));
				Console.WriteLine(log_info);
				zap_linia(sr.ToString(), 0);

				// Only these two types write a response. For any other value nothing is written to
				// the response and the loop moves on to the next request.
				switch (typ_req)
				{
					case "InfolineAPI":
						req_slican(input_nr);
						break;
					case "CV_IMG":
						req_cv_img(FORM_data, mc_imei, USER_ID);
						break;
                    default:
                        Console.WriteLine(DateTime.Now.ToString() + " - nieznane źródło - nie odesłano odpowiedzi...");
                        break;
                }
			}
			if (!tmp_ok)
			{
				Console.WriteLine(DateTime.Now.ToString() + " - nie udało się uruchomić serwera, wciśnij cokolwiek... ");
				zap_linia("nie udało się uruchomić serwera", 0);
			}
		}

		private static void req_slican(string tel_akt)
		{
			// The default answer for numbers of any length other than 9, and for 9-digit numbers
			// with no matching row.
			string type = "OBCY";
			string str_response;
			byte[] buffer;
			if (tel_akt.Length == 9)
			{
				// slican.txt is overwritten with the latest caller each time, while slican_log.txt
				// keeps every caller.
				string str = tel_akt + " [" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "]";
				if (!Directory.Exists(serv_resp_path))
				{
					Directory.CreateDirectory(serv_resp_path);
				}
				File.WriteAllText(Path.Combine(serv_resp_path, "slican.txt"), str);
				Console.WriteLine(DateTime.Now.ToString() + " - zapisano, sprawdzam bazę (" + mgz_path + ")...");
				File.AppendAllText(Path.Combine(serv_resp_path, "slican_log.txt"), str + Environment.NewLine);

				string numer = "";
				// Reverses the digits, e.g. "123456789" becomes "987654321". The klucze.klucz
				// column is then matched by prefix against the reversed number.
				for (int i = 0; i < 9; i++)
				{
					numer += tel_akt.Substring(9 - i - 1, 1);
				}
				// test DBF
				if (serv_tryb == "VFP")
				{
					string obvavan_db = Path.Combine(mgz_path, "MGZ.DBC");
					if (File.Exists(obvavan_db))
					{
						// Opens the Visual FoxPro database container through the VFPOLEDB
						// provider. The key is passed as an OLE DB parameter with a trailing % for
						// the LIKE match.
						OleDbConnection O_Connection_mgz = new OleDbConnection("Provider=VFPOLEDB.1;Data Source=" + obvavan_db);
						O_Connection_mgz.Open();
						if (O_Connection_mgz.State == ConnectionState.Open)
						{
							OleDbCommand Ocmd_mgz = new OleDbCommand("SELECT vip FROM klucze WHERE klucz LIKE ?", O_Connection_mgz);
							Ocmd_mgz.Parameters.AddWithValue("klucz", numer + "%");
							OleDbDataReader Ord_mgz = Ocmd_mgz.ExecuteReader();
							// Any row makes the caller "NASZ". A vip of 1 makes "VIP" and -1 makes
							// "@", and either stops the scan. A zero, or a value that cannot be
							// converted, keeps scanning, so a later row can still raise the type.
							while (Ord_mgz.Read())
							{
								type = "NASZ";
								int v_tmp = 0;
								try
								{
									v_tmp = Convert.ToInt32(Ord_mgz["vip"]);
								}
								catch { }
								if (v_tmp == 1)
								{
									type = "VIP";
								}
								else if (v_tmp == -1)
								{
									type = "@";
								}
								if (v_tmp != 0)
								{
									break;
								}
							}
							Ord_mgz.Close();
						}
						O_Connection_mgz.Close();
					}
					else
					{
						Console.WriteLine(DateTime.Now.ToString() + " - brak bazy danych w podanej lokalizacji");
					}
				}
				Console.WriteLine(DateTime.Now.ToString() + " - klient typu: " + type);
			}
			str_response = "<InfolineAPI>";
			// Action code: "@" maps to 0, "OBCY" to 2, and "NASZ" or "VIP" to 1. The type text is
			// echoed in Display, and UserTag is always 123.
			str_response += "<Action>" + (type == "@" ? 0 : type == "OBCY" ? 2 : 1) + "</Action>";
			str_response += "<Display>" + type + "</Display>";
			str_response += "<CLIR/>";
			str_response += "<UserTag>123</UserTag>";
			str_response += "</InfolineAPI>";
			// ContentLength64 must be set before the first write. Closing the output stream
			// completes the HTTP response.
			buffer = System.Text.Encoding.UTF8.GetBytes(str_response);
			response.ContentLength64 = buffer.Length;
			Stream output = response.OutputStream;
			output.Write(buffer, 0, buffer.Length);

			output.Close();
			Console.WriteLine(DateTime.Now.ToString() + " - odesłano odpowiedź... (" + buffer.Length.ToString() + " bajtów)");
		}
		private static void req_cv_img(string[] input, string mc_imei, int a_prc)
		{
			// One connection object per request. Each branch below opens and closes it around its
			// own queries.
			MySqlConnection Conn = new MySqlConnection(cs);
			MySqlCommand Cmd = null;
			bool chk = false;

			// Reloads the parameter row and the employee cache at most every 15 minutes. time_upd
			// is reset even when the reload could not connect, so the next attempt waits another
			// 15 minutes.
			if ((DateTime.Now - time_upd).TotalMinutes > 15)
			{
				rek_par = get_par(cs);
				// SPRAWDZAM, CZY PRACOWNIK WYSTĘPUJE W BAZIE CV_PRA ************
				check_cv();                        
				// ********
				time_upd = DateTime.Now;
			}
			// chk == true means the request is refused and gets the TEST answer. It is cleared
			// only for a known employee whose smart_perm is "T".
			DataRow[] found_prac = tb_prac_cv.Select("kod=" + a_prc.ToString());
			if (found_prac.Length != 0 && found_prac[0]["smart_perm"].ToString() == "T")
			{
				chk = false;
			}
			else
			{
				chk = true;
			}
			// Sprawdzam czy dane pasują do pracownika
			if (!chk && (rek_par == null || rek_par["check_imei"].ToString() == "TAK") && found_prac[0]["mac_imei"].ToString().ToUpper() != mc_imei)
			{
				chk = true;
			}
			// ----------------------------
			string outp = "<CV_IMG>";
			if (!chk)
			{
				string req_typ = "", req_typ_det = "";
				int req_prac = 0, sq_grupa = 0;
				DateTime req_data = DateTime.MinValue;

				int req_pozycja = 0, req_zlec = 0;
				string req_marka = "", req_model = "", req_vin = "", req_nr_rej = "";
				string sq_histo = "";
				int prc = 0;
				string req_prac_nazw = "", req_prac_imie = "";
				string req_zlec_type = "", req_zlec_uwag = "";
				int req_zlec_liczn = 0, req_zlec_paliw = 0, req_zlec_klient = 0;

				int req_dep_id = 0;
				DateTime req_dep_data = DateTime.MinValue;
				string req_dep_nazwa = "";
				decimal req_dep_ilosc = 0;
				string req_dep_lokal = "", req_dep_mag = "";

				// Split with a limit of 2 keeps any '=' inside the value. WARTOSC has apostrophes
				// replaced by backticks, and a PRACOWNIK value that is not a number leaves
				// req_prac at 0.
				for (int i = 0; i < input.Length; i++)
				{
					string[] FORM_par = input[i].Split('=', 2);
					if (FORM_par[0] == "RODZAJ" && FORM_par.Length > 1)
					{
						req_typ = FORM_par[1];
					}
					if (FORM_par[0] == "WARTOSC" && FORM_par.Length > 1)
					{
						req_typ_det = FORM_par[1].Replace("'", "`");
					}
					if (FORM_par[0] == "PRACOWNIK" && FORM_par.Length > 1)
					{
						int.TryParse(FORM_par[1], out req_prac);
					}
				}
				//*** WSTĘPNA OBSŁUGA ZAPYTAŃ
				string Cqry = "";
				string sq_val = "";
				switch (req_typ)
				{
					case "ZLECENIE":
						// Order lookup. The employee joined is the requester (req_prac), not one
						// taken from the order. The deposit is the newest active one (status
						// 'AKT', highest dep_id) whose kod_prod equals the plate byte for byte. A
						// non-numeric order number becomes 0.
						Cqry = "SELECT tz.zlecenie, tz.pozycja, tz.data, ";
						Cqry += "tz.typ_zlec, tz.sub_zlec, tz.licznik, tz.paliwo, tz.uwagi, ";
						Cqry += "tp.marka, tp.model, tp.nr_nadwoz, tp.nr_rej,  ";
						Cqry += "tpr.kod, tpr.imie, tpr.nazwisko, tpr.mac_imei, ";
						Cqry += "IFNULL(td.dep_id,0) AS dep_id, IFNULL(td.data,'') AS data_dep, IFNULL(td.nazwa,'') AS nazwa, IFNULL(td.ilosc,0) AS ilosc, IFNULL(td.lokal,'') AS lokal, IFNULL(td.magazyn,'') AS magazyn ";
						Cqry += "FROM SRV_ZLECENIA tz ";
						Cqry += "LEFT JOIN SRV_POJAZDY tp ON tp.pozycja=tz.pozycja ";
						Cqry += "LEFT JOIN CV_PRA tpr ON tpr.kod=" + req_prac + " ";
						Cqry += "LEFT JOIN MGZ_DEPOZYTY td ON td.dep_id=(SELECT dep_id FROM MGZ_DEPOZYTY WHERE BINARY kod_prod=BINARY tp.nr_rej AND status='AKT' ORDER BY dep_id DESC LIMIT 1) ";
						int.TryParse(req_typ_det, out int zlec_nr);
						Cqry += "WHERE tz.zlecenie=" + zlec_nr + " ";
						break;
					case "NUM.REJ.":
						// sprawdzam czy w parametrze jest także VIN (po znaku #)
						string[] parm_nrr = req_typ_det.Split('#');
						Cqry = "SELECT tp.pozycja, tp.marka, tp.model, tp.nr_nadwoz, tp.nr_rej, ";
						Cqry += "IFNULL(tz.zlecenie, 0) AS zlecenie, IFNULL(tz.data, '') AS data, IFNULL(tz.licznik, 0) AS licznik, ";
						Cqry += "IFNULL(tz.typ_zlec, '') AS typ_zlec, IFNULL(tz.sub_zlec, '') AS sub_zlec, IFNULL(tz.licznik, 0) AS licznik, IFNULL(tz.paliwo, 0) AS paliwo, IFNULL(tz.uwagi, '') AS uwagi, ";
						Cqry += "tpr.kod, tpr.imie, tpr.nazwisko, tpr.mac_imei, ";
						Cqry += "IFNULL(td.dep_id,0) AS dep_id, IFNULL(td.data,'') AS data_dep, IFNULL(td.nazwa,'') AS nazwa, IFNULL(td.ilosc,0) AS ilosc, IFNULL(td.lokal,'') AS lokal, IFNULL(td.magazyn,'') AS magazyn ";
						Cqry += "FROM SRV_POJAZDY tp ";
						Cqry += "LEFT JOIN SRV_ZLECENIA tz ON tz.zlecenie=(SELECT zlecenie FROM SRV_ZLECENIA WHERE pozycja=tp.pozycja AND status='N' ORDER BY zlecenie DESC LIMIT 1) ";
						Cqry += "LEFT JOIN CV_PRA tpr ON tpr.kod=" + req_prac + " ";
						Cqry += "LEFT JOIN MGZ_DEPOZYTY td ON td.dep_id=(SELECT dep_id FROM MGZ_DEPOZYTY WHERE BINARY kod_prod=BINARY tp.nr_rej AND status='AKT' ORDER BY dep_id DESC LIMIT 1) ";
						if (parm_nrr.Length >= 2 && parm_nrr[1].Length > 0)
						{
							Cqry += "WHERE tp.nr_nadwoz=@val LIMIT 1";
							sq_val = parm_nrr[1];
						}
						else
						{
							Cqry += "WHERE tp.nr_rej LIKE @val LIMIT 1";
							sq_val = parm_nrr[0] + "%";
						}
						break;
					case "NEW_ZLEC":
						// Expects exactly eight '#' fields:
						// order#type#position#plate#VIN#counter#fuel#remarks. Numeric fields that
						// fail to convert stay 0. A wrong field count leaves every value at its
						// default, but the NEW_ZLEC branch below still runs with those defaults.
						parm_nrr = req_typ_det.Split('#');
						if (parm_nrr.Length != 8)
						{
							Cqry = "";
						}
						else
						{
							try
							{
								req_zlec = Convert.ToInt32(parm_nrr[0]);
							}
							catch { }
							req_zlec_type = parm_nrr[1];
							try
							{
								req_pozycja = Convert.ToInt32( parm_nrr[2]);
							}
							catch { }
							req_nr_rej = parm_nrr[3];
							req_vin = parm_nrr[4];
							try
							{
								req_zlec_liczn = Convert.ToInt32(parm_nrr[5]);
							}
							catch { }
							try
							{
								req_zlec_paliw = Convert.ToInt32(parm_nrr[6]);
							}
							catch { }
							req_zlec_uwag = parm_nrr[7];
						}
						break;
					case "SMS":
						string display_id = "KOD";
						int sender_id = 0;
						string recipient_m4a = "KOD";
						int recipient_id = 0;
						string txt = "";
						//display_id#sender_id#recipient_m4a#recipient_id#sq_grupa#txt
						string[] sms_par = req_typ_det.Split('#');
						if (sms_par.Length >= 6 && int.TryParse(sms_par[1], out sender_id) && int.TryParse(sms_par[3], out recipient_id) && int.TryParse(sms_par[4], out sq_grupa))
						{
							display_id = sms_par[0];
							recipient_m4a = sms_par[2];
							txt = string.Join("#", sms_par, 5, sms_par.Length - 5);

							Cqry = "INSERT INTO CV_CHATS (time_rej, nadawca, grupa, adresat, tresc, time_rec, zrodlo, zlecenie) VALUES (";
							Cqry += "'" + DateTime.Now.ToString() + "', " + sender_id.ToString() + ", @grupa, ";
							Cqry += recipient_id.ToString() + ", @tresc, '" + DateTime.Now.ToString() + "', @zrodlo, ";
							Cqry += sq_grupa.ToString() + ")";
							// The command is only prepared here. The SMS branch below runs it
							// after opening the connection, and only when Cqry is not empty.
							Cmd = new MySqlCommand(Cqry, Conn);
							Cmd.Parameters.AddWithValue("@grupa", recipient_m4a);
							Cmd.Parameters.AddWithValue("@tresc", txt);
							Cmd.Parameters.AddWithValue("@zrodlo", display_id);
						}
						else
						{
							Cqry = "";
						}
						break;
					case "HISTORIA":
						Cqry = "SELECT tp.pozycja, tp.marka, tp.model, tp.nr_nadwoz, tp.nr_rej ";
						Cqry += "FROM SRV_POJAZDY tp ";
						// WARTOSC is the vehicle position. A non-numeric value queries position 0.
						int.TryParse(req_typ_det, out int poz_nr);
						Cqry += "WHERE pozycja=" + poz_nr;
						break;
					case "OBROT":
						// WARTOSC is the employee code whose turnover report is wanted.
						int.TryParse(req_typ_det, out int prc_kod);
						Cqry = "SELECT tp.kod, tp.imie, tp.nazwisko, tp.mac_imei ";
						Cqry += "FROM CV_PRA tp ";
						Cqry += "WHERE tp.kod=" + prc_kod;
						break;
					case "KOMUNIKATOR":
						// Here WARTOSC is an order number. When it is positive, send_prac_chats
						// filters messages by that order instead of by the employee.
						sq_grupa = 0;
						try
						{
							sq_grupa = Convert.ToInt32(req_typ_det);
						}
						catch { }
						Cqry = "SELECT tp.kod, tp.imie, tp.nazwisko, tp.mechanik_SRV, tp.mac_imei ";
						Cqry += "FROM CV_PRA tp ";
						Cqry += "WHERE kod=" + req_prac;
						break;
					case "RTC_HIST":
						prc = 0;
						try
						{
							// WARTOSC is the mechanic code. The query returns up to 1000 clock
							// entries from the last month, newest first.
							prc = Convert.ToInt32(req_typ_det);
						}
						catch { }
						Cqry = "SELECT tc.*, tp.imie, tp.nazwisko, tp.mac_imei, tz.data AS data_zlec, tz.typ_zlec, tz.sub_zlec ";
						Cqry += "FROM SRV_RTC tc ";
						Cqry += "LEFT JOIN CV_PRA tp ON tp.kod=tc.mechanik ";
						Cqry += "LEFT JOIN SRV_ZLECENIA tz ON tz.zlecenie=tc.zlecenie ";
						Cqry += "WHERE tc.mechanik=" + prc + " AND ";
						Cqry += "tc.time_rej>'" + DateTime.Now.AddMonths(-1) + "' ";
						Cqry += "ORDER BY tc.time_rej DESC LIMIT 1000";
						break;
					case "RTC_LOG":
						// WARTOSC is "employee#order#type". Cqry is rebuilt after the if in every
						// case, so a wrong field count still queries the status of order 0.
						string[] logar = req_typ_det.Split('#');
						if (logar.Length != 3)
						{
							Cqry = "";
						}
						else
						{
							try
							{
								prc = Convert.ToInt32(logar[0]);
							}
							catch { }
							try
							{
								req_zlec = Convert.ToInt32(logar[1]);
							}
							catch { }
							req_zlec_type = logar[2];
						}
						Cqry = "SELECT status ";
						Cqry += "FROM SRV_ZLECENIA ";
						Cqry += "WHERE zlecenie=" + req_zlec;
						break;
				}
				//*** ---------
				if (req_typ == "ZLECENIE" || req_typ == "NUM.REJ.")
				{
					try
					{
						Conn.Open();
					}
					catch {}
					if (Conn.State == ConnectionState.Open)
					{
						Cmd= new MySqlCommand(Cqry, Conn);
						// @val is bound for both searches. The ZLECENIE statement does not
						// reference it.
						Cmd.Parameters.AddWithValue("@val", sq_val);
						MySqlDataReader Rdr = Cmd.ExecuteReader();
						if (Rdr.Read())
						{
							try
							{
								req_pozycja = Convert.ToInt32(Rdr["pozycja"]);
							}
							catch { }
							try
							{
								req_zlec = Convert.ToInt32(Rdr["zlecenie"]);
							}
							catch { }
							req_marka = Rdr["marka"].ToString();
							req_model = Rdr["model"].ToString();
							req_vin = Rdr["nr_nadwoz"].ToString();
							req_nr_rej = Rdr["nr_rej"].ToString();
							try
							{
								req_data = Convert.ToDateTime(Rdr["data"]);
							}
							catch { }
							req_prac_imie = Rdr["imie"].ToString();
							req_prac_nazw = Rdr["nazwisko"].ToString();
							req_zlec_type = Rdr["typ_zlec"].ToString();
							try
							{
								req_zlec_liczn = Convert.ToInt32(Rdr["licznik"]);
							}
							catch { }
							try
							{
								req_zlec_paliw = Convert.ToInt32(Rdr["paliwo"]);
							}
							catch { }
							req_zlec_uwag = Rdr["uwagi"].ToString();
							try
							{
								req_dep_id = Convert.ToInt32(Rdr["dep_id"]);
							}
							catch { }
							try
							{
								req_dep_data = Convert.ToDateTime(Rdr["data_dep"]);
							}
							catch { }
							req_dep_nazwa = Rdr["nazwa"].ToString();
							req_dep_lokal = Rdr["lokal"].ToString();
							req_dep_mag = Rdr["magazyn"].ToString();
							try
							{
								req_dep_ilosc = Convert.ToDecimal(Rdr["ilosc"]);
							}
							catch { }
						}
						Rdr.Close();
						Rdr.Dispose();
					}
					Conn.Close();
					// The reply is built by concatenation. Field values are inserted as they come
					// from the database. DEP_ILOSC is rounded to a whole number by "#0", and DATA
					// and DEP_DATA use the short date pattern set in Main.
					outp = outp + "<Order>" + req_typ + "</Order>";
					outp += "<Answer>";
					outp = outp + "<POZYCJA>" + req_pozycja.ToString() + "</POZYCJA>";
					outp = outp + "<ZLECENIE>" + req_zlec.ToString() + "</ZLECENIE>";
					outp = outp + "<TYP_ZLEC>" + req_zlec_type + "</TYP_ZLEC>";
					outp = outp + "<UWAGI>" + req_zlec_uwag + "</UWAGI>";
					outp = outp + "<LICZNIK>" + req_zlec_liczn.ToString() + "</LICZNIK>";
					outp = outp + "<PALIWO>" + req_zlec_paliw.ToString() + "</PALIWO>";
					outp = outp + "<DATA>" + req_data.ToShortDateString() + "</DATA>";
					outp = outp + "<MARKA>" + req_marka + "</MARKA>";
					outp = outp + "<MODEL>" + req_model + "</MODEL>";
					outp = outp + "<VIN>" + req_vin + "</VIN>";
					outp = outp + "<NR_REJ>" + req_nr_rej + "</NR_REJ>";
					outp = outp + "<IMIE>" + req_prac_imie + "</IMIE>";
					outp = outp + "<NAZWISKO>" + req_prac_nazw + "</NAZWISKO>";
					outp = outp + "<DEP_ID>" + req_dep_id.ToString() + "</DEP_ID>";
					outp = outp + "<DEP_DATA>" + req_dep_data.ToShortDateString() + "</DEP_DATA>";
					outp = outp + "<DEP_NAZWA>" + req_dep_nazwa + "</DEP_NAZWA>";
					outp = outp + "<DEP_LOK>" + req_dep_lokal + "</DEP_LOK>";
					outp = outp + "<DEP_MAG>" + req_dep_mag + "</DEP_MAG>";
					outp = outp + "<DEP_ILOSC>" + req_dep_ilosc.ToString("#0") + "</DEP_ILOSC>";
					outp += "</Answer>";
				}
				else if (req_typ == "NEW_ZLEC")
				{
					try
					{
						Conn.Open();
					}
					catch { }
					if (Conn.State == ConnectionState.Open)
					{
						// Position 0 means the client did not know the vehicle. A 17-character VIN
						// is matched exactly, and anything else falls back to a plate prefix. Both
						// parameters are bound although only one is referenced.
						if (req_pozycja == 0)
						{
							Cqry = "SELECT pozycja FROM SRV_POJAZDY WHERE ";
							if (req_vin.Length == 17)
							{
								Cqry = Cqry + "nr_nadwoz=@vin";
							}
							else
							{
								Cqry = Cqry + "nr_rej LIKE @nrr";
							}
							Cmd= new MySqlCommand(Cqry, Conn);
							Cmd.Parameters.AddWithValue("@vin", req_vin);
							Cmd.Parameters.AddWithValue("@nrr", req_nr_rej + "%");
							try
							{
								// A null from ExecuteScalar converts to 0. A DBNull throws and is
								// absorbed, so both cases fall through to creating the vehicle.
								req_pozycja = Convert.ToInt32(Cmd.ExecuteScalar());
							}
							catch { }
							if (req_pozycja == 0)
							{
								Cqry = "INSERT INTO SRV_POJAZDY (nr_rej, nr_nadwoz, time_rej, prac_rej) VALUES (";
								Cqry += "@nrr, @vin, '" + DateTime.Now.ToString() + "', " + req_prac + ")";
								Cmd= new MySqlCommand(Cqry, Conn);
								Cmd.Parameters.AddWithValue("@nrr", req_nr_rej);
								Cmd.Parameters.AddWithValue("@vin", req_vin);
								Cmd.ExecuteNonQuery();
								// A vehicle that is still unknown is inserted with only plate,
								// VIN, time and the requesting employee. Its new auto-increment id
								// becomes the position.
								req_pozycja = (int)Cmd.LastInsertedId;
							}
						}
						if (req_pozycja != 0)
						{
							Cqry = "SELECT * FROM SRV_POJAZDY WHERE pozycja=" + req_pozycja;
							Cmd= new MySqlCommand(Cqry, Conn);
							MySqlDataReader Rdr = Cmd.ExecuteReader();
							if (Rdr.Read())
							{
								req_marka = Rdr["marka"].ToString();
								req_model = Rdr["model"].ToString();
								req_vin = Rdr["nr_nadwoz"].ToString();
								req_nr_rej = Rdr["nr_rej"].ToString();
								try
								{
									// The vehicle's owner is used as owner, buyer and payer of a
									// newly created order.
									req_zlec_klient = Convert.ToInt32(Rdr["wlasciciel"]);
								}
								catch { }
							}
							Rdr.Close();
							Rdr.Dispose();
						}
						// Order 0 creates a new open order (status 'N', service 1, today's date)
						// and takes its auto-increment id.
						if (req_zlec == 0)
						{
							Cqry = "INSERT INTO SRV_ZLECENIA (typ_zlec, pozycja, licznik, uwagi, ";
							Cqry += "serwis, data, status, time_rej, prac_rej, nr_rej, paliwo, wlasciciel, nabywca, platnik) VALUES (";
							Cqry += "@typ, " + req_pozycja + ", " + req_zlec_liczn + ", @uwag, ";
							Cqry += "1, '" + DateTime.Now.ToShortDateString() + "', 'N', '" + DateTime.Now.ToString() + "', " + req_prac + ", @nrr, " + req_zlec_paliw + ", ";
							Cqry += req_zlec_klient + ", " + req_zlec_klient + ", " + req_zlec_klient + ")";
							Cmd= new MySqlCommand(Cqry, Conn);
							Cmd.Parameters.AddWithValue("@typ", req_zlec_type);
							Cmd.Parameters.AddWithValue("@uwag", req_zlec_uwag);
							Cmd.Parameters.AddWithValue("@nrr", req_nr_rej);
							Cmd.ExecuteNonQuery();
							req_zlec = (int)Cmd.LastInsertedId;
						}
						// Runs for both new and resumed orders, so the counter, fuel and remarks
						// sent by the client always overwrite the stored values. The stored row is
						// then read back for the reply.
						if (req_zlec != 0)
						{
							// przy wznawianiu zlecenia...
							Cqry = "UPDATE SRV_ZLECENIA SET ";
							Cqry += "licznik=" + req_zlec_liczn + ", ";
							Cqry += "paliwo=" + req_zlec_paliw + ", ";
							Cqry += "uwagi=@uwag ";
							Cqry += "WHERE zlecenie=" + req_zlec;
							Cmd= new MySqlCommand(Cqry, Conn);
							Cmd.Parameters.AddWithValue("@uwag", req_zlec_uwag);
							Cmd.ExecuteNonQuery();
							// -----------------------------
							Cqry = "SELECT zlecenie, nr_rej, data, typ_zlec, licznik, paliwo, uwagi FROM SRV_ZLECENIA ";
							Cqry += "WHERE zlecenie=" + req_zlec;
							Cmd= new MySqlCommand(Cqry, Conn);
							MySqlDataReader Rdr = Cmd.ExecuteReader();
							if (Rdr.Read())
							{
								req_nr_rej = Rdr["nr_rej"].ToString();
								req_data = Convert.ToDateTime(Rdr["data"]);
								try
								{
									req_data = Convert.ToDateTime(Rdr["data"]);
								}
								catch { }
								req_zlec_type = Rdr["typ_zlec"].ToString();
								try
								{
									req_zlec_liczn = Convert.ToInt32(Rdr["licznik"]);
								}
								catch { }
								try
								{
									req_zlec_paliw = Convert.ToInt32(Rdr["paliwo"]);
								}
								catch { }
								req_zlec_uwag = Rdr["uwagi"].ToString();
							}
							Rdr.Close();
							Rdr.Dispose();
						}
						// Fills in the requester's name for the reply, whether or not an order was
						// found.
						Cqry = "SELECT imie, nazwisko FROM CV_PRA WHERE kod=" + req_prac;
						Cmd= new MySqlCommand(Cqry, Conn);
						MySqlDataReader Rdr3 = Cmd.ExecuteReader();
						if (Rdr3.Read())
						{
							req_prac_imie = Rdr3["imie"].ToString();
							req_prac_nazw = Rdr3["nazwisko"].ToString();
						}
						Rdr3.Close();
						Rdr3.Dispose();
					}
					Conn.Close();
					outp = outp + "<Order>" + req_typ + "</Order>";
					outp += "<Answer>";
					outp = outp + "<POZYCJA>" + req_pozycja.ToString() + "</POZYCJA>";
					outp = outp + "<ZLECENIE>" + req_zlec.ToString() + "</ZLECENIE>";
					outp = outp + "<TYP_ZLEC>" + req_zlec_type + "</TYP_ZLEC>";
					outp = outp + "<UWAGI>" + req_zlec_uwag + "</UWAGI>";
					outp = outp + "<LICZNIK>" + req_zlec_liczn.ToString() + "</LICZNIK>";
					outp = outp + "<PALIWO>" + req_zlec_paliw.ToString() + "</PALIWO>";
					outp = outp + "<DATA>" + req_data.ToShortDateString() + "</DATA>";
					outp = outp + "<MARKA>" + req_marka + "</MARKA>";
					outp = outp + "<MODEL>" + req_model + "</MODEL>";
					outp = outp + "<VIN>" + req_vin + "</VIN>";
					outp = outp + "<NR_REJ>" + req_nr_rej + "</NR_REJ>";
					outp = outp + "<IMIE>" + req_prac_imie + "</IMIE>";
					outp = outp + "<NAZWISKO>" + req_prac_nazw + "</NAZWISKO>";
					outp += "</Answer>";
				}
				else if (req_typ == "SMS")
				{
					outp = outp + "<Order>" + req_typ + "</Order>";
					outp += "<Answer>";
					//*** OBSŁUGA BD
					if (Cqry.Length > 0)
					{
						try
						{
							Conn.Open();
						}
						catch { }
						if (Conn.State == ConnectionState.Open)
						{
							Cmd.ExecuteNonQuery();
							outp += "<RESPONSE>WIADOMOSC PRZEKAZANO</RESPONSE>";
						}
						else
						{
							outp += "<RESPONSE>BLAD TRANSMISJI</RESPONSE>";
						}
						Conn.Close();
					}
					else
					{
						outp += "<RESPONSE>BLAD TRANSMISJI</RESPONSE>";
					}
					outp += "</Answer>";
				}
				else if (req_typ == "HISTORIA")
				{
					try
					{
						Conn.Open();
					}
					catch { }
					if (Conn.State == ConnectionState.Open)
					{
						Cmd= new MySqlCommand(Cqry, Conn);
						MySqlDataReader Rdr = Cmd.ExecuteReader();
						if (Rdr.Read())
						{
							req_pozycja = Convert.ToInt32(Rdr["pozycja"]);
							req_vin = Rdr["nr_nadwoz"].ToString();
							req_nr_rej = Rdr["nr_rej"].ToString();
							req_marka = Rdr["marka"].ToString();
							req_model = Rdr["model"].ToString();
							// req_typ_det is reused to carry "make model" as the description line
							// of the report.
							req_typ_det = req_marka + " " + req_model;
						}
						Rdr.Close();
						Rdr.Dispose();

						sq_histo = "";

						if (req_pozycja > 0)
						{
							// ..................
							sq_histo = send_one_poj(Conn, req_pozycja, req_vin, req_nr_rej, req_typ_det);
							// ..................
						}
					}
					Conn.Close();
					outp = outp + "<Order>" + req_typ + "</Order>";
					outp += "<Answer>";
					outp = outp + "<POZYCJA>" + req_pozycja.ToString() + "</POZYCJA>";
					outp = outp + "<MARKA>" + req_marka + "</MARKA>";
					outp = outp + "<MODEL>" + req_model + "</MODEL>";
					outp = outp + "<VIN>" + req_vin + "</VIN>";
					outp = outp + "<NR_REJ>" + req_nr_rej + "</NR_REJ>";
					outp = outp + "<HISTORIA>" + sq_histo + "</HISTORIA>";
					outp += "</Answer>";
				}
				else if (req_typ == "OBROT")
				{
					try
					{
						Conn.Open();
					}
					catch { }
					if (Conn.State == ConnectionState.Open)
					{
						Cmd= new MySqlCommand(Cqry, Conn);
						MySqlDataReader Rdr = Cmd.ExecuteReader();
						if (Rdr.Read())
						{
							prc = Convert.ToInt32(Rdr["kod"]);
							req_prac_imie = Rdr["imie"].ToString();
							req_prac_nazw = Rdr["nazwisko"].ToString();
							req_typ_det = req_prac_imie + " " + req_prac_nazw;
						}
						Rdr.Close();
						Rdr.Dispose();

						// The report covers the first day of the current month to today.
						DateTime dt = DateTime.Now.Date;
						DateTime d1 = new DateTime(dt.Year, dt.Month, 1);

						sq_histo = "";

						if (prc > 0)
						{
							// ..................
							sq_histo = send_one_prac(Conn, prc, req_typ_det, d1, dt);
							// ..................
						}
					}
					Conn.Close();
					outp = outp + "<Order>" + req_typ + "</Order>";
					outp += "<Answer>";
					outp = outp + "<OBROT>" + sq_histo + "</OBROT>";
					outp += "</Answer>";
				}
				else if (req_typ == "KOMUNIKATOR")
				{
					try
					{
						Conn.Open();
					}
					catch { }
					if (Conn.State == ConnectionState.Open)
					{
						Cmd= new MySqlCommand(Cqry, Conn);
						MySqlDataReader Rdr = Cmd.ExecuteReader();
						if (Rdr.Read())
						{
							prc = Convert.ToInt32(Rdr["kod"]);
							req_prac_imie = Rdr["imie"].ToString();
							req_prac_nazw = Rdr["nazwisko"].ToString();
							// The employee's full name becomes the description line in the chat
							// report.
							req_typ_det = req_prac_imie + " " + req_prac_nazw;
						}
						Rdr.Close();
						Rdr.Dispose();

						sq_histo = "";

						if (prc > 0)
						{
							// ..................
							sq_histo = send_prac_chats(Conn, prc, sq_grupa, req_typ_det, DateTime.Now.AddMonths(-6));
							// ..................
						}
					}
					Conn.Close();
					outp = outp + "<Order>" + req_typ + "</Order>";
					outp += "<Answer>";
					outp = outp + "<KOMUNIKATOR>" + sq_histo + "</KOMUNIKATOR>";
					outp += "</Answer>";
				}
				else if (req_typ == "RTC_LOG")
				{
					string req_status = "";
					// An order number is "special" when its zero-padded six-digit form starts with
					// 999. For example, 999000 gives "999" and 42 gives "000042", whose first
					// three characters are "000".
					bool isOfs = req_zlec.ToString("000000").Substring(0, 3) == "999";
					try
					{
						Conn.Open();
					}
					catch { }
					if (Conn.State == ConnectionState.Open)
					{
						Cmd= new MySqlCommand(Cqry, Conn);
						MySqlDataReader Rdr = Cmd.ExecuteReader();
						if (Rdr.Read())
						{
							req_status = Rdr["status"].ToString();
						}
						Rdr.Close();
						Rdr.Dispose();
						// *** TEST AKTYWNOŚCI (i uzupełnienia w zleceniu, gdy put=Z )
						if (req_status == "N" | isOfs)
						{
							sq_histo = send_prac_rtc(Conn, prc, req_zlec, req_zlec_type);
						}
						else
						{
							sq_histo = "ZLECENIE NIEAKTYWNE";
						}
					}
					Conn.Close();

					outp = outp + "<Order>" + req_typ + "</Order>";
					outp += "<Answer>";
					outp = outp + "<RTC_LOG>" + sq_histo + "</RTC_LOG>";
					outp += "</Answer>";
				}
				else if (req_typ == "RTC_HIST")
				{
					try
					{
						Conn.Open();
					}
					catch { }
					if (Conn.State == ConnectionState.Open)
					{
						MySqlDataAdapter Ada = new MySqlDataAdapter(Cqry, Conn);
						DataTable Tbm = new DataTable();
						// The whole clock history is loaded first and then rendered by
						// send_prac_hst.
						Ada.Fill(Tbm);
						Ada.Dispose();
						// ..................
						sq_histo = send_prac_hst(Conn, prc, req_zlec, Tbm);
						// ..................
					}
					Conn.Close();
					outp = outp + "<Order>" + req_typ + "</Order>";
					outp += "<Answer>";
					outp = outp + "<RTC_HIST>" + sq_histo + "</RTC_HIST>";
					outp += "</Answer>";
				}
				else
				{
					// Unknown request types get the same TEST answer as refused requests.
					outp += "<Order>TEST</Order>";
					outp += "<Answer><POZYCJA>0</POZYCJA></Answer>";
				}
				outp += "</CV_IMG>";
				// Only the order-related replies are written to the trace file.
				if (req_typ == "ZLECENIE" || req_typ == "NUM.REJ." || req_typ == "NEW_ZLEC")
				{
					zap_linia(outp, 0);
				}
			}
			else
			{
				outp += "<Order>TEST</Order>";
				outp += "<Answer><POZYCJA>0</POZYCJA></Answer>";
				outp += "</CV_IMG>";
			}
			// Sent as UTF-8. ContentLength64 is set before the write, and closing the stream ends
			// the response.
			byte[] buffer = System.Text.Encoding.UTF8.GetBytes(outp);
			response.ContentLength64 = buffer.Length;
			Stream output = response.OutputStream;
			output.Write(buffer, 0, buffer.Length);
			output.Close();
			Console.WriteLine(DateTime.Now.ToString() + " - odesłano odpowiedź... (bajtów: " + buffer.Length.ToString() + ")");
		}
		//*********************
		private static string send_one_poj(MySqlConnection sc, int pz, string nrn, string nrr, string ops)
		{
			// Invoices older than 48 months are left out, along with invoices not tied to an order
			// (zlecenie 0). The newest come first.
			int MONTHS_AGO = 48;
			DateTime d = DateTime.Now.AddMonths(-MONTHS_AGO);
			// wydania z faktur...
			string Cqry = "SELECT tf.fak_id, tf.data, tf.time_rej, tf.rodzaj, tf.faktura, tf.rok, tf.opis, tf.nabywca, tf.zlecenie, tf.wartosc, tf.vat, tf.waluta, tf.wart_u, tf.wart_m, tf.wart_obc, ";
			Cqry += "tz.data AS zlec_data, tz.licznik ";
			Cqry += "FROM SRV_FAKTURY tf ";
			Cqry += "LEFT JOIN SRV_ZLECENIA tz ON tz.zlecenie=tf.zlecenie ";
			Cqry += "WHERE tf.pozycja=" + pz.ToString() + " AND tf.data>'" + d.ToShortDateString() + "' AND tf.zlecenie<>0 ";
			Cqry += "ORDER BY tf.data DESC";
			MySqlDataAdapter Ada = new MySqlDataAdapter(Cqry, sc);
			DataTable Tbh = new DataTable();
			Ada.Fill(Tbh);
			//*** HTML od nowa i juz
			string str = "<html>";
			str += "<head>";
			str += "<title>HISTORIA_" + pz.ToString() + "</title>";
			str += "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"/>";
			str += "<meta http-equiv=\"Content-Language\" content=\"pl\">";
			str += "<style type=\"text/css\">";
			str += ".ws6 {font-size: 8px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws7 {font-size: 9.3px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws8 {font-size: 11px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws9 {font-size: 12px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws10 {font-size: 13px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws11 {font-size: 15px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws12 {font-size: 16px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws14 {font-size: 19px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws16 {font-size: 21px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws18 {font-size: 24px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws20 {font-size: 27px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += "</style>";
			str += "</head>";

			str += "<body>";
			str += "</br>";
			str += "<font class=\"ws12\" color=\"Black\">Historia serwisowa pojazdu: </font><font class=\"ws9\" color=\"gray\">ID: " + pz.ToString() + "</font>";
			str += "</br>";
			str += "<font class=\"ws9\" color=\"gray\">Numer rejestracyjny: </font>";
			str += "<font class=\"ws12\" color=\"Black\">" + nrr + "</font>";
			str += "</br>";
			str += "<font class=\"ws9\" color=\"gray\">VIN: </font>";
			str += "<font class=\"ws12\" color=\"Black\">" + nrn + "</font>";
			str += "</br>";
			str += "<font class=\"ws9\" color=\"gray\">Opis: </font>";
			str += "<font class=\"ws12\" color=\"Black\">" + ops + "</font>";
			str += "</br>";
			str += "<font class=\"ws8\" color=\"gray\">";
			str += "Wygenerowano dnia: <font color=\"red\">" + DateTime.Now.ToString() + "</font></br>";
			str += "przy pomocy programu CV_LORRIZA v." + ver + "</br>";
			str += "(faktury po dniu: " + d.ToShortDateString() + ")";
			str += "</br>";
			// For each invoice, a header with the document id and the order's date and mileage is
			// followed by a line table from send_one_fak.
			for (int i = 0; i < Tbh.Rows.Count; i++)
			{
				DataRow r1 = Tbh.Rows[i];
				int p1 = Convert.ToInt32(r1["faktura"]);
				int rk = Convert.ToInt32(r1["rok"]);
				string ops_doc = r1["opis"].ToString();
				string typ_doc = r1["rodzaj"].ToString();
				// The id joins type, number, year padded to two digits and the optional
				// description. For example, "FV", 12, 5 and an empty description give "FV/12/05".
				string id_doc = typ_doc + "/" + p1.ToString() + "/" + rk.ToString("00") + (ops_doc.Length > 0 ? "/" + ops_doc : "");
				int fak_id = Convert.ToInt32(r1["fak_id"]);
				int zlecenie = Convert.ToInt32(r1["zlecenie"]);
				DateTime dat = Convert.ToDateTime(r1["data"]);
				DateTime ins = Convert.ToDateTime(r1["time_rej"]);
				decimal koszt = 0;
				DateTime zlec_dat = Convert.ToDateTime(r1["zlec_data"]);
				int zlec_lic = Convert.ToInt32(r1["licznik"]);
				// *****
				str += "</br>";
				str += "Faktura: " + id_doc + " z dnia: " + dat.ToShortDateString() + "</br>";
				str += "Wg zlecenia: " + zlecenie.ToString() + ", z dnia: " + zlec_dat.ToShortDateString() + ", przebieg: " + zlec_lic.ToString();
				// *****
				str += "<table>";
				str += "<thead>";
				str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Gray\">";
				str += "<td><div align=\"center\"><font class=\"ws9\">Lp.</font></div></td>";
				str += "<td><div align=\"center\"><font class=\"ws9\">Opis</font></div></td>";
				str += "<td><div align=\"center\"><font class=\"ws9\">Ilość</font></div></td>";
				str += "<td><div align=\"center\"><font class=\"ws9\">Cena netto</font></div></td>";
				str += "<td><div align=\"center\"><font class=\"ws9\">Wartość usług</font></div></td>";
				str += "<td><div align=\"center\"><font class=\"ws9\">Wartość materiałów</font></div></td>";
				str += "<td><div align=\"center\"><font class=\"ws9\">Koszt własny</font></div></td>";
				str += "</tr>";
				str += "</thead>";
				str += "<tbody>";
				// koszt is always 0 here, so send_one_fak never adds its non-invoiced cost row for
				// these tables.
				str += send_one_fak(sc, fak_id, dat, ins, koszt);
				str += "</tbody>";
				str += "</br>";
				str += "</table>";
				str += "</br>";
			}
			// *****
			str += "</br>";
			str += "<font class=\"ws8\" color=\"gray\">" + "KONIEC LISTY (" + nrr + "): <font color=\"red\">" + DateTime.Now.ToString();
			str += "</br>";
			str += "</br>";
			str += "</br>";
			str += "</br>";
			str += "</body></html>";

			return str;
		}
		private static string send_one_fak(MySqlConnection sc, int fid, DateTime dt, DateTime tr, decimal kst)
		{
			// The display filter is fixed at "RZ". Service and material columns and totals are
			// shown, while the own-cost column and its total only print when the filter is exactly
			// "Z", so they stay blank.
			string flt = "RZ";
			// Lines are matched to the invoice by fak_id and by the invoice date and registration
			// time written as culture-formatted text, so the textual form must match how the
			// database compares these columns.
			string Cqry = "SELECT licz_porz, kod, opis, indeks, ilosc, cenar, waluta_r, cenaz FROM SRV_OBROTY WHERE fak_id=" + fid.ToString() + " AND data='" + dt.ToShortDateString() + "' AND time_rej='" + tr.ToString() + "' ORDER BY licz_porz";
			MySqlDataAdapter Ada = new MySqlDataAdapter(Cqry, sc);
			DataTable Tbh = new DataTable();
			Ada.Fill(Tbh);
			string lp = "";
			int ll = 0;
			int ld = Tbh.Rows.Count;
			decimal su, sr, sz;
			su = 0;
			sr = 0;
			sz = 0;
			for (int j = 0; j < ld; j++)
			{
				DataRow r2 = Tbh.Rows[j];
				string opis = r2["opis"].ToString().Trim();
				decimal ilosc = Convert.ToDecimal(r2["ilosc"]);
				decimal cenar = Convert.ToDecimal(r2["cenar"]); 
				decimal cenaz = Convert.ToDecimal(r2["cenaz"]);
				int typ_m = 0;
				try
				{
					typ_m = Convert.ToInt32(r2["indeks"]);
				}
				catch { }
				// A non-zero indeks marks a material line and zero a service line. For example,
				// quantity 2 at a unit price of 50 with indeks 0 gives a service value of 100.00
				// and a material value of 0.
				decimal wrt = typ_m != 0 ? 0 : ilosc * cenar;
				decimal wrm = typ_m == 0 ? 0 : ilosc * cenar;
				decimal wrz = ilosc * cenaz;
				su += wrt;
				sr += wrm;
				sz += wrz;
				string t_wrt = wrt != 0 && "RZ".Contains(flt) ? wrt.ToString("0.00") : "";
				string t_wrm = wrm != 0 && "RZ".Contains(flt) ? wrm.ToString("0.00") : "";
				string t_wrz = wrz != 0 && flt == "Z" ? wrz.ToString("0.00") : "";
				lp += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"WhiteSmoke\" >";
				// The ordinal is incremented inline, so the numbering starts at 1.
				lp += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\">" + (++ll) + "</font></div></td>";
				lp += "<td width=\"600\"><font class=\"ws9\">" + opis + "</font></td>";
				lp += "<td width=\"50\"><div align=\"right\"><font class=\"ws9\">" + ilosc.ToString("0.0") + "</font></div></td>";
				lp += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\">" + cenar.ToString("0.00") + "</font></div></td>";
				lp += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\">" + t_wrt + "</font></div></td>";
				lp += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\">" + t_wrm + "</font></div></td>";
				lp += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\">" + t_wrz + "</font></div></td>";
				lp += "</tr>";
			}
			if (kst != 0 && flt == "Z")
			{
				sz += kst;
				lp += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"WhiteSmoke\" >";
				lp += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
				lp += "<td width=\"600\"><div align=\"right\"><font class=\"ws9\">wydania niefakturowane</font></div></td>";
				lp += "<td width=\"50\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
				lp += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
				lp += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
				lp += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
				lp += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\">" + kst.ToString("0.00") + "</font></div></td>";
				lp += "</tr>";
			}
			lp += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"LightGray\" >";
			lp += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			lp += "<td width=\"600\"><div align=\"right\"><font class=\"ws9\">RAZEM</font></div></td>";
			lp += "<td width=\"50\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			lp += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			lp += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\">" + ("RZ".Contains(flt) ? su.ToString("0.00") : "") + "</font></div></td>";
			lp += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\">" + ("RZ".Contains(flt) ? sr.ToString("0.00") : "") + "</font></div></td>";
			lp += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\">" + (flt == "Z" ? sz.ToString("0.00") : "") + "</font></div></td>";
			lp += "</tr>";
			return lp;
		}
		private static string send_one_prac(MySqlConnection sc, int prc, string prco, DateTime d1, DateTime d2)
		{
			decimal tot_rbg2 = 0;
			decimal tot_zam = 0, tot_zam_detal = 0, tot_zam_rbg = 0;
			decimal tot_tok = 0, tot_tok_detal = 0, tot_tok_rbg = 0;
			decimal tot_old = 0, tot_old_detal = 0, tot_old_rbg = 0;
			// "AKT" gathers the period's invoiced lines into akt_zam and the currently open order
			// lines into akt_tok. The previous month's saved figures come back in old_tok.
			Obrot obr = get_prac_obr(sc, prc, d1, d2, "AKT");
			for (int i = 0; i < obr.akt_zam.Count; i++)
			{
				One_obrot o = obr.akt_zam[i];
				tot_zam += o.kwota;
				tot_zam_detal += o.udzial;
				tot_zam_rbg += o.rbg;
				tot_rbg2 += o.udzial;
			}
			for (int i = 0; i < obr.akt_tok.Count; i++)
			{
				One_obrot o = obr.akt_tok[i];
				tot_tok += o.kwota;
				tot_tok_detal += o.udzial;
				tot_tok_rbg += o.rbg;
				tot_rbg2 += o.udzial;
			}
			// rozliczane zlecenia
			for (int i = 0; i < obr.old_tok.Count; i++)
			{
				One_obrot o = obr.old_tok[i];
				// Saved figures from the previous month are subtracted. For example, invoiced
				// shares of 100 plus in-progress 40 minus a saved 30 give a tot_rbg2 of 110.
				tot_old -= o.kwota;
				tot_old_detal -= o.udzial;
				tot_old_rbg -= o.rbg;
				tot_rbg2 -= o.udzial;
			}
			// HTML
			string str = "<html>";
			str += "<head>";
			str += "<title>HISTORIA_" + prc.ToString() + "</title>";
			str += "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"/>";
			str += "<meta http-equiv=\"Content-Language\" content=\"pl\">";
			str += "<style type=\"text/css\">";
			str += ".ws6 {font-size: 8px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws7 {font-size: 9.3px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws8 {font-size: 11px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws9 {font-size: 12px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws10 {font-size: 13px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws11 {font-size: 15px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws12 {font-size: 16px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws14 {font-size: 19px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws16 {font-size: 21px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws18 {font-size: 24px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws20 {font-size: 27px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += "</style>";
			str += "</head>";

			str += "<body>";
			str += "</br>";
			str += "<font class=\"ws12\" color=\"Black\">Obrót pracownika: </font><font class=\"ws9\" color=\"gray\">ID: [" + prc.ToString() + "]</font>";
			str += "</br>";
			str += "<font class=\"ws9\" color=\"gray\">Opis: </font>";
			str += "<font class=\"ws12\" color=\"Black\">" + prco + "</font>";
			str += "</br>";
			str += "</br>";
			str += "<font class=\"ws8\" color=\"gray\">";
			str += "Wygenerowano dnia: <font color=\"red\">" + DateTime.Now.ToString() + "</font></br>";
			str += "przy pomocy programu CV_LORRIZA v." + ver;
			str += "</font></br>";
			str += "<font class=\"ws10\" color=\"gray\">Za okres: <font color=\"red\">" + d1.ToShortDateString() + "</font> do: <font color=\"red\">" + d2.ToShortDateString() + "</font>";
			str += "</br>";
			str += "</br>";
			str += "</br>";
			// Pass 0 lists invoiced orders from tab_zam and pass 1 lists open orders from tab_tok,
			// with a red label. ToTable(true, …) keeps one row per distinct order and vehicle
			// combination.
			for (int z=0; z<2; z++)
			{
				DataTable tb_zlec = z==0 ? obr.tab_zam : obr.tab_tok;
				DataView v1 = new DataView(tb_zlec);
				DataTable tb_nums = tb_zlec.DefaultView.ToTable(true, "zlecenie", "data_zlec", "typ_zlec", "sub_zlec", "pozycja", "nr_nadwoz", "nr_rej", "marka", "model", "wersja");
				for (int k = 0; k<tb_nums.Rows.Count; k++)
				{
					DataRow rw = tb_nums.Rows[k];
					int pozycja = 0;
					int.TryParse(rw["pozycja"].ToString(), out pozycja);
					string vin = rw["nr_nadwoz"].ToString().Trim();
					string nrr = rw["nr_rej"].ToString().Trim();
					string marka = rw["marka"].ToString().Trim() + " " + rw["model"].ToString().Trim() + " " + rw["wersja"].ToString().Trim();
					int zlec = 0;
					int.TryParse(rw["zlecenie"].ToString(), out zlec);
					DateTime dat_zlec = DateTime.MinValue;
					try
					{
						dat_zlec = Convert.ToDateTime(rw["data_zlec"]);
					}
					catch { }
					string typ_zlec = rw["typ_zlec"].ToString().Trim();
					string sub_zlec = rw["sub_zlec"].ToString().Trim();
					// *****
					str +="</br>";
					if (z==0)
					{
						str += "<font class=\"ws9\" color=\"gray\">Zlecenie: </font><font class=\"ws12\" color=\"Black\">" + zlec.ToString("000000") + "-" + typ_zlec + ":" + sub_zlec + "</font>";
					}
					else
					{
						str += "<font class=\"ws9\" color=\"Red\">Zlecenie: </font><font class=\"ws12\" color=\"Black\">" + zlec.ToString("000000") + "-" + typ_zlec + ":" + sub_zlec + "</font>";
					}
					str += "<font class=\"ws9\" color=\"gray\">, z dnia: </font><font class=\"ws12\" color=\"Black\">" + dat_zlec.ToShortDateString() + "</font>";
					str += "</br>";
					str += "<font class=\"ws9\" color=\"gray\">Numer rejestracyjny: </font><font class=\"ws12\" color=\"Black\">" + nrr + "</font>";
					str += "</br>";
					str += "<font class=\"ws9\" color=\"gray\">VIN: </font><font class=\"ws12\" color=\"Black\">" + vin + "</font>";
					str += "</br>";
					str += "<font class=\"ws9\" color=\"gray\">Opis: </font><font class=\"ws12\" color=\"Black\">" + marka + "</font>";
					str += "</br>";
					// Adds the line table for this order. Its first row supplies the invoice
					// header, which is shown only in pass 0.
					str += add_one_zlec(tb_zlec, zlec, z, true);
					str += "</br>";
					str += "</br>";
				}
			}
			//*****
			str += "<font class=\"ws10\" color=\"gray\">Razem w okresie: <font color=\"red\">" + d1.ToShortDateString() + "</font> do: <font color=\"red\">" + d2.ToShortDateString() + "</font>";
			// wszystkie rodzaje obrotów w jednym!
			str += "<table>";
			str += "<thead>";
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Gray\" >";
			str += "<td><div align=\"center\"><font class=\"ws9\">Lp.</font></div></td>";
			str += "<td><div align=\"center\"><font class=\"ws9\">Opis</font></div></td>";
			str += "<td><div align=\"center\"><font class=\"ws9\">rbg</font></div></td>";
			str += "<td><div align=\"center\"><font class=\"ws9\">obrót netto</font></div></td>";
			str += "<td><div align=\"center\"><font class=\"ws9\">udział</font></div></td>";
			str += "</tr>";
			str += "</thead>";
			str += "<tbody>";
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"LightGray\" >";
			str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			str += "<td width=\"100\"><div align=\"right\"><font class=\"ws9\">RAZEM</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_zam_rbg.ToString("0.000") + "</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_zam.ToString("0.00") + "</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_zam_detal.ToString("0.00") + "</font></div></td>";
			str += "</tr>";
			for (int i = 0; i < obr.akt_zam.Count; i++)
			{
				One_obrot o = obr.akt_zam[i];
				string stw = o.stawka;
				decimal odt = o.kwota;
				decimal rbg = o.udzial;
				if (odt != 0 || rbg != 0)
				{
					str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"LightGray\" >";
					str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
					str += "<td width=\"100\"><div align=\"right\"><font class=\"ws9\">" + stw + "</font></div></td>";
					str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
					str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + odt.ToString("0.00") + "</font></div></td>";
					str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + rbg.ToString("0.00") + "</font></div></td>";
					str += "</tr>";
				}
			}
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Yellow\" >";
			str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			str += "<td width=\"100\"><div align=\"right\"><font class=\"ws9\">W toku</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_tok_rbg.ToString("0.000") + "</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_tok.ToString("0.00") + "</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_tok_detal.ToString("0.00") + "</font></div></td>";
			str += "</tr>";
			for (int i = 0; i < obr.akt_tok.Count; i++)
			{
				One_obrot o = obr.akt_tok[i];
				string stw = o.stawka;
				decimal odt = o.kwota;
				decimal rbg = o.udzial;
				if (odt != 0 || rbg != 0)
				{
					str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Yellow\" >";
					str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
					str += "<td width=\"100\"><div align=\"right\"><font class=\"ws9\">" + stw + "</font></div></td>";
					str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
					str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + odt.ToString("0.00") + "</font></div></td>";
					str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + rbg.ToString("0.00") + "</font></div></td>";
					str += "</tr>";
				}
			}
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Red\" >";
			str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			str += "<td width=\"100\"><div align=\"right\"><font class=\"ws9\">W toku</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_old_rbg.ToString("0.000") + "</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_old.ToString("0.00") + "</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_old_detal.ToString("0.00") + "</font></div></td>";
			str += "</tr>";
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"LightGreen\" >";
			str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			str += "<td width=\"100\"><div align=\"right\"><font class=\"ws9\">RAZEM</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			// The final total is the share sum computed above: invoiced plus in progress minus
			// previously saved.
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_rbg2.ToString("0.00") + "</font></div></td>";
			str += "</tr>";
			str += "</tbody>";
			str += "</br>";
			str += "</table>";
			//*****
			// poprzedni miesiąc?
			int p_rok = d2.Year;
			// Steps back one month, wrapping January to December of the previous year. For
			// example, month 1 of year Y gives month 12 of Y−1.
			int p_mies = d2.Month - 1;
			if (p_mies == 0)
			{
				p_rok--;
				p_mies = 12;
			}
			tot_zam = 0;
			tot_zam_detal = 0;
			tot_zam_rbg = 0;
			tot_tok = 0;
			tot_tok_detal = 0;
			tot_tok_rbg = 0;
			tot_old =0;
			tot_old_detal = 0;
			tot_old_rbg = 0;
			// The previous month runs from its first to its last day. DaysInMonth handles February
			// and leap years.
			d1 = new DateTime(p_rok, p_mies, 1);
			d2 = new DateTime(p_rok, p_mies, DateTime.DaysInMonth(p_rok, p_mies));
			// With "OLD", akt_zam holds the invoiced lines of that month, akt_tok holds the
			// figures saved for that month in CV_PRA_TOK, and old_tok holds those saved for the
			// month before.
			obr = get_prac_obr(sc, prc, d1, d2, "OLD");
			for (int i = 0; i < obr.akt_zam.Count; i++)
			{
				One_obrot o = obr.akt_zam[i];
				tot_zam += o.kwota;
				tot_zam_detal += o.udzial;
				tot_zam_rbg += o.rbg;
			}
			for (int i = 0; i < obr.akt_tok.Count; i++)
			{
				One_obrot o = obr.akt_tok[i];
				tot_tok += o.kwota;
				tot_tok_detal += o.udzial;
				tot_tok_rbg += o.rbg;
			}
			// rozliczane zlecenia
			for (int i = 0; i < obr.old_tok.Count; i++)
			{
				One_obrot o = obr.old_tok[i];
				tot_old -= o.kwota;
				tot_old_detal -= o.udzial;
				tot_old_rbg -= o.rbg;
			}
			//*****
			str +="</br>";
			str +="</br>";
			str += "<font class=\"ws10\" color=\"gray\">Poprzedni miesiąc: <font color=\"red\">" + d1.ToShortDateString() + "</font> do: <font color=\"red\">" + d2.ToShortDateString() + "</font>";
			// wszystkie rodzaje obrotów w jednym!
			str += "<table>";
			str += "<thead>";
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Gray\" >";
			str += "<td><div align=\"center\"><font class=\"ws9\">Lp.</font></div></td>";
			str += "<td><div align=\"center\"><font class=\"ws9\">Opis</font></div></td>";
			str += "<td><div align=\"center\"><font class=\"ws9\">rbg</font></div></td>";
			str += "<td><div align=\"center\"><font class=\"ws9\">obrót netto</font></div></td>";
			str += "<td><div align=\"center\"><font class=\"ws9\">udział</font></div></td>";
			str += "</tr>";
			str += "</thead>";
			str += "<tbody>";
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"LightGray\" >";
			str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			str += "<td width=\"100\"><div align=\"right\"><font class=\"ws9\">RAZEM</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_zam_rbg.ToString("0.000") + "</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_zam.ToString("0.00") + "</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_zam_detal.ToString("0.00") + "</font></div></td>";
			str += "</tr>";
			for (int i = 0; i < obr.akt_zam.Count; i++)
			{
				One_obrot o = obr.akt_zam[i];
				string stw = o.stawka;
				decimal odt = o.kwota;
				decimal rbg = o.udzial;
				if (odt != 0 || rbg != 0)
				{
					str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"LightGray\" >";
					str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
					str += "<td width=\"100\"><div align=\"right\"><font class=\"ws9\">" + stw + "</font></div></td>";
					str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
					str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + odt.ToString("0.00") + "</font></div></td>";
					str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + rbg.ToString("0.00") + "</font></div></td>";
					str += "</tr>";
				}
			}
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Yellow\" >";
			str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			str += "<td width=\"100\"><div align=\"right\"><font class=\"ws9\">W toku</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_tok_rbg.ToString("0.000") + "</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_tok.ToString("0.00") + "</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_tok_detal.ToString("0.00") + "</font></div></td>";
			str += "</tr>";
			for (int i = 0; i < obr.akt_tok.Count; i++)
			{
				One_obrot o = obr.akt_tok[i];
				string stw = o.stawka;
				decimal odt = o.kwota;
				decimal rbg = o.udzial;
				if (odt != 0 || rbg != 0)
				{
					str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Yellow\" >";
					str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
					str += "<td width=\"100\"><div align=\"right\"><font class=\"ws9\">" + stw + "</font></div></td>";
					str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
					str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + odt.ToString("0.00") + "</font></div></td>";
					str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + rbg.ToString("0.00") + "</font></div></td>";
					str += "</tr>";
				}
			}
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Red\" >";
			str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			str += "<td width=\"100\"><div align=\"right\"><font class=\"ws9\">W toku</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_old_rbg.ToString("0.000") + "</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_old.ToString("0.00") + "</font></div></td>";
			str += "<td width=\"90\"><div align=\"right\"><font class=\"ws9\">" + tot_old_detal.ToString("0.00") + "</font></div></td>";
			str += "</tr>";
			str += "</tbody>";
			str += "</br>";
			str += "</table>";
			str += "</tbody>";
			str += "</br>";
			str += "</table>";
			str += "</br>";
			str += "</div>";
			str += "</br>";
			str += "</br>";
			str += "</br>";
			str += "</body></html>";

			return str;
		}
		private static Obrot get_prac_obr(MySqlConnection sc, int prc, DateTime dt1, DateTime dt2, string tp)
		{
			Obrot o = new Obrot();

			//*** WSTĘPNE
			string Cqry = "";
			// Allows 120 seconds for the large turnover queries.
			int timeout = 120;
			DataTable tb_roboty = null;
			DataTable tb_prac = new DataTable();
			try
			{
				// Open throws when the connection is already open, as it is when called from
				// req_cv_img. The catch absorbs that and the state check below still passes.
				sc.Open();
			}
			catch { }
			if (sc.State == ConnectionState.Open)
			{
				//*** TABLE PRACOWNICY
				Cqry = "SELECT tbo.data, tbo.kod, tbo.opis AS opis_usl, tbo.jedn_miary, tbo.cenas, tbo.waluta_s, tbo.cena_pln, tbo.typ_oper, ";
				Cqry += "tbo.ilosc, tbo.cenar, ";
				Cqry += "tbo.mech_1, tbo.mech_2, tbo.mech_3, tbo.mech_4, tbo.mech_5, tbo.udzial_1, tbo.udzial_2, tbo.udzial_3, tbo.udzial_4, tbo.udzial_5, ";
				Cqry += "tbo.stawka, tbo.kod_stawki, IFNULL(ts.udzial,0) AS prow_prc, ";
				Cqry += "tbo.stawka_m, tbo.stat_hd, tbo.rbg, ";
				Cqry += "tf.serwis, tf.rodzaj, tf.zlecenie, tf.nabywca AS kontrahent, tf.pozycja, tf.kurs, tf.faktura, tf.rok, tf.opis, tf.opis_dod, tf.data AS data_fak, tf.time_rej, ";
				Cqry += "tz.data AS data_zlec, tz.typ_zlec, tz.sub_zlec, tz.doradca_1, tz.doradca_2, ";
				Cqry += "tp.nr_nadwoz, tp.nr_rej, tp.marka, tp.model, tp.wersja, ";
				Cqry += "CONCAT(tk.nazwa_1,' ',tk.nazwa_2,' ',tk.nazwa_3,' ',tk.nazwa_4) AS opis_kontrahenta ";
				Cqry += "FROM SRV_OBROTY tbo ";
				Cqry += "LEFT JOIN SRV_FAKTURY tf ON tf.fak_id=tbo.fak_id ";
				Cqry += "LEFT JOIN SRV_ZLECENIA tz ON tz.zlecenie=tf.zlecenie ";
				Cqry += "LEFT JOIN SRV_POJAZDY tp ON tp.pozycja=tf.pozycja ";
				Cqry += "LEFT JOIN SRV_STAWKI ts ON BINARY ts.kod=BINARY tbo.kod_stawki ";
				Cqry += "LEFT JOIN CV_ODB tk ON tk.kod=tf.nabywca ";
				Cqry += "WHERE tbo.typ_oper='U' AND tbo.stat_hd<>'ZB' ";
				// Invoice dates are compared as text with one day of margin on each side, so both
				// dt1 and dt2 are included. Only service lines (typ_oper 'U') not marked 'ZB' on
				// service invoices where the employee is in any of the five mechanic slots are
				// selected.
				Cqry += "AND tf.data>'" + dt1.AddDays(-1).ToShortDateString() + "' AND tf.data<'" + dt2.AddDays(1).ToShortDateString() + "' ";
				Cqry += "AND (tbo.mech_1=" + prc + " OR tbo.mech_2=" + prc + " OR tbo.mech_3=" + prc + " OR tbo.mech_4=" + prc + " OR tbo.mech_5=" + prc + ") ";
				Cqry += "AND tf.serwis<>0 ";
				Cqry += "ORDER BY tbo.kod_stawki ";
				MySqlDataAdapter Ada = new MySqlDataAdapter(Cqry, sc);
				Ada.SelectCommand.CommandTimeout = timeout;
				tb_roboty = new DataTable();
				try
				{
					Ada.Fill(tb_roboty);
				}
				catch (Exception ex)
				{
					Console.WriteLine("Nie udało się: " + ex.Message.ToString(), "Hm...");
				}
				// Used below to turn mechanic and adviser codes into names.
				Cqry = "SELECT kod, imie, nazwisko FROM CV_PRA ORDER BY kod";
				Ada = new MySqlDataAdapter(Cqry, sc);
				try
				{
					Ada.Fill(tb_prac);
				}
				catch (Exception ex)
				{
					Console.WriteLine("Nie udało się: " + ex.Message.ToString(), "Hm...");
				}
			}
			sc.Close();

			// Flattened layout. One row is written for each line and mechanic slot that passes the
			// filter, and add_one_zlec renders from these columns.
			DataTable tb_rewrite = new DataTable();
			tb_rewrite.Columns.Add("kontrahent", typeof(int));
			tb_rewrite.Columns.Add("opis_kontrahenta", typeof(string));
			tb_rewrite.Columns.Add("pozycja", typeof(int));
			tb_rewrite.Columns.Add("marka", typeof(string));
			tb_rewrite.Columns.Add("model", typeof(string));
			tb_rewrite.Columns.Add("wersja", typeof(string));
			tb_rewrite.Columns.Add("nr_nadwoz", typeof(string));
			tb_rewrite.Columns.Add("nr_rej", typeof(string));
			tb_rewrite.Columns.Add("serwis", typeof(int));
			tb_rewrite.Columns.Add("typ_zlec", typeof(string));
			tb_rewrite.Columns.Add("sub_zlec", typeof(string));
			tb_rewrite.Columns.Add("zlecenie", typeof(int));
			tb_rewrite.Columns.Add("data_zlec", typeof(DateTime));
			tb_rewrite.Columns.Add("data", typeof(DateTime));
			tb_rewrite.Columns.Add("kod", typeof(string));
			tb_rewrite.Columns.Add("opis_usl", typeof(string));
			tb_rewrite.Columns.Add("ilosc", typeof(decimal));
			tb_rewrite.Columns.Add("jedn_miary", typeof(string));
			tb_rewrite.Columns.Add("cenas", typeof(decimal));
			tb_rewrite.Columns.Add("waluta_s", typeof(string));
			tb_rewrite.Columns.Add("cena_pln", typeof(decimal));
			tb_rewrite.Columns.Add("stawka", typeof(decimal));
			tb_rewrite.Columns.Add("stawka_m", typeof(decimal));
			tb_rewrite.Columns.Add("rbg", typeof(decimal));
			tb_rewrite.Columns.Add("mechanik", typeof(int));
			tb_rewrite.Columns.Add("opis_mechanika", typeof(string));
			tb_rewrite.Columns.Add("udzial", typeof(decimal));
			tb_rewrite.Columns.Add("doradca_1", typeof(int));
			tb_rewrite.Columns.Add("opis_doradca_1", typeof(string));
			tb_rewrite.Columns.Add("doradca_2", typeof(int));
			tb_rewrite.Columns.Add("opis_doradca_2", typeof(string));
			tb_rewrite.Columns.Add("nazwisko", typeof(string));
			tb_rewrite.Columns.Add("obrot_det", typeof(decimal));
			tb_rewrite.Columns.Add("obrot_rea", typeof(decimal));
			tb_rewrite.Columns.Add("obrot_rbg", typeof(decimal));
			tb_rewrite.Columns.Add("rodzaj", typeof(string));
			tb_rewrite.Columns.Add("faktura", typeof(int));
			tb_rewrite.Columns.Add("rok", typeof(int));
			tb_rewrite.Columns.Add("opis", typeof(string));
			tb_rewrite.Columns.Add("data_fak", typeof(DateTime));
			for (int i = 0; i < tb_roboty.Rows.Count; i++)
			{
				DataRow r = tb_roboty.Rows[i];
				DateTime data_fak = DateTime.MinValue;
				try
				{
					data_fak = Convert.ToDateTime(r["data_fak"]);
				}
				catch { }
				string kod = r["kod"].ToString();
				string opis_u = r["opis_usl"].ToString();
				decimal ilosc = Convert.ToDecimal(r["ilosc"]);
				string j_mar = r["jedn_miary"].ToString();
				decimal cenas = Convert.ToDecimal(r["cenas"]);
				string waluta_s = r["waluta_s"].ToString();
				decimal cenar= Convert.ToDecimal(r["cenar"]);
				decimal kurs = 1;
				try
				{
					kurs = Convert.ToDecimal(r["kurs"]);
				}
				catch { }
				// A missing or zero exchange rate counts as 1. The value in PLN is the rounded
				// product, e.g. 100 × 4.3 gives 430.00.
				if (kurs == 0)
				{
					kurs = 1;
				}
				decimal cena_pln = Math.Round(cenar * kurs, 2);
				string typ_oper = r["typ_oper"].ToString().Trim();
				decimal stawka = 0;
				try
				{
					stawka = Convert.ToDecimal(r["stawka"]);
				}
				catch { }
				string kod_stawki = r["kod_stawki"].ToString();
				decimal prow_prc = Convert.ToDecimal(r["prow_prc"]);
				decimal stawka_m = stawka;
				try
				{
					stawka_m = Convert.ToDecimal(r["stawka_m"]);
				}
				catch { }
				decimal rbg = Convert.ToDecimal(r["rbg"]);
				int serwis = Convert.ToInt32(r["serwis"]);
				string rodzaj = r["rodzaj"].ToString();
				int zlecenie = Convert.ToInt32(r["zlecenie"]);
				int pozycja = Convert.ToInt32(r["pozycja"]);
				int kontrahent = Convert.ToInt32(r["kontrahent"]);
				DateTime data = DateTime.MinValue;
				try
				{
					data = Convert.ToDateTime(r["data_zlec"]);
				}
				catch { }
				string typ_zlec = r["typ_zlec"].ToString();
				string sub_zlec = r["sub_zlec"].ToString();
				int doradca_1 = 0;
				try
				{
					doradca_1 = Convert.ToInt32(r["doradca_1"]);
				}
				catch { }
				int doradca_2 = doradca_1;
				try
				{
					doradca_2 = Convert.ToInt32(r["doradca_2"]);
				}
				catch { }
				string nr_nadwoz = r["nr_nadwoz"].ToString();
				string nr_rej = r["nr_rej"].ToString();
				string marka = r["marka"].ToString();
				string model = r["model"].ToString();
				string wersja = r["wersja"].ToString();
				int faktura = Convert.ToInt32(r["faktura"]);
				int rok = Convert.ToInt32(r["rok"]);
				string opis = r["opis"].ToString();
				DateTime data_f = DateTime.MinValue;
				try
				{
					data_f = Convert.ToDateTime(r["data_fak"]);
				}
				catch { }
				int mech = 0;
				decimal udzial = 0;
				// Each line can split work among five mechanics. A slot counts only with a
				// positive code and a non-zero share, and for prc 0 every such slot is kept.
				for (int k = 0; k < 5; k++)
				{
					mech = Convert.ToInt32(r["mech_"+((k+1).ToString())]);
					udzial = Convert.ToDecimal(r["udzial_"+(k+1).ToString()]);
					if (mech > 0 && udzial != 0)
					{
						if (prc == 0 || mech == prc)
						{
							DataRow r2 = tb_rewrite.NewRow();
							r2["faktura"] = faktura;
							r2["rok"] = rok;
							r2["opis"] = opis;
							r2["data_fak"] = data_f;
							r2["rodzaj"] = rodzaj;
							r2["kontrahent"] = kontrahent;
							r2["pozycja"] = pozycja;
							r2["marka"] = marka;
							r2["model"] = model;
							r2["wersja"] = wersja;
							r2["nr_nadwoz"] = nr_nadwoz;
							r2["nr_rej"] = nr_rej;
							r2["serwis"] = serwis;
							r2["typ_zlec"] = typ_zlec;
							r2["sub_zlec"] = sub_zlec;
							r2["zlecenie"] = zlecenie;
							r2["data_zlec"] = data;
							r2["data"] = data_fak;
							r2["kod"] = kod;
							r2["opis_usl"] = opis_u;
							r2["ilosc"] = ilosc;
							r2["jedn_miary"] = j_mar;
							r2["cenas"] = cenas;
							r2["waluta_s"] = waluta_s;
							r2["cena_pln"] = cena_pln;
							r2["stawka"] = stawka;
							r2["stawka_m"] = stawka_m;
							// For lines measured in "rbg" the quantity replaces the stored rbg
							// value.
							if (j_mar.Trim() == "rbg")
							{
								rbg = ilosc;
							}
							r2["rbg"] = rbg;
							r2["mechanik"] = mech;
							r2["udzial"] = udzial;
							r2["doradca_1"] = doradca_1;
							r2["doradca_2"] = doradca_2;
							r2["opis_kontrahenta"] = "";
							r2["opis_mechanika"] = "";
							r2["opis_doradca_1"] = "";
							r2["opis_doradca_2"] = "";
							DataRow[] found = tb_prac.Select("kod=" + mech);
							if (found.Length > 0)
							{
								r2["opis_mechanika"] = found[0]["imie"].ToString() + " " + found[0]["nazwisko"].ToString();
								//nazwisko musi być wielkimi literami
								r2["nazwisko"] = found[0]["nazwisko"].ToString().ToUpper();
							}
							else
							{
								// A mechanic code missing from CV_PRA gets a fixed literal name
								// instead of a looked-up one.
								r2["opis_mechanika"] = "Kim Dzong Un";
								r2["nazwisko"] = "Kim Dzong Un";
							}
							found = tb_prac.Select("kod=" + doradca_1);
							if (found.Length > 0)
							{
								r2["opis_doradca_1"] = found[0]["imie"].ToString() + " " + found[0]["nazwisko"].ToString();
							}
							found = tb_prac.Select("kod=" + doradca_2);
							if (found.Length > 0)
							{
								r2["opis_doradca_2"] = found[0]["imie"].ToString() + " " + found[0]["nazwisko"].ToString();
							}
							// Shares below 100 are percentages of the amounts; 100 or more keeps
							// the full amount. For example, 200 × 1.5 at 50 % gives 150.00. The
							// commission is the net amount times the rate's percentage, left
							// unrounded, and rbg is rounded to 3 places.
							decimal obrot_det = cenas * ilosc;
							decimal obrot_rea = cena_pln * ilosc;
							decimal wrt = Math.Round(udzial < 100 ? obrot_det * udzial / 100 : obrot_det, 2);
							r2["obrot_det"] = wrt;
							decimal obrot_r = Math.Round(udzial < 100 ? obrot_rea * udzial / 100 : obrot_rea, 2);
							r2["obrot_rea"] = obrot_r;
							decimal prow_zwj = obrot_r * prow_prc / 100;
							decimal p_pod = Math.Round(udzial < 100 ? rbg * udzial / 100 : rbg, 3);
							r2["obrot_rbg"] = p_pod;
							tb_rewrite.Rows.Add(r2);
							// Totals are kept per rate code. The entry for kod_stawki is reused
							// when present and added otherwise, then rbg, amount and commission
							// are added to it.
							if (mech == prc)
							{
								//*** obrot na zleceniu
								One_obrot o1 = new One_obrot();
								o1.stawka = kod_stawki;
								o1.wskaznik = prow_prc;
								bool jest = false;
								for (int i3 = 0; i3 < o.akt_zam.Count; i3++)
								{
									if (o.akt_zam[i3].stawka == kod_stawki)
									{
										o1 = o.akt_zam[i3];
										jest = true;
										break;
									}
								}
								if (!jest)
								{
									o.akt_zam.Add(o1);
								}
								o1.rbg += p_pod;
								o1.kwota += obrot_r;
								o1.udzial += prow_zwj;
							}
						}
					}
				}
			}
			// Snapshot of the invoiced rows, taken before tb_rewrite is cleared and reused for the
			// open orders.
			o.tab_zam = tb_rewrite.Copy();
			DataTable tb_zlec_tok = new DataTable();
			int p_rok = dt2.Year;
			int p_mies = dt2.Month;
			try
			{
				sc.Open();
			}
			catch { }
			if (sc.State == ConnectionState.Open)
			{
				tb_roboty = new DataTable();
				if (tp == "AKT")
				{
					// Open order lines for orders still in status 'N', with no date filter.
					// tbo.stawka is read under the alias kod_stawki and doradca_2 is not selected,
					// so the reads below keep their defaults (0 and doradca_1).
					Cqry = "SELECT tbo.kod, tbo.opis AS opis_usl, tbo.jedn_miary, tbo.cenas, tbo.waluta_s, tbo.waluta_r, tbo.typ_oper, ";
					Cqry += "tbo.ilosc, tbo.cenar, ";
					Cqry += "tbo.mech_1, tbo.mech_2, tbo.mech_3, tbo.mech_4, tbo.mech_5, tbo.udzial_1, tbo.udzial_2, tbo.udzial_3, tbo.udzial_4, tbo.udzial_5, ";
					Cqry += "tbo.stawka AS kod_stawki, IFNULL(ts.udzial,0) AS prow_prc, ";
					Cqry += "tbo.stawka_m, tbo.rbg, tbo.stat_hd, ";
					Cqry += "tz.serwis, tz.zlecenie, tz.nabywca AS kontrahent, tz.pozycja, ";
					Cqry += "tz.data AS data_zlec, tz.typ_zlec, tz.sub_zlec, tz.doradca_1, ";
					Cqry += "tp.nr_nadwoz, tp.nr_rej, tp.marka, tp.model, tp.wersja ";
					Cqry += "FROM SRV_ZLEC_DET tbo ";
					Cqry += "LEFT JOIN SRV_ZLECENIA tz ON tz.zlecenie=tbo.zlecenie ";
					Cqry += "LEFT JOIN SRV_POJAZDY tp ON tp.pozycja=tz.pozycja ";
					Cqry += "LEFT JOIN SRV_STAWKI ts ON ts.kod=tbo.stawka ";
					Cqry += "WHERE tbo.typ_oper='U' AND tbo.stat_hd<>'ZB' AND tz.status='N' ";
					Cqry += "AND (tbo.mech_1=" + prc + " OR tbo.mech_2=" + prc + " OR tbo.mech_3=" + prc + " OR tbo.mech_4=" + prc + " OR tbo.mech_5=" + prc + ") ";
					Cqry += "AND tz.serwis<>0 ";
					Cqry += "ORDER BY kod_stawki ";
					MySqlDataAdapter Ada = new MySqlDataAdapter(Cqry, sc);
					Ada.SelectCommand.CommandTimeout = timeout;
					try
					{
						Ada.Fill(tb_roboty);
					}
					catch (Exception ex)
					{
						Console.WriteLine("Nie udało się: " + ex.Message.ToString(), "Hm...");
					}
				}
				else
				{
					// In "OLD" mode the saved rows for dt2's month replace the live open lines.
					Cqry = "SELECT * FROM CV_PRA_TOK ";
					Cqry += "WHERE rok=" + p_rok + " AND miesiac=" + p_mies + " AND kod=" + prc + " ";
					Cqry += "ORDER BY stawka ";
					MySqlDataAdapter Ada = new MySqlDataAdapter(Cqry, sc);
					try
					{
						Ada.Fill(tb_zlec_tok);
					}
					catch {}
				}
				// The month before dt2, wrapping January to December, gives the saved figures
				// collected into old_tok.
				p_mies--;
				if (p_mies == 0)
				{
					p_rok--;
					p_mies = 12;
				}
				Cqry = "SELECT * FROM CV_PRA_TOK ";
				Cqry += "WHERE rok=" + p_rok + " AND miesiac=" + p_mies + " AND kod=" + prc + " ";
				Cqry += "ORDER BY stawka ";
				MySqlDataAdapter Ada2 = new MySqlDataAdapter(Cqry, sc);
				DataTable rb = new DataTable();
				try
				{
					Ada2.Fill(rb);
				}
				catch {}
				// *** tymczasowo podmieniam wyliczenia przypisane meta-zleceniom w trakcie ***
				for (int i = 0; i < rb.Rows.Count; i++)
				{
					DataRow r = rb.Rows[i];
					string stawka = r["stawka"].ToString();
					decimal udzial = 0;
					try
					{
						udzial = Convert.ToDecimal(r["udzial"]);
					}
					catch { }
					decimal rbg = 0;
					try
					{
						rbg = Convert.ToDecimal(r["rbg"]);
					}
					catch { }
					decimal kwota = 0;
					try
					{
						kwota = Convert.ToDecimal(r["kwota"]);
					}
					catch { }
					decimal wsk = 0;
					try
					{
						wsk = Convert.ToDecimal(r["wskaznik"]);
					}
					catch { }
					//*** obrot na zleceniu
					One_obrot o1 = new One_obrot();
					o1.stawka = stawka;
					o1.wskaznik = wsk;
					bool jest = false;
					// Saved rows are merged per rate code, so duplicate codes add up in one entry.
					for (int i3 = 0; i3 < o.old_tok.Count; i3++)
					{
						if (o.old_tok[i3].stawka == stawka)
						{
							o1 = o.old_tok[i3];
							jest = true;
							break;
						}
					}
					if (!jest)
					{
						o.old_tok.Add(o1);
					}
					o1.rbg += rbg;
					o1.kwota += kwota;
					o1.udzial += udzial;
				}
			}
			sc.Close();
			// Cleared so that tab_tok holds only open-order rows. In "OLD" mode no detail rows are
			// built and tab_tok is not assigned.
			tb_rewrite.Rows.Clear();
			if (tp == "OLD")
			{
				for (int i = 0; i < tb_zlec_tok.Rows.Count; i++)
				{
					DataRow r = tb_zlec_tok.Rows[i];
					string stawka = r["stawka"].ToString();
					decimal udzial = 0;
					try
					{
						udzial = Convert.ToDecimal(r["udzial"]);
					}
					catch { }
					decimal rbg = 0;
					try
					{
						rbg = Convert.ToDecimal(r["rbg"]);
					}
					catch { }
					decimal kwota = 0;
					try
					{
						kwota = Convert.ToDecimal(r["kwota"]);
					}
					catch { }
					decimal wsk = 0;
					try
					{
						wsk = Convert.ToDecimal(r["wskaznik"]);
					}
					catch { }
					One_obrot o1 = new One_obrot();
					o1.stawka = stawka;
					o1.wskaznik = wsk;
					bool jest = false;
					for (int i3 = 0; i3 < o.akt_tok.Count; i3++)
					{
						if (o.akt_tok[i3].stawka == stawka)
						{
							o1 = o.akt_tok[i3];
							jest = true;
							break;
						}
					}
					if (!jest)
					{
						o.akt_tok.Add(o1);
					}
					o1.rbg += rbg;
					o1.kwota += kwota;
					o1.udzial += udzial;
				}
			}
			else
			{
				for (int i = 0; i < tb_roboty.Rows.Count; i++)
				{
					DataRow r = tb_roboty.Rows[i];
					DateTime data_fak = DateTime.MinValue;
					string kod = r["kod"].ToString();
					string opis_u = r["opis_usl"].ToString();
					decimal ilosc = Convert.ToDecimal(r["ilosc"]);
					string j_mar = r["jedn_miary"].ToString();
					decimal cenas = Convert.ToDecimal(r["cenas"]);
					string waluta_s = r["waluta_s"].ToString();
					decimal cenar = Convert.ToDecimal(r["cenar"]);
					// Open orders have no invoice exchange rate, so the rate is fixed at 1. The
					// invoice fields (number, year, description, date) stay empty.
					decimal kurs = 1;
					decimal cena_pln = Math.Round(cenar * kurs, 2);
					string typ_oper = r["typ_oper"].ToString().Trim();
					decimal stawka = 0;
					try
					{
						stawka = Convert.ToDecimal(r["stawka"]);
					}
					catch { }
					string kod_stawki = r["kod_stawki"].ToString();
					decimal prow_prc = Convert.ToDecimal(r["prow_prc"]);
					decimal stawka_m = stawka;
					try
					{
						stawka_m = Convert.ToDecimal(r["stawka_m"]);
					}
					catch { }
					decimal rbg = Convert.ToDecimal(r["rbg"]);
					int serwis = Convert.ToInt32(r["serwis"]);
					string rodzaj = "";
					int zlecenie = Convert.ToInt32(r["zlecenie"]);
					int pozycja = Convert.ToInt32(r["pozycja"]);
					int kontrahent = Convert.ToInt32(r["kontrahent"]);
					DateTime data = DateTime.MinValue;
					try
					{
						data = Convert.ToDateTime(r["data_zlec"]);
					}
					catch { }
					string typ_zlec = r["typ_zlec"].ToString();
					string sub_zlec = r["sub_zlec"].ToString();
					int doradca_1 = 0;
					try
					{
						doradca_1 = Convert.ToInt32(r["doradca_1"]);
					}
					catch { }
					int doradca_2 = doradca_1;
					try
					{
						doradca_2 = Convert.ToInt32(r["doradca_2"]);
					}
					catch { }
					string nr_nadwoz = r["nr_nadwoz"].ToString();
					string nr_rej = r["nr_rej"].ToString();
					string marka = r["marka"].ToString();
					string model = r["model"].ToString();
					string wersja = r["wersja"].ToString();
					int faktura = 0;
					int rok = 0;
					string opis = "";
					DateTime data_f = DateTime.MinValue;
					int mech = 0;
					decimal udzial = 0;
					for (int k = 0; k < 5; k++)
					{
						mech = Convert.ToInt32(r["mech_" + ((k + 1).ToString())]);
						udzial = Convert.ToDecimal(r["udzial_" + (k + 1).ToString()]);
						if (mech > 0 && udzial != 0)
						{
							if (prc == 0 || mech == prc)
							{
								DataRow r2 = tb_rewrite.NewRow();
								r2["faktura"] = faktura;
								r2["rok"] = rok;
								r2["opis"] = opis;
								r2["data_fak"] = data_f;
								r2["rodzaj"] = rodzaj;
								r2["kontrahent"] = kontrahent;
								r2["pozycja"] = pozycja;
								r2["marka"] = marka;
								r2["model"] = model;
								r2["wersja"] = wersja;
								r2["nr_nadwoz"] = nr_nadwoz;
								r2["nr_rej"] = nr_rej;
								r2["serwis"] = serwis;
								r2["typ_zlec"] = typ_zlec;
								r2["sub_zlec"] = sub_zlec;
								r2["zlecenie"] = zlecenie;
								r2["data_zlec"] = data;
								r2["data"] = data_fak;
								r2["kod"] = kod;
								r2["opis_usl"] = opis_u;
								r2["ilosc"] = ilosc;
								r2["jedn_miary"] = j_mar;
								r2["cenas"] = cenas;
								r2["waluta_s"] = waluta_s;
								r2["cena_pln"] = cena_pln;
								r2["stawka"] = stawka;
								r2["stawka_m"] = stawka_m;
								if (j_mar.Trim() == "rbg")
								{
									rbg = ilosc;
								}
								r2["rbg"] = rbg;
								r2["mechanik"] = mech;
								r2["udzial"] = udzial;
								r2["doradca_1"] = doradca_1;
								r2["doradca_2"] = doradca_2;
								r2["opis_kontrahenta"] = "";
								r2["opis_mechanika"] = "";
								r2["opis_doradca_1"] = "";
								r2["opis_doradca_2"] = "";
								DataRow[] found = tb_prac.Select("kod=" + mech);
								if (found.Length > 0)
								{
									r2["opis_mechanika"] = found[0]["imie"].ToString() + " " + found[0]["nazwisko"].ToString();
									//nazwisko musi być wielkimi literami
									r2["nazwisko"] = found[0]["nazwisko"].ToString().ToUpper();
								}
								else
								{
									// A mechanic code missing from CV_PRA gets a fixed literal
									// name instead of a looked-up one.
									r2["opis_mechanika"] = "Kot Filemon";
									r2["nazwisko"] = "Kot Filemon";
								}
								found = tb_prac.Select("kod=" + doradca_1);
								if (found.Length > 0)
								{
									r2["opis_doradca_1"] = found[0]["imie"].ToString() + " " + found[0]["nazwisko"].ToString();
								}
								found = tb_prac.Select("kod=" + doradca_2);
								if (found.Length > 0)
								{
									r2["opis_doradca_2"] = found[0]["imie"].ToString() + " " + found[0]["nazwisko"].ToString();
								}
								decimal obrot_det = cenas * ilosc;
								decimal obrot_rea = cena_pln * ilosc;
								decimal wrt = Math.Round(udzial < 100 ? obrot_det * udzial / 100 : obrot_det, 2);
								r2["obrot_det"] = wrt;
								decimal obrot_r = Math.Round(udzial < 100 ? obrot_rea * udzial / 100 : obrot_rea, 2);
								r2["obrot_rea"] = obrot_r;
								decimal prow_zwj = obrot_r * prow_prc / 100;
								decimal p_pod = Math.Round(udzial < 100 ? rbg * udzial / 100 : rbg, 3);
								r2["obrot_rbg"] = p_pod;
								tb_rewrite.Rows.Add(r2);
								if (mech == prc)
								{
									//*** obrot na zleceniu
									One_obrot o1 = new One_obrot();
									o1.stawka = kod_stawki;
									o1.wskaznik = prow_prc;
									bool jest = false;
									// Same per-rate aggregation as for invoiced lines, but into
									// akt_tok.
									for (int i3 = 0; i3 < o.akt_tok.Count; i3++)
									{
										if (o.akt_tok[i3].stawka == kod_stawki)
										{
											o1 = o.akt_tok[i3];
											jest = true;
											break;
										}
									}
									if (!jest)
									{
										o.akt_tok.Add(o1);
									}
									o1.rbg += p_pod;
									o1.kwota += obrot_r;
									o1.udzial += prow_zwj;
								}
							}
						}
					}
				}
				o.tab_tok = tb_rewrite.Copy();
			}
			return o;
		}
		private static string add_one_zlec(DataTable tbp, int zl, int stat, bool add)
		{
			string str = "";
			// Every flattened row of the order is a table line. With no rows, only a short text
			// naming the order is returned.
			DataRow[] found = tbp.Select("zlecenie=" + zl.ToString());
			if (found.Length == 0)
			{
				return "brak danych zlecenia: " + zl.ToString();
			}
			DataRow r2 = found[0];
			int p1 = Convert.ToInt32(r2["faktura"]);
			int rk = Convert.ToInt32(r2["rok"]);
			string ops_doc = r2["opis"].ToString();
			string typ_doc = r2["rodzaj"].ToString();
			// Built from the first row's invoice fields, e.g. "FV/12/05". Open-order rows carry an
			// empty type and zeros, which give "/0/00".
			string id_doc = typ_doc + "/" + p1.ToString() + "/" + rk.ToString("00") + (ops_doc.Length > 0 ? "/" + ops_doc : "");
			DateTime dat = DateTime.MinValue;
			try
			{
				dat = Convert.ToDateTime(r2["data_fak"]);
			}
			catch { }
			// With add false the sums are still computed, but the method returns an empty string.
			if (add)
			{
				str += "</br>";
				if (stat == 0)
				{
					str += "Faktura: " + id_doc + " z dnia: " + dat.ToShortDateString();
				}
			}
			//*****
			if (add)
			{
				str += "<table>";
				str += "<thead>";
				str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Gray\" >";
				str += "<td><div align=\"center\"><font class=\"ws9\">Lp.</font></div></td>";
				str += "<td><div align=\"center\"><font class=\"ws9\">Opis</font></div></td>";
				str += "<td><div align=\"center\"><font class=\"ws9\">rbg</font></div></td>";
				str += "<td><div align=\"center\"><font class=\"ws9\">obrót detal</font></div></td>";
				str += "<td><div align=\"center\"><font class=\"ws9\">obrót netto</font></div></td>";
				str += "</tr>";
				str += "</thead>";
				str += "<tbody>";
			}
			int k = 0;
			int l = found.Length;
			decimal su, sr, ssl;
			su = 0;
			sr = 0;
			ssl = 0;
			for (int i = 0; i < l; i++)
			{
				DataRow r = found[i];
				string opis = "";
				try
				{
					opis = r["opis_usl"].ToString().Trim();
				}
				catch { }
				decimal il = 0;
				try
				{
					il = Convert.ToDecimal(r["ilosc"]);
				}
				catch { }
				decimal odt_det = 0;
				try
				{
					odt_det = Convert.ToDecimal(r["obrot_det"]);
				}
				catch { }
				decimal odt_rea = 0;
				try
				{
					odt_rea = Convert.ToDecimal(r["obrot_rea"]);
				}
				catch { }
				// The totals add up quantities, retail turnover and net turnover, and are printed
				// in the closing row.
				ssl += il;
				su += odt_det;
				sr += odt_rea;
				if (add)
				{
					str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"WhiteSmoke\" >";
					str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\">" + (++k) + "</font></div></td>";
					str += "<td width=\"600\"><font class=\"ws9\">" + opis + "</font></td>";
					str += "<td width=\"50\"><div align=\"right\"><font class=\"ws9\">" + il.ToString("0.0") + "</font></div></td>";
					str += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\">" + odt_det.ToString("0.00") + "</font></div></td>";
					str += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\">" + odt_rea.ToString("0.00") + "</font></div></td>";
					str += "</tr>";
				}
			}
			if (add)
			{
				// The total row is grey for invoiced orders (stat 0) and yellow for open ones.
				if (stat == 0)
				{
					str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"LightGray\" >";
				}
				else
				{
					str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Yellow\" >";
				}
				str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
				str += "<td width=\"600\"><div align=\"right\"><font class=\"ws9\">RAZEM</font></div></td>";
				str += "<td width=\"50\"><div align=\"right\"><font class=\"ws9\">" + ssl.ToString("0.0") + "</font></div></td>";
				str += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\">" + su.ToString("0.00") + "</font></div></td>";
				str += "<td width=\"70\"><div align=\"right\"><font class=\"ws9\">" + sr.ToString("0.00") + "</font></div></td>";
				str += "</tr>";
				str += "</tbody>";
				str += "</br>";
				str += "</table>";
				str += "</br>";
			}

			return str;
		}
		private static string send_prac_chats(MySqlConnection sc, int prac, int zlec, string ops, DateTime dat)
		{
			string sq_com = "";
			// A positive order number takes precedence: it selects that order's messages.
			// Otherwise messages sent by or addressed to the employee are selected. Only messages
			// registered after dat are included, newest first.
			if (zlec > 0 || prac > 0)
			{
				sq_com = "SELECT tc.*, tp.imie, tp.nazwisko, tp.mechanik_SRV ";
				sq_com += "FROM CV_CHATS tc ";
				sq_com += "LEFT JOIN CV_PRA tp ON tp.kod=tc.nadawca ";
				sq_com += "WHERE (";
				if (zlec > 0)
				{
					sq_com += "tc.zlecenie=" + zlec.ToString();
				}
				else if (prac > 0)
				{
					sq_com += "tc.nadawca=" + prac.ToString() + " OR tc.adresat=" + prac.ToString();
				}
				sq_com += ") AND tc.time_rej>'" + dat.ToShortDateString() + "' ";
				sq_com += "ORDER BY tc.time_rej DESC";
			}
			// *****
			DataTable tb_list = new DataTable();
			MySqlDataAdapter Ada = new MySqlDataAdapter(sq_com, sc);
			Ada.Fill(tb_list);
			// *****
			string str = "<html>";
			str += "<head>";
			str += "<title>HISTORIA_" + prac.ToString() + "</title>";
			str += "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"/>";
			str += "<meta http-equiv=\"Content-Language\" content=\"pl\">";
			str += "<style type=\"text/css\">";
			str += ".ws6 {font-size: 8px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws7 {font-size: 9.3px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws8 {font-size: 11px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws9 {font-size: 12px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws10 {font-size: 13px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws11 {font-size: 15px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws12 {font-size: 16px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws14 {font-size: 19px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws16 {font-size: 21px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws18 {font-size: 24px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws20 {font-size: 27px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += "</style>";
			str += "</head>";

			str += "<body>";
			str += "</br>";
			str += "<font class=\"ws12\" color=\"Black\">Historia komunikacji </font><font class=\"ws9\" color=\"gray\"></font>";
			str += "</br>";
			if (zlec > 0)
			{
				str += "<font class=\"ws9\" color=\"gray\">Zlecenie: </font><font class=\"ws12\" color=\"Black\">[" + zlec.ToString() + "]</font>";
				str += "</br>";
			}
			else
			{
				str += "<font class=\"ws12\" color=\"Black\">Pracownik: </font><font class=\"ws9\" color=\"gray\">ID: " + prac.ToString() + "</font>";
				str += "</br>";
				str += "<font class=\"ws9\" color=\"gray\">Opis: </font>";
				str += "<font class=\"ws12\" color=\"Black\">" + ops + "</font>";
				str += "</br>";
			}
			str += "</br>";
			str += "<font class=\"ws8\" color=\"gray\">" + "Wygenerowano dnia: <font color=\"red\">" + DateTime.Now.ToString() + "</font></br>  (wiadomości po dniu: " + dat.ToShortDateString() + ")";
			str += "</br>";
			str += "<table>";
			str += "<thead>";
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Gray\" >";
			str += "<td><div align=\"center\"><font class=\"ws9\">Ja plus mechanicy</font></div></td>";
			str += "<td><div align=\"center\"><font class=\"ws9\">Pozostali</font></div></td>";
			str += "</tr>";
			str += "</thead>";
			str += "<tbody>";
			for (int i = 0; i < tb_list.Rows.Count; i++)
			{
				DataRow w = tb_list.Rows[i];
				DateTime t1 = Convert.ToDateTime(w["time_rej"]);
				int id1 = Convert.ToInt32(w["nadawca"]);
				int id2 = Convert.ToInt32(w["adresat"]);
				string rec2 = w["grupa"].ToString();
				string imie1 = w["imie"].ToString();
				string naz1 = w["nazwisko"].ToString();
				// Message text is HTML-encoded before it is placed in the table. Sender names and
				// times are inserted as they are.
				string c1 = WebUtility.HtmlEncode(w["tresc"].ToString());
				int z1 = Convert.ToInt32(w["zlecenie"]);
				string mech_SRV = w["mechanik_SRV"].ToString();
				string nadawca = imie1 + " " + naz1;
				c1 = "<font color=\"Red\">" + nadawca + "</font></br>" + c1;
				c1 = c1 + "</br><font color=\"Red\">" + t1.ToString() + "</font></br>";
				if (z1 > 0)
				{
					c1 = c1 + "Zlecenie: <font color=\"Red\">" + z1.ToString() + "</font></br>";
				}
				string left = "";
				string right = "";
				string kolor = "Lime";
				// The left column holds messages from the employee, in yellow, and from any sender
				// flagged mechanik_SRV 'T', in lime. Every other message goes to the right column
				// in lime.
				if (id1 == prac || mech_SRV == "T")
				{
					left = c1;
					if (id1 == prac)
					{
						kolor = "Yellow";
					}
				}
				else
				{
					right = c1;
				}

				str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"WhiteSmoke\">";
				if (left.Length > 0)
				{
					str += "<td bgcolor=\"" + kolor + "\" width=\"300\"><div align=\"left\"><font class=\"ws9\">" + left + "</font></div></td>";
				}
				else
				{
					str += "<td bgcolor=\"" + "WhiteSmoke" + "\" width=\"300\"><div align=\"left\"><font class=\"ws9\">" + left + "</font></div></td>";
				}
				if (right.Length > 0)
				{
					str += "<td bgcolor=\"" + "Lime" + "\" width=\"300\"><div align=\"left\"><font class=\"ws9\">" + right + "</font></div></td>";
				}
				else
				{
					str += "<td bgcolor=\"" + "WhiteSmoke" + "\" width=\"300\"><div align=\"left\"><font class=\"ws9\">" + right + "</font></div></td>";
				}
				str += "</tr>";
			}
			str += "</tbody>";
			str += "</br>";
			str += "</table>";
			str += "</br>";
			str += "</br>";
			str += "<font class=\"ws8\" color=\"gray\">" + "KONIEC LISTY: <font color=\"red\">" + DateTime.Now.ToString() + "</font>";
			str += "</br>";
			str += "<font class=\"ws8\" color=\"gray\">" + "wpisów: <font color=\"red\">" + tb_list.Rows.Count.ToString() + "</font>";
			str += "</br>";
			str += "</br>";
			str += "</br>";
			str += "</br>";
			str += "</body></html>";
			return str;
		}
		private static string send_prac_hst(MySqlConnection sc, int prac, int zlec, DataTable tbh)
		{
			string str = "<html>";
			str += "<head>";
			str += "<title>HISTORIA_" + prac.ToString() + "</title>";
			str += "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"/>";
			str += "<meta http-equiv=\"Content-Language\" content=\"pl\">";
			str += "<style type=\"text/css\">";
			str += ".ws6 {font-size: 8px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws7 {font-size: 9.3px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws8 {font-size: 11px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws9 {font-size: 12px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws10 {font-size: 13px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws11 {font-size: 15px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws12 {font-size: 16px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws14 {font-size: 19px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws16 {font-size: 21px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws18 {font-size: 24px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += ".ws20 {font-size: 27px;font-family: \"Arial\";font-style: normal;font-weight: normal;}";
			str += "</style>";
			str += "</head>";

			str += "<body>";
			str += "</br>";
			str += "<font class=\"ws12\" color=\"Black\">Zapisy zegara czasu rzeczywistego</font>";
			str += "</br>";
			str += "<font class=\"ws9\" color=\"gray\">MECHANIK: [" + prac.ToString() + "]</font>";
			str += "</br>";
			str += "</br>";
			str += "<font class=\"ws8\" color=\"gray\">";
			str += "Wygenerowano dnia: <font color=\"red\">" + DateTime.Now.ToString() + "</font></br>";
			str += "przy pomocy programu CV_LORRIZA v." + ver;
			str += "</font></br>";
			str += "</br>";

			//start PODSUMOWANIE PO ZLECENIACH
			decimal suma = 0;
			DataTable tb_grp = new DataTable();
			tb_grp.Columns.Add("zlecenie", typeof(int));
			tb_grp.Columns.Add("czas", typeof(decimal));
			// *****
			str += "<table>";
			str += "<thead>";
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Gray\" >";
			str += "<td><div align=\"center\"><font class=\"ws9\">Zlecenie</font></div></td>";
			str += "<td><div align=\"center\"><font class=\"ws9\">Start / Stop</font></div></td>";
			str += "<td><div align=\"center\"><font class=\"ws9\">Czas</font></div></td>";
			str += "</tr>";
			str += "</thead>";
			str += "<tbody>";
			// Each clock entry becomes one row. Only an entry whose stop is later than its start
			// gets a duration. Entries without one show the start alone on yellow and add nothing
			// to the sum.
			for (int i = 0; i < tbh.Rows.Count; i++)
			{
				DataRow rw = tbh.Rows[i];
				zlec = 0;
				int.TryParse(rw["zlecenie"].ToString(), out zlec);
				DateTime dat = DateTime.MinValue;
				try
				{
					dat = Convert.ToDateTime(rw["data_zlec"]);
				}
				catch { }
				DateTime dtp = DateTime.MinValue;
				try
				{
					dtp = Convert.ToDateTime(rw["data_start"]);
				}
				catch { }
				DateTime dko = DateTime.MinValue;
				try
				{
					dko = Convert.ToDateTime(rw["data_stop"]);
				}
				catch { }
				string typ = rw["typ_zlec"].ToString();
				string sub = rw["sub_zlec"].ToString();
				double czas = 0;
				bool Tstart = false;
				// Order numbers above 998999 are marked red, and durations over 8 hours are marked
				// red too.
				bool isOfs = zlec > 998999;
				if (dko > dtp)
				{
					// Hours as a fraction, e.g. a stop 2.5 hours after the start gives 2.5.
					czas = licz_h(dtp, dko);
					Tstart = true;
				}
				suma += (decimal)czas;
				//*****
				str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"WhiteSmoke\">";
				str += "<td " + (isOfs ? "bgcolor=\"Red\"" : "bgcolor =\"WhiteSmoke\"") + " width=\"60\"><div align=\"right\"><font class=\"ws9\">" + zlec.ToString() + "-" + typ + ":" + sub + "</font></div></td>";
				str += "<td " + (Tstart ? "bgcolor=\"WhiteSmoke\"" : "bgcolor =\"Yellow\"") + " width=\"60\"><div align=\"left\"><font class=\"ws9\">" + dtp.ToString() + (Tstart ? "</br>" + dko.ToString() : "") + "</font></div></td>";
				str += "<td " + (czas > 8d ? "bgcolor=\"Red\"" : "bgcolor =\"WhiteSmoke\"") + " width=\"60\"><div align=\"right\"><font class=\"ws9\">" + (Tstart ? czas.ToString("0.0") : "") + "</font></div></td>";
				str += "</tr>";
				// Sums hours per order. The first entry adds a row, and later entries for the same
				// order add to that row's time.
				DataRow[] found = tb_grp.Select("zlecenie=" + zlec.ToString());
				DataRow r1 = tb_grp.NewRow();
				if (found.Length > 0)
				{
					r1 = found[0];
					r1["czas"] = Convert.ToDecimal(r1["czas"]) + (decimal)czas;
				}
				else
				{
					r1["zlecenie"] = zlec;
					r1["czas"] = (decimal)czas;
					tb_grp.Rows.Add(r1);
				}
			}
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"LightGray\">";
			str += "<td width=\"30\"><div align=\"right\"><font class=\"ws9\"></font></div></td>";
			str += "<td width=\"600\"><div align=\"right\"><font class=\"ws9\">RAZEM</font></div></td>";
			str += "<td width=\"50\"><div align=\"right\"><font class=\"ws9\">" + suma.ToString("0.0") + "</font></div></td>";
			str += "</tr>";
			str += "</tbody>";
			str += "</table>";

			// ***** ALE TERAZ PODSUMOWANIE PO ZLECENIACH
			// *****
			DataView dv = tb_grp.DefaultView;
			// The per-order summary is listed by ascending order number.
			dv.Sort = "zlecenie asc";
			tb_grp = dv.ToTable();
			// *****
			str += "<table>";
			str += "<thead>";
			str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"Gray\" >";
			str += "<td><div align=\"center\"><font class=\"ws9\">Zlecenie</font></div></td>";
			str += "<td><div align=\"center\"><font class=\"ws9\">Czas</font></div></td>";
			str += "</tr>";
			str += "</thead>";

			str += "<tbody>";
			for (int i = 0; i < tb_grp.Rows.Count; i++)
			{
				DataRow rw = tb_grp.Rows[i];
				zlec = 0;
				int.TryParse(rw["zlecenie"].ToString(), out zlec);
				decimal czas = Convert.ToDecimal(rw["czas"]);
				//*****
				str += "<tr valign=\"top\" style=\"height: 1px;\" bgcolor=\"LightGray\" >";
				str += "<td width=\"60\"><div align=\"right\"><font class=\"ws9\">" + zlec.ToString() + "</font></div></td>";
				str += "<td width=\"60\"><div align=\"right\"><font class=\"ws9\">" + czas.ToString("0.0") + "</font></div></td>";
				str += "</tr>";
			}
			str += "</tbody>";
			str += "</br>";
			str += "</table>";

			str += "</br>";
			str += "</div>";
			str += "</body></html>";
			return str;
		}
		private static double licz_h(DateTime d1, DateTime d2)
		{
			// Negative when d2 is earlier. send_prac_hst calls it only when the stop is after the
			// start.
			return (d2 - d1).TotalHours;
		}
		//*** ---------
		private static string send_prac_rtc(MySqlConnection sc, int prc, int zlc, string tpz)
		{
			string str = "";
			// Expects the caller to have opened the connection and reports a failure text
			// otherwise.
			if (sc.State != ConnectionState.Open)
			{
				str = "NIEUDANE POŁĄCZENIE";
			}
			else
			{
				// Numbers whose six-digit form starts with 999 skip the order checks and go
				// straight to the clock update.
				bool isOfs = zlc.ToString("000000").Substring(0, 3) == "999";
				string status = "";
				string stat_ob = "";
				if (!isOfs)
				{
					MySqlCommand Cmd= new MySqlCommand("SELECT status, stat_obs " +
														"FROM SRV_ZLECENIA " +
														"WHERE zlecenie=" + zlc, sc);
					MySqlDataReader Rdr = Cmd.ExecuteReader();
					if (Rdr.Read())
					{
						status = Rdr["status"].ToString();
						stat_ob = Rdr["stat_obs"].ToString();
					}
					Rdr.Close();
					Rdr.Dispose();
				}
				// Orders not in status 'N' are refused. With stat_obs 'Z' the clock is updated
				// without changing the order.
				if (!isOfs && status != "N")
				{
					str = "Zlecenie " + zlc + " jest nieaktywne";
				}
				else if (!isOfs && stat_ob == "Z")
				{
					str = updat_rtc(sc, prc, zlc, 99);
				}
				else
				{
					// Other active orders are marked 'O' before the clock entry is recorded.
					if (!isOfs && stat_ob != "O")
					{
						MySqlCommand Cmd2 = new MySqlCommand("UPDATE SRV_ZLECENIA SET stat_obs='O' " +
															"WHERE zlecenie=" + zlc, sc);
						Cmd2.ExecuteNonQuery();
					}
					str = updat_rtc(sc, prc, zlc, 0);
				}
			}
			Console.WriteLine(str);
			//***
			return str;
		}

		private static string updat_rtc(MySqlConnection sc, int kdm, int kdz, int kdc)
		{
			DateTime dtime = DateTime.Now;
			string Cqry = "";
			MySqlCommand Cmd = null;
			string ret = "ERROR";
			// The caller's value is overwritten, so every entry is inserted with czynnosc 0.
			kdc = 0;
			if (sc.State == ConnectionState.Open)
			{
				//*** ZABEZPIECZENIE - kiedyś może się pomerdają zapisy i jeden mech będzie miał więcej niż jedno zlecenie na raz!!!
				// *** sprawdzenie wszystkich poprzednich
				Cqry = "SELECT COUNT(*) FROM SRV_RTC ";
				Cqry += "WHERE status='AKT' ";
				Cqry += "AND mechanik=" + kdm + " ";
				Cqry += "AND data_stop<data_start ";
				Cqry += "AND DATE(data_start)<>DATE(NOW()) ";
				Cmd= new MySqlCommand(Cqry, sc);
				int iilen = 0;
				try
				{
					iilen = Convert.ToInt32(Cmd.ExecuteScalar());
				}
				catch{}
				// Counts today's active attendance entries (order 999000) for this mechanic.
				Cqry = "SELECT COUNT(*) FROM SRV_RTC ";
				Cqry += "WHERE status='AKT' ";
				Cqry += "AND zlecenie=999000 ";
				Cqry += "AND mechanik=" + kdm + " ";
				Cqry += "AND data_stop<data_start ";
				Cqry += "AND DATE(data_start)=DATE(NOW()) ";
				Cmd= new MySqlCommand(Cqry, sc);
				int ilen_praca = 0;
				try
				{
					ilen_praca = Convert.ToInt32(Cmd.ExecuteScalar());
				}
				catch { }
				//*** nalezy uzupelnic end w razie koniecznosci 
				if (iilen > 0)
				{
					Cqry = "UPDATE SRV_RTC SET ";
					Cqry += "status='OLD', ";
					Cqry += "data_stop=STR_TO_DATE(CONCAT(DATE(data_start), ' ', '23:59:00'), '%Y-%m-%d %H:%i:%s'), ";
					Cqry += "time_upd='" + dtime + "', ";
					Cqry += "prac_upd=" + kdm + " ";
					Cqry += "WHERE status='AKT' ";
					Cqry += "AND mechanik=" + kdm + " ";
					Cqry += "AND DATE(data_start)<>DATE(NOW()) ";
					Cmd= new MySqlCommand(Cqry, sc);
					Cmd.ExecuteNonQuery();
				}
				//***
				//*** TEST wylogowania z pracy ***
				if (kdz == 999000 && ilen_praca > 0)
				{
					Cqry = "UPDATE SRV_RTC SET ";
					Cqry += "status='OLD', ";
					Cqry += "data_stop='" + dtime + "', ";
					Cqry += "time_upd='" + dtime + "', ";
					Cqry += "prac_upd=" + kdm + " ";
					Cqry += "WHERE status='AKT' AND mechanik=" + kdm;
					Cmd= new MySqlCommand(Cqry, sc);
					Cmd.ExecuteNonQuery();
					ret = kdz.ToString() + " - WYJŚCIE Z PRACY";
				}
				else if (kdz == 999101 || kdz == 999102 || kdz == 999103 || kdz == 999104)
				{
					ret = "NIEOBSŁUGIWANY KOD ZLECENIA";
				}
				else
				{
					// *** test czy log (start-stop) nie istniał dotychczas
					Cqry = "SELECT COUNT(*) FROM SRV_RTC ";
					Cqry += "WHERE status='AKT' ";
					Cqry += "AND zlecenie=" + kdz + " ";
					Cqry += "AND mechanik=" + kdm + " ";
					Cmd= new MySqlCommand(Cqry, sc);
					int ilen = 0;
					try
					{
						ilen = Convert.ToInt32(Cmd.ExecuteScalar());
					}
					catch { }
					// ***
					if (ilen == 0)
					{
						// Starting work on an order first opens today's attendance entry when none
						// is active.
						if (kdz != 999000 && ilen_praca == 0)
						{
							Cqry = "INSERT INTO SRV_RTC (status, zlecenie, czynnosc, mechanik, data_start, time_rej, prac_rej) VALUES (";
							Cqry += "'AKT', 999000, 0, " + kdm + ", '" + dtime + "', '" + dtime + "', " + kdm + ")";
							Cmd= new MySqlCommand(Cqry, sc);
							Cmd.ExecuteNonQuery();
						}
						//*** quasi przerwa
						Cqry = "UPDATE SRV_RTC SET ";
						Cqry += "status='OLD', ";
						Cqry += "data_stop='" + dtime + "', ";
						Cqry += "time_upd='" + dtime + "', ";
						Cqry += "prac_upd=" + kdm + " ";
						Cqry += "WHERE status='AKT' ";
						Cqry += "AND zlecenie<>999000 ";
						Cqry += "AND mechanik=" + kdm + " ";
						Cmd= new MySqlCommand(Cqry, sc);
						Cmd.ExecuteNonQuery();
						// zlecenie
						Cqry = "INSERT INTO SRV_RTC (status, zlecenie, czynnosc, mechanik, data_start, time_rej, prac_rej) VALUES (";
						Cqry += "'AKT', " + kdz + ", " + kdc + ", " + kdm + ", '" + dtime + "', '" + dtime + "', " + kdm + ")";
						Cmd= new MySqlCommand(Cqry, sc);
						Cmd.ExecuteNonQuery();
						// *** przypisanie pracownika w przypadku zlecenia
						if (kdz < 999000 && kdm > 0 && kdm < 999999)
						{
							for (int i = 0; i < 5; i++)
							{
								string fld = (i + 1).ToString();
								Cqry = "UPDATE SRV_ZLEC_DET SET mech_" + fld + "=" + kdm + " ";
								Cqry += "WHERE zlecenie=" + kdz + " AND mech_" + fld + "=999999 ";
								Cmd= new MySqlCommand(Cqry, sc);
								Cmd.ExecuteNonQuery();
							}
						}
						ret = kdz.ToString() + " - ZALOGOWANO";
					}
					else
					{
						// *** przerwa
						Cqry = "UPDATE SRV_RTC SET ";
						Cqry += "status='OLD', ";
						Cqry += "data_stop='" + dtime + "', ";
						Cqry += "time_upd='" + dtime + "', ";
						Cqry += "prac_upd=" + kdm + " ";
						Cqry += "WHERE status='AKT' AND zlecenie=" + kdz + " AND mechanik=" + kdm;
						Cmd= new MySqlCommand(Cqry, sc);
						Cmd.ExecuteNonQuery();
						ret = kdz.ToString() + " - WYLOGOWANO";
					}
				}
			}

			return ret;
		}
		//*** ---------
		// *** SZYFROWANIE / DESZYFROWANIE ADRESÓW SERWERA I POWIĄZANEJ BAZY DANYCH
		private static string Encrypt(string toEncrypt, bool useHashing, string key)
		{
			byte[] keyArray;
			byte[] toEncryptArray = Encoding.UTF8.GetBytes(toEncrypt);

			// With hashing, the key is the 16-byte MD5 digest of the UTF-8 key text. Without it,
			// the raw UTF-8 bytes must already have a valid Triple DES key length.
			if (useHashing)
			{
				MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
				keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
				hashmd5.Clear();
			}
			else
			{
				keyArray = Encoding.UTF8.GetBytes(key);
			}

			// ECB with PKCS7 padding, so the same plaintext and key always give the same Base64
			// text.
			TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider
			{
				Key = keyArray,
				Mode = CipherMode.ECB,
				Padding = PaddingMode.PKCS7
			};

			ICryptoTransform cTransform = tdes.CreateEncryptor();
			byte[] resultArray = cTransform.TransformFinalBlock(toEncryptArray, 0, toEncryptArray.Length);
			tdes.Clear();
			return Convert.ToBase64String(resultArray, 0, resultArray.Length);
		}
		private static string Decrypt(string cipherString, bool useHashing, string key)
		{
			byte[] keyArray;
			byte[] toDecryptArray;
			// Text that is not Base64 yields an empty string instead of an exception.
			try
			{
				toDecryptArray = Convert.FromBase64String(cipherString);
			}
			catch
			{
				return "";
			}
			if (useHashing)
			{
				MD5CryptoServiceProvider hashmd5 = new MD5CryptoServiceProvider();
				keyArray = hashmd5.ComputeHash(Encoding.UTF8.GetBytes(key));
				hashmd5.Clear();
			}
			else
			{
				keyArray = Encoding.UTF8.GetBytes(key);
			}

			TripleDESCryptoServiceProvider tdes = new TripleDESCryptoServiceProvider();
			tdes.Key = keyArray;
			tdes.Mode = CipherMode.ECB;
			tdes.Padding = PaddingMode.PKCS7;

			ICryptoTransform cTransform = tdes.CreateDecryptor();
			// A wrong key or damaged data normally fails on padding here and also yields an empty
			// string.
			try
			{
				byte[] resultArray = cTransform.TransformFinalBlock(toDecryptArray, 0, toDecryptArray.Length);
				tdes.Clear();
				return Encoding.UTF8.GetString(resultArray);
			}
			catch
			{
				return "";
			}
		}
		//*** ---------
		private static DataRow get_par(string css)
		{
			DataTable tb1 = new DataTable();
			DataRow tab = null;
			// The argument css is not used. The static cs is read instead.
			MySqlConnection Conn = new MySqlConnection(cs);
			try
			{
				Conn.Open();
			}
			catch{}
			if (Conn.State == ConnectionState.Open)
			{
				MySqlDataAdapter Ada = new MySqlDataAdapter("SELECT * FROM CV_PARAMS WHERE klucz<>'' AND kod=0", Conn);
				Ada.Fill(tb1);
				Ada.Dispose();
				//*** TYLKO JAKAŚ WYBRANA INFORMACJA
				DataTable tbo = new DataTable();
				// Pivots the key/value rows into one row: every klucz becomes a string column
				// holding its wartosc. For example, ("check_imei", "TAK") lets callers read
				// rek_par["check_imei"]. Duplicate keys would make Columns.Add throw.
				for (int i = 0; i < tb1.Rows.Count; i++)
				{
					string col_n = tb1.Rows[i]["klucz"].ToString();
					tbo.Columns.Add(col_n, typeof(string));
				}
				tab = tbo.NewRow();
				for (int i = 0; i < tb1.Rows.Count; i++)
				{
					DataRow r = tb1.Rows[i];
					string col_name = r["klucz"].ToString();
					string col_value = r["wartosc"].ToString();
					tab[col_name] = col_value;
				}
				// These assignments require keys named sq_name … sq_pass_bis in CV_PARAMS. The
				// in-memory credentials are stored under them.
				tab["sq_name"] = cv_server;
				tab["sq_port"] = cv_port;
				tab["sq_baza"] = cv_baza;
				tab["sq_user"] = cv_user;
				tab["sq_pass"] = cv_pass;
				tab["sq_name_bis"] = cv_server_bis;
				tab["sq_port_bis"] = cv_port_bis;
				tab["sq_baza_bis"] = cv_baza_bis;
				tab["sq_user_bis"] = cv_user_bis;
				tab["sq_pass_bis"] = cv_pass_bis;
			}
			Conn.Close();

			return tab;
		}
		//*** ---------
		private static void check_cv()
		{
			MySqlConnection Conn = new MySqlConnection(cs);
			string sq_com = "SELECT kod, imie, nazwisko, mac_imei, smart_perm ";
			sq_com += "FROM CV_PRA WHERE archiw<>'T' ";
			try
			{
				Conn.Open();
			}
			catch{}
			// The cache is replaced only after a successful open. When the connection fails, the
			// previous employee list stays in use.
			if (Conn.State == ConnectionState.Open)
			{
				MySqlDataAdapter Ada = new MySqlDataAdapter(sq_com, Conn);
				tb_prac_cv = new DataTable();
				Ada.Fill(tb_prac_cv);
				Ada.Dispose();
			}
			Conn.Close();
		}
		//**************************************************
		private static void zap_linia(string tx, int tp_open)
		{
			// A call made while another is writing returns without logging.
			if (_lock) { return;}
			_lock = true;
			string path = serv_trace_path;
			if (!Directory.Exists(path))
			{
				DirectoryInfo di = new DirectoryInfo(path);
				di.Create();
			}
			// One trace file per day, named trace_lorriza_ plus the date in yyyyMMdd form.
			string fname_cont = "trace_lorriza_" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
			string full_fname = Path.Combine(path, fname_cont);
			// format
			tx = "[" + ver + "] " + DateTime.Now.ToString() + " - " + tx + Environment.NewLine;
			// if not exists
			if (!File.Exists(full_fname) || tp_open == 1)
			{
				using (FileStream fs = File.Create(full_fname))
				{
					Byte[] title = new UTF8Encoding(true).GetBytes(tx);
					fs.Write(title, 0, title.Length);
					fs.Close();
				}
			}
			else
			{
				// The leading newline plus the trailing NewLine put an empty line between appended
				// entries.
				tx = "\n" + tx;
				StreamWriter awr = File.AppendText(full_fname);
				awr.Write(tx);
				awr.Close();
			}

			// tp_open -1 also prints the whole file to the console.
			if (File.Exists(full_fname) && tp_open == -1)
			{
				//Odczyt pliku i wypisanie na konsolę
				Console.WriteLine("Zawartość TRACE_INFO:");
				StreamReader strReader = File.OpenText(full_fname);
				string tmp_line = "";
				while ((tmp_line = strReader.ReadLine()) != null)
				{
					Console.WriteLine(tmp_line);
				}
				strReader.Close();
			}
			else if (tp_open == -1)
			{
				Console.WriteLine("Niestety nie było pliku: " + path + " który możnaby odczytać");
			}
			// Cleared only when the method reaches its end.
			_lock = false;
		}
		//**************************************************
		private static string ProcessRequest(HttpListenerContext context)
		{
			// Echoes the request body back as "Odczyt: " plus the body with status 200, closes the
			// response and returns the body.
			string rez = new StreamReader(context.Request.InputStream).ReadToEnd();
			Byte[] title = Encoding.UTF8.GetBytes("Odczyt: " + rez);
			context.Response.StatusCode = 200;
			context.Response.KeepAlive = false;
			context.Response.ContentLength64 = title.Length;
			context.Response.OutputStream.Write(title, 0, title.Length);
			context.Response.Close();
			return rez;
		}

		/// <summary>
		/// Starts the shared listener and answers every request with a fixed HTML line, logging the
		/// local address before and after each one.
		/// </summary>
		private static void Worker(object state)
		{
			bool test = true;
			try
			{
				listener.Start();
			}
			catch
			{
				test = false;
			}
			Console.WriteLine("[{0:HH:mm}] Running", DateTime.Now);
			if (!test)
			{
				Console.WriteLine("Problem...");
				return;
			}
			// Has no exit. Each pass blocks in GetContext until the next request arrives.
			while (true)
			{
				HttpListenerContext ctx = listener.GetContext();
				HttpListenerRequest req = ctx.Request;
				Console.WriteLine("[{0:HH:mm}] Otrzymano zapytanie od {1}", DateTime.Now, req.LocalEndPoint.Address);
				using (HttpListenerResponse resp = ctx.Response)
				{
					string RESPONSE = "<b>Server appears to be working!</b>";
					byte[] buffer = Encoding.UTF8.GetBytes(RESPONSE);

					resp.ContentType = "text/html";
					resp.ContentLength64 = buffer.Length;

					using (Stream stream = resp.OutputStream)
					{
						stream.Write(buffer, 0, buffer.Length);
					}
				}
				Console.WriteLine("[{0:HH:mm}] Obsłużono zapytanie dla {1}", DateTime.Now, req.LocalEndPoint.Address);
			}
		}
	}
}

/*
 * Plain data holders with public fields and no behaviour of their own, apart from one static
 * factory that gives each CV_ktr an empty, typed table. Defaults are chosen so fresh instances
 * hold empty strings, empty arrays, zero numbers and DateTime.MinValue rather than null. Obrot
 * groups two DataTables with four lists of One_obrot records.
 */
namespace CV_LORRIZA
{
    public class CV_user
    {
        public int kod, id, oddzial;
        /// <summary>
        /// Every string starts as "", so code reading a fresh instance meets empty text rather than
        /// null unless someone assigns null later.
        /// </summary>
        public string imie = "", nazwisko = "", email = "", komorka = "", password = "", stat_acc = "";
        public string folder = "", picture = "", faksymile = "", pseudonim = "";
        /// <summary>
        /// DateTime.MinValue serves as the unset value here and for the other DateTime fields
        /// below, so checks for a missing date compare against it.
        /// </summary>
        public System.DateTime data_ur = System.DateTime.MinValue;
        public decimal rabat_t, rabat_u;
        /// <summary>
        /// These arrays start with length zero, not null, so a loop over them runs no times before
        /// they are filled.
        /// </summary>
        public int[] mag_lista = new int[0];    // dostęp do magazynów
        public int[] ser_lista = new int[0];    // dostęp do serwisów
        public int[] kat_lista = new int[0];    // dostęp do kategorii
        public int[] kas_lista = new int[0];    // dostęp do kas
        public string[] sps_lista = new string[0];  // dostęp do sposobów płatności
        public string doradca = "";
        public string handlowiec = "";
        public string magazynier = "";
        public string mechanik = "";
        public string recepcja = "";
        public string kasjer = "";
        public string ksiegowy = "";
        public string wis_user = "", wis_pass = "";
        public string opis_dod = "";
        public long ticks;
        /// <summary>
        /// The date is taken once, from the local clock, when the instance is built; it does not
        /// move forward if the object outlives midnight.
        /// </summary>
        public System.DateTime cur_day = System.DateTime.Now.Date;

    }

    public class CV_ktr
    {
        public string typ = "";
        public int kod, platnik, id;
        public decimal rabat_t, rabat_u, nrz_prc;
        public int termin, vip, prac_blk, odz_blk, ktk_id, ktk_id2;
        public string nazwa = "", nazwa_1 = "", nazwa_2 = "", nazwa_3 = "", nazwa_4 = "";
        public string nip = "", nip_0 = "", pesel = "", regon = "", ILN = "", ext_id = "";
        /// <summary>
        /// Unlike the other strings, kod_cen_t starts as "D" and kod_cen_u as "0".
        /// </summary>
        public string stat_kl = "", kod_cen_t = "D", kod_cen_u = "0", nrz_use = "";
        public string kraj = "", dokument = "", forma = "", archiw = "";
        public string zgoda_A = "", zgoda_B = "", zgoda_C = "", blok_flup = "";
        public string konto_ban = "", waluta_1a = "", waluta_1b = "", waluta_2a = "", waluta_2b = "";
        /// <summary>
        /// The static factory runs in the field initializer, so each CV_ktr gets its own new table
        /// rather than sharing one.
        /// </summary>
        public System.Data.DataTable tab_ktk = def_ktk_table();
        public string blokada = "";
        public System.DateTime time_blk = System.DateTime.MinValue;
        public string ktk_imie = "", ktk_nazwisko = "", ktk_komorka = "", ktk_email = "";
        public string ktk_dw_num = "";
        public System.DateTime ktk_dw_dat = System.DateTime.MinValue, ktk_time_rej = System.DateTime.MinValue;
        public string ktk_zgoda_T = "", ktk_zgoda_S = "", ktk_zgoda_E = "", ktk_zgoda_P = "";
        public string ktk_imie2 = "", ktk_nazwisko2 = "", ktk_komorka2 = "", ktk_email2 = "";
        public string ktk_dw_num2 = "";
        public System.DateTime ktk_dw_dat2 = System.DateTime.MinValue, ktk_time_rej2 = System.DateTime.MinValue;
        public string ktk_zgoda_T2 = "", ktk_zgoda_S2 = "", ktk_zgoda_E2 = "", ktk_zgoda_P2 = "";
        public string vin = "", nr_rej = "";
        public bool use_vin;
        public int pozycja;

        /// <summary>
        /// Returns an empty table with 12 typed columns; added rows must match these types, for
        /// example DateTime values in data_ur and time_rej.
        /// </summary>
        static System.Data.DataTable def_ktk_table()
        {
            return new System.Data.DataTable()
            {
                Columns = { {"cv_ktk_id", typeof(int)}, {"kod", typeof(int)}, {"imie", typeof(string)}, {"nazwisko", typeof(string)},
                    {"kod_poczt", typeof(string)}, {"miasto", typeof(string)}, {"adres", typeof(string)}, {"telefon", typeof(string)},{"komorka", typeof(string)},
                    {"email", typeof(string)}, {"data_ur", typeof(System.DateTime)}, {"time_rej", typeof(System.DateTime)} }
            };
        }
    }

    public class FTP_serwer
    {
        public string serwer = "", user = "", pass = "", folder = "";
    }

    public class Obrot
    {
        /// <summary>
        /// Both tables start with no columns, so their schema comes from whatever code fills them.
        /// </summary>
        public System.Data.DataTable tab_zam = new System.Data.DataTable();
        public System.Data.DataTable tab_tok = new System.Data.DataTable();
        /// <summary>
        /// Each of the four lists starts empty and is a separate instance per Obrot.
        /// </summary>
        public System.Collections.Generic.List<One_obrot> akt_zam = new System.Collections.Generic.List<One_obrot>();
        public System.Collections.Generic.List<One_obrot> akt_tok = new System.Collections.Generic.List<One_obrot>();
        public System.Collections.Generic.List<One_obrot> old_zam = new System.Collections.Generic.List<One_obrot>();
        public System.Collections.Generic.List<One_obrot> old_tok = new System.Collections.Generic.List<One_obrot>();
    }
    public class One_obrot
    {
        public string stawka = "";
        public decimal wskaznik, kwota, rbg, udzial;
    }

}

/*
 * Moves appointments both ways between the MySQL table termine and one employee's Google calendar
 * at a time. GetCredentials has to succeed first: it turns the stored refresh token in mMitNr,
 * mCal_ID and mRefreshToken into mCalendarService, which all four sync methods call. Those methods
 * import Google events as upserts, push unlinked local rows and store the IDs Google returns,
 * delete rows marked Geloescht on both sides, and drop linked rows that Google no longer lists.
 * Each one opens its own connection and reports progress through mMsg. On any exception it writes
 * GoogleCalendar.log and sets mSkipGoogleAccount, which only GetEvents_MySql clears.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Google;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using MySql.Data.MySqlClient;

namespace GoogleCalendar
{
    public partial class GoogleCalendar
    {
        /// <summary>
        /// The MySql values feed mConnectionString, while mMitNr, mCal_ID and mRefreshToken
        /// describe the employee that GetCredentials signs in.
        /// </summary>
        private string MySqlServer, MySqlUser, MySqlPW, MySqlAdressen, mRefreshToken, mCal_ID;
        private int mMitNr;
        private List<string> mScopes = new List<string>();
        private UserCredential mOAuth2Credential;
        /// <summary>
        /// Assigned only at the end of a successful GetCredentials; if that throws earlier, the
        /// field keeps its earlier value, null at first.
        /// </summary>
        private CalendarService mCalendarService;
        /// <summary>
        /// Cleared at the start of GetEvents_MySql and set to true by the catch block of each sync
        /// method, so it records whether any step since the last import failed.
        /// </summary>
        private bool mSkipGoogleAccount;

        /// <summary>
        /// AppSettings gives null for a missing key, and null concatenates as empty text into
        /// mConnectionString.
        /// </summary>
        public GoogleCalendar()
        {
            InitializeComponent();
            MySqlServer = ConfigurationManager.AppSettings["MySqlServer"];
            MySqlUser = ConfigurationManager.AppSettings["MySqlUser"];
            MySqlPW = ConfigurationManager.AppSettings["MySqlPW"];
            MySqlAdressen = ConfigurationManager.AppSettings["MySqlAdressen"];
        }

        /// <summary>
        /// Rebuilt on every read, e.g. "server=db;uid=u;pwd=p;database=adressen"; each sync method
        /// opens and closes its own connection with it.
        /// </summary>
        private string mConnectionString => "server=" + MySqlServer + ";uid=" + MySqlUser + ";pwd=" + MySqlPW + ";database=" + MySqlAdressen;

        /// <summary>
        /// Refresh repaints the label at once, so each message shows even while the UI thread is
        /// still busy with the blocking database and Google calls.
        /// </summary>
        private string mMsg { set { Label1.Text = value; Label1.Refresh(); } }

        /// <summary>
        /// ExitTimer is started only after GetRefreshToken_MySQL has returned, so its interval
        /// counts from the end of that call.
        /// </summary>
        private void GoogleCalendar_Shown(object sender, EventArgs e)
        {
            GetRefreshToken_MySQL();
            ExitTimer.Start();
        }

        /// <summary>
        /// Writes to getTempDirectory() when that folder exists and to getHandwerkDirectory()
        /// otherwise, one line of current-culture timestamp plus message per call. Any failure goes
        /// only to Debug output, so logging never throws out of the sync methods' catch blocks.
        /// </summary>
        private void WriteErrorLog(string Fehler)
        {
            try
            {
                string Pfad = Directory.Exists(getTempDirectory()) ? getTempDirectory() : getHandwerkDirectory();
                File.AppendAllText(Path.Combine(Pfad, "GoogleCalendar.log"), DateAndTime.Now.ToString() + " " + Fehler + "\r\n");
            }
            catch (Exception ex)
            {
                Debug.Print(ex.Message);
            }
        }

        /// <summary>
        /// The token URL, client ID and secret come from the einstellungen table. Any failure is
        /// logged and leaves mCalendarService and the stored token untouched.
        /// </summary>
        private async Task GetCredentials()
        {
            try
            {
                mMsg = "Anmeldung für Mitarbeiter: " + Conversions.ToString(mMitNr);
                // A refresh needs no user consent, so only the token URL is contacted; the
                // authorization URL just fills the required constructor argument.
                var flow = new AuthorizationCodeFlow(new AuthorizationCodeFlow.Initializer(GoogleAuthConsts.OidcAuthorizationUrl, GetValueFromTable_MySQL("einstellungen", "Wert", "Name = 'GoogleTokenUrl'", MySqlAdressen))
                {
                    ClientSecrets = new ClientSecrets() { ClientId = GetValueFromTable_MySQL("einstellungen", "Wert", "Name = 'GoogleClientID'", MySqlAdressen), ClientSecret = GetValueFromTable_MySQL("einstellungen", "Wert", "Name = 'GoogleClientSecret'", MySqlAdressen) },
                    Scopes = mScopes
                });
                // mCal_ID serves as the credential's user ID, and the TokenResponse holds nothing
                // but the refresh token, so there is no access token until the refresh below.
                var credential = new UserCredential(flow, mCal_ID, new TokenResponse() { RefreshToken = mRefreshToken });
                await credential.RefreshTokenAsync(CancellationToken.None).ConfigureAwait(false);
                mOAuth2Credential = credential;
                mCalendarService = new CalendarService(new BaseClientService.Initializer() { HttpClientInitializer = credential });
                // Written back so that the next run starts from the refresh token the credential
                // now holds; the sign-in test expects a value starting with rt in place of the
                // seeded 'alt'.
                SetRefreshToken_MySQL(mMitNr, credential.Token.RefreshToken);
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message + "_" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Upserts every event Google lists for Cal_ID into termine for MitNr, keyed by MitNr and
        /// GoogleID. An UPDATE runs first, and an INSERT with the same parameters follows only when
        /// no row matched. Connector/NET counts matched rather than changed rows by default, so an
        /// unchanged event still returns 1 and is not inserted twice. The import test checks
        /// exactly that by importing the same calendar twice.
        /// </summary>
        private void GetEvents_MySql(int MitNr, string Cal_ID, DateTime DtEnd, DateTime DtStart)
        {
            // Cleared before the work starts, so only failures from this call onwards raise the
            // flag.
            mSkipGoogleAccount = false;
            var sqlConnection = new MySqlConnection(mConnectionString);
            try
            {
                var request = mCalendarService.Events.List(Cal_ID);
                // Google then lists only events whose end lies after DtStart.
                request.TimeMin = DtStart;
                sqlConnection.Open();
                foreach (Event ev in request.Execute().Items)
                {
                    mMsg = "Übernehme Termin aus Google: " + ev.Summary;
                    var Arr = ev.Recurrence is object ? new List<string>(ev.Recurrence) : null;
                    // Wert(Key) is null whenever Recurrence_IndexOf finds no such key, which
                    // covers every non-recurring event because Arr is null for them. For the
                    // test's RRULE:FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE;COUNT=10, the row gets Serie
                    // WEEKLY, Intervall 2 and Anzahl 10.
                    string Wert(string Key) => Recurrence_IndexOf(Arr, Key) < 0 ? null : Recurrence_GetValue(Arr, Recurrence_IndexOf(Arr, Key));
                    string ByDay = Wert("BYDAY");
                    string Serie = Wert("RRULE:FREQ");
                    // Monthly and yearly BYDAY values carry an ordinal, e.g. -1FR for the last
                    // Friday. Conversion.Val reads only the leading number, so Instanz becomes -1.
                    bool MitInstanz = Serie == "MONTHLY" || Serie == "YEARLY";
                    string Felder = "Betreff = @Betreff, Beginn = @Beginn, Ende = @Ende, Serie = @Serie, Intervall = @Intervall, Wochentage = @Wochentage, Instanz = @Instanz, Anzahl = @Anzahl, SerienEnde = @SerienEnde";
                    var comm = new MySqlCommand("UPDATE termine SET " + Felder + " WHERE MitNr = @MitNr AND GoogleID = @GoogleID", sqlConnection);
                    comm.Parameters.AddWithValue("@MitNr", MitNr);
                    comm.Parameters.AddWithValue("@GoogleID", ev.Id);
                    comm.Parameters.AddWithValue("@Betreff", ev.Summary);
                    // An all-day event has only a Date string and no DateTime; Conversions.ToDate
                    // parses that string to midnight, which is why the test's e2 row shows
                    // 00:00:00 for both Beginn and Ende.
                    comm.Parameters.AddWithValue("@Beginn", ev.Start.DateTime ?? Conversions.ToDate(ev.Start.Date));
                    comm.Parameters.AddWithValue("@Ende", ev.End.DateTime ?? Conversions.ToDate(ev.End.Date));
                    comm.Parameters.AddWithValue("@Serie", Serie);
                    // An RRULE leaves out INTERVAL when it is 1, and single events have no RRULE,
                    // so both store 1.
                    comm.Parameters.AddWithValue("@Intervall", Wert("INTERVAL") ?? "1");
                    comm.Parameters.AddWithValue("@Wochentage", ByDay is object ? ConvertByDayToDayOfWeekMask(ByDay.Split(','), MitInstanz) : (object)null);
                    comm.Parameters.AddWithValue("@Instanz", MitInstanz && ByDay is object ? (int)Conversion.Val(ByDay) : (object)null);
                    comm.Parameters.AddWithValue("@Anzahl", Wert("COUNT"));
                    // UNTIL=20271231T000000Z keeps its first eight characters, 20271231, which the
                    // test reads back as 2027-12-31 00:00:00.
                    comm.Parameters.AddWithValue("@SerienEnde", Wert("UNTIL")?.Substring(0, 8));
                    if (comm.ExecuteNonQuery() == 0)
                    {
                        // Same command and parameters; only the text changes so that MitNr and
                        // GoogleID go into the new row.
                        comm.CommandText = "INSERT INTO termine SET MitNr = @MitNr, GoogleID = @GoogleID, " + Felder;
                        comm.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // One failing event ends the import for this employee, and the rows written before
                // it stay.
                WriteErrorLog(ex.Message + "_" + ex.StackTrace);
                mSkipGoogleAccount = true;
            }
            finally { sqlConnection.Close(); }
        }

        /// <summary>
        /// Sends each appointment of MitNr that is not deleted, begins at or after DtEnd and has a
        /// NULL or empty GoogleID to Google as a timed event. Only subject, start and end are sent.
        /// The ID that Google returns is then stored, so the row counts as linked on later runs.
        /// </summary>
        private void AddEventFromPN_Calendar_MySql(int MitNr, string Cal_ID, DateTime DtEnd)
        {
            var sqlConnection = new MySqlConnection(mConnectionString);
            try
            {
                var comm = new MySqlCommand("SELECT Nr, Betreff, Beginn, Ende FROM termine WHERE MitNr = @MitNr AND IFNULL(GoogleID, '') = '' AND Geloescht = 0 AND Beginn >= @DtEnd", sqlConnection);
                comm.Parameters.AddWithValue("@MitNr", MitNr);
                comm.Parameters.AddWithValue("@DtEnd", DtEnd);
                var dt = new DataTable();
                // Fill opens and closes the connection by itself. Reading every row first keeps
                // the connection free of an open reader while the UPDATEs run in the loop.
                new MySqlDataAdapter(comm).Fill(dt);
                sqlConnection.Open();
                foreach (DataRow dr in dt.Rows)
                {
                    mMsg = "Übertrage Termin nach Google: " + dr["Betreff"].ToString();
                    // The event ID is assigned by Google and comes only from the returned Event.
                    var ev = mCalendarService.Events.Insert(new Event() { Summary = dr["Betreff"].ToString(), Start = new EventDateTime() { DateTime = Conversions.ToDate(dr["Beginn"]) }, End = new EventDateTime() { DateTime = Conversions.ToDate(dr["Ende"]) } }, Cal_ID).Execute();
                    comm = new MySqlCommand("UPDATE termine SET GoogleID = @GoogleID WHERE Nr = @Nr", sqlConnection);
                    comm.Parameters.AddWithValue("@GoogleID", ev.Id);
                    comm.Parameters.AddWithValue("@Nr", dr["Nr"]);
                    comm.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message + "_" + ex.StackTrace);
                mSkipGoogleAccount = true;
            }
            finally { sqlConnection.Close(); }
        }

        /// <summary>
        /// Deletes from Google each appointment of MitNr that is marked Geloescht = 1 and has a
        /// GoogleID, then removes those rows from termine in one statement. A 404 counts as already
        /// deleted. Any other error skips the DELETE, so all marked rows wait for the next run,
        /// where the events already removed answer 404 and pass. Rows with a NULL or empty GoogleID
        /// fail the &lt;&gt; '' test, so they are neither sent nor removed here.
        /// </summary>
        private void DeleteEventFromPN_Calendar_MySql(int MitNr, string Cal_ID, DateTime DtEnd)
        {
            var sqlConnection = new MySqlConnection(mConnectionString);
            try
            {
                var comm = new MySqlCommand("SELECT GoogleID FROM termine WHERE MitNr = @MitNr AND Geloescht = 1 AND GoogleID <> ''", sqlConnection);
                comm.Parameters.AddWithValue("@MitNr", MitNr);
                var dt = new DataTable();
                new MySqlDataAdapter(comm).Fill(dt);
                foreach (DataRow dr in dt.Rows)
                {
                    mMsg = "Lösche Termin in Google: " + dr["GoogleID"].ToString();
                    try
                    {
                        mCalendarService.Events.Delete(Cal_ID, dr["GoogleID"].ToString()).Execute();
                    }
                    catch (GoogleApiException ex) when (ex.HttpStatusCode == HttpStatusCode.NotFound)
                    {
                        Debug.Print(ex.Message);
                    }
                }

                sqlConnection.Open();
                // comm still carries @MitNr, and the WHERE clause matches the SELECT's filter.
                comm.CommandText = "DELETE FROM termine WHERE MitNr = @MitNr AND Geloescht = 1 AND GoogleID <> ''";
                comm.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message + "_" + ex.StackTrace);
                mSkipGoogleAccount = true;
            }
            finally { sqlConnection.Close(); }
        }

        /// <summary>
        /// Removes linked, undeleted appointments of MitNr that begin at or after DtEnd when their
        /// GoogleID is absent from Google's listing of events ending after DtEnd. FIND_IN_SET looks
        /// for each GoogleID in the comma-joined list: with "e1,e2", a row holding e3 gives 0 and
        /// is deleted. An empty calendar gives an empty list, so every such row goes. A failed
        /// listing throws before the DELETE, and then nothing is removed.
        /// </summary>
        private void DeleteLonelyPN_Calendar_MySQL(int MitNr, string Cal_ID, DateTime DtEnd)
        {
            var sqlConnection = new MySqlConnection(mConnectionString);
            try
            {
                var request = mCalendarService.Events.List(Cal_ID);
                request.TimeMin = DtEnd;
                string GoogleIDs = string.Join(",", request.Execute().Items.Select(ev => ev.Id));
                sqlConnection.Open();
                var comm = new MySqlCommand("DELETE FROM termine WHERE MitNr = @MitNr AND Geloescht = 0 AND GoogleID <> '' AND Beginn >= @DtEnd AND FIND_IN_SET(GoogleID, @GoogleIDs) = 0", sqlConnection);
                comm.Parameters.AddWithValue("@MitNr", MitNr);
                comm.Parameters.AddWithValue("@DtEnd", DtEnd);
                comm.Parameters.AddWithValue("@GoogleIDs", GoogleIDs);
                mMsg = Conversions.ToString(comm.ExecuteNonQuery()) + " in Google gelöschte Termine entfernt";
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message + "_" + ex.StackTrace);
                mSkipGoogleAccount = true;
            }
            finally { sqlConnection.Close(); }
        }
    }
}

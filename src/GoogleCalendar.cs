/*
 * Helper part of a Windows Forms class that syncs employees' Google calendars with MySQL data. It
 * turns recurrence-rule weekday tokens into a day bitmask, reads keys from the first recurrence
 * string, and builds directory paths from the startup path. It also stores and loads OAuth refresh
 * tokens per employee and reads single values from a table. GetRefreshToken_MySQL drives the sync:
 * for each employee row it fills the shared fields mRefreshToken, mCal_ID, mMitNr and mScopes,
 * then calls GetCredentials, and the sync steps read those fields afterwards.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;
using MySql.Data.MySqlClient;

namespace GoogleCalendar
{
    public partial class GoogleCalendar : Form
    {
        /// <summary>
        /// Adds one bit per recognised weekday token: SU=1, MO=2, TU=4, WE=8, TH=16, FR=32, SA=64,
        /// so ["MO","WE","FR"] gives 2+8+32=42. Tokens that match no day add nothing, and a null
        /// array returns 0. With WithInstance true, leading minus signs and all digits are stripped
        /// first, so "-1SU" becomes "SU" and "2TU" becomes "TU".
        /// </summary>
        private int ConvertByDayToDayOfWeekMask(string[] ByDay, bool WithInstance = false)
        {
            int weekMask = 0;
            string Tag = string.Empty;

            // A null array skips the loop, so the mask stays 0.
            if (ByDay is object)
            {
                for (int i = 0; i < ByDay.Length; i++)
                {
                    if (WithInstance)
                    {
                        // Only minus signs at the start are trimmed, but digits are removed
                        // anywhere in the token, leaving just the day letters for the switch.
                        Tag = ByDay[i].TrimStart('-');
                        Tag = Tag.Replace("1", "");
                        Tag = Tag.Replace("2", "");
                        Tag = Tag.Replace("3", "");
                        Tag = Tag.Replace("4", "");
                        Tag = Tag.Replace("5", "");
                        Tag = Tag.Replace("6", "");
                        Tag = Tag.Replace("7", "");
                        Tag = Tag.Replace("8", "");
                        Tag = Tag.Replace("9", "");
                        Tag = Tag.Replace("0", "");
                    }
                    else
                    {
                        Tag = ByDay[i];
                    }

                    // A null token is mapped so the switch can run on it, and it matches no case.
                    // With WithInstance true, a null element throws at TrimStart before reaching
                    // here.
                    switch (Tag ?? "")
                    {
                        case "MO":
                            {
                                weekMask += 2;
                                break;
                            }

                        case "TU":
                            {
                                weekMask += 4;
                                break;
                            }

                        case "WE":
                            {
                                weekMask += 8;
                                break;
                            }

                        case "TH":
                            {
                                weekMask += 16;
                                break;
                            }

                        case "FR":
                            {
                                weekMask += 32;
                                break;
                            }

                        case "SA":
                            {
                                weekMask += 64;
                                break;
                            }

                        case "SU":
                            {
                                weekMask += 1;
                                break;
                            }
                    }
                }
            }

            return weekMask;
        }

        /// <summary>
        /// Splits only the first list entry on ';' and returns the position of the first part that
        /// begins with Key, or -1. For "X;BYDAY=MO,WE" and key "BYDAY" the result is 1. The match
        /// is by prefix, so a shorter key can match a longer name.
        /// </summary>
        private int Recurrence_IndexOf(List<string> Arr, string Key)
        {
            try
            {
                string[] strings = Arr[0].Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < strings.Length; i++)
                {
                    if (strings[i].StartsWith(Key))
                        return i;
                }
            }
            catch (Exception ex)
            {
                // An empty or null list throws on Arr[0]. The error is only printed to debug
                // output, and the method falls through to return -1.
                Debug.Print(ex.Message);
            }

            return -1;
        }

        private string Recurrence_GetValue(List<string> Arr, int index)
        {
            // Splits the same way as Recurrence_IndexOf, so an index from that method points to
            // the same part here.
            string[] strings = Arr[0].Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            // Returns the text after the first '=', so "BYDAY=MO,WE" gives "MO,WE". A part without
            // '=' yields IndexOf -1 plus 1, which is 0, so the whole part comes back. A negative
            // or too-large index throws, because this method has no catch.
            return strings[index].Substring(strings[index].IndexOf("=") + 1);
        }

        private string getTempDirectory()
        {
            string functionReturnValue = null;
            try
            {
                // Goes two levels up from the startup folder and appends "\Temp". For a startup
                // path of C:\A\B\C the result is C:\A\Temp.
                var ApplicationPfad = new System.IO.DirectoryInfo(Application.StartupPath);
                var dirInfo1 = new System.IO.DirectoryInfo(ApplicationPfad.Parent.FullName);
                var dirInfo2 = new System.IO.DirectoryInfo(dirInfo1.Parent.FullName);
                functionReturnValue = dirInfo2.ToString() + @"\Temp";
            }
            catch (Exception ex)
            {
                // A missing parent, for example when the path is near a drive root, throws here,
                // and the method then returns an empty string instead of a path.
                functionReturnValue = "";
            }

            return functionReturnValue;
        }

        private string getHandwerkDirectory()
        {
            string functionReturnValue = null;
            try
            {
                // Returns the parent of the startup folder, so C:\A\B\C gives C:\A\B. Any error
                // returns an empty string.
                var ApplicationPfad = new System.IO.DirectoryInfo(Application.StartupPath);
                var dirInfo1 = new System.IO.DirectoryInfo(ApplicationPfad.Parent.FullName);
                functionReturnValue = dirInfo1.ToString();
            }
            catch (Exception ex)
            {
                functionReturnValue = "";
            }

            return functionReturnValue;
        }


        private void ExitTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped before closing so the tick cannot fire again while the form
            // shuts down.
            ExitTimer.Stop();
            Close();
        }

        /// <summary>
        /// Writes the refresh token into the mitarb row with the given Nr, but only after a SELECT
        /// confirms the row exists. It returns true only when the UPDATE succeeds. A missing row
        /// returns false with no message, and any error shows a message box, writes the error log
        /// and returns false.
        /// </summary>
        private bool SetRefreshToken_MySQL(int MitNr, string _RefreshToken)
        {
            bool functionReturnValue = default;
            MySqlConnection sqlConnection = null;
            try
            {
                var objDataSet = new DataSet();
                // The connection uses 120-second connect and command timeouts with compression.
                // GetRefreshToken_MySQL builds the same string.
                string ConnectionString = "server=" + MySqlServer + ";uid=" + MySqlUser + ";pwd=" + MySqlPW + ";database=" + MySqlAdressen + ";Persist Security Info=True;Connect Timeout=120;Default Command Timeout=120;Use Compression = True;";
                sqlConnection = new MySqlConnection(ConnectionString);
                sqlConnection.Open();
                var comIn = new MySqlCommand();
                var objAdap = new MySqlDataAdapter();
                comIn.Connection = sqlConnection;
                comIn.CommandText = "Select Nr,GoogleCalReToken From mitarb where Nr = @MitNr";
                objAdap.SelectCommand = comIn;
                objAdap.SelectCommand.Parameters.Add("@MitNr", MySqlDbType.Int32).Value = MitNr;
                objAdap.Fill(objDataSet);
                // The update runs only when the SELECT found at least one row.
                if (objDataSet.Tables[0].Rows.Count > 0)
                {
                    mMsg = "Speichere Token für Mitarbeiter: " + Conversions.ToString(MitNr);
                    var comm = new MySqlCommand();
                    comm.Connection = sqlConnection;
                    comm.CommandText = "UPDATE mitarb SET GoogleCalReToken = @GoogleCalReToken WHERE Nr = @MitNr";
                    comm.Parameters.AddWithValue("@GoogleCalReToken", _RefreshToken);
                    comm.Parameters.AddWithValue("@MitNr", MitNr);
                    try
                    {
                        comm.ExecuteNonQuery();
                        sqlConnection.Close();
                        mMsg = "Token für Mitarbeiter: " + Conversions.ToString(MitNr) + " erfolgreich gespeichert";
                        functionReturnValue = true;
                        // Returning here still runs the finally block, whose extra Close follows
                        // the Close just above.
                        return functionReturnValue;
                    }
                    catch (Exception ex)
                    {
                        sqlConnection.Close();
                        MessageBox.Show(ex.Message + "\r\n" + ex.StackTrace);
                        WriteErrorLog(ex.Message + "_" + ex.StackTrace);
                        functionReturnValue = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Interaction.MsgBox(ex.Message + "\r\n" + ex.StackTrace, Constants.vbOKOnly);
                WriteErrorLog(ex.Message + "_" + ex.StackTrace);
                functionReturnValue = false;
            }
            finally { sqlConnection?.Close(); }

            return functionReturnValue;
        }

        /// <summary>
        /// Loads every employee with a non-empty refresh token and GoogleCalVersion of at most 1,
        /// then syncs each one in turn. The shared fields are overwritten per row, so each sync
        /// step sees only the current employee's token, calendar id and number.
        /// </summary>
        private void GetRefreshToken_MySQL()
        {
            MySqlConnection sqlConnection = null;
            try
            {
                var objDataSet = new DataSet();
                string ConnectionString = "server=" + MySqlServer + ";uid=" + MySqlUser + ";pwd=" + MySqlPW + ";database=" + MySqlAdressen + ";Persist Security Info=True;Connect Timeout=120;Default Command Timeout=120;Use Compression = True;";
                sqlConnection = new MySqlConnection(ConnectionString);
                sqlConnection.Open();
                var comIn = new MySqlCommand();
                var objAdap = new MySqlDataAdapter();
                comIn.Connection = sqlConnection;
                // Rows with a null or empty token, or a version above 1, are skipped entirely.
                comIn.CommandText = "Select * From Mitarb where not GoogleCalReToken is Null and GoogleCalReToken <> '' and GoogleCalVersion <= 1";
                objAdap.SelectCommand = comIn;
                objAdap.Fill(objDataSet);
                if (objDataSet.Tables[0].Rows.Count > 0)
                {
                    foreach (DataRow dr in objDataSet.Tables[0].Rows)
                    {
                        mRefreshToken = dr["GoogleCalReToken"].ToString();
                        mCal_ID = dr["GoogleCalEmail"].ToString();
                        mMitNr = Conversions.ToInteger(dr["Nr"]);
                        // The Calendar scope is added to the shared list on every row before
                        // credentials are requested.
                        mScopes.Add(CalendarService.Scope.Calendar);
                        // Resetting the credential before each request means the check below
                        // reflects only this employee. Without it, a failed request would reuse
                        // the previous employee's credential.
                        mOAuth2Credential = null;
                        // Wait blocks the UI thread until the async credential request finishes.
                        GetCredentials().Wait();
                        if (mOAuth2Credential is object)
                        {
                            // The sync window is the last 24 hours. Note that the end time is
                            // passed before the start time.
                            DateTime DtEnd = DateAndTime.Now;
                            DateTime DtStart = DateAndTime.Now.AddDays(-1);
                            mMsg = "Mitarbeiter: " + Conversions.ToString(mMitNr) + " mit dem Konto: " + mCal_ID + " wird synchronisiert";
                            GetEvents_MySql(mMitNr, mCal_ID, DtEnd, DtStart);
                            // The flag is read again before each of the three steps, so once it is
                            // true the remaining steps are skipped for this employee.
                            if (mSkipGoogleAccount == false)
                                AddEventFromPN_Calendar_MySql(mMitNr, mCal_ID, DtEnd);
                            if (mSkipGoogleAccount == false)
                                DeleteEventFromPN_Calendar_MySql(mMitNr, mCal_ID, DtEnd);
                            if (mSkipGoogleAccount == false)
                                DeleteLonelyPN_Calendar_MySQL(mMitNr, mCal_ID, DtEnd);
                        }
                    }
                }

                sqlConnection.Close();
            }
            catch (Exception ex)
            {
                Interaction.MsgBox(ex.Message + "\r\n" + ex.StackTrace, Constants.vbOKOnly);
                WriteErrorLog(ex.Message + "_" + ex.StackTrace);
            }
            finally { sqlConnection?.Close(); }
        }

        /// <summary>
        /// Returns the named field from the first row matching Filter as a string. It returns an
        /// empty string when no row matches or on any error, and errors are logged but not shown.
        /// Table, Field and Filter are placed into the SQL text exactly as given, so they must
        /// already be valid SQL fragments.
        /// </summary>
        private string GetValueFromTable_MySQL(string Table, string Field, string Filter, string MySQL_DB)
        {
            string functionReturnValue = default;
            try
            {
                // Unlike the other methods, this connection targets the database passed in and
                // sets no timeouts.
                string myConnectionString = "server=" + MySqlServer + ";user=" + MySqlUser + ";pwd=" + MySqlPW + ";database=" + MySQL_DB + ";";
                var Con = new MySqlConnection(myConnectionString);
                var dt = new DataTable();
                string Sql = @"SELECT " + Field + " FROM " + Table + " WHERE " + Filter;
                using (Con)
                {
                    using (var Cmd1 = new MySqlCommand(Sql, Con))
                    {
                        try
                        {
                            Con.Open();
                            var da = new MySqlDataAdapter(Cmd1);
                            da.Fill(dt);
                            da.Dispose();
                            Con.Close();
                            Con.Dispose();
                        }
                        catch (Exception ex)
                        {
                            WriteErrorLog(ex.Message + " " + ex.StackTrace);
                            functionReturnValue = "";
                            return functionReturnValue;
                        }
                    }
                }

                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Backticks are removed to get the column name in the result, so "`Name`"
                        // reads column Name.
                        string feldname = Field.Replace("`", "");
                        functionReturnValue = dr[feldname].ToString();
                        // The loop returns on its first pass, so only the first matching row is
                        // ever read.
                        return functionReturnValue;
                    }
                }
                else
                {
                    functionReturnValue = "";
                    return functionReturnValue;
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message + " " + ex.StackTrace);
                functionReturnValue = "";
                return functionReturnValue;
            }

            return functionReturnValue;
        }
    }
}

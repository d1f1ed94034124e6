using System;
using System.IO;
using System.Reflection;
using MySql.Data.MySqlClient;
using Xunit;

// Each test fills MariaDB and the calendar stand-in, then runs the sync loop GetRefreshToken_MySQL.
public class SyncTests
{
    /// <summary>
    /// The calendar file read for calendar ID a@x, the ID of the seeded employee.
    /// </summary>
    static readonly string Datei = Path.Combine(Environment.GetEnvironmentVariable("CALENDAR_STUB_DIR"), "a@x.json");
    static readonly string Tag = DateTime.Today.AddDays(2).ToString("yyyy-MM-dd");
    const string Morgen = "NOW() + INTERVAL 1 DAY, NOW() + INTERVAL 2 DAY";

    /// <summary>
    /// Reaches private parameterless instance methods by name; a wrong name makes GetMethod return
    /// null, and the Invoke call then throws.
    /// </summary>
    static object Call(object Form, string Name) => Form.GetType().GetMethod(Name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, null);

    static object Sql(string Sql)
    {
        using (var Con = new MySqlConnection("server=localhost;uid=handwerk;pwd=handwerk;database=adressen"))
        {
            Con.Open();
            // Sync hands over several statements separated by semicolons in one string, which the
            // connector runs as a batch; the result is the first column of the first row.
            return new MySqlCommand(Sql, Con).ExecuteScalar();
        }
    }

    /// <summary>
    /// Returns the form so that a test can call further private members on it, as the skip test
    /// does with getHandwerkDirectory.
    /// </summary>
    static object Sync(string Kalender, string Termine = "")
    {
        File.WriteAllText(Datei, Kalender);
        Sql("DELETE FROM termine; DELETE FROM mitarb; INSERT INTO mitarb VALUES (1, 'a@x', 'alt', 0);" + Termine);
        var Form = new GoogleCalendar.GoogleCalendar();
        Call(Form, "GetRefreshToken_MySQL");
        return Form;
    }

    [Fact]
    public void SignIn_StoresRefreshTokenOfTokenServer()
    {
        Sync("[]");
        // Passes only if GetCredentials obtained a refresh token starting with rt and wrote it
        // over the seeded 'alt'.
        Assert.StartsWith("rt", (string)Sql("SELECT GoogleCalReToken FROM mitarb"));
    }

    [Fact]
    public void Import_TimedAllDayAndRecurringEvents_ChangedEventUpdatesRow()
    {
        // e3 and e4 have fixed dates, but the stub's listing keeps every event that has a
        // Recurrence, whatever TimeMin is.
        string Kalender = "[{Id:'e1',Summary:'Termin',Start:{DateTime:'" + Tag + "T10:00:00'},End:{DateTime:'" + Tag + "T11:00:00'}},"
            + "{Id:'e2',Start:{Date:'" + Tag + "'},End:{Date:'" + Tag + "'}},"
            + "{Id:'e3',Start:{DateTime:'2026-01-05'},End:{DateTime:'2026-01-05'},Recurrence:['RRULE:FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE;COUNT=10']},"
            + "{Id:'e4',Start:{DateTime:'2026-01-13'},End:{DateTime:'2026-01-13'},Recurrence:['RRULE:FREQ=MONTHLY;BYDAY=-1FR;UNTIL=20271231T000000Z']}]";
        const string Termine = "SELECT GROUP_CONCAT(CONCAT_WS('|', GoogleID, Betreff, Beginn, Ende, Serie, Intervall, Wochentage, Instanz, Anzahl, SerienEnde) ORDER BY Nr) FROM termine";
        // CONCAT_WS skips NULL columns, so after Ende the single events e1 and e2 carry only
        // Intervall 1, and e2, which has no Summary, has no Betreff field at all.
        string Zeilen = "e1|Termin|" + Tag + " 10:00:00|" + Tag + " 11:00:00|1,e2|" + Tag + " 00:00:00|" + Tag + " 00:00:00|1,"
            + "e3|2026-01-05 00:00:00|2026-01-05 00:00:00|WEEKLY|2|10|10,e4|2026-01-13 00:00:00|2026-01-13 00:00:00|MONTHLY|1|32|-1|2027-12-31 00:00:00";
        Sync(Kalender);
        Assert.Equal(Zeilen, Sql(Termine));
        // Only e1's Summary contains "Termin". A second form imports the changed file, and the
        // rows must be updated in place, in the same Nr order, with no duplicates.
        File.WriteAllText(Datei, Kalender.Replace("Termin", "Neu"));
        Call(new GoogleCalendar.GoogleCalendar(), "GetRefreshToken_MySQL");
        Assert.Equal(Zeilen.Replace("Termin", "Neu"), Sql(Termine));
    }

    [Fact]
    public void Push_NewAppointmentBecomesGoogleEvent()
    {
        Sync("[]", "INSERT INTO termine (MitNr, Betreff, Beginn, Ende) VALUES (1, 'Neu', " + Morgen + ")");
        Assert.Contains("Neu", File.ReadAllText(Datei));
        // The generated ID stored in termine has to appear in the calendar file, which shows that
        // the push linked the row.
        Assert.Contains((string)Sql("SELECT GoogleID FROM termine"), File.ReadAllText(Datei));
    }

    [Fact]
    public void Delete_MarkedAppointmentGoneFromGoogleAndTermine_AlsoWhenGoogleLacksIt()
    {
        // 'weg' exists only in termine, so deleting it in Google gives a 404, which must not stop
        // the removal of both rows.
        Sync("[{Id:'e1',Start:{DateTime:'" + Tag + "T10:00:00'},End:{DateTime:'" + Tag + "T11:00:00'}}]",
            "INSERT INTO termine (MitNr, Beginn, Ende, GoogleID, Geloescht) VALUES (1, " + Morgen + ", 'e1', 1), (1, " + Morgen + ", 'weg', 1)");
        Assert.DoesNotContain("e1", File.ReadAllText(Datei));
        Assert.Equal(0L, Sql("SELECT COUNT(*) FROM termine"));
    }

    [Fact]
    public void Lonely_AppointmentDeletedInGoogleIsRemoved_PastOneStays()
    {
        // 'Weg' is linked but missing from the empty calendar, so it has to go; 'Alt' began three
        // days ago and must stay.
        Sync("[]", "INSERT INTO termine (MitNr, Betreff, Beginn, Ende, GoogleID) VALUES (1, 'Weg', " + Morgen + ", 'weg'), (1, 'Alt', NOW() - INTERVAL 3 DAY, NOW() - INTERVAL 2 DAY, 'alt')");
        Assert.Equal("Alt", Sql("SELECT GROUP_CONCAT(Betreff) FROM termine"));
    }

    [Fact]
    public void Skip_MissingCalendarIsLogged_NextEmployeeIsSynced()
    {
        string Fehlt = Guid.NewGuid().ToString();
        // The employee with MitNr 0 has a random calendar ID with no file, so its Google calls
        // fail with Not Found; employee 1's appointment 'Eins' must still reach Google.
        var Form = Sync("[]", "INSERT INTO mitarb VALUES (0, '" + Fehlt + "', 'alt', 0); INSERT INTO termine (MitNr, Betreff, Beginn, Ende) VALUES (1, 'Eins', " + Morgen + ")");
        Assert.Contains("Eins", File.ReadAllText(Datei));
        // The log is read from getHandwerkDirectory, which holds it only when the folder named by
        // getTempDirectory does not exist or is that same folder.
        Assert.Contains("Not Found: " + Fehlt, File.ReadAllText(Path.Combine((string)Call(Form, "getHandwerkDirectory"), "GoogleCalendar.log")));
    }
}

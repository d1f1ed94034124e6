// Stand-in for Google's Calendar client and server, which can't be had here: only the members the program calls.
// Each calendar is the JSON file <calendarId>.json in the folder that CALENDAR_STUB_DIR names.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService
    {
        /// <summary>
        /// The initializer, and with it the credential, is ignored in this stub, unlike the real
        /// client, which uses the credential to authorize every request.
        /// </summary>
        public CalendarService(BaseClientService.Initializer initializer) { }
        public EventsResource Events { get; } = new EventsResource();
        public static class Scope { public const string Calendar = "https://www.googleapis.com/auth/calendar"; }
    }

    public class EventsResource
    {
        public ListRequest List(string calendarId) => new ListRequest { CalendarId = calendarId };
        public InsertRequest Insert(Event body, string calendarId) => new InsertRequest { CalendarId = calendarId, Body = body };
        public DeleteRequest Delete(string calendarId, string eventId) => new DeleteRequest { CalendarId = calendarId, EventId = eventId };

        public class Request
        {
            internal string CalendarId, EventId;
            internal Event Body;
            private string JsonFile => Path.Combine(Environment.GetEnvironmentVariable("CALENDAR_STUB_DIR"), CalendarId + ".json");
            protected Exception NotFound(string what) => new GoogleApiException("calendar", "Not Found: " + what) { HttpStatusCode = HttpStatusCode.NotFound };
            protected List<Event> Load() => File.Exists(JsonFile) ? JsonConvert.DeserializeObject<List<Event>>(File.ReadAllText(JsonFile)) : throw NotFound(CalendarId);
            protected void Save(List<Event> events) => File.WriteAllText(JsonFile, JsonConvert.SerializeObject(events));
        }

        public class ListRequest : Request
        {
            public DateTime? TimeMin { get; set; }
            /// <summary>
            /// Every match comes back in one Events object without a page token, unlike the real
            /// service, which splits long results into pages.
            /// </summary>
            public Events Execute() => new Events { Items = Load().Where(e => e.Recurrence != null || TimeMin == null || (e.End.DateTime ?? DateTime.Parse(e.End.Date)) > TimeMin).ToList() };
        }

        public class InsertRequest : Request
        {
            public Event Execute()
            {
                var events = Load();
                Body.Id = Guid.NewGuid().ToString("N");
                events.Add(Body);
                Save(events);
                return Body;
            }
        }

        public class DeleteRequest : Request
        {
            public string Execute()
            {
                var events = Load();
                if (events.RemoveAll(e => e.Id == EventId) == 0) throw NotFound(EventId);
                Save(events);
                return "";
            }
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class Events { public IList<Event> Items { get; set; } }
    public class EventDateTime { public string Date { get; set; } public DateTime? DateTime { get; set; } }
    public class Event
    {
        public string Id { get; set; }
        public string Summary { get; set; }
        public EventDateTime Start { get; set; }
        public EventDateTime End { get; set; }
        public IList<string> Recurrence { get; set; }
    }
}

// Stand-in for the SOLRITRA calendar server (the SOLRITRACalendarServerUrl setting), which can't be
// had. It listens on 127.0.0.1 with one account given by its arguments and serves what DravoVo calls:
//   POST /token (grant_type=password, username, password): a bearer token for that account, else
//        400 {"error": "invalid_grant", "error_description": ...};
//   POST /api/Service/AddPlannedMeeting ({SourceId, Subject, UseUniquePin}): keeps a planned meeting
//        (new id, short id and PINs, a link to it on this server, starting now for an hour; the same
//        SourceId updates the kept one's subject and UniquePin) and answers the tuple
//        {Item1: meeting, Item2: true when it was added now};
//   GET  /api/Service/GetTodayPlannedMeetings: the kept meetings that start today (local time);
//   GET  /api/Service/BingSearch/{page}?query=: no results (a search engine is not rebuilt).
// The /api routes need the bearer token; without it they answer 401 {"Message": ...}. The token
// carries the add-ons the server was started with (BingSearch enables DravoVo's web search).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolritraCalendarServer
{
    public static class Program
    {
        /// <summary>SolritraCalendarServer.exe PORT USER PASSWORD [MEETING_SERVER_URL [ADDONS]]</summary>
        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: SolritraCalendarServer.exe PORT USER PASSWORD [MEETING_SERVER_URL [ADDONS]]");
                return;
            }
            using (var server = new CalendarServer(int.Parse(args[0]), args[1], args[2], args.Length > 3 ? args[3] : null, args.Length > 4 ? args[4] : null))
            {
                Console.WriteLine($"SOLRITRA calendar server stand-in on http://127.0.0.1:{args[0]}/ for {args[1]} (Enter stops it)");
                Console.ReadLine();
            }
        }
    }

    /// <summary>The server; disposing it stops it.</summary>
    public sealed class CalendarServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string user, password, meetingServerUrl, addons, address;
        private readonly string accessToken = Guid.NewGuid().ToString("N");
        private readonly List<JObject> meetings = new List<JObject>();
        private readonly Random random = new Random();

        public CalendarServer(int port, string user, string password, string meetingServerUrl = null, string addons = null)
        {
            this.user = user;
            this.password = password;
            this.meetingServerUrl = meetingServerUrl;
            this.addons = addons ?? "";
            address = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(address);
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch { return; }
                    Task.Run(() => Serve(context));
                }
            });
        }

        public void Dispose() => listener.Close();

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var path = request.Url.AbsolutePath.TrimEnd('/');
            int status = 200;
            JToken answer;
            try
            {
                if (request.HttpMethod == "POST" && path.Equals("/token", StringComparison.OrdinalIgnoreCase))
                    answer = Token(HttpUtility.ParseQueryString(body), ref status);
                else if (request.Headers["Authorization"] != "Bearer " + accessToken)
                {
                    status = 401;
                    answer = new JObject { ["Message"] = "Authorization has been denied for this request." };
                }
                else if (request.HttpMethod == "POST" && path.Equals("/api/Service/AddPlannedMeeting", StringComparison.OrdinalIgnoreCase))
                    answer = AddPlannedMeeting(JObject.Parse(body));
                else if (request.HttpMethod == "GET" && path.Equals("/api/Service/GetTodayPlannedMeetings", StringComparison.OrdinalIgnoreCase))
                    answer = TodayPlannedMeetings();
                else if (request.HttpMethod == "GET" && path.StartsWith("/api/Service/BingSearch/", StringComparison.OrdinalIgnoreCase))
                    answer = new JArray();
                else
                {
                    status = 404;
                    answer = new JObject { ["Message"] = "No route matches " + request.HttpMethod + " " + path };
                }
            }
            catch (Exception e)
            {
                status = 400;
                answer = new JObject { ["Message"] = e.Message };
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private JToken Token(System.Collections.Specialized.NameValueCollection form, ref int status)
        {
            if (form["grant_type"] != "password" || form["username"] != user || form["password"] != password)
            {
                status = 400;
                return new JObject
                {
                    ["error"] = "invalid_grant",
                    ["error_description"] = form["grant_type"] != "password"
                        ? "The grant type is not supported." : "The user name or password is incorrect."
                };
            }
            var expires = DateTime.UtcNow.AddDays(1);
            return new JObject
            {
                ["access_token"] = accessToken,
                ["token_type"] = "bearer",
                ["expires_in"] = 86400,
                ["UserId"] = user,
                ["Roles"] = "Room",
                ["Subscription"] = "Enterprise",
                ["Addons"] = addons,
                [".issued"] = DateTime.UtcNow.ToString("r"),
                [".expires"] = expires.ToString("r")
            };
        }

        private JToken AddPlannedMeeting(JObject posted)
        {
            var sourceId = (string)posted["SourceId"] ?? Guid.NewGuid().ToString();
            lock (meetings)
            {
                var kept = meetings.FirstOrDefault(m => (string)m["SourceId"] == sourceId);
                if (kept != null)
                {
                    kept["Subject"] = (string)posted["Subject"];
                    kept["UniquePin"] = (bool?)posted["UseUniquePin"] ?? false;
                    return new JObject { ["Item1"] = kept, ["Item2"] = false };
                }
                var start = DateTimeOffset.Now;
                var meetingId = Guid.NewGuid();
                var shortId = $"{Digits(3)}-{Digits(3)}-{Digits(3)}";
                var meeting = new JObject
                {
                    ["MeetingId"] = meetingId,
                    ["SourceId"] = sourceId,
                    ["Subject"] = (string)posted["Subject"],
                    ["UniquePin"] = (bool?)posted["UseUniquePin"] ?? false,
                    ["ServerUrl"] = meetingServerUrl,
                    ["ShortId"] = shortId,
                    ["SharedLink"] = $"{address}Meeting/{shortId}?Id={meetingId:N}",
                    ["ClientPin"] = Digits(4),
                    ["ModeratorPin"] = Digits(8),
                    ["Organizer"] = new JObject { ["FullName"] = user, ["Email"] = user },
                    ["Scheduled"] = new JObject { ["Start"] = start, ["End"] = start.AddHours(1) }
                };
                meetings.Add(meeting);
                return new JObject { ["Item1"] = meeting, ["Item2"] = true };
            }
        }

        private JToken TodayPlannedMeetings()
        {
            lock (meetings)
                return new JArray(meetings.Where(m => m["Scheduled"]["Start"].ToObject<DateTimeOffset>().LocalDateTime.Date == DateTime.Today));
        }

        private string Digits(int count)
        {
            lock (random)
                return string.Concat(Enumerable.Range(0, count).Select(i => random.Next(10)));
        }
    }
}

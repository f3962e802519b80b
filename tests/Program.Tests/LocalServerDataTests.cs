using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.LocalServer.Services;
using Xunit;
using LocalServerProcess = Program.Tests.LocalServerTests.LocalServerProcess;

namespace Program.Tests
{
    /// <summary>
    /// LocalServer's data (files on disk, file records, polls and chat in {Temp}/SolritraServer/LocalDB.db), signed in
    /// with the moderator PIN. Polls and chat messages are stored by the hub, whose meeting can't be created under Mono
    /// (README): these tests store them through LocalServer's own services, as the hub does, in the same database.
    /// </summary>
    [Collection("LocalServer")]
    public class LocalServerDataTests
    {
        const string Arguments = "-ClientPin 4321 -ModeratorPin 87654321 -MeetingShortId 123-456-789";

        public LocalServerDataTests() => ServiceLocator.Default.Register<ISettingsService>(typeof(DefaultSettingsService));

        [Fact]
        public async Task AMeetingFileComesBackByIdWithItsHeaders()
        {
            using (var server = await StartAsync())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "api/Meeting/Files") { Content = Upload("notes.txt", 1, 2, 3) };
                request.Headers.Add("FileType", "Document");
                var id = (string)(await ReadJsonAsync(await server.Client.SendAsync(request)))[0]["FileId"];

                var file = await server.Client.GetAsync("api/Meeting/Files/" + id);
                Assert.Equal(new byte[] { 1, 2, 3 }, await file.Content.ReadAsByteArrayAsync());
                Assert.Equal("device-1", file.Headers.GetValues("DeviceUniqueId").Single());
                Assert.Equal(id, file.Headers.GetValues("FileId").Single());
                Assert.Equal(((int)FileType.Document).ToString(), file.Headers.GetValues("FileType").Single());
                Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync("api/Meeting/Files/" + Guid.NewGuid())).StatusCode);

                // A record saved again, as the hub saves a page's thumbnail, keeps its new type.
                using (var infos = new MeetingFileServerInfoService())
                {
                    var meetingId = Guid.Parse(server.Printed("ID"));
                    var info = await infos.TryGetMeetingFileInfoAsync(meetingId, Guid.Parse(id));
                    info.FileType = FileType.PageThumbnail;
                    Assert.True(await infos.TrySaveMeetingFileInfoAsync(meetingId, info));
                    Assert.Equal(FileType.PageThumbnail, (await infos.TryGetMeetingFileInfoAsync(meetingId, Guid.Parse(id))).FileType);
                }
            }
        }

        [Fact]
        public async Task FilesRoutesCheckTheQuotaAndPostGetAndDeleteAFile()
        {
            using (var server = await StartAsync())
            {
                Assert.Equal(HttpStatusCode.OK, (await server.Client.GetAsync("api/files/CanPostFile/1024")).StatusCode);
                // Each user may store 100 Mb (LocalServer's SubscriptionManager).
                var overQuota = await server.Client.GetAsync("api/files/CanPostFile/" + 101 * 1024 * 1024);
                Assert.Equal("601", (string)(await ReadJsonAsync(overQuota, HttpStatusCode.BadRequest))["ErrorCode"]);

                var id = (string)(await ReadJsonAsync(await server.Client.PostAsync("api/files", Upload("page.png", 4, 5))))[0]["FileId"];
                var file = await server.Client.GetAsync("api/files/" + id);
                Assert.Equal(new byte[] { 4, 5 }, await file.Content.ReadAsByteArrayAsync());
                Assert.Equal("device-1", file.Headers.GetValues("UserUniqueId").Single());

                Assert.Equal(HttpStatusCode.OK, (await server.Client.DeleteAsync("api/files/" + id)).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync("api/files/" + id)).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, (await server.Client.DeleteAsync("api/files/" + id)).StatusCode);

                server.Client.DefaultRequestHeaders.Authorization = null;
                Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.GetAsync("api/files/CanPostFile/1024")).StatusCode);
            }
        }

        [Fact]
        public async Task APollFileComesBackByPollAndId()
        {
            using (var server = await StartAsync())
            {
                var pollId = Guid.NewGuid();
                var id = (string)(await ReadJsonAsync(await server.Client.PostAsync($"api/Polls/Files/{pollId}", Upload("question.png", 6, 7))))[0]["FileId"];

                var file = await server.Client.GetAsync($"api/Polls/Files/{pollId}/{id}");
                Assert.Equal(new byte[] { 6, 7 }, await file.Content.ReadAsByteArrayAsync());
                Assert.Equal(((int)FileType.PollFile).ToString(), file.Headers.GetValues("FileType").Single());
                Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync($"api/Polls/Files/{pollId}/{Guid.NewGuid()}")).StatusCode);
            }
        }

        [Fact]
        public async Task PollReportsCountTheStoredAnswers()
        {
            using (var server = await StartAsync())
            {
                var poll = await StorePollAsync(server);
                var yes = poll.Items[0].AllowedResponse[0].ResponseId;
                using (var polls = new MeetingPollService())
                {
                    var bobsAnswer = new UserPollItemResponse { ItemId = poll.Items[0].ItemId, ResponseIds = new List<Guid> { poll.Items[0].AllowedResponse[1].ResponseId } };
                    Assert.True(await polls.SetPollResponseAsync(Guid.Parse(server.Printed("ID")), new MeetingUser { DeviceUniqueId = "device-3", UserNickname = "Bob" }, bobsAnswer));
                }

                var aggregate = await ReadJsonAsync(await server.Client.GetAsync($"api/Polls/ReportAggregate/{poll.PollId}"));
                var rows = aggregate.ToDictionary(row => (string)row["Response"]);
                Assert.Equal(2, rows.Count);
                Assert.Equal(1, (int)rows["Yes"]["CountByResponseId"]);
                Assert.Equal(50.0, (double)rows["Yes"]["Percentage"]);
                Assert.Equal(1, (int)rows["No"]["CountByResponseId"]);

                var detailed = await ReadJsonAsync(await server.Client.GetAsync($"api/Polls/ReportDetailed/{poll.PollId}"));
                var answer = detailed.Single(row => (Guid)row["ResponseId"] == yes && (string)row["UserNickName"] == "Ann");
                Assert.Equal("Ann", (string)answer["UserNickName"]);
                Assert.Equal("Yes", (string)answer["UserResponseResponse"]);
                Assert.True((bool)answer["IsCorrect"]);
            }
        }

        [Fact]
        public async Task ChatHistoryListsTheStoredMessages()
        {
            using (var server = await StartAsync())
            {
                await StoreMessagesAsync(server, "Hello", "Bye");

                var history = JObject.Parse(await server.Client.GetStringAsync("api/Meeting/GetChatHistory?length=1"));
                Assert.Equal(2, (int)history["TotalRecords"]);
                Assert.Equal("Bye", (string)history["Messages"].Single()["Message"]);
                Assert.Equal("Tester", (string)history["Messages"][0]["User"]["UserNickname"]);
            }
        }

        [Fact]
        public async Task ARestartWipesTheDataOfTheLastRun()
        {
            var arguments = $"{Arguments} -MeetingId {Guid.NewGuid()}";
            string fileId;
            PollInfo poll;
            using (var server = await StartAsync(arguments))
            {
                fileId = (string)(await ReadJsonAsync(await server.Client.PostAsync("api/Meeting/Files", Upload("notes.txt", 1))))[0]["FileId"];
                await StoreMessagesAsync(server, "Hello");
                poll = await StorePollAsync(server);
            }

            using (var server = await StartAsync(arguments))
            {
                Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync("api/Meeting/Files/" + fileId)).StatusCode);
                Assert.Equal(0, (int)JObject.Parse(await server.Client.GetStringAsync("api/Meeting/GetChatHistory"))["TotalRecords"]);
                Assert.Empty(await ReadJsonAsync(await server.Client.GetAsync($"api/Polls/ReportAggregate/{poll.PollId}")));
            }
        }

        /// <summary>A started server whose client carries the moderator's token.</summary>
        static async Task<LocalServerProcess> StartAsync(string arguments = Arguments)
        {
            var server = new LocalServerProcess(arguments);
            try
            {
                server.Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await server.AuthAsync("123-456-789", "87654321")).Token);
                return server;
            }
            catch
            {
                server.Dispose();
                throw;
            }
        }

        static HttpContent Upload(string name, params byte[] data)
        {
            return new MultipartFormDataContent { { new ByteArrayContent(data), "file", name } };
        }

        static async Task<JToken> ReadJsonAsync(HttpResponseMessage response, HttpStatusCode status = HttpStatusCode.OK)
        {
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == status, $"{response.RequestMessage.RequestUri}: {response.StatusCode} {text}");
            return JToken.Parse(text);
        }

        /// <summary>
        /// A true/false poll answered "Yes" by Ann, stored as the hub stores a started poll and an answer
        /// (MeetingData.TryAddPoll and SetPollItem).
        /// </summary>
        static async Task<PollInfo> StorePollAsync(LocalServerProcess server)
        {
            var meetingId = Guid.Parse(server.Printed("ID"));
            var item = new PollItemInfo { ItemId = Guid.NewGuid(), Question = "Pizza?", Type = PollItemType.TrueFalse };
            item.AllowedResponse.Add(new PollItemResponseInfo { ResponseId = Guid.NewGuid(), Response = "Yes", IsTrue = true });
            item.AllowedResponse.Add(new PollItemResponseInfo { ResponseId = Guid.NewGuid(), Response = "No" });
            var poll = new PollInfo { PollId = Guid.NewGuid(), Name = "Lunch", Items = new List<PollItemInfo> { item } };
            using (var polls = new MeetingPollService())
            {
                Assert.True(await polls.DeleteAllPollResponsesAsync(meetingId));
                Assert.True(await polls.SetPollAsync(meetingId, new MeetingUser { DeviceUniqueId = "device-1", UserNickname = "Tester" }, poll));
                var answer = new UserPollItemResponse { ItemId = item.ItemId, ResponseIds = new List<Guid> { item.AllowedResponse[0].ResponseId } };
                Assert.True(await polls.SetPollResponseAsync(meetingId, new MeetingUser { DeviceUniqueId = "device-2", UserNickname = "Ann" }, answer));
            }
            return poll;
        }

        /// <summary>Messages from the signed-in device, stored as the hub's SendMessage stores them.</summary>
        static async Task StoreMessagesAsync(LocalServerProcess server, params string[] messages)
        {
            using (IMeetingChatService chat = new MeetingChatService())
            {
                foreach (var message in messages)
                    await chat.CreateChatMessageAsync(Guid.Parse(server.Printed("ID")), new MeetingUser { DeviceUniqueId = "device-1", UserNickname = "Tester" }, message);
            }
        }
    }
}

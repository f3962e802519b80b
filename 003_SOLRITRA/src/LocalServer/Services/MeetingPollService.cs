/*
 * Keeps polls, their items and allowed answers, and each device's answers to them in a local
 * SQLite database through Entity Framework, and builds poll reports with raw SQL. The constructor
 * only resolves the storage folder, and the database context is created on first use of Entities
 * and released by Dispose. SetPollAsync and SetPollResponseAsync both replace an existing row by
 * deleting and saving it first, then inserting a fresh one. Dates are stored as text in a fixed
 * "yyyy-MM-dd HH:mm:ss.fffffff" form, which the report queries read back with SQLite's DATETIME.
 */
using SOLRITRA.Core;
using SOLRITRA.Core.Common;
using SOLRITRA.Core.Entities;
using SOLRITRA.LocalServer.Entities;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SOLRITRA.LocalServer.Services
{
    public class MeetingPollService : IMeetingPollService, IDisposable
    {
        private string storageFolderPath;
        private LocalServerDbContext _Entities;
        /// <summary>
        /// Lazily opens LocalDB.db inside the storage folder, so building the service touches no
        /// database; after Dispose has cleared the field, the next access opens a new context.
        /// </summary>
        private LocalServerDbContext Entities
        {
            get
            {
                if (_Entities == null)
                    _Entities = new LocalServerDbContext(Path.Combine(storageFolderPath, "LocalDB.db"));

                return _Entities;
            }
        }

        public MeetingPollService()
        {
            // The settings service is resolved and disposed here just to read one value; the given
            // folder is the fallback when no StorageFolder setting exists.
            using (var settingsService = ServiceLocator.Default.Resolve<ISettingsService>())
            {
                storageFolderPath = FileUtils.GetAbsolutePath(
                    settingsService.TryGetValue("StorageFolder", @"{Temp}\SolritraServer\"));
            }
        }

        public void Dispose()
        {
            // Reads the field into a local and clears it afterwards, so a second Dispose call
            // finds null and does nothing.
            var entities = _Entities;
            if (entities != null)
            {
                entities.Dispose();
                _Entities = null;
            }
        }

        #region --      IMeetingPollService Members         --

        public async Task<bool> SetPollAsync(Guid meetingId, MeetingUser user, PollInfo pollInfo, CancellationToken cancel = default(CancellationToken))
        {
            // The poll id is kept as a string, because every key column in this database is text
            // compared against Guid.ToString output.
            string pollId = pollInfo?.PollId.ToString();
            string creationDateString;
            var poll = await Entities.Polls.FirstOrDefaultAsync(p => p.PollId == pollId, cancel);
            // An existing poll is deleted and saved before the new one is added, so the context
            // never tracks two entities with the same PollId; its creation date is carried over,
            // so only UpdateDate moves on a replace.
            if (poll != null)
            {
                creationDateString = poll.CreationDate;
                Entities.Entry(poll).State = EntityState.Deleted;
                await Entities.SaveChangesAsync(cancel);
            }
            else
            {
                creationDateString = DateTimeOffset.Now.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
            }

            var add = new Poll()
            {
                PollId = pollId,
                UserId = user.UserId,
                DeviceUniqueId = user.DeviceUniqueId,
                Name = pollInfo.Name,
                Description = pollInfo.Description,
                CreationDate = creationDateString,
                UpdateDate = DateTimeOffset.Now.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff")
            };
            // Every item, and through AddAllowedResponse every allowed answer, hangs off the new
            // poll's collections, so marking the poll Added below inserts the whole graph in one
            // SaveChanges.
            foreach (var requestItem in pollInfo.Items)
            {
                var item = new PollsItem();
                item.ItemId = requestItem.ItemId.ToString();
                item.PollId = pollId;
                item.Question = requestItem.Question;
                item.FileId = requestItem.FileId?.ToString();
                item.QuestionDescription = requestItem.QuestionDescription;
                // Order goes through Converter.ToInteger with 0 as the fallback; the reports sort
                // items by this value.
                item.ItemOrder = Converter.ToInteger(requestItem.Order, 0);
                // The item type is stored as a short; the detailed report labels values 0 to 4.
                item.ItemType = (short)requestItem.Type;
                AddAllowedResponse(requestItem, item);
                add.PollsItems.Add(item);
            }

            Entities.Entry(add).State = EntityState.Added;
            await Entities.SaveChangesAsync(cancel);

            // Returns true whenever the saves complete; failures reach the caller as exceptions,
            // not as false.
            return true;
        }

        public async Task<bool> SetPollResponseAsync(
            Guid meetingId, 
            MeetingUser user, 
            UserPollItemResponse userPollResponse, 
            CancellationToken cancel = default(CancellationToken))
        {
            string meetingIdString = meetingId.ToString();
            string itemIdString = userPollResponse.ItemId.ToString();

            var newResponse = new MeetingPollsResponse();
            // A device holds at most one response per item per meeting: a match on meeting, item
            // and device is deleted and saved before the new row is written, and unlike
            // SetPollAsync the creation date is not carried over.
            var existingResponse = await Entities.MeetingPollsResponses.FirstOrDefaultAsync(
                    r => r.MeetingId == meetingIdString &&
                    r.ItemId == itemIdString &&
                    r.DeviceUniqueId == user.DeviceUniqueId, cancel);

            if (existingResponse != null)
            {
                Entities.Entry(existingResponse).State = EntityState.Deleted;
                await Entities.SaveChangesAsync(cancel);
            }

            // Each save gets a new MeetingResponseId, and the detail rows below point at it, so
            // old detail rows never link to the replacement.
            newResponse.MeetingResponseId = Guid.NewGuid().ToString();
            newResponse.MeetingId = meetingIdString;
            newResponse.ItemId = itemIdString;
            newResponse.UserNickname = user.UserNickname;
            newResponse.DeviceUniqueId = user.DeviceUniqueId;
            newResponse.DeviceOs = user.DeviceOs;
            newResponse.UserId = user.UserId;
            newResponse.Response = userPollResponse.Response;
            newResponse.CreationDate = DateTimeOffset.Now.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff");
            newResponse.UpdateDate = DateTimeOffset.Now.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss.fffffff");

            var responseIds = userPollResponse.ResponseIds;

            // ResponseIds may be null, as for a typed answer; the response is then saved with its
            // text and no detail rows.
            if (responseIds != null)
            {
                responseIds.ForEach((responseId) =>
                {
                    var detail = new MeetingPollsResponsesDetail();
                    detail.MeetingResponseId = newResponse.MeetingResponseId;
                    detail.ResponseId = responseId.ToString();
                    newResponse.MeetingPollsResponsesDetails.Add(detail);
                });
            }

            Entities.Entry(newResponse).State = EntityState.Added;
            await Entities.SaveChangesAsync(cancel);

            return true;
        }

        public async Task<List<UserPollItemResponse>> GetPollResponsesAsync(Guid meetingId, MeetingUser user, CancellationToken cancel = default(CancellationToken))
        {
            string meetingIdString = meetingId.ToString();
            var result = new List<UserPollItemResponse>();

            // Only the given device's responses for the given meeting are read.
            var responses = await Entities.MeetingPollsResponses.Where(
            r => r.DeviceUniqueId == user.DeviceUniqueId && r.MeetingId == meetingIdString).ToListAsync(cancel);

            if (responses != null)
            {
                foreach (var item in responses)
                {
                    var response = new UserPollItemResponse();
                    response.ItemId = Converter.ToGuid(item.ItemId);
                    response.Response = item.Response;

                    // One extra query per response collects its chosen answer ids; Guid.Parse
                    // throws if a stored id is not a valid Guid.
                    var responseIds = (await Entities.MeetingPollsResponsesDetails.Where(d => d.MeetingResponseId == item.MeetingResponseId).Select(d => d.ResponseId).ToListAsync(cancel)).Select(d => Guid.Parse(d)).ToList();
                    response.ResponseIds = responseIds;
                    result.Add(response);
                }

                return result;
            }
            else
            {
                return result;
            }
        }

        public async Task<bool> DeleteAllPollResponsesAsync(Guid meetingId, CancellationToken cancel = default(CancellationToken))
        {
            // Runs directly in the database and bypasses the context, so response entities the
            // context already tracks are not marked deleted.
            await Entities.Database.ExecuteSqlCommandAsync(
                @"DELETE FROM [MeetingPollsResponses] WHERE MeetingId = @meetingId",
                new SQLiteParameter("@meetingId", meetingId.ToString()));
            return true;
        }

        public async Task<List<PollReportAggregate>> GetReportAggregateAsync(Guid pollId, CancellationToken cancel)
        {
            // The same @pollId parameter serves all three places the id appears in the
            // concatenated query.
            string pollIdString = SOLRITRA.Core.Common.Converter.ToString(pollId);
            // One row per allowed answer of each item in the poll, ordered by ItemOrder.
            // LastUpdateDate is the latest UpdateDate among responses to any item of the poll, or
            // 1900-01-01 when nobody has answered yet, so the column is never NULL. Items and
            // answers with no responses still appear, with zero counts and zero percentage through
            // the LEFT JOIN and IFNULL. Percentage is the answer's count divided by the item's
            // response-detail rows, times 100; the count is cast to real, since SQLite's decimal
            // cast keeps an integer and would divide to 0: 3 picks out of 4 gives 75.
            return await Entities.Database.SqlQuery<PollReportAggregate>(
            string.Concat(new string[]
            {
            "SELECT \r\n\tp.Name,\r\n\tp.Description,p.CreationDate, \r\n\t( \r\n\t\tSELECT  \r\n\t\t\tCASE WHEN MAX(DATETIME(responses.UpdateDate)) IS NULL THEN DATETIME('1900-01-01') ELSE  MAX(DATETIME(responses.UpdateDate)) END AS UpdateDate \r\n\t\tFROM \r\n\t\t\t[Polls] polls \r\n\t\tINNER JOIN \r\n\t\t\t[PollsItems] polls_item ON polls.PollId = polls_item.PollId \r\n\t\tINNER JOIN  \r\n\t\t\t[MeetingPollsResponses] responses ON polls_item.ItemId = responses.ItemId WHERE polls.PollId = @pollId",
            "\r\n\t) AS  \r\n\tLastUpdateDate,\r\n\tpitems.Question, pitems_response.Response, \r\n\tpitems.ItemId,pitems_response.ResponseId, \r\n\tIFNULL(grouped.AllItemIdCount,0) as CountByItemId, \r\n\tIFNULL(grouped.CountByResponse,0) as CountByResponseId, \r\n\tcast(IFNULL(grouped.Percentage,0) as float) as Percentage FROM Polls p inner join [PollsItems] pitems on p.PollId = pitems.PollId inner join [PollsItemsResponses] pitems_response on pitems.ItemId = pitems_response.ItemId LEFT JOIN \r\n\t\t( \r\n\t\t\tSELECT  \r\n\t\t\t\tr.ItemId, \r\n\t\t\t\tMAX(B.ResponseId) as ResponseId, \r\n\t\t\t\tMAX(r.Response) as ResponseText, \r\n\t\t\t\tCOUNT(r.ItemId) as AllItemIdCount, \r\n\t\t\t\tMAX(B.CountByResponse) as CountByResponse, \r\n\t\t\t\tcast(cast(MAX(B.CountByResponse) as real) /\r\n\t\t\t\t CAST(COUNT(r.ItemId) as decimal(18,2)) * 100 as decimal(18,2)) as Percentage  \r\n\t\t\tfrom [MeetingPollsResponses] r  \r\n\t\t\t\tinner join [MeetingPollsResponsesDetails] d on r.MeetingResponseId = d.MeetingResponseId \r\n\t\t\t\tinner join ( \r\n\t\t\t\t\tselect r.ItemId,d.ResponseId, \r\n\t\t\t\t\tCOUNT(d.ResponseId) as CountByResponse \r\n\t\t\t\t\tfrom [MeetingPollsResponses] r  \r\n\t\t\t\t\tinner join [MeetingPollsResponsesDetails] d on r.MeetingResponseId = d.MeetingResponseId \r\n\t\t\t\t\tgroup by r.ItemId,d.ResponseId  \r\n\t\t\t\t) B on B.ItemId = r.ItemId \r\n\t\t\t\tgroup by r.ItemId,B.ResponseId  \r\n\t\t) AS grouped on pitems.ItemId = grouped.ItemId and pitems_response.ResponseId = grouped.ResponseId  WHERE p.PollId =@pollId",
            " AND pitems.PollId = @pollId",
            " ORDER BY pitems.ItemOrder "
            }), new SQLiteParameter("@pollId", pollIdString)).ToListAsync(cancel);
        }

        /// <summary>
        /// Returns rows for every allowed answer of every item in the poll, each joined to the
        /// responses for that item. Responses are matched on item only, so answers from any meeting
        /// appear, and one row appears per chosen answer of each response. IsCorrect is the IsTrue
        /// flag of the chosen answer, or 0 when there is none. MustBeVerified is 1 when the item
        /// has at least one answer marked true. UserResponseResponse is the typed text for type 0
        /// and the chosen answer's text otherwise. Rows are sorted by nickname, then item order,
        /// then item id.
        /// </summary>
        public async Task<List<PollReportDetailed>> GetReportDetailedAsync(Guid pollId, CancellationToken cancel = default(CancellationToken))
        {
            string pollIdString = SOLRITRA.Core.Common.Converter.ToString(pollId);
            return await Entities.Database.SqlQuery<PollReportDetailed>(
            string.Concat(new string[]
            {
            "SELECT pitem.ItemOrder,p.Name,pitem.ItemId, pitem.ItemType,  \r\n CASE WHEN (select IsTrue  from PollsItemsResponses WHERE PollsItemsResponses.ResponseId = user_response_details.ResponseId) IS NULL THEN 0 \r\n ELSE (select IsTrue  from PollsItemsResponses WHERE PollsItemsResponses.ResponseId = user_response_details.ResponseId) END \r\n AS IsCorrect, \r\n (SELECT CASE WHEN (Select count(*) from PollsItemsResponses where PollsItemsResponses.ItemId = pitem_response.ItemId And IsTrue = 1) > 0 THEN 1 Else 0 End) AS MustBeVerified, \r\n CASE pitem.ItemType \r\n  WHEN 0 THEN 'Short Answer' \r\n  WHEN 1 THEN 'True / False' \r\n  WHEN 2 THEN 'Multiple Choice' \r\n  WHEN 3 THEN 'Multiple Answer' \r\n  WHEN 4 THEN 'Poll / Opinion'\r\n END AS \tItemTypeDescription, \r\n pitem.Question, \r\n pitem_response.ResponseId, pitem_response.Response, pitem_response.IsTrue, \r\n user_response.DeviceUniqueId, user_response.UserNickname, user_response.Response as UserResponse, user_response_details.ResponseId as UserResponseId, CASE pitem.ItemType \r\n WHEN 0 THEN user_response.Response \r\n ELSE \r\n pitem_user_response.Response\r\n END AS \tUserResponseResponse \r\n FROM \r\n Polls p \r\n INNER JOIN \r\n PollsItems pitem on p.PollId = pitem.PollId \r\n INNER JOIN \r\n PollsItemsResponses pitem_response On pitem.ItemId = pitem_response.ItemId \r\n LEFT JOIN \r\n MeetingPollsResponses user_response on user_response.ItemId = pitem.ItemId \r\n LEFT JOIN \r\n MeetingPollsResponsesDetails user_response_details on user_response.MeetingResponseId = user_response_details.MeetingResponseId\r\n LEFT JOIN \r\n PollsItemsResponses pitem_user_response on pitem_user_response.ResponseId = user_response_details.ResponseId\r\n WHERE \r\n p.PollId =@pollId",
            " ORDER BY \r\n user_response.UserNickname,pitem.ItemOrder,pitem_response.ItemId "
            }), new SQLiteParameter("@pollId", pollIdString)).ToListAsync(cancel);
        }

        /// <summary>
        /// A null AllowedResponse leaves the item with no answers; since both reports inner-join
        /// items to their allowed answers, such an item then appears in neither report.
        /// </summary>
        private void AddAllowedResponse(PollItemInfo requestItem, PollsItem item)
        {
            if (requestItem.AllowedResponse != null)
            {
                foreach (var response in requestItem.AllowedResponse)
                {
                    item.PollsItemsResponses.Add(new PollsItemsResponse()
                    {
                        ResponseId = response.ResponseId.ToString(),
                        ItemId = item.ItemId,
                        Response = response.Response,
                        IsTrue = response.IsTrue
                    });
                }
            }
        }

        #endregion

    }
}

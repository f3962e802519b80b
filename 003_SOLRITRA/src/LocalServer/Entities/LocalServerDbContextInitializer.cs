/*
 * Creates the local SQLite schema when Entity Framework initializes LocalServerDbContext. The
 * schema covers chat messages, meeting files, polls with their items and responses, and poll
 * files. The whole DDL batch runs in one transaction. Every table uses CREATE TABLE IF NOT EXISTS,
 * so repeat runs leave existing tables and rows untouched.
 */
using System;
using System.Data.Entity;

namespace SOLRITRA.LocalServer.Entities {
    public class LocalServerDbContextInitializer : IDatabaseInitializer<LocalServerDbContext> {        public void InitializeDatabase(LocalServerDbContext context) {
            // Column names must match the entity properties exactly, since mapping is by name; for
            // example, MeetingFilesInfo keeps Lenght while PollsFilesInfo uses Length. Cascading
            // foreign keys chain Polls to PollsItems, then to PollsItemsResponses and
            // MeetingPollsResponses, then to MeetingPollsResponsesDetails. Deleting a poll
            // therefore removes all of these dependents when SQLite enforces foreign keys.
            var sql = @"PRAGMA foreign_keys = ON;  CREATE TABLE IF NOT EXISTS  MeetingChatMessages ( ID INTEGER PRIMARY KEY AUTOINCREMENT,MessageId TEXT NOT NULL,MeetingId TEXT NOT NULL,DeviceUniqueId TEXT NOT NULL,UserId TEXT NULL,UserNickname TEXT NOT NULL,TextMessage TEXT NULL,FileId TEXT NULL,CreationDate TEXT NOT NULL);  CREATE TABLE IF NOT EXISTS  MeetingFilesInfo ( MeetingId TEXT NOT NULL,  FileId TEXT NOT NULL,  Name TEXT NOT NULL,  DeviceUniqueId TEXT NOT NULL,  Lenght INTEGER NOT NULL,  FileType INTEGER NOT NULL,  CustomData TEXT NULL,  CreationDate TEXT NOT NULL, PRIMARY KEY (MeetingId, FileId));  CREATE TABLE IF NOT EXISTS  Polls (    PollId TEXT NOT NULL,   UserId TEXT NULL,   Name TEXT NOT NULL,   DeviceUniqueId TEXT NULL,   Description TEXT NULL,   CreationDate TEXT NOT NULL,   UpdateDate TEXT NOT NULL,   PRIMARY KEY (PollId));  CREATE TABLE IF NOT EXISTS  PollsItems (    ItemId TEXT NOT NULL,   PollId TEXT NOT NULL,   FileId TEXT NULL,   Question TEXT NULL,   QuestionDescription TEXT NULL,   ItemOrder INTEGER NOT NULL,   ItemType INTEGER NOT NULL,   PRIMARY KEY (ItemId),   FOREIGN KEY (PollId) REFERENCES Polls(PollId) ON DELETE CASCADE);  CREATE TABLE IF NOT EXISTS  PollsItemsResponses (    ResponseId TEXT NOT NULL,   ItemId TEXT NOT NULL,   Response TEXT NULL,   IsTrue BIT NULL,   PRIMARY KEY (ResponseId),    FOREIGN KEY (ItemId) REFERENCES PollsItems(ItemId) ON DELETE CASCADE);  CREATE TABLE IF NOT EXISTS  MeetingPollsResponses (    MeetingResponseId TEXT NOT NULL,   MeetingId TEXT NOT NULL,   ItemId TEXT NOT NULL,   UserNickname TEXT NOT NULL,   DeviceUniqueId TEXT NOT NULL,   DeviceOs TEXT NULL,   UserId TEXT NULL,   Response TEXT NULL,   CreationDate TEXT NOT NULL,   UpdateDate TEXT NOT NULL,   PRIMARY KEY (MeetingResponseId),    FOREIGN KEY (ItemId) REFERENCES PollsItems(ItemId) ON DELETE CASCADE);  CREATE TABLE IF NOT EXISTS  MeetingPollsResponsesDetails (    MeetingResponseId TEXT NOT NULL,   ResponseId TEXT NOT NULL,   PRIMARY KEY (MeetingResponseId, ResponseId),    FOREIGN KEY (MeetingResponseId) REFERENCES MeetingPollsResponses(MeetingResponseId) ON DELETE CASCADE);  CREATE TABLE IF NOT EXISTS  PollsFilesInfo (    FileId TEXT NOT NULL,   PollId TEXT NOT NULL,   Name TEXT NOT NULL,   Length INTEGER NOT NULL,   FileType INTEGER NOT NULL,   Tags TEXT NULL,   CustomData TEXT NULL,   Response TEXT NULL,   CreationDate TEXT NOT NULL,   PRIMARY KEY (FileId),    FOREIGN KEY (PollId) REFERENCES Polls(PollId) ON DELETE CASCADE); ";

            var dbContext = context.Database;

            using (var transaction = context.Database.BeginTransaction()) {
                try {
                    // Existing tables are skipped, so a changed column list never reaches a
                    // database created earlier.
                    dbContext.ExecuteSqlCommand(sql);
                    transaction.Commit();
                } catch (Exception) {
                    // Any failure undoes the whole batch, so no half-built schema remains. The
                    // exception is swallowed, so the caller sees no error and missing tables
                    // surface only on later queries.
                    transaction.Rollback();
                }
            }
        }
    }
}

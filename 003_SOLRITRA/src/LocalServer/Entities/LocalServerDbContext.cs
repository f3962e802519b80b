using System.Data.Entity;
using System.Data.SQLite;

namespace SOLRITRA.LocalServer.Entities
{
    public class LocalServerDbContext : DbContext
    {
        private static object mLock = new object();
        #region Properties

        public DbSet<MeetingChatMessage> MeetingChatMessages { get; set; }
        public DbSet<MeetingFilesInfo> MeetingFilesInfo { get; set; }
        public DbSet<Poll> Polls { get; set; }
        public DbSet<PollsItem> PollsItems { get; set; }
        public DbSet<PollsItemsResponse> PollsItemsResponses { get; set; }
        public DbSet<MeetingPollsResponse> MeetingPollsResponses { get; set; }
        public DbSet<MeetingPollsResponsesDetail> MeetingPollsResponsesDetails { get; set; }
        public DbSet<PollsFilesInfo> PollsFilesInfo { get; set; }

        #endregion

        /// <summary>
        /// Opens the SQLite database file at path (created when missing).
        /// </summary>
        public LocalServerDbContext(string path)
            : base(new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path }.ConnectionString), true)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // The initializer is registered here, so it applies only once the model is first built
            // for this context type.
            Database.SetInitializer<LocalServerDbContext>(new LocalServerDbContextInitializer());
        }

    }
}

using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Infrastructure;
using System.Data.SQLite;
using System.Data.SQLite.EF6;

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

    /// <summary>
    /// Registers System.Data.SQLite with Entity Framework: its ADO.NET factory and its EF6 provider services.
    /// Entity Framework finds this configuration beside the context, so no config file section is needed.
    /// </summary>
    public class LocalServerDbConfiguration : DbConfiguration, IDbProviderFactoryResolver
    {
        public LocalServerDbConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderFactory("System.Data.SQLite.EF6", SQLiteProviderFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
            SetProviderFactoryResolver(this);
        }

        /// <summary>
        /// The netstandard build of SQLiteConnection doesn't name its factory, so SQLite's is given here; other
        /// connections (Entity Framework's own) name theirs.
        /// </summary>
        public DbProviderFactory ResolveProviderFactory(DbConnection connection) => connection is SQLiteConnection ? SQLiteFactory.Instance : DbProviderFactories.GetFactory(connection);
    }
}

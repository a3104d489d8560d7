using SQLite;

namespace SyteDor
{
    public static class App
    {
        /// <summary>
        /// The one connection that Startup.ConfigureServices opens; the download middleware reads it.
        /// </summary>
        public static SQLiteConnection Db;
    }
}

using SQLite;

namespace AspNetCoreVueStarter.Models
{
    public class User
    {
        /// <summary>
        /// Id is the SQLite primary key, so no two users may share one.
        /// </summary>
        [PrimaryKey]
        public int Id { get; set; }
        public string Name { get; set; }
        public string Password { get; set; }
        public string UserName { get; set; }
    }
}

using System;
using SQLite;

namespace AspNetCoreVueStarter.Models
{
    public class Token
    {
        /// <summary>
        /// Id is the SQLite primary key, so each token's Id must be unique.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; }
        public string TokenString { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastUsage { get; set; }
        public int UsageCount { get; set; }
    }
}

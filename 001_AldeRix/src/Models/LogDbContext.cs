using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace AldeRix.Models
{
    /// <summary>
    /// log\Logs.db in the program folder. LogsHelper.Init creates both tables.
    /// </summary>
    public class LogDbContext : DbContext
    {
        static LogDbContext()
        {
            Database.SetInitializer<LogDbContext>(null);
        }

        public LogDbContext() : base("name=LogDbContext")
        {
        }

        public virtual DbSet<LogsSummary> LogsSummaries { get; set; }

        public virtual DbSet<LogsDetail> LogsDetails { get; set; }
    }

    /// <summary>
    /// One log set, such as one scan. Type is a LogEventSetType and Summary is JSON.
    /// </summary>
    [Table("LogsSummary")]
    public class LogsSummary
    {
        [Key]
        [StringLength(1024)]
        public string Guid { get; set; }

        public DateTime Time { get; set; }

        public int Type { get; set; }

        public string Summary { get; set; }
    }

    /// <summary>
    /// One event of a set, joined to it by Guid. Type is a LogEventDetailType and Content is JSON.
    /// </summary>
    [Table("LogsDetails")]
    public class LogsDetail
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public long Id { get; set; }

        [Required]
        [StringLength(1024)]
        public string Guid { get; set; }

        public DateTime Time { get; set; }

        public int Type { get; set; }

        public string Content { get; set; }
    }
}

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace AldeRix.Models
{
    /// <summary>
    /// TrustList.db in the program folder. TrustList builds this context before TrustListPath is
    /// assigned, so the file comes from the connection string in App.config, not from that field.
    /// </summary>
    public class TrustListDbContext : DbContext
    {
        static TrustListDbContext()
        {
            Database.SetInitializer<TrustListDbContext>(null);
        }

        public TrustListDbContext() : base("name=TrustListDbContext")
        {
        }

        public virtual DbSet<FileTrustTable> FileTrustTables { get; set; }
    }

    /// <summary>
    /// The key is the path and hash pair, as in the table TrustList.Init creates.
    /// </summary>
    [Table("FileTrustTable")]
    public class FileTrustTable
    {
        [Key]
        [Column(Order = 0)]
        [StringLength(1024)]
        public string FilePath { get; set; }

        [Key]
        [Column(Order = 1)]
        [StringLength(40)]
        public string FileSHA1 { get; set; }
    }
}

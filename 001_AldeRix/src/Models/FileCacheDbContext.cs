using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace AldeRix.Models
{
    /// <summary>
    /// FileCache.db in the program folder, by the connection string of the same name in
    /// App.config. FileCache.Init creates the table, so EF gets no initializer.
    /// </summary>
    public class FileCacheDbContext : DbContext
    {
        static FileCacheDbContext()
        {
            Database.SetInitializer<FileCacheDbContext>(null);
        }

        public FileCacheDbContext() : base("name=FileCacheDbContext")
        {
        }

        public virtual DbSet<FileCacheTable> FileCacheTables { get; set; }
    }

    [Table("FileCacheTable")]
    public class FileCacheTable
    {
        [Key]
        [StringLength(40)]
        public string FileSHA1 { get; set; }

        [Required]
        [StringLength(64)]
        public string Result { get; set; }
    }
}

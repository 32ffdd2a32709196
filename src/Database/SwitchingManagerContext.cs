using Database.Model;
using Microsoft.EntityFrameworkCore;

namespace Database
{
    /// <summary>
    /// The switching manager's database: one SQLite file, switching_manager.db, in the settings folder.
    /// </summary>
    public class SwitchingManagerContext : DbContext
    {
        public const string FileName = "switching_manager.db";

        /// <summary>
        /// Full path of the database file; set by KVM.Protocol from its settings folder.
        /// </summary>
        public static string DatabasePath { get; set; } = FileName;

        public DbSet<User> Users { get; set; }
        public DbSet<Group> Groups { get; set; }
        public DbSet<Extender> Extenders { get; set; }
        public DbSet<Settings> Settings { get; set; }
        public DbSet<ExtenderIndex> ExtenderIndexes { get; set; }
        public DbSet<VirtualMonitor> VirtualMonitors { get; set; }
        public DbSet<MultiheadGroup> MultiheadGroups { get; set; }
        public DbSet<MouseGlideSwitchConfiguration> MouseGlideSwitchConfigurations { get; set; }
        public DbSet<Scenario> Scenarios { get; set; }

        /// <summary>
        /// DatabasePath is read each time a context is configured, so a changed path applies only
        /// to new contexts.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // No pooling: the file is swapped by a database import.
            optionsBuilder.UseSqlite($"Data Source={DatabasePath};Pooling=False");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Extender ids are given, not generated, so every insert must set Id.
            modelBuilder.Entity<Extender>().Property(e => e.Id).ValueGeneratedNever();
            // A join table with no inverse navigation on Extender.
            modelBuilder.Entity<Group>().HasMany(g => g.Extenders).WithMany();
            modelBuilder.Entity<User>().HasMany(u => u.Groups).WithMany(g => g.Users);
            // Deleting a parent deletes its children: multihead groups with their ExtenderIndex
            // rows, configurations with their monitors, scenarios with their connections.
            modelBuilder.Entity<MultiheadGroup>().HasMany(g => g.Extenders).WithOne(e => e.MultiheadGroup).OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<MouseGlideSwitchConfiguration>().HasMany(c => c.VirtualMonitors).WithOne(m => m.Configuration).OnDelete(DeleteBehavior.Cascade);
            // Connection has no navigation back to Scenario, so EF uses a shadow foreign key.
            modelBuilder.Entity<Scenario>().HasMany(s => s.Connections).WithOne().OnDelete(DeleteBehavior.Cascade);
            // The password "admin", stored as ASP.NET Core Identity's PasswordHasher hashes a password.
            modelBuilder.Entity<User>().HasData(new User { Id = 1, Username = "admin", Password = "AQAAUSMZIIvtHJGBDAG1KIpabug0vW7SNY6IFLkm0eJLUIdJf2dh8thDxwRoUzR5cPRKIEd7i13+4hYeng==", Role = "UniversalAdmin" });
        }
    }
}

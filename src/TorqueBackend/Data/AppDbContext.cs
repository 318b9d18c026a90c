using Microsoft.EntityFrameworkCore;
using TorqueBackend.Models;

namespace TorqueBackend.Data
{
    public class AppDbContext : DbContext
    {
        public AppDbContext(DbContextOptions<AppDbContext> options)
            : base(options) { }
        public DbSet<User> Users => Set<User>();
        public DbSet<GPSDevice> GPSDevices => Set<GPSDevice>();
        public DbSet<Record> Records => Set<Record>();
        public DbSet<VTRoute> VTRoutes => Set<VTRoute>();

        /// <summary>
        /// Enums are stored by name instead of by number, so the database text must match member
        /// names exactly.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<User>()
                    .Property(u => u.Role)
                    .HasConversion<string>(); // simpan di DB sebagai 'admin' atau 'user'
            
            // Status is nullable; a null value is saved as NULL and is not treated as off.
            modelBuilder.Entity<Record>()
                    .Property(u => u.Status)
                    .HasConversion<string>(); // simpan di DB sebagai 'on' atau 'off'

            modelBuilder.Entity<VTRoute>()
                    .Property(u => u.Route_Type)
                    .HasConversion<string>(); // simpan di DB sebagai 'road' atau 'field'
              
             modelBuilder.Entity<VTRoute>()
                    .Property(u => u.Geo_Type)
                    .HasConversion<string>(); // simpan di DB sebagai 'polyline' atau 'polygon'

            // Links through the string Gps_Id instead of the numeric Id, so a record can be saved
            // using the tracker code alone.
            modelBuilder.Entity<Record>()
                    .HasOne(r => r.GPSDevice)         // Record punya 1 GPSDevice
                    .WithMany(g => g.Records)         // GPSDevice punya banyak Records
                    .HasForeignKey(r => r.Gps_Id)     // FK di Record.Gps_Id
                    .HasPrincipalKey(g => g.Gps_Id);  // Pakai kolom unik di GPSDevice

            // Same pattern using Route_Id; a record whose point is on no route keeps Route_Id null.
            modelBuilder.Entity<Record>()
                    .HasOne(r => r.VTRoute)           // Record punya 1 VTRoute
                    .WithMany(g => g.Records)         // VTRoute punya banyak Records
                    .HasForeignKey(r => r.Route_Id)   // FK di Record.Route_Id
                    .HasPrincipalKey(g => g.Route_Id) // Pakai kolom unik di VTRoute
                    .OnDelete(DeleteBehavior.Cascade);

             // A principal key has to be unique, so these indexes support the two relations above.
             modelBuilder.Entity<GPSDevice>()
                    .HasIndex(g => g.Gps_Id)          // index di kolom Gps_Id
                    .IsUnique();                      // harus unik

             modelBuilder.Entity<VTRoute>()
                    .HasIndex(g => g.Route_Id)        // index di kolom Route_Id
                    .IsUnique();                      // harus unik
        }
    }
}

/*
 * Database row for a tracked unit in the gps_device table. Gps_Id, not Id, is the unique key that
 * Record.Gps_Id points to, and Nopol and Kode are sent along in status broadcasts.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TorqueBackend.Models
{
    [Table("gps_device")]
    public class GPSDevice
    {
        public int Id { get; set; }

        [Required, MaxLength(10)]
        public string Gps_Id { get; set; } = "";

        [Required, MaxLength(10)]
        public string Nopol { get; set; } = "";

        [Required, MaxLength(10)]
        public string Kode { get; set; } = "";

        public ICollection<Record> Records { get; set; } = new List<Record>();
    }
}

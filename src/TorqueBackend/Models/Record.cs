/*
 * One position report from a device, stored in the record table. Gps_Id links it to
 * GPSDevice.Gps_Id, and the optional Route_Id links it to VTRoute.Route_Id. GpsStatusService picks
 * the newest report per device by Timestamp and may rewrite its Status and Speed.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TorqueBackend.Models
{
    [Table("record")]
    public class Record
    {
        public int Id { get; set; }

        [Required, MaxLength(10)]
        public string Gps_Id { get; set; } = "";

        [Required]
        public double Lat { get; set; }

        [Required]
        public double Lng { get; set; }

        [ForeignKey("Gps_Id")]
        public GPSDevice? GPSDevice { get; set; }

        public float? Speed { get; set; }

        public GpsStatus? Status { get; set; }

        public int? Satellite { get; set; }

        public float? Direction { get; set; }

        public float? Fuel_Consumption { get; set; }

        public float? Altitude { get; set; }

        public float? Distance { get; set; }

        public float? Temperature { get; set; }

        [MaxLength(10)]
        public string? Route_Id { get; set; }

        public bool In_Area { get; set; }

        [ForeignKey("Route_Id")]
        public VTRoute? VTRoute { get; set; }

        public double? From_Route { get; set; }

        /// <summary>
        /// GpsStatusService orders by this value and compares it with UTC+7 time minus five
        /// minutes.
        /// </summary>
        [Required]
        public DateTime Timestamp { get; set; }
    }
}

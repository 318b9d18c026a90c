/*
 * Route or area definition in the route table that records reference through the unique Route_Id.
 * Route_Type and Geo_Type are stored as names, and GpsStatusService sends them as strings.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace TorqueBackend.Models
{
  [Table("route")]
  public class VTRoute
  {
    public int Id { get; set; }

    [Required, MaxLength(20)]
    public string Route_Name { get; set; } = "";

    [Required, MaxLength(10)]
    public string Route_Id { get; set; } = "";

    [Required]
    public RouteType Route_Type { get; set; }

    [Required]
    public int Buffer { get; set; }

    [Required]
    public GeoType Geo_Type { get; set; }

    public ICollection<Record> Records { get; set; } = new List<Record>();
  }
}

/*
 * Named values for records, routes and users; AppDbContext stores each of these enums as its name
 * text rather than a number.
 */
namespace TorqueBackend.Models
{
    public enum GpsStatus
    {
        idle,
        on,
        off,
        No_Maneuver,
        Maneuver
    }

    public enum RouteType
    {
        road,
        field
    }

    public enum GeoType
    {
        polyline,
        polygon
    }

    
    public enum UserRole
    {
        admin,
        user
    }
}

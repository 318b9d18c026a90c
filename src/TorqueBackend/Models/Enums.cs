namespace TorqueBackend.Models
{
    /// <summary>
    /// Names are stored as database text, so renaming members breaks existing rows.
    /// </summary>
    public enum GpsStatus
    {
        idle,
        on,
        off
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

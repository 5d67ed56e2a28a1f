/*
 * Defines four categories with fixed integer values, Housing 0 through Ignore 3.
 */
namespace ELBELIA
{
    public enum Category
    {
        Housing = 0,
        Thermal = 1,
        Screw = 2,
        Ignore = 3,
    }
}

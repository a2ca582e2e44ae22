/*
 * Holds two fixed GUID values as public static fields.
 */
namespace rallezo.Services.Settings;

public static class Ids
{
    public static Guid ArrTextId = new ("a0657bc1-dd12-4128-86a7-abdd2aa24730");
    public static Guid OrchTextId = new ("2ed6343e-ab17-412f-98af-4d3d259bd7a2");
}

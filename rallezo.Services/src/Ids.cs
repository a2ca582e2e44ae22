/*
 * Two fixed Guid ids, shared across the services and created once, when the class is first used.
 */
using System;

namespace rallezo.Services
{
    public static class Ids
    {
        //there can't be any other instrument or group with these ids, 
        //because they are to represent two text string groupings 
        //that would be members of the RALLEZO.Dataset library
        public static Guid ArrTextId=new Guid("a0657bc1-dd12-4128-86a7-abdd2aa24730");
        public static Guid OrchTextId= new Guid("2ed6343e-ab17-412f-98af-4d3d259bd7a2");

    }
}

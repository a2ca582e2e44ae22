/*
 * Result layouts for search; List is 0, so it is the default.
 */
using System.Collections.Generic;

namespace rallezo.Services.Integrations
{
    public enum SearchLayout
    {
        List = 0,
        Card = 1,
    }
}

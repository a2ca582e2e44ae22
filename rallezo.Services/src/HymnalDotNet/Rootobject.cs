/*
 * JSON shapes for a catalogue search reply: a status code and a data object holding works, each
 * with its own array of instrumentation entries, filled by Newtonsoft.Json.
 */
using Newtonsoft.Json;
using ReactiveUI;
using System;

namespace rallezo.Services.HymnalDotNet;

[Serializable]
public class Rootobject
{
    [JsonProperty]
    public int Status { get; set; }

    [JsonProperty]
    public Data Data { get; set; }
}

[Serializable]
public class Data
{
    [JsonProperty]
    public Work[] Works { get; set; }
}

[Serializable]
public class Work : ReactiveObject
{
    [JsonProperty]
    public Instrumentation[] Instrumentation { get; set; }

    [JsonProperty]
    public int Id { get; set; }

    [JsonProperty]
    public string Title { get; set; }

    [JsonProperty]
    public string Composer { get; set; }

    [JsonProperty]
    public string Arranger { get; set; }

    [JsonProperty]
    public string Strings { get; set; }
}

[Serializable]
public class Instrumentation
{
    /// <summary>
    /// Name defaults to an empty string, so it is non-null when the JSON omits it; a nullable
    /// Number separates a missing count from zero.
    /// </summary>
    [JsonProperty]
    public string Name { get; set; } = string.Empty;

    [JsonProperty]
    public int? Number { get; set; }

    [JsonProperty]
    public string Detail { get; set; }

    [JsonProperty]
    public int Work_Id { get; set; }
}

/*
 * Provides a static, read-only lookup from the instrument abbreviations found in library detail
 * strings to full English instrument names. The table is written as a case-insensitive dictionary
 * and then rebuilt with each key passed through LibraryInstrumentationMapper.Key. The lookup
 * therefore holds only normalised keys, and a caller must normalise its abbreviation with that
 * same method before looking it up. The rebuilt dictionary is created without a comparer, so it
 * compares the normalised keys ordinally. Values keep their written casing as display text and may
 * repeat: both "pf" and "pfLH" give "piano".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace rallezo.Services.Integrations
{
    /// <summary>
    /// The table is built once, on first use of the class. Both building steps reject duplicate
    /// keys: the first throws for two abbreviations that differ only in letter case, and the second
    /// for two that normalise to the same key. Either failure surfaces as a
    /// TypeInitializationException on every later access to the class. When adding an abbreviation,
    /// make sure its normalised form is new. Its value may reuse an existing name, as "cnt" and
    /// "hpsd" both give harpsichord and "almglock" and "herdbells" both give Almglocken.
    /// </summary>
    public static class DanielsAbbreviations
    {
        /// <summary>
        /// 1️⃣  Dictionary of abbreviation → expanded English instrument name.
        /// The keys are exactly the abbreviations that appear in the `Detail`
        /// strings returned by Daniel’s DB; the values are what we want to
        /// surface in our UI.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Meanings { get; } =
new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
    { "accord",            "accordion"                 },
    { "acl",               "alto clarinet"             },
    { "afl",               "alto flute"                },
    { "almglock",          "Almglocken"                },
    { "alto tbn",          "alto trombone"             },
    { "asx",               "alto saxophone"            },
    { "atp",               "contralto trumpet"         },
    { "b sxhn",            "bass saxhorn"              },
    { "Bagpipes",          "bagpipes"                  },
    { "bar hn",            "baritone"                  },
    { "basset hn",         "basset horn"               },
    { "bcl",               "bass clarinet"             },
    { "bd",                "bass drum"                 },
    { "bfl",               "bass flute"                },
    { "bgtr",              "bass guitar"               },
    { "bn",                "bassoon"                   },
    { "brake dr",          "brake drum"                },
    { "bsx",               "baritone saxophone"        },
    { "btbn",              "bass trombone"             },
    { "btp",               "bass trumpet"              },
    { "C-cl",              "C clarinet"                },
    { "cast",              "castanets"                 },
    { "cb sxhn",           "contrabass saxhorn"        },
    { "cb tbn",            "contrabass trombone"       },
    { "cbcl",              "contrabass clarinet"       },
    { "cbn",               "contrabassoon"             },
    { "cel",               "celesta"                   },
    { "chal",              "chalumeau"                 },
    { "chimes",            "tubular bells"             },
    { "Chinescym",         "Chinese cymbal"            },
    { "cimb",              "cimbalom"                  },
    { "cimbasso",          "cimbasso"                  },
    { "cl",                "clarinet"                  },
    { "cnt",               "harpsichord"               },
    { "crot",              "crotales"                  },
    { "crt",               "cornet"                    },
    { "cym",               "cymbals"                   },
    { "D-cl",              "D clarinet"                },
    { "db",                "double bass"               },
    { "didg",              "didgeridoo"                },
    { "dr",                "drum"                      },
    { "duduk",             "duduk"                     },
    { "Ebcl",              "Eb clarinet"               },
    { "Eh",                "English horn"              },
    { "euph",              "euphonium"                 },
    { "field dr",          "field drum"                },
    { "fl",                "flute"                     },
    { "flag",              "flageolet"                 },
    { "flug",              "flugelhorn"                },
    { "glock",             "glockenspiel"              },
    { "gtr",               "guitar"                    },
    { "harm",              "harmonium"                 },
    { "harmica",           "harmonica"                 },
    { "hbchor",            "handbells"                 },
    { "heckl",             "heckelphone"               },
    { "helicon",           "helicon"                   },
    { "herdbells",         "Almglocken"                },
    { "hi-hat",            "hi-hat"                    },
    { "hn",                "horn"                      },
    { "hp",                "harp"                      },
    { "hpsd",              "harpsichord"               },
    { "kybd",              "keyboard"                  },
    { "kybd glock",        "keyboard glockenspiel"     },
    { "mand",              "mandolin"                  },
    { "marac",             "maracas"                   },
    { "marim",             "marimba"                   },
    { "ob",                "oboe"                      },
    { "ob d'am",           "oboe d'amore"              },
    { "ob da cacc",        "oboe da caccia"            },
    { "ondes",             "ondes martenot"            },
    { "oph",               "ophicleide"                },
    { "org",               "organ"                     },
    { "perc",              "percussion"                },
    { "pf",                "piano"                     },
    { "pfLH",              "piano"                     },           // left-hand part
    { "pic",               "piccolo"                   },
    { "pic tp",            "piccolo trumpet"           },
    { "posthn",            "post horn"                 },
    { "ratch",             "ratchet"                   },
    { "rec",               "recorder"                  },
    { "sandblks",          "sandpaper"                 },
    { "sarr",              "sarrusophone"              },
    { "sd",                "snare drum"                },
    { "serp",              "serpent"                   },
    { "set",               "drum kit"                  },
    { "sirenwhstl",        "mouth siren"               },
    { "slgh-bells",        "sleigh bells"              },
    { "snsx",              "sopranino saxophone"       },
    { "ssx",               "soprano saxophone"         },
    { "stlpan",            "steel drum"                },
    { "sus cym",           "suspended cymbal"          },
    { "sx",                "saxophone"                 },
    { "synth",             "synthesizer"               },
    { "szl cym",           "sizzle cymbal"             },
    { "tambn",             "tambourine"                },
    { "tambn prov",        "tambourin provençal"        },
    { "tbn",               "trombone"                  },
    { "td",                "tenor drum"                },
    { "templeblks",        "temple blocks"             },
    { "thunder",           "thunder sheet"             },
    { "tmp",               "timpani"                   },
    { "tp",                "trumpet"                   },
    { "tri",               "triangle"                  },
    { "tsx",               "tenor saxophone"           },
    { "tuba",              "tuba"                      },
    { "va",                "viola"                     },
    { "vc",                "violoncello"               },
    { "vib",               "vibraphone"                },
    { "vibrslp",           "vibraslap"                 },
    { "vn",                "violin"                    },
    { "vn pic",            "piccolo violin"            },
    { "Wag tb",            "Wagner tuba"               },
    { "whip",              "whip"                      },
    { "wnd mach",          "wind machine"              },
    { "woodblk",           "woodblock"                 },
    { "xyl",               "xylophone"                 },
    { "zurna",             "zurna"                     }
}.ToDictionary(
m => LibraryInstrumentationMapper.Key(m.Key), // uses normalised key for lookup
m => m.Value);                                // original value is the display text
    }
}

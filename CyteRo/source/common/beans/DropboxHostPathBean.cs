/*
 * Holds one Dropbox account entry read from JSON: a numeric host and a folder path.
 */
using System;
using Newtonsoft.Json;

namespace CyteRo.source.common.beans
{
    class DropboxHostPathBean
    {
        [JsonProperty("host")]
        public long Host { get; set; }

        [JsonProperty("path")]
        public String Path { get; set; }
    }
}

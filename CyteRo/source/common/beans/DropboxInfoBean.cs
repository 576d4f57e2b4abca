/*
 * Maps a Dropbox info JSON object with optional personal and business entries, and picks one
 * folder path from them.
 */
using Newtonsoft.Json;

namespace CyteRo.source.common.beans
{
    class DropboxInfoBean
    {
        [JsonProperty("personal")]
        public DropboxHostPathBean Personal { get; set; }

        [JsonProperty("business")]
        public DropboxHostPathBean Business { get; set; }

        /// <summary>
        /// Prefers the personal path and falls back to the business one, returning null when
        /// neither entry exists. A present personal entry wins even if its path is null.
        /// </summary>
        public string GetPath()
        {
            if (Personal != null)
            {
                return Personal.Path;
            }

            if (Business != null)
            {
                return Business.Path;
            }

            return null;
        }
    }
}

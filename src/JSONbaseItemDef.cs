/*
 * Carries an item's record id, name and description under JSON field names.
 */
using Newtonsoft.Json;

namespace BIMBook
{
    internal class JSONbaseItemDef
    {
        [JsonProperty("ORID")]
        internal string ORID;
        [JsonProperty("Name")]
        internal string Name;
        [JsonProperty("Description")]
        internal string Description;
    }
}

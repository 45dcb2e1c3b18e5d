using Newtonsoft.Json.Serialization;

namespace econnect.sync
{
    /// <summary>
    /// The contract resolver of the JSON output files: every public property is written under its
    /// own name.
    /// </summary>
    public class JsonPropertiesResolver : DefaultContractResolver
    {
    }
}

using Newtonsoft.Json.Linq;

namespace SelleLix.AutoCADPlugin.Bridge
{
    /// <summary>
    /// One message the assistant's main process sends. <see cref="Args"/> stays raw JSON
    /// until the action that owns it parses it.
    /// </summary>
    public class BridgeMessage
    {
        /// <summary>
        /// These start empty rather than null, so a message that omits them reads as empty strings.
        /// </summary>
        public string Id { get; set; } = "";
        public string Type { get; set; } = "";
        public JObject? Args { get; set; }
    }
}

/*
 * Pairs an XML string with a key string; it has no logic.
 */
namespace ACBrConfig
{
    public class RetornoRecuperarXml
    {
        public string xml { get; set; }
        public string chaveNfe { get; set; }
    }
}

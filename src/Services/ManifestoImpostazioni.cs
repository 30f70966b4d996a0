/*
 * Plain data record for settings; its strings and file list start empty rather than null.
 */
namespace BraleTra.Services
{
    public sealed class ManifestoImpostazioni
    {
        public string App { get; set; } = "";
        public string Versione { get; set; } = "";
        public DateTime Quando { get; set; }
        public string Computer { get; set; } = "";
        public List<string> File { get; set; } = new();
    }
}

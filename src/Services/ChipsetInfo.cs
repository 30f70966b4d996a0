/*
 * Holds motherboard and BIOS details as plain strings, each starting empty rather than null, so
 * readers need no null checks.
 */
namespace BraleTra.Services
{
    public class ChipsetInfo
    {
        public string MotherboardManufacturer { get; set; } = "";
        public string MotherboardModel { get; set; } = "";
        public string BiosVersion { get; set; } = "";
        public string BiosDate { get; set; } = "";
        public string SupportUrl { get; set; } = "";
    }
}

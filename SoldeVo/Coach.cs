/*
 * Describes a coach by name, ids and type, and links it to its software update through
 * SoftwareUpdateId.
 */
namespace SoldeVo
{
    public class Coach
    {
        public string Name { get; set; }
        public string CoachId { get; set; }
        public int CoachType { get; set; }
        public int SystemId { get; set; }
        public int SoftwareUpdateId { get; set; }
        public SoftwareInformation SoftwareUpdate { get; set; }
    }
}

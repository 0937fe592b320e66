/*
 * Records a system's id and name with its configuration and version numbers.
 */
namespace SoldeVo
{
    public class DesignStudioSystem
    {
        public int Id { get; set; }
        public int Configuration { get; set; }
        public int Version { get; set; }
        public string Name { get; set; }
    }
}

/*
 * Id and name row for one release status.
 */
namespace SoldeVo
{
    public class ReleaseStatus
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}

/*
 * Shape shared by entities that carry a name, a configuration and a version number.
 */
namespace SoldeVo
{
    public interface IAppVersioned
    {
        int Version { get; set; }

        int Configuration { get; set; }

        string Name { get; set; }
    }
}

/*
 * Exposes the row version byte array that the entities share.
 */
namespace SoldeVo.Interfaces
{
    public interface IRowVersioned
    {
        byte[] RowVersion { get; set; }
    }
}

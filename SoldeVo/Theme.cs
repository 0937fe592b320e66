using SoldeVo.Interfaces;

namespace SoldeVo
{
    /// <summary>
    /// Named theme that ComponentImage entries point to by ThemeId.
    /// </summary>
    public class Theme: IRowVersioned
    {
        public int Id { get; set; }
        public byte[] RowVersion { get; set; }

        public string Name { get; set; }
    }
}

/*
 * Link row that joins one panel to one page, with an Order value and an Archived flag kept per
 * link rather than per page.
 */
using SoldeVo.Interfaces;

namespace SoldeVo
{
    public class PanelPage : IRowVersioned
    {
        public int Id { get; set; }
        public byte[] RowVersion { get; set; }

        public int PanelId { get; set; }
        public virtual Panel Panel { get; set; }

        public int PageId { get; set; }
        public virtual Page Page { get; set; }

        public int Order { get; set; }
        public bool Archived { get; set; }
    }
}

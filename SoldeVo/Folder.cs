/*
 * A folder in a tree. It points to an optional parent through ParentFolderId and holds child
 * folders and panels. The constructor creates both child collections empty, so a new folder starts
 * with no children.
 */
using System.Collections.ObjectModel;

namespace SoldeVo
{
    public class Folder : Component
    {
        public Folder()
        {
            this.Folders = new ObservableCollection<Folder>();
            this.Panels = new ObservableCollection<Panel>();
        }

        public int Id { get; set; }
        public virtual Folder ParentFolder { get; set; }
        public int? ParentFolderId { get; set; }
        public string Name { get; set; }

        public virtual ObservableCollection<Folder> Folders { get; set; }
        public virtual ObservableCollection<Panel> Panels { get; set; }
    }
}

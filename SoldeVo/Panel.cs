/*
 * A panel that is named and numbered, with configuration and version numbers, folders, a release
 * status and an archived flag. Its pages come through PanelPage rows, which add order and their
 * own archived flag, so one page can be linked to several panels.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace SoldeVo
{
    public class Panel : Component, IAppVersioned
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string PanelNumber { get; set; }
        public int PanelIdentifier { get; set; }
        public int Configuration { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// Holds a file name or contents; nothing in the app reads it.
        /// </summary>
        public string ConfigurationFile { get; set; }
        public virtual ICollection<Folder> Folders { get; set; }
        public int BMPGlobType { get; set; }
        public bool Archived { get; set; }

        public virtual ObservableCollection<PanelPage> PanelPages { get; set; }

        public virtual ReleaseStatus ReleaseStatus { get; set; }
        public int? ReleaseStatusId { get; set; }
    }
}

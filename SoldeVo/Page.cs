/*
 * A page of widgets and component images, tied to panels through PanelPage rows and carrying a
 * release status, a timestamp and configuration and version numbers. Its constants set the numeric
 * ranges that FunctionalWidget and ButtonLikeWidget test to assign group sync roles.
 * GetBackgroundImage searches the Images collection inherited from Component, not ComponentImages.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using SoldeVo.Interfaces;

namespace SoldeVo
{
    public class Page : Component, IAppVersioned
    {
        public static readonly int HomePageId = 65504;
        /// <summary>
        /// 65424 is 0xFF90, so actions in this range have low nibbles 0 to 7, which
        /// ButtonLikeWidget returns as the sync id.
        /// </summary>
        public const int GroupSyncActionStart = 65424;
        public const int GroupSyncActionEnd = 65431;
        /// <summary>
        /// Both counts are 8: 65431 - 65424 + 1 and 247 - 240 + 1.
        /// </summary>
        public const int GroupSyncActionCount = GroupSyncActionEnd - GroupSyncActionStart + 1;
        public const int GroupSyncSwitchIdStart = 240;
        public const int GroupSyncSwitchIdEnd = 247;
        public const int GroupSyncSwitchIdCount = GroupSyncSwitchIdEnd - GroupSyncSwitchIdStart + 1;


        public int Id { get; set; }
        public string Name { get; set; }
        public int PageNumber { get; set; }
        public int Configuration { get; set; }
        public int Version { get; set; }
        public int PageIdentifier { get; set; }
        public int TimeoutId { get; set; }
        public int TimeoutAction { get; set; }
        public int UpdatePeriod { get; set; }
        public int ScreenOrientation { get; set; }
        public bool Locked { get; set; }

        public virtual ReleaseStatus ReleaseStatus { get; set; }
        public int? ReleaseStatusId { get; set; }

        public DateTime TimeStamp { get; set; }
        public List<int> OnWidgets { get; set; }

        public virtual ICollection<PanelPage> PanelPages { get; set; }

        public virtual ObservableCollection<BaseWidget> BaseWidgets { get; set; }

        public virtual ObservableCollection<ComponentImage> ComponentImages { get; set; }

        public Image GetBackgroundImage()
        {
            // FirstOrDefault throws if Images is null; the method returns null when no entry has a
            // background image.
            ComponentImage bgComponent = this.Images.FirstOrDefault(ci => ci.BackgroundImage != null);
            if(bgComponent != null)
            {
                return bgComponent.BackgroundImage;
            }
            return null;
        }
    }
}

/*
 * Adds an action-or-page target and makes the widget an Actor for group sync when that target
 * falls in Page's action range; this check comes before the FunctionalWidget switch check.
 */
using SoldeVo.Enums;

namespace SoldeVo
{
    public class ButtonLikeWidget: FunctionalWidget
    {
        public int actionOrPage { get; set; }
        public int holdSwitch { get; set; }

        public override GroupSyncTypeEnum GroupSyncType()
        {
            return (actionOrPage >= Page.GroupSyncActionStart && actionOrPage <= Page.GroupSyncActionEnd) ? GroupSyncTypeEnum.Actor : base.GroupSyncType();
        }
        public override int GroupSyncId()
        {
            // 65424 is 0xFF90, so 65426 gives id 2 and the eight actions map to ids 0 to 7.
            return (actionOrPage >= Page.GroupSyncActionStart && actionOrPage <= Page.GroupSyncActionEnd) ? actionOrPage & 0xF : base.GroupSyncId();
        }
    }
}

/*
 * Abstract widget with a touch area, a buzzer setting and a switch value swldVbus. When swldVbus
 * lies in Page's switch range 240 to 247 the widget reports itself a Reactor with id swldVbus &
 * 0xF. Since 240 is 0xF0, ids run 0 to 7; for example 243 gives 3.
 */
using SoldeVo.Enums;

namespace SoldeVo
{
    public abstract class FunctionalWidget : NonImageWidget
    {
        public int swldVbus { get; set; }

        public override GroupSyncTypeEnum GroupSyncType()
        {
            return (swldVbus >= Page.GroupSyncSwitchIdStart && swldVbus <= Page.GroupSyncSwitchIdEnd) ? GroupSyncTypeEnum.Reactor : base.GroupSyncType();
        }
        public override int GroupSyncId()
        {
            return (swldVbus >= Page.GroupSyncSwitchIdStart && swldVbus <= Page.GroupSyncSwitchIdEnd) ? swldVbus & 0xF : base.GroupSyncId();
        }

        public double touchX { get; set; }
        public double touchY { get; set; }
        public double touchWidth { get; set; }
        public double touchHeight { get; set; }
        public int buzzerDefine { get; set; }

        public int InternetEnabled { get; set; }
    }
}

/*
 * Holds the pick-list enums. WidgetTypes repeats BaseWidgetType.Types, AccessRestrictionEnum
 * starts at 0, and ReleaseStatuses starts at 1, so default(ReleaseStatuses) is not a named value.
 */
namespace SoldeVo
{
    public class PicklistEnums
    {
        public enum WidgetTypes
        {
            Button = 1,
            Numeric = 2,
            Graph = 3,
            Image = 4,
            Overlay = 5,
            Video = 6
        }
        public enum AccessRestrictionEnum
        {
            All = 0,
            Owner = 1,
            Video = 2,
        }
        public enum ReleaseStatuses
        {
            Unreleased = 1,
            ReadyForRelease = 2,
            Released = 3
        }
    }
}

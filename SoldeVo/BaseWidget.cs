/*
 * Holds one widget placed on a page: its position, size, type, page and a packed identifier, whose
 * bit fields the JsonIgnore properties decode into group data. In identifier, bits 0–3 are the
 * number within the group, bits 4–7 the group number, bits 8–11 a flag, and bits 12 and up the
 * group type. HasGroup needs a nonzero in-group number and a type defined in WidgetGroupTypes. The
 * sync methods return None and -1 here, and subclasses override them.
 */
using Newtonsoft.Json;

using SoldeVo.Enums;
using SoldeVo.Interfaces;

namespace SoldeVo
{
    public class BaseWidget : Component, IRowVersioned
    {
        public int Id { get; set; }
        public double locationX { get; set; }
        public double locationY { get; set; }
        public int identifier { get; set; }
        public int AccessRestriction { get; set; }
        public int visible { get; set; }
        public double screenWidth { get; set; }
        public double screenHeight { get; set; }
        public int BaseWidgetTypeId { get; set; }

        public virtual BaseWidgetType BaseWidgetType { get; set; }
        public int PageId { get; set; }

        public bool EEPromBitInvert { get; set; }
        public bool EEPromReadBTN { get; set; }

        [JsonIgnore]
        public Page Page { get; set; }

        public virtual GroupSyncTypeEnum GroupSyncType()
        {
            return GroupSyncTypeEnum.None;
        }

        public virtual int GroupSyncId()
        {
            return -1;
        }

        [JsonIgnore]
        public bool HasGroup
        {
            get
            {
                // Example: identifier 0x1023 gives GroupWidgetNumber 3 and GroupType 1 (LIST), so
                // this is true; 0x2023 has type 2, which is not defined, so it is false.
                return this.GroupWidgetNumber > 0 && HasValidGroupType();
            }
        }

        private bool HasValidGroupType()
        {
            return System.Enum.IsDefined(typeof(WidgetGroupTypes), this.GroupType);
        }

        [JsonIgnore]
        public int GroupId
        {
            get
            {
                // For identifier 0x1023 this is (2 << 4) | 1 = 33, so the type sits in the low
                // bits here, unlike in identifier.
                return (this.GroupNumber << 4) | this.GroupType;
            }
        }

        [JsonIgnore]
        public int GroupNumber
        {
            get
            {
                return (identifier >> 4) & 0xF;
            }
        }
        [JsonIgnore]
        public int GroupWidgetNumber
        {
            get
            {
                return identifier & 0xF;
            }
        }
        [JsonIgnore]
        public int GroupFlag
        {
            get
            {
                return (identifier >> 8) & 0xF;
            }
        }
        [JsonIgnore]
        public int GroupType
        {
            get
            {
                // The shift keeps the sign, so a negative identifier gives a negative type, which
                // HasValidGroupType rejects.
                return identifier >> 12;
            }
        }
    }
}

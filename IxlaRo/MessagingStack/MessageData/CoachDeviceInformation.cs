/*
 * Describes a coach: identity, configuration state, build and software information, page timers,
 * permissions and network status.
 */
using System.Collections.Generic;
using SoldeVo;
using SoldeVo.Enums;

namespace IxlaRo.MessagingStack.MessageData
{
    public class CoachDeviceInformation
    {
        public string GroupId { get; set; }
        public string CoachName { get; set; }
        public CoachConfigState ConfigurationState { get; set; }
        public string CoachBuild { get; set; }
        public string CoachApi { get; set; }
        public DesignStudioSystem System { get; set; }

        public string CoachId { get; set; }
        public SoftwareInformation SoftwareInformation { get; set; }
        public List<bool> VisibilityFlags { get; set; }
        public List<int> TimeoutTimers { get; set; }
        public List<int> LockoutTimers { get; set; }
        public int HomePageId { get; set; }
        /// <summary>
        /// Defaults to -1 unless a sender sets it.
        /// </summary>
        public int Passcode { get; set; } = -1;
        /// <summary>
        /// Nullable, so an unset value stays distinct from false.
        /// </summary>
        public bool? HasOwner { get; set; }
        /// <summary>
        /// Defaults to 1 unless set.
        /// </summary>
        public int CoachType { get; set; } = 1;
        public int MajorMPV { get; set; }
        public int MinorMPV { get; set; }

        /// <summary>
        /// Both binary version fields default to 0, so a sender that omits them reads as version
        /// 0.0.
        /// </summary>
        public int MajorMPVBinary { get; set; } = 0;
        public int MinorMPVBinary { get; set; } = 0;

        /// <summary>
        /// Null unless set.
        /// </summary>
        public UserPermissions UserPermissions { get; set; } = null;

        public InternetInformation InternetInformation { get; set; }
    }
}

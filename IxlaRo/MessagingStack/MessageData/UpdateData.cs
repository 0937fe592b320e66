/*
 * Holds the contents of a coach UI update: its id, images, pages keyed by integer id, special page
 * ids, timeout and lockout timer lists, and system and software details. It also renders these as
 * a multi-line text summary.
 */
using System;
using System.Collections.Generic;
using SoldeVo;

namespace IxlaRo.MessagingStack.MessageData
{
    public class UpdateData
    {
        #region Public Properties

        public int UIId { get; set; }
        public FileCollection Images { get; set; }
        public Dictionary<int,string> Pages { get; set; }
        public int BootPageId { get; set; }
        public int IdSetupPageId { get; set; }
        public int FeatureCodePageId { get; set; }
        public List<int> TimeoutTimers { get; set; }
        public List<int> LockoutTimers { get; set; }
        public DesignStudioSystem System { get; set; }

        /// <summary>
        /// Gets or sets the software information that describes the current release.
        /// </summary>
        /// <value>The software information.</value>
        public SoftwareInformation SoftwareInformation { get; set; }

        #endregion

        #region Public Methods
        /// <summary>
        /// Formats each collection and nested object into its own string first, leaving that string
        /// empty when the member is null, then joins one indented line per member. IdSetupPageId
        /// and FeatureCodePageId are not included in the output.
        /// </summary>
        public override string ToString()
        {
            var returnString = $"UpdateData:{Environment.NewLine}";
            var pagesString = "";
            var timeoutString = "";
            var lockoutString = "";
            var systemString = "";
            var softwareString = "";
            if(Pages != null)
            {
                foreach (var page in Pages)
                {
                    // Each entry is written as [key,value] followed by ", ", so a non-empty list
                    // ends with a trailing separator; pages {1:"a", 2:"b"} give "[1,a], [2,b], ".
                    pagesString += $"[{page.Key},{page.Value}], ";
                }
            }
            if(TimeoutTimers != null)
            {
                foreach (var timer in TimeoutTimers)
                {
                    // Uses the same trailing-separator format, so timers 30 and 60 give "30, 60,
                    // ".
                    timeoutString += (timer) + ", ";
                }
            }
            if(LockoutTimers != null)
            {
                foreach (var timer in LockoutTimers)
                {
                    lockoutString += (timer) + ", ";
                }
            }
            if(System != null)
            {
                systemString = $"Id:{System.Id}, Name:{System.Name}, Version:{System.Version}, Config:{System.Configuration}";
            }
            if(SoftwareInformation != null)
            {
                softwareString = $"Id:{SoftwareInformation.Id}, Version:{SoftwareInformation.Version}, UpdateNumber:{SoftwareInformation.SoftwareUpdateNumber}, Config:{SoftwareInformation.Configuration}";
            }
            returnString += "  UIId=" + UIId + Environment.NewLine;
            // A null Images prints as an empty value because the null-conditional yields null and
            // string concatenation treats null as empty.
            returnString += "  Images=" + Images?.ToString() + Environment.NewLine;
            returnString += "  Pages=" + pagesString + Environment.NewLine;
            returnString += "  BootPageId=" + BootPageId + Environment.NewLine;
            returnString += "  TimeoutTimers=" + timeoutString + Environment.NewLine;
            returnString += "  LockoutTimers=" + lockoutString + Environment.NewLine;
            returnString += "  System=" + systemString + Environment.NewLine;
            returnString += "  Software=" + softwareString + Environment.NewLine;
            return returnString;
        }

        #endregion
    }
}

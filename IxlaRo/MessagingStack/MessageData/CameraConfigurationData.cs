/*
 * Wraps a list of camera descriptions; Cameras is null until set.
 */
namespace IxlaRo.MessagingStack.MessageData
{
    using System.Collections.Generic;
    using SoldeVo;   
    public class CameraConfigurationData
    {        
        public List<CameraInformation> Cameras { get; set; }
    }
}

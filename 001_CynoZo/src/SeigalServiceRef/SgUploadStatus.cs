using System.Runtime.Serialization;

namespace CynoZo.SeigalServiceRef
{
    /// <summary>
    /// The data service's answer to an upload, approval or rejection.
    /// </summary>
    [DataContractAttribute(Name = "SgUploadStatus", Namespace = "http://schemas.datacontract.org/2004/07/SeigalService")]
    public class SgUploadStatus
    {
        [DataMember()]
        public bool IsSuccess { get; set; }
    }
}

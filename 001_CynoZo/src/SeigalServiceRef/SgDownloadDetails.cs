using System;
using System.Runtime.Serialization;

namespace CynoZo.SeigalServiceRef
{
    /// <summary>
    /// The data service's answer to a download: the data as DataSet XML and the server's time of it.
    /// </summary>
    [DataContractAttribute(Name = "SgDownloadDetails", Namespace = "http://schemas.datacontract.org/2004/07/SeigalService")]
    public class SgDownloadDetails
    {
        [DataMember()]
        public string XmlData { get; set; }

        [DataMember()]
        public DateTime DownloadTime { get; set; }
    }
}

using System.Collections.Generic;
using System.Runtime.Serialization;

namespace CynoZo.SeigalServiceRef
{
     [DataContractAttribute(Name="SeigalServiceType", Namespace="http://schemas.datacontract.org/2004/07/SeigalService")]
     [System.CodeDom.Compiler.GeneratedCode("System.Runtime.Serialization", "3.0.0.0")]
    public enum SeigalServiceType
    {

        [EnumMember()]
        PatientVersion = 1,

        [EnumMember()]
        Dictionary = 2,

        [EnumMember()]
        Cases = 3,

        [EnumMember()]
        Media = 4,

        [EnumMember()]
        Rubric = 5,

        [EnumMember()]
        DataType = 6,

        [EnumMember()]
        ScriptSequence = 7,

    }

}

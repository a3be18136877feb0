using System.Collections.Generic;

namespace Kingdee.K3.PLM.Common.Cad.EntityClass
{
    /// <summary>
    /// One message between the CAD plug-in and the PLM desktop client, sent as UTF-8 JSON.
    /// </summary>
    public class CadDataModel
    {
        public CadType CadType { get; set; }
        public CadCommand CadCommand { get; set; }
        public List<CadDataStruct> CadDataStructs { get; set; }
        public bool IsGenerateVirtualName { get; set; }
        public object Param { get; set; }
    }
}

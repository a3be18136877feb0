using System.Collections.Generic;

namespace Kingdee.K3.PLM.Common.Cad.EntityClass
{
    /// <summary>
    /// Outcome of reading drawings: the data read, or the failure text.
    /// </summary>
    public class MessageResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }
        public List<CadDataStruct> ResultData { get; set; }
    }
}

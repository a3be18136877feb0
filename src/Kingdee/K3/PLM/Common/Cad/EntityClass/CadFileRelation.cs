namespace Kingdee.K3.PLM.Common.Cad.EntityClass
{
    /// <summary>
    /// Links a drawing to one of its parts-list rows, in row order.
    /// </summary>
    public class CadFileRelation
    {
        public string ChildId { get; set; }
        public int Seq { get; set; }
    }
}

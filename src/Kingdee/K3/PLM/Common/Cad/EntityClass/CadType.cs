/*
 * The CAD kind a CadDataModel names in its CadType property.
 */
namespace Kingdee.K3.PLM.Common.Cad.EntityClass
{
    public enum CadType
    {
        费控,
        K3PLM,
        AutoCAD
    }
}

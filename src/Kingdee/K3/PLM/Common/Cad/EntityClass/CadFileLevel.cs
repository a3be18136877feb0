/*
 * Level of a CadDataStruct in the file tree, held in its FileLevel property.
 */
namespace Kingdee.K3.PLM.Common.Cad.EntityClass
{
    public enum CadFileLevel
    {
        顶级装配,
        零件
    }
}

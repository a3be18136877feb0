/*
 * Names the operation a CadDataModel message asks for, held in its CadCommand property.
 */
namespace Kingdee.K3.PLM.Common.Cad.EntityClass
{
    public enum CadCommand
    {
        FindObject,
        GCADCheckIn,
        GCADImprot,
        TitleEdit,
        BomEdit,
        BomSet,
        Material,
        AddFiles,
        GCADAddFiles,
        GCADDwgBomSave
    }
}

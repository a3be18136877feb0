/*
 * Reads and writes the attributes of a title block and a parts-list (BOM) block in a GrxCAD
 * drawing, both for the open document and for drawings read straight from disk.
 * GetSpaceNameAndObjectId first picks a working space from where the title block sits, and most
 * other methods then act only on references placed directly in that space. Reading goes through
 * GetBlockData into GetTitleData and GetBomData, and ReadCadPropertyInfo and ReadDwgFiles join
 * these into a root struct followed by part rows, with the first BOM entry dropped. Writing either
 * updates rows in place (WriteBlockData, or WriteBOMData with its Xrecord data) or rebuilds them:
 * SaveBomData captures the styles, clears the rows and calls InsertBomBlock, which lays the rows
 * out from the CAD_INFO settings. The block names and mode flags set by the constructor are shared
 * by all of these.
 */
using Kingdee.K3.PLM.Common.Cad.EntityClass;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using GrxCAD.ApplicationServices;
using Document = GrxCAD.ApplicationServices.Document;
using Entity = GrxCAD.DatabaseServices.Entity;
using System.Windows.Forms;
using Kingdee.K3.PLM.Common.Cad.Utility;
using Application = GrxCAD.ApplicationServices.Application;
using Kingdee.K3.PLM.Integration.Common.Common;
using Kingdee.K3.PLM.Integration.AutoCAD.Form;
using Kingdee.K3.PLM.Integration.Common;

namespace Kingdee.K3.PLM.Integration.AutoCAD.Common
{
    /// <summary>
    /// Holds the two block names and the two mode flags that the read and write methods below
    /// depend on. Each public method opens its own transaction, and the writing ones lock the
    /// document, so callers can use them one after another without holding any drawing state
    /// between calls.
    /// </summary>
    public class AutoCadManager
    {
        /// <summary>
        /// Height of the bounds of the first parts-list reference that GetBlockData reads in custom
        /// mode. It is measured in drawing units with any scale included, and it stays 0 until such
        /// a read sets it.
        /// </summary>
        private double bomheight = 0;
        /// <summary>
        /// Name of the parts-list block. Its references are the rows that are read, rewritten,
        /// erased and inserted below, and they are matched without case against the reference's
        /// block name.
        /// </summary>
        public string CadBom { get; set; }
        /// <summary>
        /// Name of the title block. Apart from being read and written, it decides the working space
        /// that every other block lookup is limited to.
        /// </summary>
        public string CadTitle { get; set; }
        /// <summary>
        /// In custom mode the first parts-list reference is a real row: GetBlockData adds a tag
        /// list ahead of it, ClearBlock keeps it, and InsertBomBlock writes the first item into it
        /// instead of inserting a new row. Standard mode relies on CommBase.IsBomHeader to find the
        /// header row instead.
        /// </summary>
        public bool IsCustomBlock { get; set; }
        /// <summary>
        /// Selects whether the working space is the paper-space layout that holds the title
        /// reference or model space. See GetSpaceNameAndObjectId.
        /// </summary>
        public bool IsReadLayoutSpace { get; set; }
        public AutoCadManager()
        {
            // Block names come from the add-in settings only when IsCustomBlock is "1". Otherwise
            // the fixed names CAD_BOM and CAD_TITLE are used, and the parts list is a standard one
            // whose header row the non-custom handling further down recognises.
            if (CadFileHelper.Get("IsCustomBlock", CadType.AutoCAD.ToString()) == "1")
            {
                // Names from the settings are used as stored. Later lookups pass them through
                // CommBase.GetBlockName or compare them without case.
                this.CadBom = CadFileHelper.Get("BOMBlockName", CadType.AutoCAD.ToString());
                this.CadTitle = CadFileHelper.Get("TitleBlockName", CadType.AutoCAD.ToString());
                this.IsCustomBlock = true;
            }
            else
            {
                this.CadBom = "CAD_BOM";
                this.CadTitle = "CAD_TITLE";
                this.IsCustomBlock = false;
            }
            // Layout reading is on only for the exact setting "1". Any other value means model
            // space.
            this.IsReadLayoutSpace = CadFileHelper.Get("IsReadLayoutSpace", CadType.AutoCAD.ToString()) == "1";
        }

        #region 读取标题栏属性

        /// <summary>
        /// 获取标题栏信息
        /// </summary>
        public CadDataStruct GetTitleData(Database database, string fullPath)
        {
            // GetBlockData stops after the first title reference it matches, so this holds at most
            // one entry. It also throws when no working space exists, so a title block that is
            // missing or not placed fails there with its own message before the check below.
            var titleData = this.GetBlockData(database, this.CadTitle);
            if (titleData.Count==0)
            {
                // Reached when a working space exists but no title reference sits directly in it.
                throw new Exception("无法获取标题栏信息！可能不存在'"+this.CadTitle+"'块！" );
            }

            // Copies the tags into one map and keeps the first value of any repeated tag. With a
            // single entry this is simply a copy of that reference's tag-to-text map.
            var titleDic = new Dictionary<string, string>();
            foreach (var item in titleData)
            {
                foreach (var item1 in item.Value)
                {
                    if (!titleDic.ContainsKey(item1.Key))
                    {
                        titleDic.Add(item1.Key, item1.Value);
                    }
                }
            }

            // The title describes the drawing itself, so this struct is the root at top-assembly
            // level. Its hash is computed from the file at fullPath, which must therefore exist on
            // disk even when the data was read from an open document.
            CadDataStruct data = new CadDataStruct(fullPath);
            data.DicPropertyInfos = titleDic;
            data.IsRoot = true;
            data.FileLevel = CadFileLevel.顶级装配;
            data.FileHash = RegistryHelper.GetFileSHA1(fullPath);
            return data;
        }

        /// <summary>
        /// 保存Title信息到块属性
        /// </summary>
        public void SaveTitleData(Document doc,CadDataStruct data)
        {
            //防止使用过程中点打开的不是所弹出标题栏的图纸
            if (Path.GetFileName(doc.Name) != data.FileName)
            {
                throw new Exception("弹出填写标题栏时的图纸与当前打开的图纸不一致!");
            }

            // The one dictionary is applied to the title references in the working space. Because
            // WriteBlockData reuses the last dictionary for any extra reference, each of them gets
            // the same values.
            this.WriteBlockData(doc, this.CadTitle, new List<Dictionary<string, string>>() { data.DicPropertyInfos });   
        }
        #endregion

        #region 读取BOM属性
        /// <summary>
        /// Turns each entry from GetBlockData into a part-level struct whose properties are that
        /// row's tag-to-text map, kept in GetBlockData's order. Callers treat the first item as the
        /// header and drop it. In custom mode that first item is the tag-to-tag map stored under
        /// the null ObjectId.
        /// </summary>
        public  List<CadDataStruct> GetBomData(Database database)
        {
            var bomData = this.GetBlockData(database, this.CadBom);
            // No matching reference gives an empty list rather than an exception. GetBlockData can
            // still throw when there is no working space at all.
            if (bomData.Count == 0)
            {
                return new List<CadDataStruct>();
            }

            var datas = new List<CadDataStruct>();
            foreach (var item in bomData)
            {
                CadDataStruct data = new CadDataStruct() { FileLevel = CadFileLevel.零件, DicPropertyInfos = item.Value};
                datas.Add(data);
            }

            return datas;
        }

        /// <summary>
        /// Builds the path from the folder of the running assembly plus Resources\Template and the
        /// given name exactly as passed, adds a document from it and makes that document the active
        /// one. A name without its file extension is not completed here.
        /// </summary>
        public void OpenDwgTemplet(string templetname)
        {
            string asmpath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string path = Path.Combine(asmpath, "Resources\\Template\\" + templetname);
            Document doc = Application.DocumentManager.Add(path);
            Application.DocumentManager.MdiActiveDocument= doc;
        }

        /// <summary>
        /// 把物料参数写入某控件的属性中
        /// </summary>
        public bool WriteBlockData(Document doc, string blockName, List<Dictionary<string, string>> data)
        {
            // A null document returns true with nothing written, and so do a missing block
            // definition or record below. Only an exception turns the result into false.
            if (doc == null)
            {
                return true;
            }
            string spaceName = string.Empty;
            // Only references whose owner name equals spaceName, ignoring case, are written. When
            // no working space is found spaceName is empty and no reference matches, so nothing
            // changes.
            ObjectId spaceObjID = GetSpaceNameAndObjectId(doc.Database, ref spaceName);
            Database db = doc.Database;
            try

            {
                // Changing a drawing from outside a command needs the document lock. The
                // transaction commits only after the whole loop, so an exception part way through
                // discards every change already made.
                using (DocumentLock acLckDoc = doc.LockDocument())
                {
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        BlockTable table = trans.GetObject(db.BlockTableId, OpenMode.ForWrite) as BlockTable;
                        // GetBlockName maps the requested name to the one looked up in the table.
                        // It is that result, not blockName, that must exist for anything to be
                        // written.
                        string val = CommBase.GetBlockName(blockName, trans, table);
                        if (table == null || !table.Has(val))
                        {
                            return true;
                        }

                        BlockTableRecord btr = trans.GetObject(table[val], OpenMode.ForWrite) as BlockTableRecord;
                        if (btr == null)
                            return true;
                        // Gets the references that insert this definition directly. The loop then
                        // keeps only those in the working space.
                        ObjectIdCollection blockreferenceIDs = btr.GetBlockReferenceIds(true, true);
                        // indexOf moves through data in step with the matched references but stops
                        // at the last item. With 2 items and 3 references, the references get
                        // items 0, 1 and 1. An empty list makes data[-1] throw on the first match,
                        // which the catch turns into false.
                        int indexOf = -1;
                        int ListItemCount = data.Count;

                        foreach (ObjectId blockreferenceID in blockreferenceIDs)
                        {
                            BlockReference blockreference = trans.GetObject(blockreferenceID, OpenMode.ForWrite) as BlockReference;
                            //过滤已删除的块
                            if (blockreference == null || blockreference.BlockName.ToUpper() != spaceName.ToUpper())
                            {
                                continue;
                            }
                            if (indexOf + 1 < ListItemCount)
                            {
                                indexOf++;
                            }
                            //过滤块
                            AttributeCollection attributes = blockreference.AttributeCollection;
                            Dictionary<string, string> dic = data[indexOf];
                            foreach (ObjectId id in attributes)
                            {
                                AttributeReference attributeReference = trans.GetObject(id, OpenMode.ForWrite) as AttributeReference;
                                string value;
                                // Only tags found in the dictionary change. Other attributes keep
                                // their text, and tag matching is exact, case included.
                                if (attributeReference == null || !dic.TryGetValue(attributeReference.Tag, out value))
                                {
                                    continue;
                                }
                                // The attributes were opened for write just above, so UpgradeOpen
                                // only matters if GetObject returned one that is still read-only.
                                if (!attributeReference.IsWriteEnabled)
                                {
                                    attributeReference.UpgradeOpen();
                                }
                                attributeReference.TextString = value;
                            }
                        }
                        trans.Commit();
                        // Redraws so the new text shows at once in the editor.
                        Application.UpdateScreen();
                    }
                }
            }
            catch (Exception ex)
            {
                CommBase.WriteMessage(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// For each attribute definition in the reference, measures the gap between the nearest
        /// vertical lines to its left and right and keys it by tag. Example: separators at X = 0,
        /// 15 and 40 with an attribute at X = 17 give 40 − 15 = 25. A tag with no line on one side
        /// gets no entry, and a repeated tag keeps its first width.
        /// </summary>
        private Dictionary<string, double> GetBlockWidths(BlockReference br)
        {
            DBObjectCollection objectCollection = new DBObjectCollection();
            // Explode returns new, non-database copies, so reading their bounds leaves the drawing
            // unchanged; they are disposed once measured.
            br.Explode(objectCollection);
            // Only lines and attribute definitions from the exploded copy are used. Other
            // geometry, such as text or nested blocks, is ignored.
            List<Line> ls = new List<Line>();
            List<AttributeDefinition> atts = new List<AttributeDefinition>();
            for (int i = 0; i < objectCollection.Count; i++)
            {
                Entity ent = objectCollection[i] as Entity;
                if (ent != null)
                {
                    if (ent is Line) ls.Add(ent as Line);
                    if (ent is AttributeDefinition) atts.Add(ent as AttributeDefinition);
                }
            }
            var tmpDic = new Dictionary<string,double>();
            // A line counts as vertical when its bounds are under 0.1 wide in X. Sorting by X lets
            // LastOrDefault and FirstOrDefault find the nearest separators, and the strict
            // comparisons exclude a line at exactly the attribute's X.
            var olist = ls.Where(l => Math.Abs(l.Bounds.Value.MinPoint.X - l.Bounds.Value.MaxPoint.X) < 0.1).OrderBy(l => l.Bounds.Value.MinPoint.X).ToList();
            foreach (var attd in atts)
            {
                var linel = olist.LastOrDefault(l => l.Bounds.Value.MinPoint.X < attd.Position.X);
                var liner = olist.FirstOrDefault(l => l.Bounds.Value.MinPoint.X > attd.Position.X);
                if (liner != null && linel != null)
                {
                    if (!tmpDic.ContainsKey(attd.Tag))
                        tmpDic.Add(attd.Tag, Math.Abs(liner.Bounds.Value.MinPoint.X - linel.Bounds.Value.MinPoint.X));
                }
            }
            // Every exploded object is disposed, including those that were not measured, because
            // none of them belongs to the database.
            for (int i = 0; i < objectCollection.Count; i++)
            {
                objectCollection[i].Dispose();
            }
            return tmpDic;
        }
        /// <summary>
        /// 写BOM数据
        /// </summary>
        public bool WriteBOMData(Document doc, string blockName, List<Dictionary<string, string>> data)
        {
            if (doc == null)
            {
                return true;
            }
            // The space filter works as in WriteBlockData: rows outside the working space are
            // never changed, and with no working space nothing matches.
            string spaceName = string.Empty;
            ObjectId spaceObjID = GetSpaceNameAndObjectId(doc.Database, ref spaceName);
            Database db = doc.Database;
            try

            {
                using (DocumentLock acLckDoc = doc.LockDocument())
                {
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        BlockTable table = trans.GetObject(db.BlockTableId, OpenMode.ForWrite) as BlockTable;
                        string val = CommBase.GetBlockName(blockName, trans, table);
                        if (table == null || !table.Has(val))
                        {
                            return true;
                        }

                        BlockTableRecord btr = trans.GetObject(table[val], OpenMode.ForWrite) as BlockTableRecord;
                        if (btr == null)
                            return true;

                        // The named objects dictionary may hold a HC_BOM_DIC dictionary of
                        // Xrecords keyed by row number. Without it, attribute text is still
                        // updated but no Xrecord is.
                        var dic = (DBDictionary)trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
                        DBDictionary resdic = null;

                        if (dic.Contains("HC_BOM_DIC"))
                        {
                            resdic = (DBDictionary)trans.GetObject(dic.GetAt("HC_BOM_DIC"), OpenMode.ForRead);
                        }

                        ObjectIdCollection blockreferenceIDs = btr.GetBlockReferenceIds(true, true);

                        // Column widths are measured once, from the first matched row, and reused
                        // for every later row. All rows are therefore taken to share one column
                        // layout.
                        Dictionary<string, double> widths = null;

                        foreach (ObjectId blockreferenceID in blockreferenceIDs)
                        {
                            BlockReference blockreference = trans.GetObject(blockreferenceID, OpenMode.ForWrite) as BlockReference;
                            //过滤已删除的块
                            if (blockreference == null || blockreference.BlockName.ToUpper() != spaceName.ToUpper())
                            {
                                continue;
                            }
                            #region 求宽度
                            if (widths == null) widths = GetBlockWidths(blockreference);
                            #endregion
                            //过滤块
                            AttributeCollection attributes = blockreference.AttributeCollection;
                            // nokey stays 0 when the row has no 序号 or NO tag, or when its text is
                            // not an integer. Only the first such tag is read.
                            int nokey=0;
                            foreach (ObjectId id in attributes)
                            {
                                AttributeReference attributeReference = trans.GetObject(id, OpenMode.ForWrite) as AttributeReference;
                                if (attributeReference.Tag.Equals("序号") || attributeReference.Tag.Equals("NO"))
                                {
                                    int.TryParse(attributeReference.TextString, out nokey);
                                    break;
                                }
                            }
                            // An item matches when its 序号 or NO text equals the row number as
                            // written by int.ToString. So "01" in the data does not match row 1,
                            // and with duplicate numbers the first item wins. A row without a
                            // number (0) matches an item numbered "0".
                            var dicdata=data.FirstOrDefault(d => (d.ContainsKey("序号") && d["序号"]== nokey.ToString()) || (d.ContainsKey("NO") && d["NO"]== nokey.ToString()));
                            // The test reduces to dicdata != null: a row is updated only when some
                            // item carries its number, and rows with no match keep their text.
                            if ((nokey != 0 || dicdata != null) && dicdata != null)
                            {
                                Xrecord xrecord = null;

                                // The Xrecord is keyed by the row number, which the item carries
                                // under 序号 or NO as the row does.
                                if (resdic is DBDictionary && resdic.Contains(nokey.ToString()))   
                                {
                                    xrecord = trans.GetObject(resdic.GetAt(nokey.ToString()), OpenMode.ForWrite) as Xrecord;   
                                }

                                // resDic collects only the tags whose text actually changes here,
                                // so the Xrecord update below sees just those.
                                Dictionary<string, string> resDic = new Dictionary<string, string>();
                                foreach (ObjectId id in attributes)
                                {
                                    AttributeReference attributeReference = trans.GetObject(id, OpenMode.ForWrite) as AttributeReference;

                                    // The number tags are never rewritten, so a row keeps the
                                    // number it was matched by.
                                    if (attributeReference.Tag.Equals("序号") || attributeReference.Tag.Equals("NO"))
                                    {
                                        continue;
                                    }
                                    string value;
                                    if (attributeReference == null || !dicdata.TryGetValue(attributeReference.Tag, out value))
                                    {
                                        continue;
                                    }
                                    // Text equal to the current value is left alone. Its width
                                    // factor is untouched and it stays out of resDic.
                                    if (!attributeReference.TextString.Equals(value))
                                    {

                                        if (!attributeReference.IsWriteEnabled)
                                        {
                                            attributeReference.UpgradeOpen();
                                        }
                                        // The width factor is fitted only for tags that have a
                                        // measured column width. A tag outside the separator grid
                                        // takes the text as it is.
                                        if (widths.ContainsKey(attributeReference.Tag))
                                        {
                                            // Example: height 2.5 and a 10-character value give
                                            // 2.5 × 0.767 × 10 = 19.175. In a column 15 wide the
                                            // factor becomes 15 / 19.175 ≈ 0.78. A value that fits
                                            // leaves the factor as it was, so a factor shrunk
                                            // earlier is not widened again here.
                                            double olength = attributeReference.Height * 0.767 * value.Length;
                                            double nwidth = widths[attributeReference.Tag];
                                            if(olength>nwidth)
                                                attributeReference.WidthFactor = nwidth / olength;
                                        }
                                        attributeReference.TextString = value;

                                        resDic[attributeReference.Tag] = value;
                                    }

                                }

                                // The Xrecord is touched only when it exists for this row and some
                                // text changed, so its data tracks the attributes just written.
                                if(xrecord != null && resDic.Count > 0)
                                {
                                    if (!xrecord.IsWriteEnabled)
                                    {
                                        xrecord.UpgradeOpen();
                                    }
                                    xrecord.XData = ModifyResultXdata(xrecord.XData, resDic);
                                }

                            }

                        }

                        // One commit covers every row, so a failure on any row leaves the whole
                        // table as it was.
                        trans.Commit();

                        Application.UpdateScreen();
                    }
                }
            }
            catch (Exception ex)
            {
                CommBase.WriteMessage(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Updates values in an Xrecord's data by parsing the buffer's text form. Buffers whose
        /// text lacks ",HC_BOMRECORDER)" come back unchanged. Otherwise the text loses its first
        /// two characters and is split on ")(". A piece made of exactly two comma-separated parts
        /// whose second part names a changed tag sets array entry i + 2 to the new text and keeps
        /// that entry's type code. Example: if piece 4 ends with ",TAG" and TAG changed, entry 6 is
        /// replaced.
        /// </summary>
        private ResultBuffer ModifyResultXdata(ResultBuffer data, Dictionary<string, string> dic)
        {
            string str = data.ToString();
            if (str.IndexOf(",HC_BOMRECORDER)") == -1) return data;

            var strs= str.Substring(2, str.Length - 2).Split(new string[] { ")(" }, StringSplitOptions.RemoveEmptyEntries);
            int len=strs.Length;
            var arr=data.AsArray();
            for (int i = 0; i < len; i++)
            {
                var item1 = strs[i];
                var arritems= item1.Split(new[] { ',' });
                // Pieces with more than one comma are skipped. The i < len − 2 check keeps i + 2
                // inside the piece count, which is expected to match the array length.
                if(arritems.Length==2 && dic.ContainsKey(arritems[1]) && i < len - 2)
                {
                    arr[i + 2] = new TypedValue(arr[i + 2].TypeCode, dic[arritems[1]]);
                }
            }

            // A new buffer is built from the edited array. The caller assigns it back to XData,
            // and only then does the change reach the drawing.
            return new ResultBuffer(arr);
        }

        /// <summary>
        /// Same parsing as the dictionary overload, but for one key. It returns at the first
        /// matching piece, and it returns the buffer unchanged when ",key)" does not appear
        /// anywhere in the text.
        /// </summary>
        private ResultBuffer ModifyResultXdata(ResultBuffer data, string key,string value)
        {
            string str = data.ToString();
            if (str.IndexOf(",HC_BOMRECORDER)") == -1) return data;
            if (str.IndexOf("," + key + ")") == -1) return data;

            var strs = str.Substring(2, str.Length - 2).Split(new string[] { ")(" }, StringSplitOptions.RemoveEmptyEntries);
            int len = strs.Length;
            for (int i = 0; i < len; i++)
            {
                var item1 = strs[i];
                var arritems = item1.Split(new[] { ',' });
                if (arritems.Length==2 && arritems[1] == key && i < len - 2)
                {
                    var arr = data.AsArray();
                    arr[i + 2] = new TypedValue(arr[i + 2].TypeCode, value);
                    return new ResultBuffer(arr);
                }
            }

            return data;
        }

        /// <summary>
        /// Collects, for each reference of blockName placed directly in the working space, a map of
        /// trimmed tag to trimmed text, keyed by reference id in the space's order. For the title
        /// block it stops after the first match. In standard mode the first header recognised by
        /// CommBase.IsBomHeader stays, along with any rows before it, and later header rows are
        /// skipped.
        /// </summary>
        public Dictionary<ObjectId, Dictionary<string, string>> GetBlockData(Database database, string blockName)
        {
            Dictionary<ObjectId, Dictionary<string, string>> propertyNames = new Dictionary<ObjectId, Dictionary<string, string>>();
            string spaceName = string.Empty;
            ObjectId spaceObjID = GetSpaceNameAndObjectId(database, ref spaceName);

            // No working space means the title block is missing or, in layout mode, not placed in
            // paper space. This throws even when blockName is the parts list, and the message
            // always names the title block.
            if (spaceObjID.IsNull)
            {
                throw new Exception("无法获取信息！可能不存在" + this.CadTitle + "块！");
            }

            using (Transaction trans = database.TransactionManager.StartTransaction())
            {
                BlockTable table = database.BlockTableId.GetObject(OpenMode.ForRead, false) as BlockTable;

                // The name given to GetBlockName must exist in the table. Otherwise an empty
                // result comes back and no reference is read.
                string val = CommBase.GetBlockName(blockName, trans, table);
                if (table == null || !table.Has(val))
                {
                    return new Dictionary<ObjectId, Dictionary<string, string>>();
                }
                if (spaceObjID.IsNull)
                    spaceObjID = table[val];
                BlockTableRecord blockTableRecord = (BlockTableRecord)trans.GetObject(spaceObjID, OpenMode.ForRead, false);

                bool ishead = false;
                bool isfirst = false;

                // Only entities owned directly by the working space are visited, so references
                // nested inside other blocks are never read.
                foreach (ObjectId objId in blockTableRecord)
                {
                    // A failure on one entity skips just that entity, and the read goes on with
                    // the rest.
                    try
                    {
                        DBObject obj = trans.GetObject(objId, OpenMode.ForRead);
                        if (obj.GetType() != typeof(BlockReference))
                        {
                            continue;
                        }
                        BlockReference br = (BlockReference)obj;
                        // br.Name is the inserted block's name and must equal blockName, ignoring
                        // case. br.BlockName is the owner's name and must be the working space.
                        if (br.Name.ToUpper() != blockName.ToUpper())
                        {
                            continue;
                        }
                        if (br.BlockName.ToUpper() != spaceName.ToUpper())
                        {
                            continue;
                        }
                        ObjectId brkey = br.ObjectId;

                        if (!IsCustomBlock)
                        {
                            // Until the first header is seen, every reference is kept, including
                            // that header. After it, further references that IsBomHeader accepts
                            // are dropped, so a table with a header per column yields one header.
                            if (!ishead)
                            {
                                if (CommBase.IsBomHeader(brkey, database))
                                {
                                    ishead = true;
                                }
                            }
                            else
                            {
                                if (CommBase.IsBomHeader(brkey, database))
                                {
                                    continue;
                                }
                            }
                        }

                        Dictionary<string, string> strValues = new Dictionary<string, string>();
                        AttributeCollection attributes = br.AttributeCollection;

                        // Runs once, for the first custom parts-list row. It stores a map of each
                        // tag to itself under the null ObjectId, so GetBomData's first item names
                        // the columns, and the row's own values are still added below.
                        if(blockName==this.CadBom && IsCustomBlock && !isfirst)
                        {
                            var attdemo = new Dictionary<string, string>();
                     
                            foreach (ObjectId id in attributes)
                            {
                                AttributeReference attributeReference = trans.GetObject(id, OpenMode.ForRead) as AttributeReference;
                                if (attributeReference == null) continue;
                                attdemo[attributeReference.Tag.Trim()] = attributeReference.Tag.Trim();
                            
                            }
                            propertyNames.Add(new ObjectId(IntPtr.Zero), attdemo);

                            var bounds = br.Bounds;
                            if (bounds.HasValue)
                            {
                                var box3d = bounds.Value;
                                // The height comes from the placed reference's bounds and so
                                // includes its scale, unlike GetBomHeight, which divides the scale
                                // out.
                                bomheight = box3d.MaxPoint.Y - box3d.MinPoint.Y;
                            }

                            isfirst = true;
                        }

                            foreach (ObjectId id in attributes)
                        {
                            AttributeReference attributeReference = trans.GetObject(id, OpenMode.ForRead) as AttributeReference;
                            if (attributeReference == null) continue;
                            // When a tag repeats, the later attribute's text replaces the earlier
                            // one.
                            strValues[attributeReference.Tag.Trim()] = attributeReference.TextString.Trim();

                        }
                        propertyNames.Add(brkey, strValues);
                        // The title block contributes a single reference, so the scan stops after
                        // it.
                        if (blockName == this.CadTitle)
                        {
                            break;
                        }
                    }
                    catch (System.Exception)
                    {
                        continue;
                    }
                }

                trans.Commit();
            }
            return propertyNames;
        }

        //读取明细表行高
        public double GetBomHeight(Database database)
        {
            // Returns 8 when there is no working space, no definition or no measurable reference.
            // Every matching reference is measured and the last one wins. Example: bounds from Y =
            // 100 to Y = 112 on a reference with Y scale 1.5 give 12 / 1.5 = 8.
            double height = 8;
            string spaceName = string.Empty;
            string blockName = this.CadBom;
            ObjectId spaceObjID = GetSpaceNameAndObjectId(database, ref spaceName);

            if (spaceObjID.IsNull)
            {
                return height;
            }

            using (Transaction trans = database.TransactionManager.StartTransaction())
            {
                BlockTable table = database.BlockTableId.GetObject(OpenMode.ForRead, false) as BlockTable;

                string val = CommBase.GetBlockName(blockName, trans, table);
                if (table == null || !table.Has(val))
                {
                    return height;
                }
                if (spaceObjID.IsNull)
                    spaceObjID = table[val];
                BlockTableRecord blockTableRecord = (BlockTableRecord)trans.GetObject(spaceObjID, OpenMode.ForRead, false);


                foreach (ObjectId objId in blockTableRecord)
                {
                    try
                    {
                        DBObject obj = trans.GetObject(objId, OpenMode.ForRead);
                        if (obj.GetType() != typeof(BlockReference))
                        {
                            continue;
                        }
                        BlockReference br = (BlockReference)obj;
                        if (br.Name.ToUpper() != blockName.ToUpper())
                        {
                            continue;
                        }
                        if (br.BlockName.ToUpper() != spaceName.ToUpper())
                        {
                            continue;
                        }

                        if (blockName == this.CadBom)
                        {
                            var bounds = br.Bounds;
                            if (bounds.HasValue)
                            {
                                var box3d = bounds.Value;
                                // The bounds are placed and scaled; the row height is the block's own.
                                height = (box3d.MaxPoint.Y - box3d.MinPoint.Y) / br.ScaleFactors.Y;
                            }
                        }
                    }
                    catch (System.Exception)
                    {
                        // An entity that fails to open or measure is skipped, and the height from
                        // earlier references stays.
                        continue;
                    }
                }

                trans.Commit();
            }
            return height;
        }

        /// <summary>
        /// Picks the space to work in, based on where the title block sits. In layout mode this is
        /// the owner of the first title reference whose owner name is like the paper-space name.
        /// Otherwise it is model space. The return value is the null ObjectId when the title block
        /// is not defined, or when no title reference is found in paper space; spaceName is then
        /// empty.
        /// </summary>
        public ObjectId GetSpaceNameAndObjectId(Database database, ref string spaceName)
        {
            ObjectId temp = new ObjectId();
            spaceName = "";
            using (Transaction trans = database.TransactionManager.StartTransaction())
            {
                BlockTable table = database.BlockTableId.GetObject(OpenMode.ForRead, false) as BlockTable;
                // The title name is used as stored, without GetBlockName. When the table lacks it,
                // the null id and an empty spaceName are returned.
                if (table != null && table.Has(this.CadTitle))
                {
                    if (IsReadLayoutSpace)
					{
                        BlockTableRecord btr = (BlockTableRecord)trans.GetObject(table[this.CadTitle], OpenMode.ForRead, false);
                        ObjectIdCollection blockreferenceids = btr.GetBlockReferenceIds(true, true);
                        foreach (ObjectId blockreferenceid in blockreferenceids)
                        {
                            BlockReference blockref = trans.GetObject(blockreferenceid, OpenMode.ForRead) as BlockReference;
                            // CommBase.IsLikeString decides whether the owner counts as paper
                            // space. The first title reference that passes sets spaceName, and
                            // later ones are not examined.
                            if (blockref != null && CommBase.IsLikeString(blockref.BlockName, BlockTableRecord.PaperSpace)) {
                                spaceName = blockref.BlockName;
                                break;
                            }
                        }
                    }
                    else
                    {
                        spaceName = BlockTableRecord.ModelSpace;
                    }
                    // The space record is found by scanning the table and comparing names without
                    // case. An empty spaceName matches nothing, which leaves the null id.
                    foreach (ObjectId id in table)
                    {
                        BlockTableRecord block = trans.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                        if (block != null && spaceName.ToUpper() == block.Name.ToUpper())
                        {
                            temp = block.ObjectId;
                            break;
                        }
                    }
                }
                // Only reads happen here, and the commit simply ends the transaction.
                trans.Commit();
                return temp;
            }
        }

        /// <summary>
        /// 获取指定块所在的布局空间名称
        /// </summary>
        public ObjectId GetSpaceNameAndObjectId(Database database, string blockName, ref string spaceName)
        {
            // Same selection as the overload above, but driven by the given block's references
            // instead of the title block's. blockName is looked up as given, without GetBlockName.
            ObjectId temp = new ObjectId();
            spaceName = "";
            using (Transaction trans = database.TransactionManager.StartTransaction())
            {
                BlockTable table = database.BlockTableId.GetObject(OpenMode.ForRead, false) as BlockTable;
                if (table != null && table.Has(blockName))
                {
                    if (this.IsReadLayoutSpace)
                    {
                        BlockTableRecord btr = (BlockTableRecord)trans.GetObject(table[blockName], OpenMode.ForRead, false);
                        ObjectIdCollection blockreferenceids = btr.GetBlockReferenceIds(true, true);
                        foreach (ObjectId blockreferenceid in blockreferenceids)
                        {
                            BlockReference blockref = trans.GetObject(blockreferenceid, OpenMode.ForRead) as BlockReference;
                            if (blockref != null && CommBase.IsLikeString(blockref.BlockName, BlockTableRecord.PaperSpace)) {
                                spaceName = blockref.BlockName;
                                break;
                            }
                        }
                    }
                    else
                    {
                        spaceName = BlockTableRecord.ModelSpace;
                    }
                    foreach (ObjectId id in table)
                    {
                        BlockTableRecord block = trans.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                        if (block != null && spaceName.ToUpper() == block.Name.ToUpper())
                        {
                            temp = block.ObjectId;
                            break;
                        }
                                              
                    }

                }
                trans.Commit();
                return temp;
            }
        }
        /// <summary>
        /// 获得cad_info的数据
        /// </summary>
        public object GetInfoData(Document doc)
        {
            // Formats the CAD_INFO layout as label-to-text pairs through CommBase.ChangeStyle. The
            // row height shown is the one measured by GetBomHeight, because GetCadInfoBlock
            // replaces the BOMHEIGHT attribute value.
            Dictionary<string, string> resDic = new Dictionary<string, string>();
            InfoBlock cadinfo = GetCadInfoBlock(doc);
            resDic.Add("明细表行高(*)", CommBase.ChangeStyle(cadinfo.BomHeight));
            resDic.Add("明细表行宽(*)", CommBase.ChangeStyle(cadinfo.BomWidth));
            resDic.Add("第二列起始行", CommBase.ChangeStyle(cadinfo.SecondLine));
            resDic.Add("第二列插入点", CommBase.ChangeStyle(cadinfo.Pos2)); 
            resDic.Add("第三列起始行", CommBase.ChangeStyle(cadinfo.ThirdLine));
            resDic.Add("第三列插入点", CommBase.ChangeStyle(cadinfo.Pos3));
            resDic.Add("第四列起始行", CommBase.ChangeStyle(cadinfo.FourLine));
            resDic.Add("第四列插入点", CommBase.ChangeStyle(cadinfo.Pos4));
            resDic.Add("第五列起始行", CommBase.ChangeStyle(cadinfo.FiveLine));
            resDic.Add("第五列插入点", CommBase.ChangeStyle(cadinfo.Pos5));
            return resDic;
        }

        public void SaveInfoData(Document doc,Dictionary<string, string> dic)
        {
            // Dictionary keys are matched against the CAD_INFO attribute tags exactly. Only
            // CAD_INFO references in the working space are written, and all of them get this one
            // dictionary.
            this.WriteBlockData(doc, "CAD_INFO", new List<Dictionary<string, string>>() { dic });
        }

        public InfoBlock GetCadInfoBlock(Document doc)
        {
            // Position, scale and id come from the first parts-list reference in the working
            // space. Column starts, column positions, row width and order come from the first
            // CAD_INFO reference anywhere in the drawing.
            InfoBlock res = new InfoBlock();
            string spaceName = string.Empty;
            Database db = doc.Database;
            ObjectId spaceObjID = GetSpaceNameAndObjectId(doc.Database, ref spaceName);
            // Any failure, such as having no working space to open or no CAD_INFO definition to
            // index, sets HasInfo false and keeps the fields already read.
            try
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    BlockTableRecord spaceRecord = (BlockTableRecord)trans.GetObject(spaceObjID, OpenMode.ForRead, false);
                    foreach (ObjectId objId in spaceRecord)
                    {
                        DBObject obj = trans.GetObject(objId, OpenMode.ForRead);
                        if (obj.GetType() != typeof(BlockReference))
                        {
                            continue;
                        }
                        BlockReference br = (BlockReference)obj;
                        if (br.Name.ToUpper() != this.CadBom.ToUpper())
                        {
                            continue;
                        }
                        if (br.BlockName.ToUpper() != spaceName.ToUpper())
                        {
                            continue;
                        }
                        // The first matching reference in space order becomes the anchor, and
                        // InsertBomBlock measures row offsets from its position and scale.
                        res.Pos = br.Position;

                        res.HeaderObjectid = br.ObjectId;
                        res.ScaleValue = br.ScaleFactors.Y;
                        break;
                    }
                    BlockTable table = trans.GetObject(db.BlockTableId, OpenMode.ForRead, false) as BlockTable;

                        BlockTableRecord record = trans.GetObject(table["CAD_INFO"], OpenMode.ForRead) as BlockTableRecord;
                        ObjectIdCollection blockreferenceIDs = record.GetBlockReferenceIds(true, true);
                        // Only the first CAD_INFO reference is read, wherever it is placed,
                        // because the loop breaks after it. Its owner space is not checked.
                        foreach (ObjectId blockId in blockreferenceIDs)
                        {
                                    BlockReference blockref = trans.GetObject(blockId, OpenMode.ForRead) as BlockReference;
                                    AttributeCollection attributes = blockref.AttributeCollection;
                                    foreach (ObjectId id in attributes)
                                    {
                                        AttributeReference attributeReference = trans.GetObject(id, OpenMode.ForRead) as AttributeReference;
                                        // Tags are compared trimmed and upper-cased. Unknown tags
                                        // are ignored, and missing ones leave a field as InfoBlock
                                        // initialises it.
                                        switch (attributeReference.Tag.Trim().ToUpper())
                                        {
                                            case "BOMWIDTH":
                                                res.BomWidth = CommBase.TryToDouble(attributeReference.TextString);
                                                break;
                                            case "BOMHEIGHT":
                                                res.BomHeight = CommBase.TryToDouble(attributeReference.TextString);
                                                break;
                                            case "BOMSECONDLINE":
                                                res.SecondLine = CommBase.TryToInt(attributeReference.TextString);
                                                break;
                                            case "BOMTHIRDLINE":
                                                res.ThirdLine = CommBase.TryToInt(attributeReference.TextString);
                                                break;
                                            case "BOMFOURLINE":
                                                res.FourLine = CommBase.TryToInt(attributeReference.TextString);
                                                break;
                                            case "BOMFIVELINE":
                                                res.FiveLine = CommBase.TryToInt(attributeReference.TextString);
                                                break;
                                            case "BOMSTARTPOS2":
                                                // Z = −1 marks a column position that could not be
                                                // parsed, and InsertBomBlock skips such a column.
                                                // Example: "350,120" gives (350, 120, 0), while
                                                // "350" alone keeps the marker.
                                                Point3d point2 = new Point3d(0, 0, -1);
                                                string[] values2 = attributeReference.TextString.Split(new[] { ',' });
                                                if (values2.Length >= 2)
                                                {
                                                    double X = CommBase.TryToDouble(values2[0]);
                                                    double Y = CommBase.TryToDouble(values2[1]);
                                                    point2 = new Point3d(X, Y, 0);
                                                }
                                                res.Pos2 = point2;
                                                break;
                                            case "BOMSTARTPOS3":
                                                Point3d point3 = new Point3d(0, 0, -1);
                                                string[] values3 = attributeReference.TextString.Split(new[] { ',' });
                                                if (values3.Length >= 2)
                                                {
                                                    double X = CommBase.TryToDouble(values3[0]);
                                                    double Y = CommBase.TryToDouble(values3[1]);
                                                    point3 = new Point3d(X, Y, 0);
                                                }
                                                res.Pos3 = point3;
                                                break;
                                            case "BOMSTARTPOS4":
                                                Point3d point4 = new Point3d(0, 0, -1);
                                                string[] values4 = attributeReference.TextString.Split(new[] { ',' });
                                                if (values4.Length >= 2)
                                                {
                                                    double X = CommBase.TryToDouble(values4[0]);
                                                    double Y = CommBase.TryToDouble(values4[1]);
                                                    point4 = new Point3d(X, Y, 0);
                                                }
                                                res.Pos4 = point4;
                                                break;
                                            case "BOMSTARTPOS5":
                                                Point3d point5 = new Point3d(0, 0, -1);
                                                string[] values5 = attributeReference.TextString.Split(new[] { ',' });
                                                if (values5.Length >= 2)
                                                {
                                                    double X = CommBase.TryToDouble(values5[0]);
                                                    double Y = CommBase.TryToDouble(values5[1]);
                                                    point5 = new Point3d(X, Y, 0);
                                                }
                                                res.Pos5 = point5;
                                                break;
                                            case "DESC":
                                                // Only the exact trimmed text "1" turns on downward
                                                // row placement.
                                                if (attributeReference.TextString.Trim() == "1")
                                                    res.Descend = true;
                                                else
                                                    res.Descend = false;
                                                break;
                                        }
                                    }
                                    break;
                        }
                    trans.Commit();
                }
            }
            catch (System.Exception)
            {
                res.HasInfo = false;
            }
            //读取桌面上的明细表块的实体高度
            res.BomHeight = GetBomHeight(doc.Database);
            return res;
        }
        /// <summary>
        /// 保存bom数据
        /// </summary>
        public void SaveBomData(Document doc,List<CadDataStruct> structs)
        {
            // Rebuilds the parts list: styles are read from the current rows, every row but the
            // kept one is erased, and one new row per struct is inserted. Each struct's property
            // map is the dictionary key by reference, so two structs sharing one map instance
            // would make Add throw.
            Dictionary<Dictionary<string, string>, Dictionary<string, object>> BomDictionary = new Dictionary<Dictionary<string, string>, Dictionary<string, object>>();

            // The styles must be captured before ClearBomBlock erases the rows they come from. They
            // are kept as copies, so they can still be read after their owners are gone.
            Dictionary<ObjectId, Dictionary<string, object>> blockStyles = GetBlockStyle(doc, this.CadBom, this.IsReadLayoutSpace);
            // No captured style means no parts-list reference was found in the working space, or
            // the read failed. Nothing is erased in that case.
            if (blockStyles.Count == 0)
            {
                CommBase.WriteMessage("无法获取明细表信息！可能不存在" + this.CadBom + "块！");
                return;
            }
            // ClearBomBlock keeps the header or, in custom mode, the first row. An empty structs
            // list therefore leaves only that reference.
            ClearBomBlock(doc);
            if (structs.Count == 0)
            {
                return;
            }

            for (int i = 0; i < structs.Count; i++)
            {
              // Styles pair with structs by position. In standard mode style 0 comes from the kept
              // header. Example: with a header and 2 rows captured, 5 structs give structs 0–2
              // those styles and structs 3 and 4 an empty map, so their new rows keep the
              // definition's look.
              Dictionary<string, object> styledic = blockStyles.ElementAtOrDefault(i).Value;
              if (styledic == null)
              {
                  styledic = new Dictionary<string, object>();
              }
              BomDictionary.Add(structs[i].DicPropertyInfos, styledic);
            }
            InsertBomBlock(doc,BomDictionary);
        }

        public void SaveBomDataEx(Document doc, List<CadDataStruct> structs)
        {
            Dictionary<Dictionary<string, string>, Dictionary<string, object>> BomDictionary = new Dictionary<Dictionary<string, string>, Dictionary<string, object>>();

            // Row count comes from the active document's database, not from doc. In both modes the
            // first GetBomData entry is not a data row, which is why one is subtracted.
            var sdata = GetBomData(Application.DocumentManager.MdiActiveDocument.Database);

            // Rows may only be changed, not added or removed. A count mismatch writes a message
            // and leaves the drawing untouched.
            if ((sdata.Count - 1) != structs.Count)
            {
                CommBase.WriteMessage("不允许删除或者新增明细！");
                return;
            }

            if (structs.Count == 0)
            {
                return;
            }

            // WriteBOMData pairs items with rows by their 序号 or NO text, so structs may be in any
            // order.
            WriteBOMData(doc, this.CadBom, structs.Select(S => S.DicPropertyInfos).ToList());
        }

        /// <summary>
        /// 插入BOM块
        /// </summary>
        public bool InsertBomBlock(Document doc, Dictionary<Dictionary<string, string>, Dictionary<string, object>> BomDictionary)
        {
            // The height from GetCadInfoBlock is unscaled, so it is multiplied by the anchor's Y
            // scale. Example: height 8 at scale 2 puts 16 between rows.
            InfoBlock cadInfo = GetCadInfoBlock(doc);
            if (cadInfo.ScaleValue != 1)
            {
                cadInfo.BomHeight *= cadInfo.ScaleValue;
            }

            // 1-based number of the row being placed. It drives the row offset and the column
            // switches.
            int ListItemIndex = 1;
            // The header is read once, before any row is inserted, so every column header copies
            // the original header's text and styles.
            Dictionary<Dictionary<string, string>, Dictionary<string, object>> Header = GetBOMHeaderData(doc, this.CadBom, this.IsReadLayoutSpace);
            foreach (KeyValuePair<Dictionary<string, string>, Dictionary<string, object>> kv in BomDictionary)
            {
                Point3d point = cadInfo.Pos;
                double X = point.X;
                // Standard mode places row n n heights above the anchor, and custom mode uses n −
                // 1, so row 1 sits on the anchor. Example: anchor Y = 100, height 8: standard row
                // 3 at 124, custom row 3 at 116, and standard descending row 3 at 76.
                double Y = (ListItemIndex * cadInfo.BomHeight) + point.Y;
                int rowsBefore = ListItemIndex - 1;
                if (IsCustomBlock)
                {
                    Y = cadInfo.BomHeight * rowsBefore + point.Y;
                }
                if (cadInfo.Descend)
                {
                    Y = point.Y - (cadInfo.BomHeight * ListItemIndex);
                    if (IsCustomBlock)
                    {
                        Y = point.Y - (cadInfo.BomHeight * rowsBefore);
                    }
                }
                // A start line of 0 means the column is unused. With SecondLine 20 in custom mode,
                // row 21 gives columnRow = 0 and lands exactly on Pos2, and row 22 sits one height
                // further on.
                if (cadInfo.SecondLine != 0 && ListItemIndex > cadInfo.SecondLine)
                {
                    point = cadInfo.Pos2;
                    if (point.Z != -1)
                    {
                        int columnRow = ListItemIndex - cadInfo.SecondLine;
                        if (IsCustomBlock)
                        {
                            columnRow--;
                        }
                        X = point.X;
                        Y = cadInfo.BomHeight * columnRow + point.Y;
                        if (cadInfo.Descend)
                        {
                            Y = point.Y - (cadInfo.BomHeight * columnRow);
                        }
                        // In standard mode a header copy is inserted at the column's own position
                        // as the column's first row is placed. Rows themselves start one height
                        // away from that position.
                        if (columnRow == 1 && !IsCustomBlock)
                        {
                            InsertBOMBlockHead(doc, Header, new Point3d(point.X, point.Y, 0), cadInfo.ScaleValue);
                        }
                    }
                }
                // Column checks run in order, and a later one overrides an earlier one. Example:
                // SecondLine 20 and ThirdLine 40 put standard row 45 in the third column at
                // columnRow 5. A column whose position is marked Z = −1 keeps the previous X and
                // Y.
                if (cadInfo.ThirdLine != 0 && ListItemIndex > cadInfo.ThirdLine)
                {
                    point = cadInfo.Pos3;
                    if (point.Z != -1)
                    {
                        int columnRow = ListItemIndex - cadInfo.ThirdLine;

                        if (IsCustomBlock)
                        {
                            columnRow--;
                        }
                        X = point.X;
                        Y = cadInfo.BomHeight * columnRow + point.Y;
                        if (cadInfo.Descend)
                        {
                            Y = point.Y - (cadInfo.BomHeight * columnRow);
                        }
                        if (columnRow == 1 && !IsCustomBlock)
                        {
                            InsertBOMBlockHead(doc, Header, new Point3d(point.X, point.Y, 0), cadInfo.ScaleValue);
                        }
                    }
                }
                if (cadInfo.FourLine != 0 && ListItemIndex > cadInfo.FourLine)
                {
                    point = cadInfo.Pos4;
                    if (point.Z != -1)
                    {
                        int columnRow = ListItemIndex - cadInfo.FourLine;
                        if (IsCustomBlock)
                        {
                            columnRow--;
                        }
                        X = point.X;
                        Y = cadInfo.BomHeight * columnRow + point.Y;
                        if (cadInfo.Descend)
                        {
                            Y = point.Y - (cadInfo.BomHeight * columnRow);
                        }
                        if (columnRow == 1 && !IsCustomBlock)
                        {
                            InsertBOMBlockHead(doc, Header, new Point3d(point.X, point.Y, 0), cadInfo.ScaleValue);
                        }
                    }
                }
                if (cadInfo.FiveLine != 0 && ListItemIndex > cadInfo.FiveLine)
                {
                    point = cadInfo.Pos5;
                    if (point.Z != -1)
                    {
                        int columnRow = ListItemIndex - cadInfo.FiveLine;
                        if (IsCustomBlock)
                        {
                            columnRow--;
                        }
                        X = point.X;
                        Y = cadInfo.BomHeight * columnRow + point.Y;
                        if (cadInfo.Descend)
                        {
                            Y = point.Y - (cadInfo.BomHeight * columnRow);
                        }
                        if (columnRow == 1 && !IsCustomBlock)
                        {
                            InsertBOMBlockHead(doc, Header, new Point3d(point.X, point.Y, 0), cadInfo.ScaleValue);
                        }
                    }
                }
                // In custom mode the first struct goes into the existing anchor row, which keeps
                // its own style. Its text is replaced wholesale, so tags absent from the struct
                // are cleared.
                if (IsCustomBlock && ListItemIndex == 1)
                {
                    WriteBlockWithBlockid(doc, cadInfo.HeaderObjectid, kv.Key);
                }
                else { 
                    Point3d pInsertPt = new Point3d(X, Y, 0);

                    // Each row is a new reference scaled like the anchor. A failed insert gives
                    // the null id, which the two writers then decline without changing anything.
                    ObjectId EntityID = InsertBlock(doc, this.CadBom, pInsertPt, cadInfo.ScaleValue);
                    WriteBlockWithBlockid(doc, EntityID, kv.Key);
                    WriteBlockStyleWithBlockid(doc, EntityID, kv.Value, cadInfo.ScaleValue);
                }
                ListItemIndex++;
            }
            return true;
        }

        /// <summary>
        /// 给块实体写入属性
        /// </summary>
        public bool WriteBlockStyleWithBlockid(Document doc, ObjectId blockid, Dictionary<string, object> data, double scaleValue)
        {
            // A null id is turned away before any transaction starts, with false.
            if (blockid.ToString().ToUpper() == "(0)")
            {
                return false;
            }
            Database db = doc.Database;
            try
            {
                using (DocumentLock acLckDoc = doc.LockDocument())
                {
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        BlockReference blockref = trans.GetObject(blockid, OpenMode.ForRead) as BlockReference;
                        if (blockref == null)
                        {
                            return false;
                        }
                        AttributeCollection attributes = blockref.AttributeCollection;
                        foreach (ObjectId id in attributes)
                        {
                            AttributeReference attributeReference = trans.GetObject(id, OpenMode.ForRead) as AttributeReference;
                            if (!attributeReference.IsWriteEnabled)
                            {
                                attributeReference.UpgradeOpen();
                            }
                            try
                            {
                                // data holds attribute clones keyed by upper-cased tag. A tag with
                                // no entry, or an entry of another type, throws here, and that
                                // attribute keeps its current look while the loop continues.
                                AttributeReference styleatt = (AttributeReference)data[attributeReference.Tag.ToUpper()];
                                attributeReference.Color = styleatt.Color;
                                attributeReference.FieldLength = styleatt.FieldLength;
                                // The height is copied from the source row as it stands. Unlike
                                // the insertion point, it is not scaled by scaleValue here.
                                attributeReference.Height = styleatt.Height;
                                attributeReference.Layer = styleatt.Layer;
                                attributeReference.Linetype = styleatt.Linetype;
                                attributeReference.Oblique = styleatt.Oblique;
                                attributeReference.LinetypeScale = styleatt.LinetypeScale;
                                attributeReference.Thickness = styleatt.Thickness;
                                attributeReference.WidthFactor = styleatt.WidthFactor;
                                attributeReference.Invisible = styleatt.Invisible;
                                attributeReference.LineWeight = styleatt.LineWeight;
                                attributeReference.Material = styleatt.Material;
                                attributeReference.Rotation = styleatt.Rotation;
                            }
                            catch
                            {
                                continue;
                            }
                        }
                        trans.Commit();

                        Application.UpdateScreen();
                    }
                }
            }
            catch (Exception ex)
            {
                CommBase.WriteMessage(ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// 写入aoutocad，根据块ID
        /// </summary>
        public bool WriteBlockWithBlockid(Document doc, ObjectId blockid, Dictionary<string, string> data)
        {
            if (blockid.ToString().ToUpper() == "(0)")
            {
                return false;
            }
            Database db = doc.Database;
            try
            {
                using (DocumentLock acLckDoc = doc.LockDocument())
                {
                    using (Transaction trans = db.TransactionManager.StartTransaction())
                    {
                        BlockReference blockref = trans.GetObject(blockid, OpenMode.ForRead) as BlockReference;
                        if (blockref == null)
                        {
                            return false;
                        }
                        AttributeCollection attributes = blockref.AttributeCollection;
                        foreach (ObjectId id in attributes)
                        {
                            AttributeReference attributeReference = trans.GetObject(id, OpenMode.ForRead) as AttributeReference;
                            string value = string.Empty;
                            if (!attributeReference.IsWriteEnabled)
                            {
                                attributeReference.UpgradeOpen();
                            }
                            // Every attribute is written. A tag missing from data gets empty text,
                            // so the row shows exactly the given map and no stale values.
                            if (data.TryGetValue(attributeReference.Tag, out value))
                            {
                                attributeReference.TextString = value;
                            }
                            else
                            {
                                attributeReference.TextString = "";
                            }
                        }
                        trans.Commit();

                        Application.UpdateScreen();
                    }
                }
            }
            catch (Exception ex)
            {
                CommBase.WriteMessage(ex.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// 将块插入大图纸cad里
        /// </summary>
        public ObjectId InsertBlock(Document doc, string blockName, Point3d insertPoint, double scaleVal)
        {
            // Inserts a uniformly scaled reference of blockName into the working space, or the
            // current space when none is found, and builds its attribute references from the
            // definition. It returns the new id, or the null id when the definition is missing or
            // anything fails.
            string spaceName = string.Empty;
            ObjectId spaceObjID = GetSpaceNameAndObjectId(doc.Database, ref spaceName);
            Database db = doc.Database;
            ObjectId returnID = new ObjectId();
            try
            {
                using (DocumentLock acLckDoc = doc.LockDocument())
                {
                    using (Transaction acTrans = db.TransactionManager.StartTransaction())
                    {
                        BlockTable table = acTrans.GetObject(db.BlockTableId, OpenMode.ForWrite, false) as BlockTable;
                        string val = CommBase.GetBlockName(blockName, acTrans, table);
                        if (!table.Has(val))
                        {
                            return returnID;
                        }

                        BlockTableRecord btr = acTrans.GetObject(table[val], OpenMode.ForRead) as BlockTableRecord;

                        // No working space was found, so the reference goes to whatever space is
                        // current in the editor.
                        if (spaceObjID.ToString().ToUpper() == "(0)")
                        {
                            spaceObjID = db.CurrentSpaceId;
                        }

                        BlockReference newBr = new BlockReference(insertPoint, table[val])
                        {
                            ScaleFactors = new Scale3d(scaleVal, scaleVal, scaleVal)
                        };
                        BlockTableRecord owner = acTrans.GetObject(spaceObjID, OpenMode.ForWrite) as BlockTableRecord;
                        // The reference must be owned by a space and registered with the
                        // transaction before attributes can be appended to it.
                        returnID = owner.AppendEntity(newBr);
                        acTrans.AddNewlyCreatedDBObject(newBr, true);
                        if (btr.HasAttributeDefinitions)
                        {
                            foreach (ObjectId objId in btr)
                            {
                                DBObject obj = acTrans.GetObject(objId, OpenMode.ForWrite);
                                AttributeReference acAttrReferece = new AttributeReference();

                                if (typeof(AttributeDefinition) == obj.GetType())
                                {
                                    AttributeDefinition att = (AttributeDefinition)obj;
                                    // SetAttributeFromBlock copies the definition's text and
                                    // settings. The position is then set to the definition's
                                    // position scaled and moved by the insert point. Example:
                                    // definition at (10, 2), scale 2, insert at (100, 50) gives
                                    // (120, 54).
                                    acAttrReferece.SetAttributeFromBlock(att, newBr.BlockTransform);
                                    acAttrReferece.Position = (att.Position * scaleVal) + newBr.Position.GetAsVector();

                                    newBr.AttributeCollection.AppendAttribute(acAttrReferece);
                                    acTrans.AddNewlyCreatedDBObject(acAttrReferece, true);
                                }
                            }
                        }
                        acTrans.Commit();
                        Application.UpdateScreen();
                        return returnID;
                    }
                }
            }
            catch (Exception ex)
            {
                CommBase.WriteMessage(ex.Message);
                return returnID;
            }
        }

        public bool InsertBOMBlockHead(Document doc, Dictionary<Dictionary<string, string>, Dictionary<string, object>> Header, Point3d point, double ScaleVal)
        {
            // Custom tables have no separate header row, so no header is inserted per column.
            if (IsCustomBlock)
            {
                return true;
            }
            ObjectId id = InsertBlock(doc, this.CadBom, point, ScaleVal);
            // Only the first header entry is used. An empty Header leaves the new reference with
            // no text or styles written.
            foreach (KeyValuePair<Dictionary<string, string>, Dictionary<string, object>> current in Header)
            {
                WriteBlockWithBlockid(doc, id, current.Key);
                WriteBlockStyleWithBlockid(doc, id, current.Value, ScaleVal);
                break;
            }
            return true;
        }
        /// <summary>
        /// 获取BOM表头格式
        /// </summary>
        public Dictionary<Dictionary<string, string>, Dictionary<string, object>> GetBOMHeaderData(Document doc, string blockName, bool IsLayout)
        {
            // Reads the first parts-list reference in the working space, which is the header in a
            // standard table, as a tag-to-text map paired with an upper-cased-tag-to-clone map.
            // The result has at most one entry, and any failure gives an empty result.
            string spaceName = string.Empty;
            Database database = doc.Database;
            ObjectId spaceObjID = GetSpaceNameAndObjectId(doc.Database, ref spaceName);
            Dictionary<Dictionary<string, string>, Dictionary<string, object>> propertyNames = new Dictionary<Dictionary<string, string>, Dictionary<string, object>>();
            try
            {
                using (Transaction trans = database.TransactionManager.StartTransaction())
                {
                    BlockTable table = database.BlockTableId.GetObject(OpenMode.ForRead, false) as BlockTable;
                    string val = CommBase.GetBlockName(blockName, trans, table);

                    if (!table.Has(val))
                    {
                        return new Dictionary<Dictionary<string, string>, Dictionary<string, object>>();
                    }
                    BlockTableRecord blockTableRecord = (BlockTableRecord)trans.GetObject(spaceObjID, OpenMode.ForRead, false);
                    foreach (ObjectId objId in blockTableRecord)
                    {
                        DBObject obj = trans.GetObject(objId, OpenMode.ForRead);
                        if (obj.GetType() != typeof(BlockReference))
                        {
                            continue;
                        }
                        BlockReference br = (BlockReference)obj;
                        if (br.Name.ToUpper() != blockName.ToUpper())
                        {
                            continue;
                        }
                        if (br.BlockName.ToUpper() != spaceName.ToUpper())
                        {
                            continue;
                        }
                        Dictionary<string, string> strValues = new Dictionary<string, string>();
                        Dictionary<string, object> strObjs = new Dictionary<string, object>();
                        AttributeCollection attributes = br.AttributeCollection;


                        foreach (ObjectId id in attributes)
                        {

                            AttributeReference attributeReference = trans.GetObject(id, OpenMode.ForRead) as AttributeReference;
                            strValues[attributeReference.Tag] = attributeReference.TextString;
                            // A clone is stored rather than the opened attribute because this
                            // transaction ends before the styles are applied to new rows.
                            strObjs[attributeReference.Tag.ToUpper()] = attributeReference.Clone();
                        }
                        propertyNames.Add(strValues, strObjs);
                        break;
                    }
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                propertyNames = new Dictionary<Dictionary<string, string>, Dictionary<string, object>>();
                CommBase.WriteMessage(ex.Message);

            }
            return propertyNames;
        }

        public Dictionary<ObjectId, Dictionary<string, object>> GetBlockStyle(Document doc, string blockName, bool IsLayout)
        {
            // Reads styles with DeleteHeader set to true.
            return GetBlockStyle(doc, blockName, IsLayout, true);
        }

        /// <summary>
        /// 获取属性样式
        /// </summary>
        public Dictionary<ObjectId, Dictionary<string, object>> GetBlockStyle(Document doc, string blockName, bool IsLayout,bool DeleteHeader)
        {
            // Collects one style map, from upper-cased tag to attribute clone, for each parts-list
            // reference in the working space, keyed by reference id in space order. Header
            // handling matches GetBlockData: standard mode keeps the first recognised header and
            // skips later ones, and custom mode keeps every reference.
            string spaceName = string.Empty;
            Database database = doc.Database;
            ObjectId spaceObjID = GetSpaceNameAndObjectId(doc.Database, ref spaceName);
            Dictionary<ObjectId, Dictionary<string, object>> propertyNames = new Dictionary<ObjectId, Dictionary<string, object>>();
            try
            {
                using (Transaction trans = database.TransactionManager.StartTransaction())
                {
                    BlockTable table = database.BlockTableId.GetObject(OpenMode.ForRead, false) as BlockTable;
                    string val = CommBase.GetBlockName(blockName, trans, table);

                    if (!table.Has(val))
                    {
                        return new Dictionary<ObjectId, Dictionary<string, object>>();
                    }
                    BlockTableRecord blockTableRecord = (BlockTableRecord)trans.GetObject(spaceObjID, OpenMode.ForRead, false);

                    bool ishead = false;
                    foreach (ObjectId objId in blockTableRecord)
                    {
                        DBObject obj = trans.GetObject(objId, OpenMode.ForRead);
                        if (obj.GetType() != typeof(BlockReference))
                        {
                            continue;
                        }
                        BlockReference br = (BlockReference)obj;
                        if (br.Name.ToUpper() != blockName.ToUpper())
                        {
                            continue;
                        }
                        if (br.BlockName.ToUpper() != spaceName.ToUpper())
                        {
                            continue;
                        }
                        ObjectId brkey = br.ObjectId;

                        if (!IsCustomBlock)
                        {
                            if (!ishead)
                            {
                                if (CommBase.IsBomHeader(brkey, database))
                                {
                                    ishead = true;
                                }
                            }
                            else
                            {
                                if (CommBase.IsBomHeader(brkey, database))
                                {
                                    continue;
                                }
                            }
                        }
                        Dictionary<string, object> strValues = new Dictionary<string, object>();
                        AttributeCollection attributes = br.AttributeCollection;

                        foreach (ObjectId id in attributes)
                        {
                            AttributeReference attributeReference = trans.GetObject(id, OpenMode.ForRead) as AttributeReference;
                            // Tags are upper-cased to match the lookup in
                            // WriteBlockStyleWithBlockid. Unlike GetBlockData they are not
                            // trimmed.
                            strValues[attributeReference.Tag.ToUpper()] = attributeReference.Clone();
                        }
                        propertyNames.Add(brkey, strValues);
                    }
                    trans.Commit();
                }
            }
            catch (Exception ex)
            {
                propertyNames = new Dictionary<ObjectId, Dictionary<string, object>>();
                CommBase.WriteMessage(ex.Message);

            }
            return propertyNames;
        }
        /// <summary>
        /// 清除bom块
        /// </summary>
        public bool ClearBomBlock(Document doc)
        {
            // Erases parts-list rows in the working space but keeps one reference: the first one
            // met in custom mode, or the first recognised header in standard mode.
            return ClearBlock(doc, this.CadBom, true);
        }

        private bool ClearBlock(Document doc, string BlockName, bool KeepFirst)
        {
            string spaceName = string.Empty;
            ObjectId spaceObjID = GetSpaceNameAndObjectId(doc.Database, ref spaceName);
            Database pDb = doc.Database;
            try

            {
                using (DocumentLock acLckDoc = doc.LockDocument())
                {
                    using (Transaction trans = pDb.TransactionManager.StartTransaction())
                    {
                        BlockTable table = trans.GetObject(pDb.BlockTableId, OpenMode.ForWrite, false) as BlockTable;
                        // BlockName is checked as given, not through GetBlockName. A missing
                        // definition returns false and nothing is erased.
                        if (table == null || !table.Has(BlockName))
                        {
                            return false;
                        }
                        // With no working space the id is null, the open fails, and the catch
                        // reports the error and returns false.
                        BlockTableRecord blockTableRecord = trans.GetObject(spaceObjID, OpenMode.ForWrite, false) as BlockTableRecord;

                        bool ishead = false;
                        foreach (ObjectId objId in blockTableRecord)
                        {
                            DBObject obj = trans.GetObject(objId, OpenMode.ForWrite);
                            if (obj.GetType() != typeof(BlockReference))
                            {
                                continue;
                            }
                            BlockReference br = (BlockReference)obj;
                            if (br.Name.ToUpper() != BlockName.ToUpper())
                            {
                                continue;
                            }
                            if (br.BlockName.ToUpper() != spaceName.ToUpper())
                            {
                                continue;
                            }
                            ObjectId brkey = br.ObjectId;
                            if (br.BlockName.ToUpper() != spaceName.ToUpper())
                            {
                                continue;
                            }
                            // In standard mode, rows met before the header are erased too, and
                            // once the header is kept every later reference is erased, other
                            // headers included.
                            if (KeepFirst)
                            {
                                if (IsCustomBlock)
                                {
                                    if (!ishead)
                                    {
                                        ishead = true;
                                        continue;
                                    }
                                }
                                else if (!ishead)
                                {
                                    if (CommBase.IsBomHeader(brkey, pDb))
                                    {
                                        ishead = true;
                                        continue;
                                    }
                                }
                            }
                            // Erasing inside one transaction keeps the clear all-or-nothing. If
                            // any erase fails, the catch returns false and none of them take
                            // effect.
                            br.Erase();
                        }
                        trans.Commit();

                        Application.UpdateScreen();
                        return true;
                    }
                }
            }
            catch (Exception ex) { 
                CommBase.WriteMessage(ex.Message);
                CommBase.WriteMessage(ex.StackTrace);
                return false;
            }

        }

        public MessageResult ReadCadPropertyInfo(Database database, string fullPath)
        {
            // Reads the open database's title and parts list into one flat list: the root title
            // struct first, then the part rows. Any exception, such as a missing title block, sets
            // IsSuccess false with its message and leaves ResultData unset.
            MessageResult msgResult = new MessageResult() { IsSuccess = true };

            try
            {
                List<CadDataStruct> dataLst = new List<CadDataStruct>();
                var data = this.GetTitleData(database, fullPath);
                dataLst.Add(data);
                var datas = this.GetBomData(database);
                if (datas.Count > 0)
                {
                    datas.RemoveAt(0);//剔除第一个表头
                    foreach (var item in datas)
                    {
                        // Seq is the child count before the add, so the rows get 1, 2, 3 in list
                        // order and each is linked to the root.
                        CadFileRelation fileRelation = new CadFileRelation() { ChildId = item.Id, Seq = data.Child.Count + 1 };
                        data.Child.Add(fileRelation);
                    }
                    dataLst.AddRange(datas);
                }
                msgResult.ResultData = dataLst;
            }
            catch (Exception ex)
            {
                msgResult.IsSuccess = false;
                msgResult.Message = ex.Message;
            }
            return msgResult;
        }

        public MessageResult ReadDwgFiles(List<CadDataStruct> dataStructList)
        {
            // Reads each listed drawing from disk without opening it in the editor and appends a
            // root and its rows per file, in input order. Missing files are skipped without a
            // message. The first file that cannot be read or parsed stops the loop with IsSuccess
            // false, and ResultData keeps what was gathered before the failure.
            MessageResult msgResult = new MessageResult() { IsSuccess = true };

            List<CadDataStruct> dataLst = new List<CadDataStruct>();
            foreach (var cadData in dataStructList)
            {
                string fullPath = Path.Combine(cadData.DirectoryPath, cadData.FileName);
                if (File.Exists(fullPath))
                {
                    // Creates an empty database with no default content and no document attached.
                    // The finally disposes it, including when a break leaves the loop.
                    Database db = new Database(false, true);
                    try
                    {
                        try
                        {
                            // The file is opened for reading with sharing allowed, so a drawing
                            // that is open elsewhere can still be read. CloseInput(true) loads it
                            // completely and releases the file.
                            db.ReadDwgFile(fullPath, FileOpenMode.OpenForReadAndAllShare, false, "");
                            db.CloseInput(true);
                        }
                        catch (Exception e)
                        {
                            CommBase.WriteMessage(e.Message);
                            msgResult.IsSuccess = false;
                            msgResult.Message = "'" + cadData.FileName + "':" + "不能读取文件属性,请检查！";
                            break;
                        }
                        try
                        {
                            // The same rules apply as for the open document: the title decides the
                            // working space, and the file at fullPath is hashed.
                            var data = this.GetTitleData(db, fullPath);
                            dataLst.Add(data);
                            var datas = this.GetBomData(db);
                            if (datas.Count > 0)
                            {
                                datas.RemoveAt(0);//剔除第一个表头
                                foreach (var item in datas)
                                {
                                    CadFileRelation fileRelation = new CadFileRelation() { ChildId = item.Id, Seq = data.Child.Count + 1 };
                                    data.Child.Add(fileRelation);
                                }
                                dataLst.AddRange(datas);
                            }
                        }
                        catch (Exception ee)
                        {
                            msgResult.IsSuccess = false;
                            msgResult.Message = "'" + cadData.FileName + "':" + ee.Message;
                            break;
                        }
                    }
                    finally
                    {
                        db.Dispose();
                    }
                }
            }
            msgResult.ResultData = dataLst;

            return msgResult;
        }
        #endregion

    }

}

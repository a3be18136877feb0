/*
 * Each new instance gets a fresh GUID string as Id, which other rows' CadFileRelation.ChildId
 * refers to, plus an empty property dictionary and child list, so callers can fill them without
 * null checks.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Kingdee.K3.PLM.Common.Cad.EntityClass
{
    /// <summary>
    /// One drawing or one parts-list row with its properties; rows hang under a drawing through Child.
    /// </summary>
    public class CadDataStruct
    {
        public CadDataStruct()
        {
            this.Id = Guid.NewGuid().ToString();
            this.DicPropertyInfos = new Dictionary<string, string>();
            this.Child = new List<CadFileRelation>();
        }

        /// <summary>
        /// The path is split with Path: C:\dwg\a.dwg gives FileName a.dwg and DirectoryPath C:\dwg.
        /// </summary>
        public CadDataStruct(string fullPath) : this()
        {
            this.FileName = Path.GetFileName(fullPath);
            this.DirectoryPath = Path.GetDirectoryName(fullPath);
        }

        public string Id { get; set; }
        public string FileName { get; set; }
        public string DirectoryPath { get; set; }
        public Dictionary<string, string> DicPropertyInfos { get; set; }
        public bool IsRoot { get; set; }
        public CadFileLevel FileLevel { get; set; }
        public string FileHash { get; set; }
        public List<CadFileRelation> Child { get; set; }
    }
}

// Stand-in for the CAD host's drawing file: a plain JSON form of what the plug-in reads and
// writes (block definitions, references in each space, named-object dictionaries of xrecords).
// An empty file is an empty drawing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GrxCAD.Geometry;
using Newtonsoft.Json;

namespace GrxCAD.DatabaseServices
{
    internal class DrawingFile
    {
        public Dictionary<string, BlockData> Blocks = new Dictionary<string, BlockData>();
        public Dictionary<string, List<InsertData>> Spaces = new Dictionary<string, List<InsertData>>();
        public Dictionary<string, Dictionary<string, List<object[]>>> Dictionaries = new Dictionary<string, Dictionary<string, List<object[]>>>();

        internal class BlockData
        {
            public List<double[]> Lines = new List<double[]>();
            public List<TextData> Attributes = new List<TextData>();
        }

        internal class InsertData
        {
            public string Block;
            public double[] Position;
            public double Scale = 1;
            public List<TextData> Attributes = new List<TextData>();
        }

        internal class TextData
        {
            public string Tag;
            public double[] Position;
            public double Height;
            public string Text;
            public double WidthFactor = 1;
        }

        private static Point3d ToPoint(double[] xy) => xy == null ? new Point3d() : new Point3d(xy[0], xy[1], 0);

        public static void Read(Database db, string fileName)
        {
            var file = JsonConvert.DeserializeObject<DrawingFile>(File.ReadAllText(fileName)) ?? new DrawingFile();
            var table = (BlockTable)db.BlockTableId.Target;

            foreach (var block in file.Blocks)
            {
                var record = new BlockTableRecord { Name = block.Key };
                table.Add(record);
                foreach (var l in block.Value.Lines)
                    record.AppendEntity(new Line(new Point3d(l[0], l[1], 0), new Point3d(l[2], l[3], 0)));
                foreach (var a in block.Value.Attributes)
                    record.AppendEntity(new AttributeDefinition { Tag = a.Tag, TextString = a.Text ?? "", Position = ToPoint(a.Position), Height = a.Height > 0 ? a.Height : 2.5 });
            }

            foreach (var space in file.Spaces)
            {
                if (!table.Has(space.Key))
                    table.Add(new BlockTableRecord { Name = space.Key });
                var owner = (BlockTableRecord)table[space.Key].Target;
                foreach (var insert in space.Value)
                {
                    var br = new BlockReference(ToPoint(insert.Position), table[insert.Block]) { ScaleFactors = new Scale3d(insert.Scale, insert.Scale, insert.Scale) };
                    owner.AppendEntity(br);
                    var definitions = br.Definition.Live.OfType<AttributeDefinition>().ToList();
                    foreach (var a in insert.Attributes)
                    {
                        var attribute = new AttributeReference();
                        var definition = definitions.FirstOrDefault(d => d.Tag == a.Tag);
                        if (definition != null)
                            attribute.SetAttributeFromBlock(definition, br.BlockTransform);
                        attribute.Tag = a.Tag;
                        attribute.TextString = a.Text ?? "";
                        if (a.Height > 0)
                            attribute.Height = a.Height;
                        attribute.WidthFactor = a.WidthFactor;
                        br.AttributeCollection.AppendAttribute(attribute);
                    }
                }
            }

            var named = (DBDictionary)db.NamedObjectsDictionaryId.Target;
            foreach (var dictionary in file.Dictionaries)
            {
                var dic = new DBDictionary();
                named.SetAt(dictionary.Key, dic);
                foreach (var entry in dictionary.Value)
                    dic.SetAt(entry.Key, new Xrecord { XData = new ResultBuffer(entry.Value.Select(v => new TypedValue(Convert.ToInt32(v[0]), v[1])).ToArray()) });
            }
        }

        /// <summary>
        /// Only lines, attribute definitions, block references with their attributes, and
        /// dictionaries of xrecord data under the named-objects dictionary are written, and only in
        /// X and Y. A save by the CAD host keeps every object and the Z coordinate.
        /// </summary>
        public static void Write(Database db, string fileName)
        {
            var file = new DrawingFile();
            var table = (BlockTable)db.BlockTableId.Target;
            foreach (var record in table.Records)
            {
                if (record.Name.StartsWith("*"))
                {
                    file.Spaces[record.Name] = record.Live.OfType<BlockReference>().Select(br => new InsertData
                    {
                        Block = br.Name,
                        Position = new[] { br.Position.X, br.Position.Y },
                        Scale = br.ScaleFactors.X,
                        Attributes = br.AttributeCollection.Live.Select(a => new TextData { Tag = a.Tag, Text = a.TextString, Height = a.Height, WidthFactor = a.WidthFactor }).ToList()
                    }).ToList();
                    continue;
                }
                file.Blocks[record.Name] = new BlockData
                {
                    Lines = record.Live.OfType<Line>().Select(l => new[] { l.StartPoint.X, l.StartPoint.Y, l.EndPoint.X, l.EndPoint.Y }).ToList(),
                    Attributes = record.Live.OfType<AttributeDefinition>().Select(a => new TextData { Tag = a.Tag, Position = new[] { a.Position.X, a.Position.Y }, Height = a.Height, Text = a.TextString }).ToList()
                };
            }
            foreach (var dictionary in ((DBDictionary)db.NamedObjectsDictionaryId.Target).Entries)
            {
                if (dictionary.Value is DBDictionary dic)
                    file.Dictionaries[dictionary.Key] = dic.Entries.Where(e => e.Value.XData != null)
                        .ToDictionary(e => e.Key, e => e.Value.XData.AsArray().Select(v => new object[] { (int)v.TypeCode, v.Value }).ToList());
            }
            File.WriteAllText(fileName, JsonConvert.SerializeObject(file, Formatting.Indented, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }
    }
}

/*
 * Shared helpers for the CAD side of the PLM integration. They cover static per-user dictionaries
 * that hold data received from the PLM client until a CAD command reads it, lenient number parsing
 * and display formatting, validation of parts-list settings, and output to the command line or a
 * message box. CheckValue is the rule set behind ConvertToKey, which turns labelled settings into
 * internal keys. ChangeStyle shows an int zero or a point with Z of -1 as blank, the same blanks
 * CheckValue accepts for row and point fields. The socket receive handler writes the dictionaries
 * through AddDicData.
 */
using System;
using System.Collections.Generic;
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using GrxCAD.EditorInput;
using GrxCAD.Runtime;
using GrxCAD.ApplicationServices;
using System.Windows.Forms;
using Kingdee.K3.PLM.Integration.Common.Common;
using System.Text;

namespace Kingdee.K3.PLM.Integration.AutoCAD.Common
{
    public class CommBase
    {
        /// <summary>
        /// Each of these four dictionaries is keyed by user name and holds the newest payload of
        /// one kind from the PLM client: parts-list edits, title edits, converted parts-list
        /// settings, and files to add. A later reply for the same user replaces the earlier one.
        /// </summary>
        public static Dictionary<string, object> DicBomData = new Dictionary<string, object>();
        public static Dictionary<string, object> DicTitleData = new Dictionary<string, object>();
        public static Dictionary<string, object> DicInfoData = new Dictionary<string, object>();
        public static Dictionary<string, object> DicAddFilesData = new Dictionary<string, object>();

        /// <summary>
        /// Inserts or overwrites, so a repeated key never throws as Dictionary.Add would; the last
        /// value written wins.
        /// </summary>
        public static void AddDicData(Dictionary<string, object> dic, string key, object value)
        {
            if (dic.ContainsKey(key))
            {
                dic[key] = value;
            }
            else
            {
                dic.Add(key, value);
            }
        }

        /// <summary>
        /// 判断字符串是否符前缀
        /// </summary>
        /// <param name="Instring">源</param>
        /// <param name="LikeString">前缀</param>
        /// <returns></returns>
        public static Boolean IsLikeString(string Instring, string LikeString)
        {
            //判断是否为空
            if (string.IsNullOrEmpty(Instring) || string.IsNullOrEmpty(LikeString))
            {
                return false;
            }
            //先判断Instring长度是否大于等于LikeString，否则超出索引范围
            int LikeStringLength = LikeString.Length;

            if ((Instring.Length >= LikeStringLength))
            {
                //获取实际字符串
                string str = Instring.Substring(0, LikeStringLength);

                // Both sides are upper-cased, so the test ignores case: "ABC-12" with prefix "abc"
                // compares "ABC" to "ABC" and returns true.
                if ((str.ToUpper() == LikeString.ToUpper()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 获取Blockname
        /// </summary>
        /// <param name="blockName"></param>
        /// <returns></returns>
        public static string GetBlockName(string blockName, Transaction trans, BlockTable bt)
        {
            return blockName;
        }

        /// <summary>
        /// 检测是否为明细表 判断条件：属性名NO属性值为NO
        /// </summary>
        /// <param name="blockid"></param>
        /// <returns></returns>
        public static bool IsBomHeader(ObjectId blockid, Database db)
        {
            //为空则不是明细表块
            if (blockid.ToString().ToUpper() == "(0)")
            {
                // The id is tested through its text form, so an empty id is turned away before any
                // transaction is opened.
                return false;
            }

            using (Transaction trans = db.TransactionManager.StartTransaction())
            {
                // The id may name any object; the 'as' cast makes anything other than a block
                // reference give false.
                BlockReference blockReferenceObj = trans.GetObject(blockid, OpenMode.ForRead) as BlockReference;
                if (blockReferenceObj == null)
                {
                    // Returning inside the using block disposes the transaction without Commit;
                    // nothing was opened for write, so no change is lost.
                    return false;
                }

                AttributeCollection blockAObjIDs = blockReferenceObj.AttributeCollection;
                foreach (ObjectId aid in blockAObjIDs)
                {
                    var blockAttrRef = trans.GetObject(aid, OpenMode.ForRead) as AttributeReference;
                    // Only an attribute tagged NO (any case) is examined. The block counts as a
                    // parts-list header when that attribute's trimmed text is "NO." or "NO" in any
                    // case, or one of the two Chinese words for serial number, which are compared
                    // as written. The first match ends the scan.
                    if (blockAttrRef.Tag.ToUpper() == "NO")
                    {
                        if (blockAttrRef.TextString.ToUpper().Trim() == "NO.")
                        {
                            return true;
                        }
                        if (blockAttrRef.TextString.ToUpper().Trim() == "NO")
                        {
                            return true;
                        }
                        if (blockAttrRef.TextString.Trim() == "序号")
                        {
                            return true;
                        }
                        if (blockAttrRef.TextString.Trim() == "序號")
                        {
                            return true;
                        }
                    }
                }

                // Commit is reached only when no header attribute was found; it ends the read-only
                // transaction before false is returned.
                trans.Commit();
            }
            return false;
        }

        public static double TryToDouble(string Value, double errOut = 0)
        {
            double result = errOut;
            try
            {
                result = Convert.ToDouble(Value);
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Same pattern for integers: "12" gives 12, while "1.5" or "x" make Convert.ToInt32 throw
        /// and errOut is returned.
        /// </summary>
        public static int TryToInt(string Value, int errOut = 0)
        {
            int result = errOut;
            try
            {
                result = Convert.ToInt32(Value);
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Zero is shown as an empty string, so an unset row number appears blank; any other value
        /// uses ToString, e.g. 7 becomes "7".
        /// </summary>
        public static string ChangeStyle(int input)
        {
            if (input == 0)
            {
                return "";
            }
            else return input.ToString();
        }

        /// <summary>
        /// As for int: 0.0 gives an empty string, 2.5 gives "2.5" formatted with the current
        /// culture.
        /// </summary>
        public static string ChangeStyle(double input)
        {
            if (input == 0)
            {
                return "";
            }
            else return input.ToString();
        }

        /// <summary>
        /// A Z of -1 marks a point with no value and yields an empty string. Otherwise only X and Y
        /// are written, so (10, 20, 0) becomes "10,20", the form CheckValue type 3 accepts.
        /// </summary>
        public static string ChangeStyle(Point3d input)
        {
            if (input.Z == -1)
            {
                return "";
            }
            else return input.X.ToString() + "," + input.Y.ToString();
        }

        /// <summary>
        /// 验证文本是否合法
        /// </summary>
        /// <param name="input">输入</param>
        /// <param name="type">1-int 2-double 3-point</param>
        /// <returns></returns>
        public static bool CheckValue(string input, int type)
        {
            // Any type other than 1, 2 or 3 falls through the switch and is reported valid.
            switch (type)
            {
                case 1:
                    {
                        //NULLint为正常情况
                        if (string.IsNullOrEmpty(input))
                        {
                            // Type 1: null or empty passes. Otherwise the text must parse as Int32
                            // and be at least 1, so "0", "-3" and "2.5" fail while "4" passes.
                            return true;
                        }
                        int i = -1;
                        if (!Int32.TryParse(input, out i))
                        {
                            return false;
                        }
                        if (i <= 0)
                        {
                            return false;
                        }
                    }
                    break;
                // Type 2 has no empty case: TryParse fails on null or "", so a blank field is
                // invalid. The number must also be above zero, so "0" fails and "0.5" passes.
                case 2:
                    {
                        double dou = -1;
                        if (!Double.TryParse(input, out dou))
                        {
                            return false;
                        }
                        if (dou <= 0)
                        {
                            return false;
                        }
                        break;
                    }
                case 3:
                    {
                        //NULLint为正常情况
                        if (string.IsNullOrEmpty(input))
                        {
                            // Type 3: empty passes. Otherwise the text is split on commas and the
                            // first two parts must parse as doubles, so "10,20" and "10,20,5"
                            // pass, while "10" or "a,20" fail. Parts after the second are ignored,
                            // and zero or negative coordinates are allowed.
                            return true;
                        }
                        string[] arr = input.Split(new char[] { ',' });
                        if (arr.Length < 2)
                        {
                            return false;
                        }
                        double dou = -1;
                        if (!Double.TryParse(arr[0], out dou))
                        {
                            return false;
                        }
                        if (!Double.TryParse(arr[1], out dou))
                        {
                            return false;
                        }
                        break;
                    }
            }
            return true;
        }

        public static void WriteMessage(string text, params object[] args)
        {
            Document document = GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
            // Without an active document nothing is written.
            if (document == null)
            {
                return;
            }

            // A newline is appended to text first; the result is then handed to the editor
            // together with args, which fill any placeholders in it.
            document.Editor.WriteMessage(string.Format("{0}\n", text), args);
        }

        public static void ShowMessage(string text)
        {
            // Default form: a single OK button and the Hand icon.
            ShowMessage(text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
        }

        public static DialogResult ShowMessage(string message, MessageBoxButtons messageBoxButtons, MessageBoxIcon messageBoxIcon)
        {
            // The caption is fixed; ServiceNotification shows the box on the active desktop
            // without an owner window.
            return MessageBox.Show(message, "AutoCAD提示",
                    messageBoxButtons, messageBoxIcon, MessageBoxDefaultButton.Button1, MessageBoxOptions.ServiceNotification);
        }

        public static void SendStringToExecute(Document doc, string command)
        {
            try
            {
                // The appended space ends the command the way Enter would. The string is queued
                // with activation, no wrap-up of an inactive document and no echo. Any exception
                // is dropped, so a failed send is silent.
                doc.SendStringToExecute(command + " ", true, false, false);
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// 明细表宽度验证和key转化
        /// </summary>
        /// <param name="paramDic"></param>
        public static bool ConvertToKey(ref Dictionary<string, string> paramDic)
        {
            // Results go into a new dictionary, so paramDic is replaced only when every field
            // passes; on failure the caller's dictionary stays as it was.
            Dictionary<string, string> keyValueDic = new Dictionary<string, string>();
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> kvp in paramDic)
            {
                // Every value must be non-null because it is trimmed here, and the trimmed form is
                // what gets stored. Labels not listed below are left out of the result.
                string value = kvp.Value.Trim();
                switch (kvp.Key)
                {
                    // Row height and width map to BOMHEIGHT and BOMWIDTH and must be positive
                    // numbers; blank is rejected.
                    case "明细表行高(*)":
                        {
                            if (!CheckValue(value, 2))
                            {
                                sb.Append("明细表行高输入错误;");
                            }
                            else
                            {
                                keyValueDic.Add("BOMHEIGHT", value);
                            }
                            break;
                        }
                    case "明细表行宽(*)":
                        {
                            if (!CheckValue(value, 2))
                            {
                                sb.Append("明细表行宽输入错误;");
                            }
                            else
                            {
                                keyValueDic.Add("BOMWIDTH", value);
                            }
                            break;
                        }
                    // For columns two to five, the start row (type 1: blank or a positive integer)
                    // maps to BOMSECONDLINE through BOMFIVELINE, and the insertion point (type 3:
                    // blank or "x,y") maps to BOMSTARTPOS2 to BOMSTARTPOS5. Each label has its own
                    // key, so Add never meets a duplicate.
                    case "第二列起始行":
                        {
                            if (!CheckValue(value, 1))
                            {
                                sb.Append("第二列起始行输入错误;");
                            }
                            else
                            {
                                keyValueDic.Add("BOMSECONDLINE", value);
                            }
                            break;
                        }
                    case "第二列插入点":
                        {
                            if (!CheckValue(value, 3))
                            {
                                sb.Append("第二列插入点输入错误;");
                            }
                            else
                            {
                                keyValueDic.Add("BOMSTARTPOS2", value);
                            }
                            break;
                        }
                    case "第三列起始行":
                        {
                            if (!CheckValue(value, 1))
                            {
                                sb.Append("第三列起始行输入错误;");
                            }
                            else
                            {
                                keyValueDic.Add("BOMTHIRDLINE", value);
                            }
                            break;
                        }
                    case "第三列插入点":
                        {
                            if (!CheckValue(value, 3))
                            {
                                sb.Append("第三列插入点输入错误;");
                            }
                            else
                            {
                                keyValueDic.Add("BOMSTARTPOS3", value);
                            }
                            break;
                        }
                    case "第四列起始行":
                        {
                            if (!CheckValue(value, 1))
                            {
                                sb.Append("第四列起始行输入错误;");
                            }
                            else
                            {
                                keyValueDic.Add("BOMFOURLINE", value);
                            }
                            break;
                        }
                    case "第四列插入点":
                        {
                            if (!CheckValue(value, 3))
                            {
                                sb.Append("第四列插入点输入错误;");
                            }
                            else
                            {
                                keyValueDic.Add("BOMSTARTPOS4", value);
                            }
                            break;
                        }
                    case "第五列起始行":
                        {
                            if (!CheckValue(value, 1))
                            {
                                sb.Append("第五列起始行输入错误;");
                            }
                            else
                            {
                                keyValueDic.Add("BOMFIVELINE", value);
                            }
                            break;
                        }
                    case "第五列插入点":
                        {
                            if (!CheckValue(value, 3))
                            {
                                sb.Append("第五列插入点输入错误;");
                            }
                            else
                            {
                                keyValueDic.Add("BOMSTARTPOS5", value);
                            }
                            break;
                        }
                }
            }
            // All errors are collected before reporting, so one command-line message lists every
            // bad field. Example: height " 5 " with second-column start row "0" gives the
            // start-row message and false. Height "5" with start row "" gives {BOMHEIGHT: "5",
            // BOMSECONDLINE: ""} and true.
            if (!string.IsNullOrEmpty(sb.ToString()))
            {
                CommBase.WriteMessage(sb.ToString());
                return false;
            }
            else
            {
                paramDic = keyValueDic;
                return true;
            }
        }
    }
}

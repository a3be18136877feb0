/*
 * Drives the PLM client from the CAD side over a socket connection supplied by
 * SocketCommonManager. Each public command connects first, builds a CadDataModel naming the
 * request, serializes it to UTF-8 JSON and sends it, in some cases with drawing data read through
 * AutoCadManager. Replies are handled in TcpClient_ReceiveCompleted. It stores the payload in the
 * matching CommBase dictionary under the current user name, then queues a CAD command in the
 * active document so that command can apply the stored data. SocketConnect must succeed before any
 * method touches AutoCadManager, since it creates the manager.
 */
using Kingdee.K3.PLM.Common.Cad.EntityClass;
using Kingdee.K3.PLM.Integration.Common.Common;
using Kingdee.K3.PLM.Common.Cad.Communication;
using System;
using Newtonsoft.Json;
using Kingdee.K3.PLM.Common.Cad.Utility;
using GrxCAD.ApplicationServices;

namespace Kingdee.K3.PLM.Integration.AutoCAD.Common
{
    public class SocketClientManager : SocketCommonManager
    {
        /// <summary>
        /// Replaced by a new instance on each SocketConnect call that gets past the cutoff check,
        /// before the base connection is attempted.
        /// </summary>
        public AutoCadManager AutoCadManager;
        public override bool SocketConnect()
        {
            #region 测试代码
            // When the current time is past a fixed cutoff, an expiry message is written and false
            // is returned. No manager is created and no connection is tried, so every command
            // below then does nothing.
            DateTime EndTime = Convert.ToDateTime("2020/06/17");

            TimeSpan span = DateTime.Now - EndTime;
            int day = span.Days;
            if (day > 92 || DateTime.Now > EndTime)   //过试用期  
            {
                CommBase.WriteMessage("过期！");
                return false;
            }
            #endregion

            AutoCadManager = new AutoCadManager();
            // A failed base connection is reported with a prompt to start and sign in to the PLM
            // client. The result is returned either way, and callers send only when it is true.
            var isSocketConnect = base.SocketConnect();
            if (!isSocketConnect)
            {
                CommBase.WriteMessage("连接启动PLM客户端失败，请启动并登陆！");
            }
            return isSocketConnect;
        }

        /// <summary>
        /// 根据编码查找文件，包含已有物料的编码和未建物料的虚拟编码（如果选项所示）
        /// </summary>
        public void FindObject()
        {
            try
            {
                if (SocketConnect())
                {
                    // Sends an empty structure list with virtual names off; only the command tells
                    // the client what to do.
                    CadDataModel cadDataModel = new CadDataModel()
                    {
                        CadType = CadType.K3PLM,
                        CadDataStructs = new System.Collections.Generic.List<CadDataStruct>(),
                        IsGenerateVirtualName = false,
                        CadCommand = CadCommand.FindObject
                    };

                    var json = JsonConvert.SerializeObject(cadDataModel);//序列化对象
                    var data = System.Text.Encoding.UTF8.GetBytes(json);
                    Send(data);
                }
            }
            catch (Exception ex)
            {
                // After a failure, a client that is no longer connected is disposed.
                if (TcpClient != null && !TcpClient.IsConnected)
                {
                    TcpClient.Dispose();
                }
                var msg = ex.Message + ex.StackTrace;
                log(msg);
            }
        }

        /// <summary>
        /// 引入物料之后，检出文件
        /// </summary>
        public void ImportAndCheckInDoc(CadCommand command)
        {
            try
            {
                if (SocketConnect())
                {
                    // This request and the two edit requests detach SendCompleted and attach
                    // ReceiveCompleted, so their replies reach the handler below.
                    TcpClient.SendCompleted -= TcpClient_SendCompleted;
                    TcpClient.ReceiveCompleted += TcpClient_ReceiveCompleted;
                    #region 获取所有图框属性
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    // Frame properties are read from the open drawing before the save is queued.
                    // The save string runs once the current command ends, and it is queued whether
                    // or not the read succeeded.
                    MessageResult messageResult = AutoCadManager.ReadCadPropertyInfo(doc.Database, doc.Name);
                    //保存文件
                    doc.SendStringToExecute("_qsave ", true, false, true);
                    if (messageResult.IsSuccess)
                    {
                        var cadDataModel = new CadDataModel()
                        {
                            CadType = CadType.K3PLM,
                        };
                        cadDataModel.CadDataStructs = messageResult.ResultData;
                        // Virtual names are requested here, unlike FindObject, and the caller's
                        // command is passed through unchanged.
                        cadDataModel.IsGenerateVirtualName = true;
                        cadDataModel.CadCommand = command;
                        var json = JsonConvert.SerializeObject(cadDataModel);//序列化对象
                        var data = System.Text.Encoding.UTF8.GetBytes(json);
                        Send(data);
                    }
                    else
                    {
                        // A failed read sends nothing and shows the reason on the command line.
                        CommBase.WriteMessage(messageResult.Message);
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                var msg = ex.Message + ex.StackTrace;
                log(msg);
            }
        }

        /// <summary>
        /// 修改图幅信息
        /// </summary>
        public void ShowTitleEdit()
        {
            try
            {
                if (SocketConnect())
                {
                    TcpClient.SendCompleted -= TcpClient_SendCompleted;
                    TcpClient.ReceiveCompleted += TcpClient_ReceiveCompleted;
                    CadDataModel cadDataModel = new CadDataModel()
                    {
                        CadType = CadType.K3PLM,
                        CadCommand = CadCommand.TitleEdit,
                    };
                    var doc = Application.DocumentManager.MdiActiveDocument;
                    // The title data is a single structure, wrapped in a one-item list; the
                    // request goes out with SendAsync rather than Send.
                    cadDataModel.CadDataStructs = new System.Collections.Generic.List<CadDataStruct>() { AutoCadManager.GetTitleData(doc.Database, doc.Name) };
                    var json = JsonConvert.SerializeObject(cadDataModel);//序列化对象
                    var data = System.Text.Encoding.UTF8.GetBytes(json);
                    SendAsync(data);
                }
            }
            catch (Exception ex)
            {
                var msg = ex.Message + ex.StackTrace;
                log(msg);
            }
        }

        /// <summary>
        /// 修改明细表信息
        /// </summary>
        public void ShowBomEdit()
        {
            try
            {
                if (SocketConnect())
                {
                    TcpClient.SendCompleted -= TcpClient_SendCompleted;
                    TcpClient.ReceiveCompleted += TcpClient_ReceiveCompleted;
                    CadDataModel cadDataModel = new CadDataModel()
                    {
                        CadType = CadType.K3PLM,
                        CadCommand = CadCommand.BomEdit
                    };
                    var datas = AutoCadManager.GetBomData(Application.DocumentManager.MdiActiveDocument.Database);
                    // Without a parts-list block there is nothing to edit, and the user is told so.
                    if (datas.Count == 0)
                    {
                        CommBase.WriteMessage($"无法获取明细表信息！可能不存在{AutoCadManager.CadBom}块！");
                        return;
                    }
                    cadDataModel.CadDataStructs = datas;
                    #region 获取配置明细表行高行宽
                    // Settings read by GetInfoData travel in Param next to the rows.
                    cadDataModel.Param = AutoCadManager.GetInfoData(Application.DocumentManager.MdiActiveDocument);
                    #endregion
                    var json = JsonConvert.SerializeObject(cadDataModel);//序列化对象
                    var data = System.Text.Encoding.UTF8.GetBytes(json);
                    SendAsync(data);
                }
            }
            catch (Exception ex)
            {
                var msg = ex.Message + ex.StackTrace;
                log(msg);
            }
        }

        /// <summary>
        /// 配置明细表封装信息
        /// </summary>
        public void ShowConfig()
        {
            try
            {
                if (SocketConnect())
                {
                    // Sends only the BomSet command; a BomSet reply is handled in the receive
                    // handler, where its Param is checked by ConvertToKey.
                    CadDataModel cadDataModel = new CadDataModel()
                    {
                        CadType = CadType.K3PLM,
                        CadCommand = CadCommand.BomSet
                    };

                    var json = JsonConvert.SerializeObject(cadDataModel);//序列化对象
                    var data = System.Text.Encoding.UTF8.GetBytes(json);
                    SendAsync(data);
                }
            }
            catch (Exception ex)
            {
                var msg = ex.Message + ex.StackTrace;
                log(msg);
            }

        }

        public void AddMaterial()
        {
            try
            {
                if (SocketConnect())
                {
                    // Sends only the Material command, synchronously with Send; failure handling
                    // matches FindObject.
                    CadDataModel cadDataModel = new CadDataModel()
                    {
                        CadType = CadType.K3PLM,
                        CadCommand = CadCommand.Material
                    };

                    var json = JsonConvert.SerializeObject(cadDataModel);//序列化对象
                    var data = System.Text.Encoding.UTF8.GetBytes(json);
                    Send(data);
                }
            }
            catch (Exception ex)
            {
                if (TcpClient != null && !TcpClient.IsConnected)
                {
                    TcpClient.Dispose();
                }
                var msg = ex.Message + ex.StackTrace;
                log(msg);
            }
        }

        /// <summary>
        /// 时时获取服务端信息
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TcpClient_ReceiveCompleted(object sender, SocketEventArgs e)
        {
            try
            {
                // The reply is UTF-8 JSON of a CadDataModel, the same shape as the requests.
                // Stored data is keyed by user name, so a later reply for the same user overwrites
                // it.
                string s = System.Text.Encoding.UTF8.GetString(e.Data);
                var cadDataModel = JsonConvert.DeserializeObject<CadDataModel>(s);
                var username= FileHelper.GetUserName();
                switch (cadDataModel.CadCommand)
                {
                    case CadCommand.TitleEdit:
                        CommBase.AddDicData(CommBase.DicTitleData, username, cadDataModel);
                        SendCommand("UpdateTitleData");
                        break;
                    case CadCommand.BomEdit:
                        CommBase.AddDicData(CommBase.DicBomData, username, cadDataModel);
                        SendCommand("UpdateBomData");
                        break;
                    case CadCommand.BomSet:
                        // For BomSet, Param holds a JSON object of label to value, and
                        // ConvertToKey turns it into internal keys. If any field fails validation,
                        // the errors are written and nothing is stored or sent.
                        var dic = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(cadDataModel.Param.ToString());
                        if (CommBase.ConvertToKey(ref dic))
                        {
                            CommBase.AddDicData(CommBase.DicInfoData, username, dic);
                            SendCommand("UpdateInfoData");
                        }
                        break;
                    case CadCommand.AddFiles:
                        // AddFiles replies are stored and then picked up by the ReadDwgFiles
                        // command; no method in this class sends an AddFiles request.
                        CommBase.AddDicData(CommBase.DicAddFilesData, username, cadDataModel);
                        SendCommand("ReadDwgFiles");
                        break;
                    // Any other command is ignored.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                var msg = ex.Message + ex.StackTrace;
                log(msg);
            }
        }

        private void log(string msg)
        {
        }

        private void SendCommand(string command)
        {
            // Uses the .NET active document when there is one. Otherwise the command goes through
            // the COM application's active document, again with a trailing space to end it.
            var doc = Application.DocumentManager.MdiActiveDocument;
            if (doc != null)
            {
                CommBase.SendStringToExecute(doc, command);
            }
            else
            {
                ((GcadVbaLib.GcadApplication)Application.AcadApplication).ActiveDocument.SendCommand(command + " ");
            }
        }
    }
}

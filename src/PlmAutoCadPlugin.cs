/*
 * Registers the plug-in's CAD commands and builds a PLM popup menu and a docked toolbar through
 * the host's COM automation object. Most commands create a fresh SocketClientManager or
 * AutoCadManager on each call and delegate to it. The Update* commands each read a payload stored
 * under the current user name in a CommBase dictionary, apply it to the active document, and then
 * remove the entry in a finally block. That way each payload is used once, even when applying it
 * throws. ReadDwgFiles is the only command that opens its own connection and reports its result
 * back over it. Initialize and Terminate are empty, so the menu and toolbar appear only when
 * another caller runs LoadMenu or LoadToolBar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GrxCAD.Runtime;
using Kingdee.K3.PLM.Integration.AutoCAD.Common;
using GrxCAD.EditorInput;
using Kingdee.K3.PLM.Common.Cad.Utility;
using Kingdee.K3.PLM.Common.Cad.Communication;
using Kingdee.K3.PLM.Common.Cad.EntityClass;
using Newtonsoft.Json;
using GcadVbaLib;
using System.Runtime.InteropServices;

using System.Reflection;
using System.IO;
using GrxCAD.ApplicationServices;
using Kingdee.K3.PLM.Integration.Common.Common;




/// <summary>
/// The host calls Initialize when it loads the assembly and Terminate when it unloads it. Both are
/// empty here, so loading does nothing visible on its own.
/// </summary>
public class PlmAutoCadPlugin : IExtensionApplication
{

    void GrxCAD.Runtime.IExtensionApplication.Initialize()
    {
    }

    void GrxCAD.Runtime.IExtensionApplication.Terminate()
    {
    }

    /// <summary>
    /// Every item is appended at Count+1, placing it after the entries already there. Each macro
    /// ends with a space, which the host treats like Enter, so choosing an item submits the command
    /// at once.
    /// </summary>
    public void LoadMenu()
    {
        try
        {
            GcadVbaLib.GcadApplication AcadApp = null;
          
			// A failed cast or a host exception here is swallowed. Control then falls through to
			// the running-instance lookup below.
			try
            { 
                AcadApp = GrxCAD.ApplicationServices.Application.AcadApplication as GcadVbaLib.GcadApplication;
				
            }
            catch
            {
            }
            if (AcadApp == null)
            {
                // GetActiveObject throws when no instance with this ProgID is running. That
                // exception reaches the outer catch and shows the alert. So the null check below
                // only stops an object that is not a GcadApplication.
                AcadApp =  Marshal.GetActiveObject("GStarCAD.Application")  as GcadApplication;
            }
            if (AcadApp == null)
                return;
			

            GcadVbaLib.GcadPopupMenu menu = AcadApp.MenuGroups.Item(0).Menus.Add("PLM菜单(&P)");   //"PLM菜单(&P)"
            menu.AddMenuItem(menu.Count+1, "查找文档(&F)", "FindDoc ");
            menu.AddMenuItem(menu.Count+1, "检入文档(&H)", "CheckInDoc ");
            menu.AddMenuItem(menu.Count+1, "导入文档(&W)", "ImportDoc ");
            menu.AddSeparator(menu.Count+1);

            // The five sheet-size commands share one submenu. Its Count starts from zero, separate
            // from the parent menu's count.
            GcadVbaLib.GcadPopupMenu paperMenu = menu.AddSubMenu(menu.Count+1, "图纸设置(&S)");
            paperMenu.AddMenuItem(paperMenu.Count+1, "A0标准图幅(&U)", "ShowA0 ");
            paperMenu.AddMenuItem(paperMenu.Count+1, "A1标准图幅(&V)", "ShowA1 ");
            paperMenu.AddMenuItem(paperMenu.Count+1, "A2标准图幅(&X)", "ShowA2 ");
            paperMenu.AddMenuItem(paperMenu.Count+1, "A3标准图幅(&Y)", "ShowA3 ");
            paperMenu.AddMenuItem(paperMenu.Count+1, "A4标准图幅(&Z)", "ShowA4 ");
            menu.AddSeparator(menu.Count+1);

            menu.AddMenuItem(menu.Count+1, "填写标题栏(&A)", "ShowTitleEdit ");
            menu.AddMenuItem(menu.Count + 1, "填写明细栏(&B)", "ShowBomEdit ");
            menu.AddMenuItem(menu.Count+1, "自定义块名配置(&C)", "ShowConfig ");
            // Count+1 puts the PLM menu after every menu already on the bar.
            menu.InsertInMenuBar(AcadApp.MenuBar.Count + 1);

        }
        catch (System.Exception ex)
        {
            GrxCAD.ApplicationServices.Application.ShowAlertDialog("加载菜单栏出错:" + ex.Message);
        }
    }
    /// <summary>
    /// Unlike LoadMenu, this casts the automation object directly with no fallback, so a failed
    /// cast goes straight to the alert. Button images are loaded from Resources\Images in the
    /// folder this assembly runs from.
    /// </summary>
    public void LoadToolBar()
    {
        try
        {
            string executPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            GcadVbaLib.GcadApplication AcadApp = (GcadApplication)GrxCAD.ApplicationServices.Application.AcadApplication;
            GcadVbaLib.GcadToolbar toolBar = AcadApp.MenuGroups.Item(0).Toolbars.Add("PLMToolBar");
			
			
			AddToolbarItem(toolBar, executPath,"填写标题栏", "填写标题栏", "ShowTitleEdit", "ShowTitleEdit.bmp");
            AddToolbarItem(toolBar, executPath, "填写明细栏", "填写明细栏", "ShowBomEdit", "ShowBomEdit.bmp");
            AddToolbarItem(toolBar, executPath, "查找文档", "查找文档", "FindDoc", "DocFind.bmp");
            AddToolbarItem(toolBar, executPath, "检入文档", "检入文档", "CheckInDoc", "DocCheckin.bmp");
            AddToolbarItem(toolBar, executPath, "导入文档", "导入文档", "ImportDoc", "DocImport.bmp");
            AddToolbarItem(toolBar, executPath, "A0", "A0", "ShowA0", "A0.bmp");
            AddToolbarItem(toolBar, executPath, "A1", "A1", "ShowA1", "A1.bmp");
            AddToolbarItem(toolBar, executPath, "A2", "A2", "ShowA2", "A2.bmp");
            AddToolbarItem(toolBar, executPath, "A3", "A3", "ShowA3", "A3.bmp");
            AddToolbarItem(toolBar, executPath, "A4", "A4", "ShowA4", "A4.bmp");
            AddToolbarItem(toolBar, executPath, "自定义块名配置", "自定义块名配置", "ShowConfig", "ToProject.bmp");
            // The toolbar is docked on the left and made visible after all buttons are added.
            toolBar.Dock(GcToolbarDockStatus.gcAcToolbarDockLeft);
            toolBar.Visible = true;
        }
        catch (System.Exception ex)
        {
            GrxCAD.ApplicationServices.Application.ShowAlertDialog("加载工具栏出错:" + ex.Message);
        }
    }

    

    /// <summary>
    /// Appends one button at the end of the toolbar. The name is used as both the label and the
    /// tooltip, and a trailing space is added to the macro so it submits. The same image serves as
    /// both the small and the large bitmap. For example, imgName "A0.bmp" resolves to &lt;assembly
    /// folder&gt;\Resources\Images\A0.bmp.
    /// </summary>
    public void AddToolbarItem(GcadVbaLib.GcadToolbar toolbar,string executPath,string name, string helpString, string macro, string imgName)
    {
        GcadVbaLib.GcadToolbarItem item;
        item = toolbar.AddToolbarButton(toolbar.Count + 1, name, name, macro + " ");
        string imgPath = Path.Combine(executPath, "Resources\\Images\\" + imgName);
        item.SetBitmaps(imgPath, imgPath);
    }

    #region basic
    /// <summary>
    /// ImportDoc and CheckInDoc call the same manager method and differ only in the CadCommand they
    /// pass.
    /// </summary>
    [CommandMethod("ImportDoc")]  //导入文档
    public void ImportDoc()
    {
        new SocketClientManager().ImportAndCheckInDoc(CadCommand.GCADImprot);
    }

    [CommandMethod("CheckInDoc")]    //检入文档
    public void CheckInDoc()
    {
        new SocketClientManager().ImportAndCheckInDoc(CadCommand.GCADCheckIn);
    }

    [CommandMethod("FindDoc")]   //查找文档
    public void FindDoc()
    {
        new SocketClientManager().FindObject();
    }

    [CommandMethod("ShowTitleEdit")]   //填写标题栏
    public void ShowTitleEdit()
    {
        new SocketClientManager().ShowTitleEdit();
    }

    [CommandMethod("ShowBomEdit")]  //填写明细栏
    public void ShowBomEdit()
    {
        new SocketClientManager().ShowBomEdit();

    }

    [CommandMethod("ShowConfig")]     //自定义块名配置     
    public void ShowConfig()
    {
        new SocketClientManager().ShowConfig();
    }

    /// <summary>
    /// Each sheet-size command only passes its template file name to OpenDwgTemplet.
    /// </summary>
    [CommandMethod("ShowA0")]     //加载A0图幅
    public void ShowA0()
    {
        new AutoCadManager().OpenDwgTemplet("A0.dwt");
    }

    [CommandMethod("ShowA1")]    //加载A1图幅
    public void ShowA1()
    {
        new AutoCadManager().OpenDwgTemplet("A1.dwt");
    }

    [CommandMethod("ShowA2")]     //加载A2图幅
    public void ShowA2()
    {
        new AutoCadManager().OpenDwgTemplet("A2.dwt");

    }

    [CommandMethod("ShowA3")]    //加载A3图幅
    public void ShowA3()
    {
        new AutoCadManager().OpenDwgTemplet("A3.dwt");
    }

    [CommandMethod("ShowA4")]    //加载A4图幅
    public void ShowA4()
    {
        new AutoCadManager().OpenDwgTemplet("A4.dwt");
    }

    /// <summary>
    /// Registered as UpdateTitleData, although the method is named UpdateData. Only the first
    /// struct in the stored model is written to the title block of the active document.
    /// </summary>
    [CommandMethod("UpdateTitleData")]   //更新标题栏数据
    public void UpdateData()
    {
        string UserName = FileHelper.GetUserName();
        try
        {
            // If nothing is stored for this user, nothing is written, but the finally block still
            // runs its Remove.
            if (CommBase.DicTitleData.ContainsKey(UserName))
            {
                var cadManager = new AutoCadManager();
                CadDataModel tempData = (CadDataModel)CommBase.DicTitleData[UserName];
                // An empty CadDataStructs list makes index 0 throw. The catch rethrows it
                // unchanged, and the entry is still removed.
                cadManager.SaveTitleData(GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument, tempData.CadDataStructs[0]);
            }
        }
        catch (System.Exception)
        {
            throw;
        }
        finally
        {
            CommBase.DicTitleData.Remove(UserName);

        }
    }

    /// <summary>
    /// Unlike the title update, the whole struct list goes to SaveBomDataEx, not just the first
    /// element.
    /// </summary>
    [CommandMethod("UpdateBomData")]   //更新明细称数据
    public void UpdateBomData()
    {
        string UserName = FileHelper.GetUserName();
        try
        {
            if (CommBase.DicBomData.ContainsKey(UserName))
            {
                var cadManager = new AutoCadManager();
                CadDataModel tempData = (CadDataModel)CommBase.DicBomData[UserName];
                cadManager.SaveBomDataEx(GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument,tempData.CadDataStructs);




            }
        }
        catch (System.Exception)
        {
            throw;
        }
        finally
        {
            CommBase.DicBomData.Remove(UserName);

        }
    }

    /// <summary>
    /// The stored payload here is a string-to-string dictionary, not a CadDataModel.
    /// </summary>
    [CommandMethod("UpdateInfoData")]   ////更新自定义块名称
    public void UpdateInfoData()
    {
        string UserName = FileHelper.GetUserName();
        try
        {
            if (CommBase.DicInfoData.ContainsKey(UserName))
            {
                var cadManager = new AutoCadManager();
                Dictionary<string, string> dic = (Dictionary<string, string>)CommBase.DicInfoData[UserName];
                cadManager.SaveInfoData(GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument, dic);
            }
        }
        catch (System.Exception)
        {
            throw;
        }
        finally
        {
            // Removal has its own try/catch so an error there is swallowed. An exception thrown
            // from finally would otherwise replace the one from SaveInfoData.
            try
            {
                CommBase.DicInfoData.Remove(UserName);
            }
            catch
            {
            }


        }
    }

    /// <summary>
    /// Reads the listed drawings and sends the result to a second local port, 23458, not the 23457
    /// used by SocketCommonManager.
    /// </summary>
    [CommandMethod("ReadDwgFiles")]   //导出dwg文件数据
    public void ReadDwgFiles()
    {
        string UserName = Kingdee.K3.PLM.Common.Cad.Utility.FileHelper.GetUserName();

        if (Kingdee.K3.PLM.Integration.AutoCAD.Common.CommBase.DicAddFilesData.ContainsKey(UserName))
        {
            var tcpClient = new TCPClient();
            // Each completed send disposes this client through TcpClient_SendCompleted, so it is
            // good for one message.
            tcpClient.SendCompleted += TcpClient_SendCompleted;
            // Up to 30 attempts, about one second apart, and only a thrown exception causes a
            // retry. A Connect that returns without throwing ends the loop whether it succeeded or
            // not.
            int i = 0;
            while (i < 30)
            {
                try
                {
                    tcpClient.Connect(new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), 23458));
                }
                catch (System.Exception)
                {
                    System.Threading.Thread.Sleep(1000);
                    i++;
                    continue;
                }
                break;
            }

            // If every attempt failed, nothing is sent. This entry is also not removed, because
            // the Remove lives inside this branch.
            if (tcpClient.IsConnected)
            {
                try
                {
                    var autoCadManager = new AutoCadManager();
                    CadDataModel cadPcStruct = (CadDataModel)Kingdee.K3.PLM.Integration.AutoCAD.Common.CommBase.DicAddFilesData[UserName];
                    MessageResult messageResult = autoCadManager.ReadDwgFiles(cadPcStruct.CadDataStructs);
                    // On success the receiver gets a JSON-serialized CadDataModel. On failure,
                    // here or in the catch below, it gets the bare message text as UTF-8, not
                    // JSON.
                    if (messageResult.IsSuccess)
                    {
                        CadDataModel cadModel = new CadDataModel
                        {
                            CadType = CadType.费控,
                            CadDataStructs = messageResult.ResultData,
                            IsGenerateVirtualName = true,
                            CadCommand = CadCommand.GCADAddFiles //读取文件
                        };
                        string str = JsonConvert.SerializeObject(cadModel);
                        byte[] data = Encoding.UTF8.GetBytes(str);
                        tcpClient.Send(data);
                    }
                    else
                    {
                        byte[] data = Encoding.UTF8.GetBytes(messageResult.Message);
                        tcpClient.Send(data);
                    }
                }
                catch (System.Exception x)
                {
                    byte[] data = Encoding.UTF8.GetBytes(x.Message);
                    tcpClient.Send(data);
                }
                finally
                {
                    Kingdee.K3.PLM.Integration.AutoCAD.Common.CommBase.DicAddFilesData.Remove(UserName);
                }
            }
        }
    }


    /// <summary>
    /// A null text becomes an empty string. Nothing is written when there is no active document.
    /// </summary>
    public void WriteMessage(string text, params object[] args)
    {
        if (GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument != null)
        {
            GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(text ?? "", args);
        }
    }


    [CommandMethod("AddMaterial")]//添加下拉列表值
    public void AddMaterial()
    {
        new SocketClientManager().AddMaterial();
    }


    /// <summary>
    /// Reads the BOM rows from the active database and stops with an exception naming the expected
    /// block if none are found. It then attaches the info data, writes the rows back, and logs the
    /// serialized model to a file.
    /// </summary>
    [CommandMethod("TestPLM")]
    public void TestPLM()
    {
        var cadManager = new AutoCadManager();
        var cadModel = new CadDataModel
        {
            CadType = CadType.费控,
            CadCommand = CadCommand.GCADDwgBomSave
        };

        var datas = cadManager.GetBomData(GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Database);
        if (datas.Count == 0)
        {
            throw new System.Exception("无法获取明细表信息！可能不存在" + cadManager.CadBom + "块！");
        }
        cadModel.CadDataStructs = datas;

        cadModel.Param = cadManager.GetInfoData(GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument);
        string str = JsonConvert.SerializeObject(cadModel);
        
        // Writes back every row that GetBomData returned except the first.
        cadManager.SaveBomDataEx(GrxCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument, cadModel.CadDataStructs.Skip(1).ToList());

        Kingdee.K3.PLM.Integration.Common.Common.LogHelper.WriteLogToFile(str, @"C:\Program Files (x86)\Kingdee\K3Cloud\DeskClient\CAD\test.txt");
        
    }
    #endregion
    
    #region

    /// <summary>
    /// The "as" cast together with "?." makes this a no-op for any sender that is not a TCPClient.
    /// </summary>
    private void TcpClient_SendCompleted(object sender, SocketEventArgs e)
    {
        (sender as TCPClient)?.Dispose();
    }
    #endregion

   
}

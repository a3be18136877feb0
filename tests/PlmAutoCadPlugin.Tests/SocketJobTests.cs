/*
 * Tests the commands that exchange messages with the desktop client over loopback TCP. FakeClient
 * listens on the client's port and reads or answers length-prefixed JSON frames. BehindCheck runs
 * a SocketClientManager command past the trial-end check so that its request actually goes out. A
 * reply makes the plug-in queue a command on the host's command line. The tests take that command
 * with NextCommand, run the matching plug-in method themselves and inspect the drawing. The first
 * test uses the plug-in's own command to show that, with the check in force, nothing connects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using GrxCAD.ApplicationServices;
using Kingdee.K3.PLM.Common.Cad.EntityClass;
using Kingdee.K3.PLM.Common.Cad.Utility;
using Kingdee.K3.PLM.Integration.AutoCAD.Common;
using Newtonsoft.Json;
using Xunit;

/// <summary>
/// Begins behind the trial-end check: runs what SocketClientManager.SocketConnect runs after
/// it, the new AutoCadManager and SocketCommonManager's connect, then the command's own code.
/// </summary>
internal class BehindCheck : SocketClientManager
{
    public override bool SocketConnect()
    {
        // Sets the manager the command code uses.
        AutoCadManager = new AutoCadManager();
        // SocketCommonManager.SocketConnect called as base.SocketConnect() is, not virtually.
        var baseConnect = new DynamicMethod("BaseSocketConnect", typeof(bool), new[] { typeof(SocketCommonManager) }, typeof(BehindCheck), true);
        var il = baseConnect.GetILGenerator();
        // Ldarg_0 loads the manager. OpCodes.Call binds to SocketCommonManager's own SocketConnect
        // without virtual dispatch, so this override is not re-entered. The method is owned by
        // BehindCheck with visibility checks skipped.
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(SocketCommonManager).GetMethod(nameof(SocketConnect)));
        il.Emit(OpCodes.Ret);
        return ((Func<SocketCommonManager, bool>)baseConnect.CreateDelegate(typeof(Func<SocketCommonManager, bool>)))(this);
    }
}

/// <summary>The desktop client's end of one loopback port, framed as TCPClient frames messages.</summary>
internal sealed class FakeClient : IDisposable
{
    /// <summary>
    /// The first connection accepted is kept in peer and used for every later receive and reply.
    /// </summary>
    private readonly TcpListener listener;
    private Socket peer;

    /// <summary>
    /// 23457 by default, where command requests arrive; the ReadDwgFiles tests listen on 23458.
    /// </summary>
    public FakeClient(int port = 23457)
    {
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
    }

    /// <summary>
    /// True while a connection waits to be accepted, so false means the plug-in never connected.
    /// </summary>
    public bool Pending => listener.Pending();

    public byte[] ReceiveBytes()
    {
        if (peer == null)
        {
            // Polls up to 100 times at 50 ms, about 5 seconds, before accepting; AcceptSocket
            // blocks if nothing came by then.
            for (int i = 0; i < 100 && !listener.Pending(); i++)
                Thread.Sleep(50);
            peer = listener.AcceptSocket();
            // Later reads fail after 5 seconds rather than hang the run.
            peer.ReceiveTimeout = 5000;
        }
        // false keeps the socket open when the stream is dropped. A frame is a 32-bit length, read
        // little-endian by BinaryReader, then that many bytes.
        var reader = new BinaryReader(new NetworkStream(peer, false));
        return reader.ReadBytes(reader.ReadInt32());
    }

    public CadDataModel Receive() => JsonConvert.DeserializeObject<CadDataModel>(Encoding.UTF8.GetString(ReceiveBytes()));

    public void Reply(CadDataModel model)
    {
        // Same framing back: BitConverter's length bytes, in machine byte order, then the UTF-8
        // JSON. peer is set only by an earlier receive.
        byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(model));
        peer.Send(BitConverter.GetBytes(data.Length).Concat(data).ToArray());
    }

    public void Dispose()
    {
        // Frees the port so the next test can bind it.
        peer?.Close();
        listener.Stop();
    }
}

public class SocketJobTests
{
    private static readonly string User = FileHelper.GetUserName();

    private static string NextCommand()
    {
        // Waits up to 5 seconds for the command the plug-in queued, failing with "nothing was
        // queued".
        Assert.True(Application.DocumentManager.CommandLine.TryTake(out var command, 5000), "nothing was queued");
        return command;
    }

    [Fact]
    public void TrialCheck_StaysInForce_ACommandTypedInTheHostSendsNothing()
    {
        TestDrawing.OpenStandard();
        using (var client = new FakeClient())
        {
            // The plug-in's own FindDoc keeps the trial-end check: it prints the expiry message
            // and never connects.
            string output = TestDrawing.CommandLineOutput(() => new PlmAutoCadPlugin().FindDoc());

            Assert.Equal("过期！\n", output);
            Assert.False(client.Pending);
        }
    }

    [Fact]
    public void FindObject_SendsTheFindRequest()
    {
        TestDrawing.OpenStandard();
        using (var client = new FakeClient())
        {
            // Past the check, the request reaches the fake client.
            new BehindCheck().FindObject();
            var request = client.Receive();

            Assert.Equal((CadCommand.FindObject, CadType.K3PLM, false), (request.CadCommand, request.CadType, request.IsGenerateVirtualName));
            Assert.Empty(request.CadDataStructs);
        }
    }

    [Fact]
    public void SocketConnect_AgainBeforeAnEarlierSendCompletes_TheSendDisposesOnlyItsOwnClient()
    {
        TestDrawing.OpenStandard();
        using (var client = new FakeClient())
        {
            var manager = new BehindCheck();
            manager.SocketConnect();
            // A second connect replaces the manager's TcpClient. A send on the first one
            // afterwards must close only that client, while the current one stays connected.
            var earlier = manager.TcpClient;
            manager.SocketConnect();
            earlier.Send(new byte[] { 1 });

            Assert.False(earlier.IsConnected);
            Assert.True(manager.TcpClient.IsConnected);
        }
    }

    [Theory]
    [InlineData(CadCommand.GCADCheckIn)]
    [InlineData(CadCommand.GCADImprot)]
    public void ImportAndCheckInDoc_SendsTheTitleWithItsRowsAsChildrenAndSaves(CadCommand command)
    {
        var doc = TestDrawing.OpenStandard();
        using (var client = new FakeClient())
        {
            // Both commands share ImportAndCheckInDoc and differ only in the command sent.
            new BehindCheck().ImportAndCheckInDoc(command);
            var request = client.Receive();

            Assert.Equal((command, true), (request.CadCommand, request.IsGenerateVirtualName));
            // The title comes first with the drawing's file name. Rows 1 to 3 follow, header
            // excluded. The title lists them as children by Id, with Seq 1 to 3.
            var title = request.CadDataStructs[0];
            Assert.Equal(("HC-001", "drawing.dwg"), (title.DicPropertyInfos["图号"], title.FileName));
            Assert.Equal(new[] { "1", "2", "3" }, request.CadDataStructs.Skip(1).Select(r => r.DicPropertyInfos["NO"]));
            Assert.Equal(request.CadDataStructs.Skip(1).Select(r => r.Id), title.Child.Select(c => c.ChildId));
            Assert.Equal(new[] { 1, 2, 3 }, title.Child.Select(c => c.Seq));
            // A quick save is queued after sending.
            Assert.Equal("_qsave ", NextCommand());
        }
    }

    [Fact]
    public void ShowTitleEdit_TheEditedReplyIsWrittenIntoTheTitle()
    {
        var doc = TestDrawing.OpenStandard();
        using (var client = new FakeClient())
        {
            new BehindCheck().ShowTitleEdit();
            var request = client.Receive();
            // The client edits 名称 and sends the request back; the plug-in then queues
            // UpdateTitleData, run here by hand.
            request.CadDataStructs[0].DicPropertyInfos["名称"] = "底座";
            client.Reply(request);

            Assert.Equal("UpdateTitleData ", NextCommand());
            new PlmAutoCadPlugin().UpdateData();

            Assert.Equal(CadCommand.TitleEdit, request.CadCommand);
            Assert.Equal("底座", TestDrawing.Text(TestDrawing.Refs(doc, "CAD_TITLE").Single(), "名称"));
        }
    }

    [Fact]
    public void ShowBomEdit_SendsRowsAndLayout_AndTheEditedRowsAreWrittenBack()
    {
        // Texts map onto InfoTags: BOMSECONDLINE 20, BOMSTARTPOS2 300,60, DESC 0.
        var doc = TestDrawing.OpenStandard("", "20", "300,60", "", "", "0");
        using (var client = new FakeClient())
        {
            new BehindCheck().ShowBomEdit();
            var request = client.Receive();
            // Param carries the layout as JSON keyed by its labels.
            var layout = JsonConvert.DeserializeObject<Dictionary<string, string>>(request.Param.ToString());
            // Skip(1) drops the header, so rows[2] is row 3, 垫圈.
            var rows = request.CadDataStructs.Skip(1).ToList();
            rows[2].DicPropertyInfos["数量"] = "6";
            client.Reply(new CadDataModel { CadCommand = CadCommand.BomEdit, CadDataStructs = rows });

            Assert.Equal("UpdateBomData ", NextCommand());
            new PlmAutoCadPlugin().UpdateBomData();

            Assert.Equal(new[] { "序号", "1", "2", "3" }, request.CadDataStructs.Select(r => r.DicPropertyInfos["NO"]));
            // Row height reads 8 although BOMHEIGHT is empty; the column values come from
            // CAD_INFO, and the empty third-column line stays empty.
            Assert.Equal(("8", "20", "300,60", ""), (layout["明细表行高(*)"], layout["第二列起始行"], layout["第二列插入点"], layout["第三列起始行"]));
            // Index 3 is row 3 after the header.
            Assert.Equal("6", TestDrawing.Text(TestDrawing.Refs(doc, "CAD_BOM")[3], "数量"));
        }
    }

    [Fact]
    public void BomSetReply_GoodLayoutIsWrittenIntoCadInfo()
    {
        var doc = TestDrawing.OpenStandard("", "", "", "", "", "0");
        using (var client = new FakeClient())
        {
            new BehindCheck().ShowBomEdit();
            client.Receive();
            // A BomSet reply carries only the layout, in Param.
            client.Reply(new CadDataModel { CadCommand = CadCommand.BomSet, Param = new Dictionary<string, string> { ["明细表行高(*)"] = "8", ["第二列起始行"] = "10", ["第二列插入点"] = "300,60" } });

            Assert.Equal("UpdateInfoData ", NextCommand());
            new PlmAutoCadPlugin().UpdateInfoData();

            var info = TestDrawing.Refs(doc, "CAD_INFO").Single();
            Assert.Equal(("8", "10", "300,60"), (TestDrawing.Text(info, "BOMHEIGHT"), TestDrawing.Text(info, "BOMSECONDLINE"), TestDrawing.Text(info, "BOMSTARTPOS2")));
        }
    }

    [Fact]
    public void BomSetReply_BadLayoutIsReportedAndNothingIsStoredOrQueued()
    {
        TestDrawing.OpenStandard();
        // Clears any entry an earlier test left, so the final check reflects only this reply.
        CommBase.DicInfoData.Remove(User);
        using (var client = new FakeClient())
        {
            new BehindCheck().ShowBomEdit();
            client.Receive();
            string output = TestDrawing.CommandLineOutput(() =>
            {
                // The reply is handled while output is captured; a 1-second wait shows that no
                // command was queued.
                client.Reply(new CadDataModel { CadCommand = CadCommand.BomSet, Param = new Dictionary<string, string> { ["明细表行高(*)"] = "高" } });
                Assert.False(Application.DocumentManager.CommandLine.TryTake(out _, 1000));
            });

            Assert.Equal("明细表行高输入错误;\n", output);
            Assert.False(CommBase.DicInfoData.ContainsKey(User));
        }
    }

    [Theory]
    [InlineData(nameof(SocketClientManager.ShowConfig), CadCommand.BomSet)]
    [InlineData(nameof(SocketClientManager.AddMaterial), CadCommand.Material)]
    public void ShowConfigAndAddMaterial_SendTheirRequest(string method, CadCommand command)
    {
        TestDrawing.OpenStandard();
        using (var client = new FakeClient())
        {
            // Invoked by name so both commands share one test.
            typeof(SocketClientManager).GetMethod(method).Invoke(new BehindCheck(), null);
            var request = client.Receive();

            Assert.Equal((command, CadType.K3PLM), (request.CadCommand, request.CadType));
            // These requests carry no structs at all, unlike FindObject's empty list.
            Assert.Null(request.CadDataStructs);
        }
    }

    [Fact]
    public void AddFilesReply_QueuesReadDwgFiles_WhichSendsTheDrawingsTo23458()
    {
        // A second drawing, with the title and one row 轴, in its own folder as a.dwg.
        string path = TestDrawing.Write(TestDrawing.Blocks(), TestDrawing.Model(TestDrawing.Title(), TestDrawing.Header(), TestDrawing.Row(1, "轴", "2")), "a.dwg");
        TestDrawing.OpenStandard();
        using (var client = new FakeClient())
        using (var answer = new FakeClient(23458))
        {
            // ShowTitleEdit opens the exchange; the client answers with AddFiles naming that file.
            new BehindCheck().ShowTitleEdit();
            client.Receive();
            client.Reply(new CadDataModel { CadCommand = CadCommand.AddFiles, CadDataStructs = new List<CadDataStruct> { new CadDataStruct(path) } });

            Assert.Equal("ReadDwgFiles ", NextCommand());
            new PlmAutoCadPlugin().ReadDwgFiles();
            var sent = answer.Receive();

            Assert.Equal((CadCommand.GCADAddFiles, CadType.费控, true), (sent.CadCommand, sent.CadType, sent.IsGenerateVirtualName));
            // Each struct is reported by 名称, except the title, known by 名称 支架 and reported by 图号:
            // HC-001 and 轴, with no header.
            Assert.Equal(new[] { "HC-001", "轴" }, sent.CadDataStructs.Select(d => d.DicPropertyInfos["名称"] == "支架" ? d.DicPropertyInfos["图号"] : d.DicPropertyInfos["名称"]));
            // ReadDwgFiles consumed the stored entry.
            Assert.False(CommBase.DicAddFilesData.ContainsKey(User));
        }
    }

    [Fact]
    public void ReadDwgFiles_SendsTheFailureTextForAnUnreadableDrawing()
    {
        string path = Path.Combine(TestDrawing.Folder(), "b.dwg");
        // A .dwg file holding plain text, which cannot be read as a drawing.
        File.WriteAllText(path, "not a drawing");
        TestDrawing.OpenStandard();
        CommBase.AddDicData(CommBase.DicAddFilesData, User, new CadDataModel { CadDataStructs = new List<CadDataStruct> { new CadDataStruct(path) } });
        using (var answer = new FakeClient(23458))
        {
            // The entry is stored directly, so no client reply is needed.
            new PlmAutoCadPlugin().ReadDwgFiles();

            // The failure goes back as UTF-8 text in a frame, not as JSON, naming the file.
            Assert.Equal("'b.dwg':不能读取文件属性,请检查！", Encoding.UTF8.GetString(answer.ReceiveBytes()));
        }
    }
}

/*
 * Manages a TCP client to local port 23457. When the first connect fails, it starts the desktop
 * client through CloudClientManager and keeps retrying. Send and SendAsync pass data on only after
 * SocketConnect has created the client, and the SendCompleted handler disposes that client.
 */
using System.Windows;
using Kingdee.K3.PLM.Common.Cad.Communication;
using Kingdee.K3.PLM.Common.Cad.Utility;
using Kingdee.K3.PLM.Common.Cad.EntityClass;
using Kingdee.K3.PLM.Integration.Common.Common;

public class SocketCommonManager
{
    public TCPClient TcpClient;
    public CloudClientManager _cloudClientManager;
	/// <summary>
	/// Stays -1 unless SocketConnect had to start the desktop client.
	/// </summary>
	public int _processid =-1;
	public SocketCommonManager()
    {
		_cloudClientManager = new CloudClientManager();
	}
	
	public virtual bool SocketConnect()
	{
        TcpClient = new TCPClient();
        this.TcpClient.SendCompleted += TcpClient_SendCompleted;
		this.TcpClient.Connect(new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), 23457));
		if (!this.TcpClient.IsConnected)
		{
			 this._processid = this._cloudClientManager.StartUpClient();
			// Starting at 1 gives 29 more attempts, each after a one-second pause, about 29
			// seconds in all before it returns false.
			for (int i = 1; i < 30; i++)
			{
			 	System.Threading.Thread.Sleep(1000);
				this.TcpClient.Connect(new System.Net.IPEndPoint(System.Net.IPAddress.Parse("127.0.0.1"), 23457));
				if (this.TcpClient.IsConnected)
				{
					return true;
				}
			}
			return false;
			
		}
		else
			return true;
	}
	
	public void Send(byte[] data)
    {
        if(this.TcpClient!=null)
		{
		    this.TcpClient.Send(data);	
            new CadMegForm();
        }
		
	}

    public void SendAsync(byte[] data)
    {
        if (this.TcpClient != null)
        {
            this.TcpClient.SendAsync(data);
            new CadMegForm();
        }

    }
    /// <summary>
    /// Each completed send disposes the client that sent it, so a second send on the same instance
    /// needs SocketConnect to run again first.
    /// </summary>
    public void TcpClient_SendCompleted(object sender, SocketEventArgs e)
    {
        (sender as TCPClient)?.Dispose();
    }
}

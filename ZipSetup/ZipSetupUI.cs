/*
 * Shows a single setup window with the program's own folder and, on a button click, passes that
 * folder and a new UserRegistration to ZipSetupCore.Configure on a background task. It then
 * reports success or the exception message. A busy flag shared by the click and closing handlers
 * keeps the window open while configuration runs.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class ZipSetupUI
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        // BaseDirectory ends with a separator; trimming leaves the bare folder path.
        string folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(System.IO.Path.DirectorySeparatorChar);
        Form f = new Form { Text="ChatScope · 首次启用一键更新", Width=730, Height=400, StartPosition=FormStartPosition.CenterScreen, Font=new Font("Microsoft YaHei UI",10) };
        Label l1 = new Label{Left=24,Top=22,Width=670,Height=65,Text="自动绑定当前插件文件夹，无需复制 ID。\r\n只需启用一次，以后在插件内点击“一键更新”。"};
        TextBox box = new TextBox{Left=24,Top=100,Width=660,ReadOnly=true,Text=folder};
        Label l2 = new Label{Left=24,Top=145,Width=660,Height=65,Text="仅配置当前 Windows 用户的 Chrome / Edge 更新通信。\r\n不会重新安装插件、修改程序文件、打开客户聊天或发送消息。"};
        Button b = new Button{Left=24,Top=220,Width=235,Height=42,Text="启用一键更新（仅一次）"};
        Label result = new Label{Left=24,Top=280,Width=660,Height=70,Text="请确认上面的目录就是 Chrome 中加载的插件文件夹。"};
        bool busy=false;
        f.FormClosing += (s,e)=>{ if(busy) e.Cancel=true; };
        b.Click += async (s,e)=>{
            // Disabling the button keeps a second click from starting another configuration.
            busy=true; b.Enabled=false; result.Text="正在自动配置…";
            // Configure runs off the UI thread, and after the await the label and button updates
            // run back on the UI thread.
            try { await Task.Run(()=>ZipSetupCore.Configure(folder,new UserRegistration())); b.Text="已启用"; result.Text="配置完成。返回插件点击“检查更新”即可验证连接。\r\n以后无需再打开本程序；不要移动安装目录。"; }
            catch(Exception ex){ result.Text="配置未完成："+ex.Message; b.Enabled=true; }
            finally { busy=false; }
        };
        f.Controls.AddRange(new Control[]{l1,box,l2,b,result});
        Application.Run(f);
    }
}

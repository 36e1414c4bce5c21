/*
 * Keeps an exclusive lock-file handle open while the player window runs, so another launch from
 * this folder exits.
 */
using System; using System.IO; using System.Windows.Forms;
internal static class Program
{
    [STAThread] static void Main()
    {
        Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        FileStream lockFile;
        // FileShare.None makes other opens throw IOException, while a leftover file alone doesn't
        // block.
        try{ lockFile=new FileStream(Path.Combine(Application.StartupPath,"PODO-Light.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); }
        catch(IOException){ MessageBox.Show("此目录中的 PODO 可能已打开，或目录无法写入。","PODO Windows 轻量试玩"); return; }
        catch(UnauthorizedAccessException){ MessageBox.Show("此目录无法写入。请把试玩版解压到可写的文件夹。","PODO Windows 轻量试玩"); return; }
        // The lock is released only after the window closes.
        using(lockFile) using(var app=new PlayerWindow()) Application.Run(app);
    }
}

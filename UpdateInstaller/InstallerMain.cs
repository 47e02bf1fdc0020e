/*
 * Feeds a target folder and the bytes of the package and helper files to SetupCore.Install,
 * printing progress and the returned value; any exception prints only its message and sets exit
 * code 1.
 */
using System;
using System.IO;

/// <summary>
/// Console start of SetupCore.Install: UpdateInstaller.exe TARGET PACKAGE.zip HELPER.exe.
/// </summary>
internal static class InstallerMain
{
    private static void Main(string[] args)
    {
        try
        {
            if (args.Length != 3) throw new Exception("用法：UpdateInstaller.exe 目标目录 安装包.zip 助手.exe");
            Console.WriteLine(SetupCore.Install(args[0], File.ReadAllBytes(args[1]), File.ReadAllBytes(args[2]), new UserRegistration(), Console.WriteLine));
        }
        catch (Exception ex) { Console.WriteLine(ex.Message); Environment.ExitCode = 1; }
    }
}

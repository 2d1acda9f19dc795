/*
 * Starts the WinForms application: it enables visual styles, builds the main USB form and
 * initializes the platform. When arguments are given, it stores builder mode and project details
 * in the InfoManager singleton before running the form's message loop.
 */
using System;
using System.Windows.Forms;
using System.Windows;

using SytaRex.Model;
using SytaRex.View;
using InfoSOSA_Platform;

namespace SytaRex
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            FrmUsbMain fMainForm = new FrmUsbMain();

            Platform.SoInit();

            if (args.Length > 0)
            {
                // GUIから呼ばれた場合は、args[1]にプロジェクトPATHが入っているのでその設定を行う。
                string arg1 = args[0].ToUpper();
                // The first argument is upper-cased before the comparison, so any casing of
                // FROMBUILDER turns off stand-alone mode; any other value leaves IsStandAlone as
                // it was.
                if (arg1 == "FROMBUILDER")
                {
                    InfoManager.Instance.CurrentProjFullPath = args[1];
                    InfoManager.Instance.IsStandAlone = false;
                }

                if (args.Length > 1)
                {
                    // プロジェクトファイルパスが引数にある場合は情報取得
                    string projPath = "", projName = "", projCompileName = "";

                    // Any second argument is turned into a directory, a name and a compile name,
                    // returned by reference.
                    InfoManager.Instance.GenerateProjInfo(args[1], ref projPath, ref projName, ref projCompileName);

                    InfoManager.Instance.CurrentProjPath = projPath;
                    InfoManager.Instance.CurrentProjName = projName;
                    InfoManager.Instance.CurrentProjCompile = projCompileName;
                }
            }

            Application.Run(fMainForm);
        }
    }
}

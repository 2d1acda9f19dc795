/*
 * Starts a device object on a given port with its own empty storage folder. Builds project folders
 * on disk with a descriptor, a project file, a runtime binary and numbered data files with a
 * checksummed header, and reads and answers the program's message boxes by reflection. All folders
 * sit under one temp root, which the static constructor deletes before the class is first used.
 * File contents come from seeded Random, so every run writes the same bytes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using InfoSOSA_Platform;

namespace SytaRex.Tests
{
    /// <summary>
    /// A panel stand-in on its own port and storage, and compiled project folders as the builder leaves them.
    /// </summary>
    public static class TestPanel
    {
        /// <summary>
        /// Used for both the device and the default project descriptor. A project made with any
        /// other code does not match the device.
        /// </summary>
        public const string ModelCode = "0007010400000001";

        public static PanelDevice.PanelDevice Start(string port, string serial, string osdVersion = "2.6.0.1")
        {
            PanelDevice.PanelDevice panel = new PanelDevice.PanelDevice()
            {
                PortPath = port,
                Serial = serial,
                ModelCode = ModelCode,
                OsdVersion = osdVersion,
                Storage = NewFolder(),
            };
            // The caller owns the device and must Stop it, as the tests do in finally.
            panel.Start();
            return panel;
        }

        private static readonly string Root = Path.Combine(Path.GetTempPath(), "sytarex-tests");

        static TestPanel()
        {
            // The static constructor runs once per process, before TestPanel is first used. So it
            // removes folders left by earlier runs, never those of the current run.
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
        }

        public static string NewFolder()
        {
            // Format "N" gives 32 hex digits without hyphens, so each call gets a new folder.
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// &lt;dir&gt;/Sample.IScpi, project/Sample.ISprj, is7_runtime.bin and data/*.dat (12-byte header, then the body)
        /// </summary>
        public static string MakeProject(string modelCode = ModelCode, params int[] datSizes)
        {
            // With no datSizes, the data folder stays empty. Each data file i gets code i+1 and
            // seed i+3; for example, MakeProject(ModelCode, 100) writes data/00000001.dat of 112
            // bytes.
            string dir = NewFolder();
            // The file element names the project file under project/, and the name attribute is
            // the model name the tests expect in messages.
            File.WriteAllText(Path.Combine(dir, "Sample.IScpi"),
                "<cpi><project><file>Sample.ISprj</file></project><Model name=\"IS701-4\" modelcode=\"" + modelCode + "\" /></cpi>");
            Directory.CreateDirectory(Path.Combine(dir, "project"));
            File.WriteAllBytes(Path.Combine(dir, "project", "Sample.ISprj"), Bytes(3000, 1));
            File.WriteAllBytes(Path.Combine(dir, "is7_runtime.bin"), Bytes(70000, 2));
            Directory.CreateDirectory(Path.Combine(dir, "data"));
            for (int i = 0; i < datSizes.Length; i++)
            {
                WriteDat(dir, i + 1, Bytes(datSizes[i], i + 3));
            }
            return dir;
        }

        public static void WriteDat(string dir, int code, byte[] body)
        {
            // The 12-byte header holds the code at offset 0, the body length at 4 and the CRC32 of
            // the body at 8, all in BitConverter's machine byte order.
            byte[] dat = new byte[12 + body.Length];
            BitConverter.GetBytes(code).CopyTo(dat, 0);
            BitConverter.GetBytes(body.Length).CopyTo(dat, 4);
            BitConverter.GetBytes(CommonUtilBase.GetCalcCRC32(body, (uint)body.Length)).CopyTo(dat, 8);
            body.CopyTo(dat, 12);
            // The name is the code as eight upper-case hex digits, e.g. 26 becomes 0000001A.dat.
            // The data folder must already exist, as MakeProject ensures.
            File.WriteAllBytes(Path.Combine(dir, "data", code.ToString("X8") + ".dat"), dat);
        }

        public static byte[] Bytes(int size, int seed)
        {
            byte[] bytes = new byte[size];
            // The same seed gives the same bytes each time, which keeps project and data contents
            // repeatable.
            new Random(seed).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Waits for a message box, returns its text and answers it.
        /// </summary>
        public static string TakeMessageBox(int timeout = 30000, DialogResult answer = DialogResult.OK)
        {
            Form box = null;
            // Matched by type name and Visible, because the box class is not referenced directly.
            // ToArray snapshots OpenForms while the UI thread may change it.
            TestApp.WaitFor(() => (box = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Visible)) != null, timeout);
            // The text is read from the box's private msgbox_text field.
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.Invoke(new Action(() =>
            {
                // DialogResult is set before Close so the code that showed the box receives the
                // chosen answer.
                box.DialogResult = answer;
                box.Close();
            }));
            // Waits up to 5 s for the box to leave OpenForms, so a following TakeMessageBox cannot
            // find the same box again.
            TestApp.WaitFor(() => !Application.OpenForms.Cast<Form>().ToArray().Contains(box), 5000);
            return text;
        }
    }
}

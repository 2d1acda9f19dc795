/*
 * Reads a compiled project description (.IScpi) from XML and checks that the files a download
 * needs sit beside it. Load comes first, because CheckIScpiFileConsistency reads the loaded cpi
 * and is given the same path.
 */
using System.IO;
using System.Xml.Serialization;

namespace InfoSOSA_Platform
{
    /// <summary>
    /// コンパイル済みプロジェクト情報(.IScpi)
    /// </summary>
    public class InfoSOSA_CompiledProjectInfo
    {
        public CompiledProjectData cpi;

        /// <summary>
        /// .IScpiファイルを読み込む。読めなければnullを返す
        /// </summary>
        public static InfoSOSA_CompiledProjectInfo LoadCompileDataFromFile(string path)
        {
            try
            {
                // The root element is named cpi. Any failure, from a missing file to bad XML,
                // yields null rather than an exception.
                XmlSerializer serializer = new XmlSerializer(typeof(CompiledProjectData), new XmlRootAttribute("cpi"));
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    InfoSOSA_CompiledProjectInfo info = new InfoSOSA_CompiledProjectInfo();
                    info.cpi = (CompiledProjectData)serializer.Deserialize(fs);
                    return info;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// ダウンロードで読むファイルが.IScpiの横に揃っているか確認する
        /// </summary>
        public bool CheckIScpiFileConsistency(string path)
        {
            string dir = Path.GetDirectoryName(path);
            // Each listed name must exist in the project folder next to the .IScpi. An empty list
            // goes straight to the checks for the data folder and is7_runtime.bin.
            foreach (string file in cpi.project.file)
            {
                if (!File.Exists(Path.Combine(Path.Combine(dir, "project"), file)))
                {
                    return false;
                }
            }
            return Directory.Exists(Path.Combine(dir, "data")) && File.Exists(Path.Combine(dir, "is7_runtime.bin"));
        }

        public class CompiledProjectData
        {
            public ProjectData project = new ProjectData();
            public ModelData Model = new ModelData();
        }

        public class ProjectData
        {
            /// <summary>
            /// Repeated file elements sit directly under project, with no wrapper element.
            /// </summary>
            [XmlElement("file")]
            public string[] file = new string[0];
        }

        public class ModelData
        {
            [XmlAttribute]
            public string name;
            [XmlAttribute]
            public string modelcode;
        }
    }
}

/*
 * Keeps application-wide project state in one shared instance: the current project's path, name
 * and compile name, the path picked in the tool, and the backup and standalone flags. The state
 * properties are plain values that callers set. GenerateProjInfo is the only member that does
 * work: it derives a project's name, compile name and folder from a compiled-project file path.
 */
using System.IO;
using InfoSOSA_Platform;

namespace SytaRex.Model
{
    public sealed class InfoManager
    {
        
        /// <summary>
        /// Starts in standalone mode with empty paths and project backup off, while retaining
        /// backups stays on.
        /// </summary>
        private InfoManager()
        {
            IsStandAlone = true;

            CurrentProjPath = string.Empty;
            SelectedProjFullPath = string.Empty;
            IsProjBackup = false;
            IsRetainBackup = true;

        }

        /// <summary>
        /// An explicit static constructor makes the instance get created when the type is first
        /// used, not earlier.
        /// </summary>
        static InfoManager() {}
        public static InfoManager Instance { get; private set; } = new InfoManager();

        public bool IsStandAlone { get; set; }

        public string CurrentProjFullPath { get; set; }
        public string CurrentProjPath { get; set; }
        public string CurrentProjName { get; set; }
        public string CurrentProjCompile { get; set; }

        public string SelectedProjFullPath { get; set; } // 도구에서 선택한 프로젝트 full path. 내부에서 처리했을 때는 지워짐

        public bool IsProjBackup { get; set; }
        public bool IsRetainBackup { get; set; }

        // for download
        public bool GenerateProjInfo(string _FullPath, ref string _ProjPath, ref string _ProjName, ref string _ProjCompile)
        {
            // Returns false when the file cannot be loaded or fails its consistency check, leaving
            // every output unchanged. Otherwise the project name is the first file entry recorded
            // in the loaded data.
            InfoSOSA_CompiledProjectInfo projInfo = InfoSOSA_CompiledProjectInfo.LoadCompileDataFromFile(_FullPath);
            if (projInfo != null)
            {
                if (projInfo.CheckIScpiFileConsistency(_FullPath) == false)
                    return false;
                _ProjName = projInfo.cpi.project.file[0];
            }
            else
            {
                return false;
            }

            // Both values come from the path alone; for example, a\b\demo.x gives the compile name
            // demo and the project path a\b.
            _ProjCompile = System.IO.Path.GetFileNameWithoutExtension(_FullPath);
            _ProjPath = System.IO.Path.GetDirectoryName(_FullPath);
            return true;
        }
    }
}

// Stand-in for the Windows shell's COM libraries "Microsoft Shell Controls And Automation" (Shell32)
// and "Windows Script Host Object Model" (IWshRuntimeLibrary). Builds with Visual Studio's MSBuild use
// the real libraries (COMReference in src/TimeAdjustTool.csproj); every other build compiles this file.
// It holds only the members that MainWindow.BtnShortcut_Click calls, and Save writes the link's
// target, arguments, working folder and icon to the shortcut's path as text, not as a Windows .lnk.
using System.IO;

namespace Shell32
{
    public class Shell
    {
        public Folder NameSpace(object folder)
        {
            return new Folder((string)folder);
        }
    }

    public class Folder
    {
        private readonly string mPath;

        public Folder(string path)
        {
            mPath = path;
        }

        public FolderItems Items()
        {
            return new FolderItems(mPath);
        }
    }

    public class FolderItems
    {
        private readonly string mFolder;

        public FolderItems(string folder)
        {
            mFolder = folder;
        }

        /// <summary>
        /// フォルダ内のファイル。なければ null
        /// </summary>
        public FolderItem Item(object name)
        {
            var path = Path.Combine(mFolder, (string)name);
            return File.Exists(path) ? new FolderItem(path) : null;
        }
    }

    public class FolderItem
    {
        private readonly string mPath;

        public FolderItem(string path)
        {
            mPath = path;
        }

        public object GetLink
        {
            get
            {
                return new ShellLinkObject(mPath);
            }
        }
    }

    public interface IShellLinkDual2
    {
        string Path { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
        string Description { get; set; }
        void SetIconLocation(string path, int index);
        void Save(object file);
    }

    public class ShellLinkObject : IShellLinkDual2
    {
        private readonly string mLinkPath;
        private string mIconLocation;

        public ShellLinkObject(string linkPath)
        {
            mLinkPath = linkPath;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }

        public void SetIconLocation(string path, int index)
        {
            mIconLocation = path + "," + index;
        }

        /// <summary>
        /// file がパスでなければ開いたファイルに保存する
        /// </summary>
        public void Save(object file)
        {
            IWshRuntimeLibrary.IWshShortcut.Write(file as string ?? mLinkPath, Path, Arguments, WorkingDirectory, mIconLocation);
        }
    }
}

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new IWshShortcut(pathLink);
        }
    }

    public class IWshShortcut
    {
        private readonly string mPath;

        public IWshShortcut(string path)
        {
            mPath = path;
        }

        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public int WindowStyle { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            Write(mPath, TargetPath, Arguments, WorkingDirectory, IconLocation);
        }

        internal static void Write(string path, string target, string arguments, string workingDirectory, string icon)
        {
            File.WriteAllLines(path, new[]
            {
                "Target=" + target,
                "Arguments=" + arguments,
                "WorkingDirectory=" + workingDirectory,
                "Icon=" + icon,
            });
        }
    }
}

/*
 * Copies files and folder trees. Both methods make the target folder only when a file is about to
 * be written into it. CopyDir copies everything it finds. BackUpDir compares each file with its
 * counterpart under a reference folder and copies only the files that are new or changed. When no
 * usable reference folder is given, BackUpDir falls back to CopyDir.
 */
using System;
using System.IO;

namespace VALRELIO.Services.AccessGate.Common.Tools
{
    /// <summary>
    /// 本地文件、文件夹操作
    /// </summary>
    public class LocalIO
    {
        /// <summary>
        /// 拷贝文件夹或文件
        /// </summary>
        /// <param name="srcPath"></param>
        /// <param name="aimPath"></param>
        public static void CopyDir(string srcPath, string aimPath)
        {
            // A null or empty path on either side does nothing.
            if (string.IsNullOrEmpty(srcPath) || string.IsNullOrEmpty(aimPath)) return;
            // Errors are rethrown unchanged, so any I/O failure, such as a source path that is
            // neither a file nor a folder, reaches the caller.
            try
            {
                // 检查目标目录是否以目录分割字符结束如果不是则添加之  
                if (aimPath[aimPath.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                    aimPath += System.IO.Path.DirectorySeparatorChar;
                // 判断目标目录是否存在如果不存在则新建之  
                if(File.Exists(srcPath))
                {
                    // Target folders are made only before a file copy, so a source folder without
                    // files produces no target folder.
                    if(!Directory.Exists(aimPath))
                        System.IO.Directory.CreateDirectory(aimPath);
                    // A file source lands inside the target folder under its own name and
                    // overwrites any copy there: CopyDir("a/x.txt", "b") writes b/x.txt.
                    File.Copy(srcPath, aimPath + Path.GetFileName(srcPath), true);
                    return;
                }
                    
                // 得到源目录的文件列表，该里面是包含文件以及目录路径的一个数组  
                string[] fileList = System.IO.Directory.GetFileSystemEntries(srcPath);
                // 遍历所有的文件和目录  
                foreach (string file in fileList)
                {
                    // 先当作目录处理如果存在这个目录就递归Copy该目录下面的文件  
                    if (Directory.Exists(file))
                        CopyDir(file, aimPath + Path.GetFileName(file)); // 否则直接Copy文件  
                    else
                    {
                        if (!Directory.Exists(aimPath))
                            System.IO.Directory.CreateDirectory(aimPath);
                        // Existing target files are overwritten. Subfolders recurse with aimPath
                        // plus the folder's name, and the callee adds the trailing separator.
                        File.Copy(file, aimPath + Path.GetFileName(file), true);
                    }
                    
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 备份文件夹或文件
        /// 区别表.schema\log\records等后缀文件,differBackupPath为相对表数据备份目录
        /// </summary>
        /// <param name="srcPath"></param>
        /// <param name="aimPath"></param>
        /// <param name="differBackupPath"></param>
        public static void BackUpDir(string srcPath, string aimPath, string differBackupPath = null)
        {
            #region 默认处理
            if (string.IsNullOrEmpty(srcPath) || string.IsNullOrEmpty(aimPath)) return;
            // A missing or nonexistent reference folder means a full copy. Through the recursion
            // this also applies to any subfolder that has no counterpart under the reference.
            if (string.IsNullOrEmpty(differBackupPath) || !Directory.Exists(differBackupPath))
            {
                CopyDir(srcPath, aimPath);
                return;
            } 
            #endregion
            // 检查目标目录是否以目录分割字符结束如果不是则添加之  
            if (aimPath[aimPath.Length - 1] != System.IO.Path.DirectorySeparatorChar)
                aimPath += System.IO.Path.DirectorySeparatorChar;
            // 判断目标目录是否存在如果不存在则新建之  
            if (File.Exists(srcPath))
            {
                if (!Directory.Exists(aimPath))
                    System.IO.Directory.CreateDirectory(aimPath);
                // A single source file is always copied, without comparing it to the reference.
                File.Copy(srcPath, aimPath + Path.GetFileName(srcPath), true);
                return;
            }

            // 得到源目录的文件列表，该里面是包含文件以及目录路径的一个数组  
            string[] fileList = System.IO.Directory.GetFileSystemEntries(srcPath);
            // 遍历所有的文件和目录  
            foreach (string file in fileList)
            {
                // 先当作目录处理如果存在这个目录就递归Copy该目录下面的文件  
                if (Directory.Exists(file))
                {
                    // The reference path follows the same folder name, so each level compares
                    // against the matching reference subfolder.
                    var differDirBackupPath = Path.Combine(differBackupPath, new DirectoryInfo( file).Name);
                    var aimDir = Path.Combine(aimPath, new DirectoryInfo(file).Name);
                    BackUpDir(file, aimDir, differDirBackupPath); // 否则直接Copy文件  
                }
                else
                {
                    var isChanged = false;
                    var fileInfo = new FileInfo(file);
                    var differPath = Path.Combine(differBackupPath, fileInfo.Name);
                    // A file counts as changed when it has no counterpart or when its write time
                    // or length differs. A file with the same length but a newer write time is
                    // copied; an identical one is skipped, so the target holds only the
                    // differences.
                    if (!File.Exists(differPath))
                    {
                        isChanged = true;
                    }
                    else
                    {
                        var differFileInfo = new FileInfo(differPath);
                        if (fileInfo.LastWriteTime != differFileInfo.LastWriteTime || fileInfo.Length != differFileInfo.Length)
                        {
                            isChanged = true;
                        }
                    }
                    if(isChanged)
                    {
                        if (!Directory.Exists(aimPath))
                            System.IO.Directory.CreateDirectory(aimPath);
                        var aimFilePath = aimPath + Path.GetFileName(file);
                        File.Copy(file,aimFilePath , true);
                        // Each copied file keeps its own attributes and is marked
                        // NotContentIndexed; SetAttributes can't compress a file, so Compressed is
                        // ignored.
                        File.SetAttributes(aimFilePath, File.GetAttributes(aimFilePath) | FileAttributes.Compressed | FileAttributes.NotContentIndexed);
                    }
                }

            }
        }
    }
}

/*
 * Deletes build output and temporary files under a folder tree, asking about each file first.
 * CleanPath drives the run: GetPathList collects the start folder and every readable subfolder,
 * GetFilesList picks candidate files from them, ProcessFile prompts for and deletes each one, and
 * DoPathDelete then removes each folder that PathIsValid accepts. Two static flags carry the
 * user's answers across prompts: one skips further questions, the other stops both the file loop
 * and the folder step. Folders that cannot be read are skipped without stopping the scan.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace CleanPath
{
    class Program
    {
        /// <summary>
        /// Set by the [A]ll answer; once true, ProcessFile deletes each remaining file without
        /// asking. Nothing resets it during a run.
        /// </summary>
        private static bool _deleteAll = false;
        /// <summary>
        /// Set by the [C]ancel answer; checked by CleanPath before each file and before the folder
        /// step, and by ProcessFile before deleting.
        /// </summary>
        private static bool _cancelOp = false;

        /// <summary>
        /// With no arguments the current directory is cleaned; with one, the argument is the top
        /// folder. Any other count prints usage and waits for Enter. The path is not checked, so a
        /// missing folder simply yields no candidates.
        /// </summary>
        static void Main(string[] args)
        {
            ShowTitle();

            switch (args.Length)
            {
                case 0:
                    CleanPath(Directory.GetCurrentDirectory());
                    break;
                case 1:
                    CleanPath(args[0]);
                    break;
                default:
                    ShowUsage();
                    Console.ReadLine();
                    break;
            }            
        }

        private static void ShowTitle()
        {
            Console.WriteLine("Brightfield Labs Project Cleaner Utility");
            Console.WriteLine("Version 1.00 For VS 2008 Projects");
            Console.WriteLine("Copyright (C) 2008 by Brightfield Labs");
            Console.WriteLine("");
        }

        private static void ShowUsage()
        {
            Console.WriteLine("Usage:");
            Console.WriteLine("\t\tcleanpath \"[Top Level Path]\"");
            Console.WriteLine("\tExample:");
            Console.WriteLine("\t\tcleanpath \"C:\\Program Files\\MyProject\"");
            Console.WriteLine();
        }

        /// <summary>
        /// Both scans finish before anything is deleted, so the lists reflect the tree as it was at
        /// the start.
        /// </summary>
        private static void CleanPath(string startPath)
        {
            StringCollection pathList = null;
            StringCollection filesList = null;

            Console.WriteLine("Looking For Paths To Delete...");
            pathList = GetPathList(startPath);
            GC.Collect();

            Console.WriteLine("Looking For Files To Delete...");
            filesList = GetFilesList(pathList);
            GC.Collect();
            
            // Files are handled before folders. After a cancel, the remaining files are skipped,
            // and no folder is removed.
            foreach (string file in filesList)
            {
                if (!_cancelOp)
                    ProcessFile(file);
            }

            if (_cancelOp)
                return;

            Console.WriteLine("Deleting Temporary Paths...");
            // pathList has each folder before its subfolders, so deleting a parent also removes
            // qualifying children; the Directory.Exists test then skips them instead of reporting
            // an error.
            foreach (string path in pathList)
            {
                // As in the file scan, the path is lowercased for the check only.
                if (PathIsValid(path.ToLower().Trim()) && Directory.Exists(path))
                    DoPathDelete(path);
            }

            pathList.Clear();
            filesList.Clear();
        }        

        /// <summary>
        /// The start folder goes first, ahead of its descendants in depth-first order; for C:\a
        /// holding b, which holds c, the list is C:\a, C:\a\b, C:\a\b\c.
        /// </summary>
        private static StringCollection GetPathList(string startPath)
        {
            StringCollection result = null;

            result = GetSubDirList(startPath);
            result.Insert(0, startPath);

            return result;
        }

        /// <summary>
        /// Qualifying folders contribute every file directly inside them; other folders contribute
        /// only the listed build-output extensions. Subfolders are not searched here, because each
        /// has its own entry in the list.
        /// </summary>
        private static StringCollection GetFilesList(StringCollection listofPaths)
        {
            StringCollection result = null;
            string[] tempFilesList = null;

            result = new StringCollection();

            foreach (string path in listofPaths)
            {
                // As in GetSubDirList, a folder whose files cannot be listed, for example because
                // access is denied, adds no files instead of stopping the whole scan.
                try
                {
                    // The path is lowercased for PathIsValid only, so that its case-sensitive suffix
                    // checks match names like "Bin" or "Debug"; the files are listed from the path as
                    // found.
                    if (PathIsValid(path.ToLower().Trim()))
                    {
                        tempFilesList = Directory.GetFiles(path, "*.*");
                        result.AddRange(tempFilesList);
                        continue;
                    }

                    // These pattern scans run only for paths that did not qualify above, so each file
                    // is added once.
                    tempFilesList = Directory.GetFiles(path, "*.ncb");
                    result.AddRange(tempFilesList);

                    tempFilesList = Directory.GetFiles(path, "*.pdb");
                    result.AddRange(tempFilesList);

                    tempFilesList = Directory.GetFiles(path, "*.obj");
                    result.AddRange(tempFilesList);

                    tempFilesList = Directory.GetFiles(path, "*.dll");
                    result.AddRange(tempFilesList);

                    // Executables are filtered by name, so the tool's own executable, in any
                    // letter case, is never offered for deletion.
                    tempFilesList = Directory.GetFiles(path, "*.exe");
                    foreach (string f in tempFilesList)
                    {
                        if (Path.GetFileName(f).ToLower().Trim() != "cleanpath.exe")
                            result.Add(f);
                    }

                    tempFilesList = Directory.GetFiles(path, "*.bsc");
                    result.AddRange(tempFilesList);

                    tempFilesList = Directory.GetFiles(path, "*.ilk");
                    result.AddRange(tempFilesList);
                }
                catch
                {
                }
            }

            return result;
        }

        /// <summary>
        /// Each subfolder is added, then all of its descendants, before its next sibling. A folder
        /// whose subfolders cannot be listed contributes nothing below it.
        /// </summary>
        private static StringCollection GetSubDirList(string path)
        {
            StringCollection result = null;
            StringCollection tempC = null;

            string[] tempList = null;

            result = new StringCollection();

            try
            {
                tempList = Directory.GetDirectories(path);
            }
            catch
            {
                tempList = null;
            }

            if (tempList != null)
            {
                foreach (string s in tempList)
                {
                    result.Add(s);

                    tempC = GetSubDirList(s);

                    foreach (string t in tempC)
                    {
                        result.Add(t);
                    }

                    tempC.Clear();
                    tempC = null;
                }

                Array.Clear(tempList, 0, tempList.Length);
                tempList = null;
            }

            return result;
        }

        private static bool PathIsValid(string pathName)
        {
            bool result = false;

            // Expects a lowercased path. It is true only when the path ends with one of the listed
            // words and also contains "_tfs". For example, "c:\work_tfs\app\bin" passes,
            // "c:\work\app\bin" fails for lacking "_tfs", and "c:\work_tfs\app\src" fails on its
            // ending. Because only the ending is tested, "c:\work_tfs\myobj" also passes.
            result = ( pathName.EndsWith("temppe", StringComparison.Ordinal) ||
                pathName.EndsWith("obj", StringComparison.Ordinal) ||
                pathName.EndsWith("bin", StringComparison.Ordinal) ||
                pathName.EndsWith("debug", StringComparison.Ordinal) ||
                pathName.EndsWith("release", StringComparison.Ordinal) ||
                pathName.EndsWith("refactor", StringComparison.Ordinal) )  &&
                (pathName.IndexOf("_tfs") > -1);
            
            return result;
        }

        /// <summary>
        /// Prompts about one file unless [A]ll was given earlier, then deletes it if the answer
        /// allows and no cancel is in force. A failed delete prints the exception message, and
        /// CleanPath goes on to the next file.
        /// </summary>
        private static void ProcessFile(string fileName)
        {
            bool validInput = false;
            bool doDelete = false;

            if (!_deleteAll)
            {
                Console.WriteLine(fileName);
                Console.Write("\tDelete this file? [Y]es, [N]o, [A]ll, [C]ancel :");

                // Repeats until Y, N, A or C is pressed, in either case.
                do
                {
                    var keyPressed = Console.ReadKey();

                    if ((keyPressed.KeyChar == 'C') || (keyPressed.KeyChar == 'c'))
                    {
                        // doDelete stays false here, so the current file is kept as well.
                        _cancelOp = true;
                        validInput = true;
                        Console.WriteLine();
                    }
                    else if ((keyPressed.KeyChar == 'A') || (keyPressed.KeyChar == 'a'))
                    {
                        doDelete = true;
                        _deleteAll = true;
                        validInput = true;
                        Console.WriteLine();
                    }
                    else if ((keyPressed.KeyChar == 'Y') || (keyPressed.KeyChar == 'y'))
                    {
                        doDelete = true;
                        validInput = true;
                        Console.WriteLine();
                    }
                    else if ((keyPressed.KeyChar == 'N') || (keyPressed.KeyChar == 'n'))
                    {
                        doDelete = false;
                        validInput = true;
                        Console.WriteLine();
                    }
                    else
                    {
                        // ReadKey echoes the key, so the backspace moves the cursor back and the
                        // next key overwrites the rejected one.
                        Console.Write("\b");
                        validInput = false;
                    }

                } while (!validInput);
            }
            else
            {
                doDelete = true;
            }

            if (doDelete && !_cancelOp)
            {
                try
                {
                    File.Delete(fileName);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    return;
                }
            }       
        }

        /// <summary>
        /// Removes a folder tree bottom-up: each subfolder is handled first, then the folder's
        /// attributes are reset and it is deleted with all its contents, including files declined
        /// at the prompt. Errors are printed and end only the current folder's attempt.
        /// </summary>
        private static void DoPathDelete(string path)
        {
            string[] tempList = null;
            
            // A folder that cannot be listed is reported like one that cannot be deleted.
            try
            {
                tempList = Directory.GetDirectories(path);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return;
            }

            foreach (string s in tempList)
            {
                DoPathDelete(s);
            }            

            try
            {
                DirectoryInfo thisDir = new DirectoryInfo(path);
                // Assigning Archive replaces all of the folder's attributes, clearing flags such
                // as ReadOnly. File attributes are not touched, and a failure here still lets the
                // delete be tried.
                thisDir.Attributes = FileAttributes.Archive;                
            }
            catch { }

            try
            {
                Directory.Delete(path, true);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return;
            }
        }
    }
}

/*
 * Sorts the lines of a text file in ordinal order. A file under the size threshold is read, sorted
 * and written in one pass. A larger file is cut into memory-sized chunks, each sorted and written
 * to a temporary file; MergeSortedFiles then combines these into the output, and the temporary
 * files are deleted. The memory budget for a chunk comes from the settings object gv, divided by
 * its thread count.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BelviNex
{
    class Sort
    {
        ulong _memSizeForSort;
        /// <summary>
        /// Input files shorter than this many bytes are sorted wholly in memory.
        /// </summary>
        long _sortUnitSize = 500 * 1000 * 1000;
        GV gv;
        public Sort(GV _gv)
        {
            gv = _gv;
            // Each thread gets an equal share of the configured buffer; for example, 4,000,000,000
            // bytes over 8 threads gives 500,000,000 per sort.
            _memSizeForSort = gv.WinSortMemoryBufferSize / (ulong)gv.NumThread;
        }

        public void sort(string FileInput, string FileOutput)
        {
            List<string> mergeFiles = new List<string>();
            mergeFiles = new List<string>();
            FileInfo fi = new FileInfo(FileInput);
            if (fi.Length < _sortUnitSize)
            {
                // Reading decodes with the encoding FileEncoding.GetFileEncoding reports for the
                // input, given gv.defaultEncoding, while every output file is written with
                // gv.defaultEncoding.
                StreamReader srIni = new StreamReader(FileInput, FileEncoding.GetFileEncoding(FileInput, gv.defaultEncoding), false);

                List<string> terminalCopyTerminalZh = new List<string>();
                while (!srIni.EndOfStream)
                {
                    terminalCopyTerminalZh.Add(srIni.ReadLine());
                }
                srIni.Close();
                terminalCopyTerminalZh.Sort(StringComparer.Ordinal);
                FileWriter sw = new FileWriter(FileOutput, false, gv.defaultEncoding);
                foreach (var line in terminalCopyTerminalZh)
                {
                    sw.WriteLine(line);
                }
                sw.Close();
            }
            else
            {
                List<string> terminalCopyTerminalZh = new List<string>();
                ulong MemCount = 0;
                string bufLine = "";
                DirectoryInfo diSortFolder = null;
                // Chunk files go to gv.TempSortFolder when it is set, otherwise to the current
                // directory, and the folder is created if it does not exist.
                if (!gv.TempSortFolder.Equals(""))
                {
                    diSortFolder = new DirectoryInfo(gv.TempSortFolder);
                }
                else
                {
                    diSortFolder = new DirectoryInfo(Directory.GetCurrentDirectory());
                }
                if (!diSortFolder.Exists)
                {
                    diSortFolder.Create();
                }
                StreamReader sr = new StreamReader(FileInput, FileEncoding.GetFileEncoding(FileInput, gv.defaultEncoding), false);

                while (!sr.EndOfStream)
                {
                    bufLine = sr.ReadLine();
                    terminalCopyTerminalZh.Add(bufLine);
                    MemCount = MemCount + (ulong)bufLine.Length;
                    // MemCount counts characters rather than bytes, and doubling it estimates
                    // their UTF-16 size, with line endings left out. With a 1,000,000-byte budget,
                    // a chunk is flushed once its lines pass 500,000 characters.
                    if (MemCount * 2 > _memSizeForSort)
                    {
                        terminalCopyTerminalZh.Sort(StringComparer.Ordinal);
                        // A fresh GUID per chunk keeps chunk file names apart within the shared
                        // folder.
                        string newSortFile = Path.Combine(diSortFolder.FullName, System.Guid.NewGuid().ToString());
                        mergeFiles.Add(newSortFile);
                        FileWriter sw = new FileWriter(newSortFile, false, gv.defaultEncoding);
                        for (int queryCounter = 0; queryCounter < terminalCopyTerminalZh.Count; queryCounter++)
                        {
                            sw.WriteLine(terminalCopyTerminalZh[queryCounter]);
                        }
                        sw.Close();
                        terminalCopyTerminalZh.Clear();
                        MemCount = 0;
                    }
                }
                // The lines left after the last flush become the final chunk, so every line
                // reaches a chunk file.
                if (terminalCopyTerminalZh.Count > 0)
                {
                    terminalCopyTerminalZh.Sort(StringComparer.Ordinal);
                    string newSortFile = Path.Combine(diSortFolder.FullName, System.Guid.NewGuid().ToString());
                    mergeFiles.Add(newSortFile);
                    FileWriter sw = new FileWriter(newSortFile, false, gv.defaultEncoding);
                    for (int queryCounter = 0; queryCounter < terminalCopyTerminalZh.Count; queryCounter++)
                    {
                        sw.WriteLine(terminalCopyTerminalZh[queryCounter]);
                    }
                    sw.Close();
                    terminalCopyTerminalZh.Clear();
                }
                sr.Close();
                // Chunk files are deleted only after the merge has closed its readers on them.
                MergeSortedFiles(mergeFiles, FileOutput);
                foreach (var file_ in mergeFiles)
                {
                    System.IO.File.Delete(file_);
                }
            }
        }
        /// <summary>
        /// Merges files that are each sorted ordinally into one sorted output. The SortedList maps
        /// the current head line of each reader to the indexes of the readers whose head it is, so
        /// it holds at most one entry per file.
        /// </summary>
        public void MergeSortedFiles(List<string> mergedFileList, string FileOutput)
        {
            FileWriter sw = new FileWriter(FileOutput, false, gv.defaultEncoding);
            StreamReader[] srs = new StreamReader[mergedFileList.Count];
            for (int i = 0; i < mergedFileList.Count; i++)
            {
                srs[i] = new StreamReader(mergedFileList[i], FileEncoding.GetFileEncoding(mergedFileList[i], gv.defaultEncoding), false);
            }
            SortedList<string, List<int>> keyFileIdMapping = new SortedList<string, List<int>>(StringComparer.Ordinal);//can be large scale of Zh
            string bufferContentStr = "";
            for (int i = 0; i < srs.Length; i++)
            {
                bufferContentStr = srs[i].ReadLine();
                // An empty file yields null at once and takes no part in the merge.
                if (bufferContentStr == null)
                    continue;
                if (keyFileIdMapping.ContainsKey(bufferContentStr))
                {
                    keyFileIdMapping[bufferContentStr].Add(i);
                }
                else
                {
                    List<int> khl = new List<int>();
                    khl.Add(i);
                    keyFileIdMapping[bufferContentStr] = khl;
                }
            }
            while (keyFileIdMapping.Count > 0)
            {
                string topkey = keyFileIdMapping.Keys[0];
                List<int> fileIDs = keyFileIdMapping[topkey];
                // The smallest line is written once for each reader holding it, so duplicates
                // across files are kept.
                foreach (int id in fileIDs)
                {
                    sw.WriteLine(topkey);
                }
                // The key is removed before the readers advance, so an equal next line from the
                // same file is added again as a fresh entry and written on the next pass.
                keyFileIdMapping.RemoveAt(0);
                foreach (int id in fileIDs)
                {
                    // A reader at its end adds nothing back, so the map shrinks until every file
                    // is exhausted and the loop ends.
                    if (!srs[id].EndOfStream)
                    {
                        bufferContentStr = srs[id].ReadLine();
                        if (keyFileIdMapping.ContainsKey(bufferContentStr))
                        {
                            keyFileIdMapping[bufferContentStr].Add(id);
                        }
                        else
                        {
                            List<int> khl = new List<int>();
                            khl.Add(id);
                            keyFileIdMapping[bufferContentStr] = khl;
                        }
                    }
                }
            }
            foreach (var srItem in srs)
            {
                srItem.Close();
            }
            sw.Close();
        }
    }
}

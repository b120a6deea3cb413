/*
 * Sorts FileInfo objects for non-generic sorts by last write time, newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Security.Cryptography;

namespace Chaos.GameLauncher
{
    public class FileWriteTimeComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            FileInfo x1 = x as FileInfo;
            FileInfo y1 = y as FileInfo;
            // Comparing y against x reverses the default order, so later times come first.
            return y1.LastWriteTime.CompareTo(x1.LastWriteTime);
        }
    }
}

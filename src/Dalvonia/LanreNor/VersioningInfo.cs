/*
 * Describes one stored version of a file and supplies a comparer that sorts versions newest first.
 */
using System;
using System.Collections.Generic;
namespace LanreNor
{
    public class VersioningInfo
    {
        public string m_sItemFullPath;
        public DateTime m_ModDate;
        public long m_llSize;
        public long m_flags;
        public class CompareFilesByModDateDescending:IComparer<VersioningInfo>
        {

            public int Compare(VersioningInfo x, VersioningInfo y)
            {
                // Negating CompareTo reverses the order, so sorting puts the latest m_ModDate at
                // index 0.
                return x.m_ModDate.CompareTo(y.m_ModDate) * -1;
            }
        }
    }
}
